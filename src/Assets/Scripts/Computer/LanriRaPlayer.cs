/*
 * Runs the first-person side of a desktop shooter minigame. LanriRaContent holds tuning and
 * assets, and LanriRaArena marks spawns, bounds and navigation data. LanriRaPlayer moves, aims and
 * shoots through a camera that draws into a RenderTexture, and LanriRaPursuit steers chasers along
 * a navmesh path. Initialize must run first, since Update returns while the controller or camera
 * is missing. Shots raycast only layer 30, where the pistol copy is moved, and the copy's
 * materials are destroyed with the player.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using MoonThemedGame.Repair;

namespace MoonThemedGame.Computer
{
    public sealed class LanriRaArena : MonoBehaviour { public Transform playerSpawn; public Bounds playableBounds; public Transform[] zombieSpawns = new Transform[0]; public NavMeshData navigation; }
    public sealed class LanriRaCamera : MonoBehaviour {}
    [CreateAssetMenu(menuName = "Moon Game/LanriRa")]
    public sealed class LanriRaContent : ScriptableObject
    {
        public string Title { get { return Loc.Russian ? "Безумные Космонавты" : "LanriRa"; } }
        public string Description { get { return Loc.Russian ? "Выживи среди волн заражённых. +3 CR за волну." : "Survive waves of infected cosmonauts. +3 CR per wave."; } }
        [Min(0)] public int price = 10, waveReward = 3, retryDelaySeconds = 180;
        [Min(1)] public int startingHealth = 100, contactDamage = 20, firstWaveCount = 3, addedPerWave = 2, maximumAlive = 8;
        [Min(0.2f)] public float spawnInterval = 1.1f;
        public GameObject arenaPrefab, zombiePrefab, pistolPrefab; public VectorImage desktopIcon, healthIcon; public Material zombieMaterial;
    }
    [RequireComponent(typeof(CharacterController))]
    public sealed class LanriRaPlayer : MonoBehaviour
    {
        public LanriRaApp game; public Camera view; public int Ammo { get; private set; } = 8; public int ShotsFired { get; private set; }
        CharacterController motor; Transform weapon, muzzle, slide; Material fx, impact, brass; AnimationClip reload; float pitch, vertical, nextShot, reloadTime, recoil;
        public bool Reloading { get { return reloadTime > 0; } }
        public void Initialize(LanriRaApp app, RenderTexture texture)
        {
            // Sizes the capsule for a 1.8 m tall body whose feet sit at the object's origin, since
            // the center is half the height up.
            game = app; motor = GetComponent<CharacterController>(); Audio.GameAudio.Footsteps(gameObject, true); motor.height = 1.8f; motor.radius = .28f; motor.center = Vector3.up * .9f; motor.stepOffset = .25f;
            var cameraObject = new GameObject("LanriRa / camera"); cameraObject.transform.SetParent(transform, false); cameraObject.transform.localPosition = Vector3.up * 1.65f;
            // The camera draws only into the given texture, with a low depth so it renders before
            // other cameras.
            view = cameraObject.AddComponent<Camera>(); view.fieldOfView = 74; view.nearClipPlane = .035f; view.farClipPlane = 140; view.targetTexture = texture; view.depth = -20; view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(.025f, .035f, .04f); cameraObject.AddComponent<LanriRaCamera>();
            if (app.content.pistolPrefab)
            {
                var instance = Object.Instantiate(app.content.pistolPrefab, cameraObject.transform, false); instance.name = "Pistol / PC game"; weapon = instance.transform; weapon.localPosition = new Vector3(.17f, -.19f, .42f); weapon.localRotation = Quaternion.identity;
                // Takes muzzle, slide, effect materials and reload clip from the prefab's
                // PlayerPistol, then disables and destroys that component.
                var source = instance.GetComponent<PlayerPistol>(); if (source) { muzzle = source.muzzle; slide = source.slide; fx = source.effectMaterial; impact = source.impactMaterial; brass = source.casingMaterial; reload = source.reloadClip; source.enabled = false; Object.Destroy(source); }
                foreach (var item in instance.GetComponentsInChildren<Collider>()) { item.enabled = false; Object.Destroy(item); }
                foreach (var item in instance.GetComponentsInChildren<Rigidbody>()) { item.isKinematic = true; Object.Destroy(item); }
                foreach (var item in instance.GetComponentsInChildren<Animation>()) item.enabled = false;
                foreach (var item in instance.GetComponentsInChildren<Transform>()) item.gameObject.layer = 30;
                foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
                {
                    var materials = renderer.sharedMaterials;
                    // Each slot gets a fresh Lit material carrying over base map and colour; the
                    // copies are kept in the materials list so OnDestroy can free them.
                    for (int index = 0; index < materials.Length; index++) { var original = materials[index]; var copy = new Material(Shader.Find("Universal Render Pipeline/Lit")); if (original && original.HasProperty("_BaseMap")) copy.SetTexture("_BaseMap", original.GetTexture("_BaseMap")); if (original && original.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", original.GetColor("_BaseColor")); copy.SetFloat("_Metallic", .25f); copy.SetFloat("_Smoothness", .35f); this.materials.Add(copy); materials[index] = copy; }
                    renderer.sharedMaterials = materials;
                }
            }
        }
        readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
        void Update()
        {
            if (!game || !game.GameplayActive || !motor || !view) return;
            float deltaTime = Time.deltaTime; var mouse = Mouse.current;
            // Pitch is clamped to ±80 degrees; yaw turns the whole body so movement follows the
            // view.
            if (mouse != null) { Vector2 look = mouse.delta.ReadValue() * Interactions.ComfortSettings.HumanSensitivity; transform.Rotate(Vector3.up, look.x * .11f); pitch = Mathf.Clamp(pitch - look.y * .11f, -80, 80); } view.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
            // At 60 fps, 1 - e^(-0.2) ≈ 0.18 of the gap to 52 or 74 degrees closes each frame.
            bool aiming = mouse != null && mouse.rightButton.isPressed; view.fieldOfView = Mathf.Lerp(view.fieldOfView, aiming ? 52 : 74, 1 - Mathf.Exp(-deltaTime * 12));
            Vector2 keys = Interactions.GameControls.Movement;
            // While grounded and not rising, a small -2 keeps the controller pressed to the floor;
            // otherwise gravity of 18 units/s² accumulates.
            vertical = motor.isGrounded && vertical < 0 ? -2 : vertical - 18 * deltaTime;
            if (motor.isGrounded && Interactions.GameControls.Pressed(Interactions.GameCommand.Jump)) vertical = 5.5f;
            // Sprint moves at 5.2 instead of 3.6 units per second; dropping 8 below the arena
            // floor deals the player's whole health as damage.
            Vector3 direction = (transform.right * keys.x + transform.forward * keys.y) * (Interactions.GameControls.Held(Interactions.GameCommand.Sprint) ? 5.2f : 3.6f); motor.Move((direction + Vector3.up * vertical) * deltaTime); if (transform.position.y < game.ArenaFloor - 8) game.TakeDamage(game.Health);
            if (reloadTime > 0)
            {
                reloadTime = Mathf.Max(0, reloadTime - deltaTime);
                // reloadTime counts down from 2.2, so progress 1 - t/2.2 maps the clip onto the
                // reload; at 1.1 s left it samples the clip's midpoint.
                if (reload && weapon) reload.SampleAnimation(weapon.gameObject, (1 - reloadTime / 2.2f) * reload.length);
                // The Max above lets the timer land exactly on zero, which refills the magazine
                // and resets the pose to the clip's start.
                if (reloadTime == 0) { Ammo = 8; if (reload && weapon) reload.SampleAnimation(weapon.gameObject, 0); }
            }
            if (Interactions.GameControls.Pressed(Interactions.GameCommand.Reload)) Reload();
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) Fire();
            recoil = Mathf.MoveTowards(recoil, 0, deltaTime * 35); if (weapon) { weapon.localPosition = Vector3.Lerp(weapon.localPosition, aiming ? new Vector3(0, -.13f, .4f) : new Vector3(.17f, -.19f, .42f), 1 - Mathf.Exp(-deltaTime * 12)); weapon.localRotation = Quaternion.Euler(-recoil, 0, recoil * .2f); }
        }
        /// <summary>
        /// Returns false when a reload is under way or the magazine is already full at 8, so
        /// repeated presses do not restart the timer.
        /// </summary>
        public bool Reload() { if (!game || !game.GameplayActive || Reloading || Ammo == 8) return false; reloadTime = 2.2f; Audio.GameAudio.Ui(Audio.Sound.GameReload); return true; }
        public bool Fire()
        {
            // Shots are limited to one every 0.19 s and need FireInputReady from the game as well
            // as a loaded, non-reloading pistol.
            if (!game || !game.GameplayActive || !game.FireInputReady || !view || Reloading || Ammo <= 0 || Time.time < nextShot) return false;
            nextShot = Time.time + .19f; Ammo--; ShotsFired++; Audio.GameAudio.Ui(Audio.Sound.GameShot); Vector3 direction = view.transform.forward;
            var hits = Physics.RaycastAll(view.transform.position, direction, 100, 1 << 30, QueryTriggerInteraction.Ignore);
            RaycastHit closest = default; bool any = false;
            // Keeps the nearest hit, skipping anything under the player and a zombie's
            // CharacterController capsule so its hit zones receive the ray instead.
            foreach (var hit in hits) { if (hit.transform.IsChildOf(transform) || (hit.collider is CharacterController && hit.collider.GetComponent<ZombieActor>())) continue; if (!any || hit.distance < closest.distance) { closest = hit; any = true; } }
            // When a ZombieHitZone accepts the hit it handles the result; otherwise a loose
            // rigidbody gets a push and a generic impact effect is drawn.
            if (any) { var zone = closest.collider.GetComponent<ZombieHitZone>(); if (!zone || !zone.Hit(34, closest.point, closest.normal, direction)) { if (closest.rigidbody && !closest.rigidbody.isKinematic) closest.rigidbody.AddForceAtPosition(direction * 5, closest.point, ForceMode.Impulse); PistolEffects.Impact(closest, 1, fx, impact, direction); } }
            PistolEffects.Shot(muzzle ? muzzle.position : view.transform.position + direction * .4f, view.transform.rotation, 1, fx, brass);
            // Recoil adds 8 up to a cap of 16 and decays 35 per second in Update, while the view
            // kicks up 1.8 degrees within the pitch limit.
            recoil = Mathf.Min(16, recoil + 8); pitch = Mathf.Max(-80, pitch - 1.8f); return true;
        }
        void OnDestroy() { foreach (var item in materials) if (item) Destroy(item); }
    }
    public sealed class LanriRaPursuit : MonoBehaviour
    {
        public Transform target; NavMeshPath path; Vector3[] corners = System.Array.Empty<Vector3>(); float nextPath;
        public Vector3 Waypoint()
        {
            if (!target) return transform.position;
            if (path == null) path = new NavMeshPath();
            // Replans at most every 0.55 s; if either end is not within 1 unit of the navmesh, the
            // previous corners stay in use.
            if (Time.time >= nextPath) { nextPath = Time.time + .55f; if (NavMesh.SamplePosition(transform.position, out var start, 1, NavMesh.AllAreas) && NavMesh.SamplePosition(target.position, out var end, 1, NavMesh.AllAreas)) { NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path); corners = path.corners ?? System.Array.Empty<Vector3>(); } }
            // Corner 0 is the start, so it returns the first later corner more than 0.5
            // horizontally away, falling back to the target itself.
            for (int index = 1; index < corners.Length; index++) if (Vector3.ProjectOnPlane(corners[index] - transform.position, Vector3.up).magnitude > .5f) return corners[index];
            return target.position;
        }
    }
}
