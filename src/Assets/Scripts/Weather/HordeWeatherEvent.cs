/*
 * Runs the horde weather: while the weather system reports the horde kind, hostile figures appear
 * on open ground in a ring around the rover, rise out of the surface, chase it, drain its energy
 * on contact, and sink away when the weather ends. HordeWeatherEvent is set up by Initialize and
 * listens for weather changes. Each frame it fades an amber point light above the rover and
 * throttles spawning against alive and tracked caps. HordeZombie is added to each spawned actor
 * and handles its rise, retreat and corpse collisions, plus the physical contact with the rover's
 * hull in FixedUpdate. Both read the same weather system and scavenger link, and the event's list
 * feeds the alive count and the spacing checks.
 */
using System.Collections.Generic;
using MoonThemedGame.Repair;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZombieActor = MoonThemedGame.Repair.ZombieActor;

namespace MoonThemedGame.Weather
{
    /// <summary>
    /// Horde weather: hostile figures rise from the ground around the rover while the horde weather lasts.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HordeWeatherEvent : MonoBehaviour
    {
        /// <summary>
        /// Tracks every spawned zombie, including retreating ones and corpses; entries whose
        /// objects were destroyed are pruned at the start of each Update.
        /// </summary>
        private readonly List<HordeZombie> enemies = new();
        private MoonWeatherSystem weather;
        private Scavenger.ScavengerLink link;
        private GameObject prefab;
        private Light glow;
        /// <summary>
        /// Reused buffer for the downward ground raycast in TryFindSpawn; RaycastNonAlloc drops any
        /// hits beyond 64.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[64];
        private float nextSpawn;
        /// <summary>
        /// Glow level, eased toward the weather intensity while the horde runs and toward zero
        /// otherwise.
        /// </summary>
        private float glowAmount;
        private bool running;

        /// <summary>
        /// Lifetime total of successful spawns; it is never decremented when zombies die or leave.
        /// </summary>
        public int Spawned { get; private set; }
        /// <summary>
        /// Counts only zombies still chasing: the object exists, the actor is not dead and it is
        /// not retreating; this is the figure capped by maximumHordeZombies.
        /// </summary>
        public int AliveCount
        {
            get
            {
                int count = 0;
                foreach (HordeZombie enemy in enemies)
                    if (enemy && !enemy.Actor.IsDead && !enemy.Retreating) count++;
                return count;
            }
        }

        /// <summary>
        /// Must run once after the component is added; Update does nothing until weather is set.
        /// Calling Changed right away applies a horde already in progress, and the light starts
        /// disabled at zero so Update can fade it in.
        /// </summary>
        public void Initialize(MoonWeatherSystem owner)
        {
            weather = owner;
            prefab = Resources.Load<GameObject>("Zombie");
            // Removed again in OnDestroy.
            weather.WeatherChanged += Changed;
            Changed(weather.Current);

            GameObject lightObject = new("Horde / amber surface glow");
            lightObject.transform.SetParent(transform, false);
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.19f, 0.035f);
            glow.shadows = LightShadows.None;
            glow.range = 80f;
            glow.intensity = 0f;
            glow.enabled = false;
        }

        /// <summary>
        /// Any change delays the next spawn by 0.8 s. Leaving the horde sends every tracked zombie
        /// into Retreat, which ignores repeat calls, so changes between other kinds are harmless.
        /// </summary>
        private void Changed(WeatherKind kind)
        {
            running = kind == WeatherKind.Horde;
            nextSpawn = Time.time + 0.8f;
            if (!running) foreach (HordeZombie enemy in enemies) if (enemy) enemy.Retreat();
        }

        private void Update()
        {
            if (!weather) return;
            // The link is searched for every frame until one is found.
            if (!link) link = FindFirstObjectByType<Scavenger.ScavengerLink>();
            enemies.RemoveAll(enemy => !enemy);
            float targetGlow = running ? weather.Intensity : 0f;
            // A step of deltaTime / 3 means a full change from 0 to 1 takes 3 seconds.
            glowAmount = Mathf.MoveTowards(glowAmount, targetGlow, Time.deltaTime / 3f);
            // The light follows the rover, falling back to the shelter centre when there is no
            // rover.
            Vector3 center = link && link.robot ? link.robot.position : weather.shelterCenter;
            if (glow) glow.transform.position = center + Vector3.up * 14f;
            if (glow)
            {
                // 6% slow flicker: glowAmount 0.5 gives an intensity between 1034 and 1100.
                glow.intensity = 2200f * glowAmount * (0.94f + 0.06f * Mathf.Sin(Time.time * 0.7f));
                // Hidden once the glow is negligible or when the rover's position counts as
                // sheltered.
                glow.enabled = glowAmount > 0.001f && !weather.IsSheltered(center);
            }
            // Spawning needs the horde, the prefab, a link with state, robot and signal, the rover
            // outside the base footprint with a margin of 4, and no menu or console holding
            // gameplay input.
            if (!running || !prefab || !link || !link.state || !link.robot || !link.state.HasSignal || weather.IsBaseFootprint(link.robot.position, 4f) || Interactions.GameSettingsMenu.BlockGameplayInput || Interactions.DeveloperConsole.BlockGameplayInput) return;
            // Two caps: chasing zombies below the maximum, and all tracked ones, including corpses
            // and retreating ones, below twice it. For a maximum of 6, at most 6 chase and 12 are
            // tracked.
            if (Time.time < nextSpawn || AliveCount >= weather.maximumHordeZombies || enemies.Count >= weather.maximumHordeZombies * 2) return;
            // The interval has a floor of 0.5 s. It is set before the search, so a failed search
            // also waits a full interval.
            nextSpawn = Time.time + Mathf.Max(0.5f, weather.hordeSpawnInterval);
            if (TryFindSpawn(out Vector3 point)) SpawnAt(point);
        }

        /// <summary>
        /// Returns null when the horde is not running, when the point lies within 3 of the base
        /// footprint, or when the actor cannot be created. Otherwise the zombie faces the rover in
        /// the horizontal plane, using world forward when the rover is almost straight above the
        /// point.
        /// </summary>
        public HordeZombie SpawnAt(Vector3 point)
        {
            if (!running || !prefab || !link || !link.state || weather.IsBaseFootprint(point, 3f)) return null;
            // Detection range is divided by this scale, so a scale of 0.5 gives 4000.
            float scale = Mathf.Max(0.1f, PlayerBody.Scale);
            Vector3 heading = Vector3.ProjectOnPlane(link.robot.position - point, Vector3.up);
            ZombieActor actor = ZombieSpawner.Create(prefab, point, Quaternion.LookRotation(heading.sqrMagnitude > 0.01f ? heading : Vector3.forward), scale);
            if (!actor) return null;
            // Puts the actor in this component's scene rather than the active scene, so it unloads
            // with it.
            SceneManager.MoveGameObjectToScene(actor.gameObject, gameObject.scene);
            actor.name = "Horde / Cosmonaut";
            actor.targetOverride = link.robot;
            actor.detectionRange = 2000f / scale;
            actor.walkSpeed = 1.2f;
            actor.attackReach = 0.15f;
            actor.corpseLifetime = 12f;
            // The HordeZombie is added after the actor is configured; its Initialize buries the
            // body and disables it until it rises.
            HordeZombie enemy = actor.gameObject.AddComponent<HordeZombie>();
            enemy.Initialize(this, weather, link, actor);
            enemies.Add(enemy);
            Spawned++;
            return enemy;
        }

        /// <summary>
        /// Makes up to 20 attempts. Random.Range with int arguments excludes its upper bound, so
        /// each candidate lies a whole 16 to 29 units from the rover, times scale, in a random
        /// direction.
        /// </summary>
        private bool TryFindSpawn(out Vector3 point)
        {
            float scale = Mathf.Max(0.1f, PlayerBody.Scale);
            Vector3 origin = link.robot.position;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Vector2 direction = Random.insideUnitCircle.normalized * Random.Range(16, 30) * scale;
                Vector3 candidate = origin + new Vector3(direction.x, 0f, direction.y);
                if (weather.IsBaseFootprint(candidate, 5f)) continue;
                Bounds bounds = weather.MeteorMapBounds;
                // The test uses the bounds' own centre height, so only x and z decide whether the
                // point is inside the meteor map.
                if (!bounds.Contains(new Vector3(candidate.x, weather.MeteorMapBounds.center.y, candidate.z))) continue;
                // The ray starts 20 units above the candidate and reaches 60 below it (scaled).
                int count = Physics.RaycastNonAlloc(candidate + Vector3.up * 20f * scale, Vector3.down, hits, 80f * scale, weather.groundLayers, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue; int chosen = -1;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = hits[i];
                    // Keeps the nearest hit that is flat enough (normal.y of at least 0.75, about
                    // 41 degrees of slope at most) and does not belong to the rover, a zombie or
                    // the player.
                    if (hit.normal.y < .75f || hit.distance >= best || hit.collider.GetComponentInParent<Scavenger.ScavengerRobotState>() || hit.collider.GetComponentInParent<ZombieActor>() || hit.collider.GetComponentInParent<FirstPersonController>()) continue;
                    best = hit.distance; chosen = i;
                }
                if (chosen < 0) continue;
                point = hits[chosen].point + Vector3.up * .04f * scale;
                // Rejects points more than 12 scaled units above or below the rover, and sheltered
                // points.
                if (Mathf.Abs(point.y - origin.y) > 12f * scale || weather.IsSheltered(point)) continue;
                // The capsule's lowest point is 0.4 − 0.3 = 0.1 scaled units above the spot, so
                // flat ground does not count, but anything overlapping a standing body on any
                // layer does.
                if (Physics.CheckCapsule(point + Vector3.up * .4f * scale, point + Vector3.up * 1.5f * scale, .3f * scale, ~0, QueryTriggerInteraction.Ignore)) continue;
                bool tooClose = false;
                // Keeps spawns at least 2 scaled units apart from every tracked zombie.
                foreach (HordeZombie enemy in enemies) if (enemy && Vector3.Distance(enemy.transform.position, point) < 2f * scale) { tooClose = true; break; }
                if (tooClose) continue;
                return true;
            }
            // After 20 rejected candidates nothing spawns until the next interval.
            point = default;
            return false;
        }

        /// <summary>
        /// On the first enable weather is still null, because Initialize has not run yet; after a
        /// disable, this re-applies the current weather.
        /// </summary>
        private void OnEnable()
        {
            if (weather) Changed(weather.Current);
        }

        /// <summary>
        /// Zombies retreat here but stay in the list, and they destroy themselves once they have
        /// sunk.
        /// </summary>
        private void OnDisable()
        {
            running = false;
            if (glow) glow.enabled = false;
            foreach (HordeZombie enemy in enemies) if (enemy) enemy.Retreat();
        }

        /// <summary>
        /// Unlike OnDisable, this removes remaining zombies at once without the sinking animation.
        /// </summary>
        private void OnDestroy()
        {
            if (weather) weather.WeatherChanged -= Changed;
            foreach (HordeZombie enemy in enemies) if (enemy) Destroy(enemy.gameObject);
        }
    }

    [DisallowMultipleComponent]
    public sealed class HordeZombie : MonoBehaviour
    {
        private MoonWeatherSystem weather;
        private Scavenger.ScavengerLink link;
        private CharacterController motor;
        private Collider hull;
        private Collider[] suitColliders;
        private Collider[] roverColliders;
        /// <summary>
        /// Hull centre from the previous physics step, used to sweep the rover's motion through the
        /// zombie.
        /// </summary>
        private Vector3 previousHullCenter;
        private Vector3 retreatStart;
        private float nextHit, retreatTime;
        private float corpseAge;
        private float nextBump;
        private bool corpseCollisionRestored;
        private float riseTime;
        /// <summary>
        /// Mirrors the drive's PoseVersion; when it changes, one physics step is skipped so the
        /// jump in position is not treated as a collision sweep.
        /// </summary>
        private int poseVersion;
        private Vector3 surface;
        private bool emerging = true;
        public ZombieActor Actor { get; private set; }
        public bool Retreating { get; private set; }

        /// <summary>
        /// Picks the hull: the drive's BoxCollider when a drive exists, otherwise a collider on the
        /// state or one of its children. Every zombie collider then ignores every rover collider,
        /// and the body is parked 1.8 units under its spawn point with actor and motor off.
        /// </summary>
        public void Initialize(HordeWeatherEvent owner, MoonWeatherSystem system, Scavenger.ScavengerLink scavenger, ZombieActor actor)
        {
            weather = system; link = scavenger; Actor = actor; motor = actor.GetComponent<CharacterController>();
            hull = link.Drive ? link.Drive.GetComponent<BoxCollider>() : link.state.GetComponent<Collider>();
            if (!hull) hull = link.state.GetComponentInChildren<Collider>();
            previousHullCenter = hull ? hull.bounds.center : link.robot.position;
            poseVersion = link.Drive ? link.Drive.PoseVersion : 0;
            suitColliders = actor.GetComponentsInChildren<Collider>(true);
            roverColliders = link.robot.GetComponentsInChildren<Collider>(true);
            foreach (Collider own in suitColliders) foreach (Collider part in roverColliders) Physics.IgnoreCollision(own, part);
            surface = transform.position;
            actor.enabled = false; motor.enabled = false;
            transform.position = surface - Vector3.up * (1.8f * Unit);
        }

        /// <summary>
        /// World vertical scale of the zombie with a floor of 0.01; rise, sink and contact
        /// distances are multiplied by it.
        /// </summary>
        private float Unit => Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.y));

        private void Update()
        {
            if (Retreating)
            {
                retreatTime += Time.deltaTime;
                // Sinks 2.5 units over 2 seconds on a smoothstep curve, then the object destroys
                // itself.
                transform.position = retreatStart - Vector3.up * (2.5f * Unit * Mathf.SmoothStep(0, 1, retreatTime / 2));
                if (retreatTime >= 2) Destroy(gameObject);
                return;
            }
            // Each zombie retreats by itself once the weather is gone, disabled or no longer
            // horde, even if Changed never reached it.
            if (!weather || weather.Current != WeatherKind.Horde || !weather.isActiveAndEnabled) { Retreat(); return; }
            // Corpses stay where they are, and their collisions with the rover are restored once
            // they are clear of the hull.
            if (Actor.IsDead)
            {
                emerging = false;
                RestoreCorpseCollisions();
                return;
            }
            if (emerging)
            {
                riseTime += Time.deltaTime;
                // Rises over 1.2 s: at 0.6 s smoothstep gives 0.5, so the body sits 0.9 units
                // below the surface.
                transform.position = surface - Vector3.up * (1.8f * Unit * (1f - Mathf.SmoothStep(0, 1, riseTime / 1.2f)));
                if (riseTime >= 1.2f)
                {
                    emerging = false; motor.enabled = true; Actor.enabled = true;
                    // Only the motor's collision with the rover comes back at this point; the
                    // other suit colliders keep ignoring the rover until the body becomes a
                    // corpse.
                    foreach (Collider part in roverColliders) if (part) Physics.IgnoreCollision(motor, part, false);
                }
            }
            // The actor is frozen while the rover has no signal or is within 2 of the base
            // footprint.
            if (!emerging && !Actor.IsDead) Actor.enabled = link && link.state && link.state.HasSignal && !weather.IsBaseFootprint(link.robot.position, 2f);
        }

        /// <summary>
        /// Contact counts when the hull overlaps the zombie now or sweeps through it during this
        /// step. At ram speed the zombie is run over and the rover slowed; below it, contact
        /// damages energy and pushes the zombie aside.
        /// </summary>
        private void FixedUpdate()
        {
            if (!hull || !link || !link.Drive || !Actor) return;
            Vector3 center = hull.bounds.center;
            Vector3 previous = previousHullCenter;
            // Stored before any early return, so the next sweep always starts from this step's
            // hull position.
            previousHullCenter = center;
            if (poseVersion != link.Drive.PoseVersion) { poseVersion = link.Drive.PoseVersion; return; }
            if (emerging || Retreating || Actor.IsDead || weather.Current != WeatherKind.Horde || Interactions.GameSettingsMenu.BlockGameplayInput || Interactions.DeveloperConsole.BlockGameplayInput) return;
            Rigidbody body = link.Drive.Body;
            Vector3 velocity = body ? body.linearVelocity : Vector3.zero;
            float speed = Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude;
            Vector3 victim = transform.TransformPoint(motor.center);
            float lateralRadius = motor.radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.z));
            // Half the scaled height minus the radius gives the capsule's core half-length: a
            // radius of 0.3 and height 1.8 give 0.6.
            float verticalReach = Mathf.Max(0f, motor.height * Unit * 0.5f - lateralRadius);
            Vector3 nearest = hull.ClosestPoint(victim);
            // The nearest hull height is clamped onto the capsule core, so a hull point 2 units
            // above the centre is tested at 0.6.
            Vector3 expected = victim + Vector3.up * Mathf.Clamp(nearest.y - victim.y, -verticalReach, verticalReach);
            float contactDistance = lateralRadius + motor.skinWidth * Unit + 0.04f * Unit;
            // Overlap means the hull lies within radius plus skin width plus 0.04, all scaled, of
            // that core point.
            bool overlapping = (hull.ClosestPoint(expected) - expected).sqrMagnitude <= contactDistance * contactDistance;
            // The zombie's bounds are grown by the hull's full size, so a ray through the hull
            // centre hits them exactly when the hull box would touch the zombie's bounds.
            Bounds sweptBounds = new(motor.bounds.center, motor.bounds.size + 2f * hull.bounds.extents);
            // The path runs from the last centre to the current one plus one step of velocity
            // ahead; crossing needs the ray's entry distance to lie within that length.
            Vector3 displacement = center + velocity * Time.fixedDeltaTime - previous;
            bool crossing = displacement.sqrMagnitude > .0001f && sweptBounds.IntersectRay(new Ray(previous, displacement.normalized), out float entry) && entry <= displacement.magnitude;
            if (!overlapping && !crossing) return;
            // At most one bang every 0.6 s, and only while the rover or the zombie is moving. The
            // level runs from 0.3 at rest to 1 at speed 10 and above: speed 5 gives 0.65.
            if (Time.time >= nextBump && (speed > .15f || motor.velocity.magnitude > .5f)) { nextBump = Time.time + .6f; Audio.GameAudio.At(Audio.Sound.ZombieBang, hull.ClosestPoint(victim), Mathf.Lerp(.3f, 1f, Mathf.Clamp01(speed / 10))); }
            if (speed >= weather.hordeRamSpeed)
            {
                if (Actor.RunOver(hull.ClosestPoint(motor.bounds.center), velocity.normalized, velocity) && body && !body.isKinematic)
                {
                    // Removes a mass-dependent share of the rover's horizontal velocity: mass 300
                    // gives 65 / 365 ≈ 0.18, while 2000 would give 0.03 and is raised to the 0.06
                    // floor.
                    float resistance = Mathf.Clamp(65f / Mathf.Max(1f, body.mass + 65f), .06f, .22f);
                    body.AddForce(-Vector3.ProjectOnPlane(velocity, Vector3.up) * resistance, ForceMode.VelocityChange);
                }
                return;
            }
            // Damage comes at most once per attack interval, and only while the actor is enabled,
            // so a frozen zombie does no harm.
            if (overlapping && Actor.enabled && Time.time >= nextHit) { nextHit = Time.time + Actor.attackInterval; link.state.ApplyEnergyDamage(weather.hordeContactDamage); link.GetComponent<Scavenger.ScavengerFeedHud>()?.Notify(Loc.T("HORDE CONTACT [ENERGY LOST]")); }
            // Push direction falls back from away-from-nearest-hull-point, to
            // away-from-hull-centre, to the rover's heading whenever the previous choice is nearly
            // zero.
            Vector3 pushAway = Vector3.ProjectOnPlane(victim - nearest, Vector3.up);
            if (pushAway.sqrMagnitude < .001f) pushAway = Vector3.ProjectOnPlane(victim - center, Vector3.up);
            if (pushAway.sqrMagnitude < .001f) pushAway = link.Drive.Heading;
            pushAway.Normalize();
            // Distance asked for this step: speed 4 with a fixed step of 0.02 gives max(0.5, 5.2)
            // × 0.02 = 0.104, assuming a unit scale.
            float request = Mathf.Max(Unit * .5f, speed * 1.3f) * Time.fixedDeltaTime;
            // When the push returns less than 35% of the request, the zombie tries sideways, first
            // toward the side it already sits on and then the other way.
            if (Actor.PushByVehicle(pushAway, request) < request * .35f)
            {
                Vector3 lateral = Vector3.Cross(Vector3.up, pushAway);
                float direction = Vector3.Dot(victim - center, lateral) >= 0 ? 1 : -1;
                if (Actor.PushByVehicle(lateral * direction, request) < request * .35f)
                    Actor.PushByVehicle(-lateral * direction, request);
            }
        }

        /// <summary>
        /// Waits 0.15 s of checks after death, then retries each frame until no enabled suit
        /// collider penetrates the hull. It re-enables collisions only then, so the corpse never
        /// pops out of the rover.
        /// </summary>
        private void RestoreCorpseCollisions()
        {
            if (corpseCollisionRestored || !hull) return;
            corpseAge += Time.deltaTime;
            if (corpseAge < .15f) return;
            foreach (Collider own in suitColliders)
                if (own && own != motor && own.enabled && Physics.ComputePenetration(own, own.transform.position, own.transform.rotation, hull, hull.transform.position, hull.transform.rotation, out _, out _)) return;
            foreach (Collider own in suitColliders) if (own && own != motor) foreach (Collider part in roverColliders) if (part) Physics.IgnoreCollision(own, part, false);
            corpseCollisionRestored = true;
        }

        /// <summary>
        /// Ignores repeat calls. Disabling colliders and making rigidbodies kinematic without
        /// gravity keeps physics from fighting the scripted sinking in Update.
        /// </summary>
        public void Retreat()
        {
            if (Retreating || !Actor) return;
            Retreating = true; retreatStart = transform.position; retreatTime = 0; Actor.enabled = false;
            if (motor) motor.enabled = false;
            foreach (Collider part in GetComponentsInChildren<Collider>()) part.enabled = false;
            foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>()) { body.isKinematic = true; body.useGravity = false; }
        }
    }
}
