/*
 * A carried first-person pistol whose Carry step reads the mouse and the reload key, eases aiming,
 * turns view rotation into sway, lets recoil decay, checks for a wall just ahead of the hand,
 * advances any reload, poses the weapon relative to the hand and finally tries to fire. A shot
 * picks its aim point with a spread ray from the hand, then traces again from the muzzle to that
 * point so geometry between them catches it. The hit then goes to a zombie hit zone, a lamp or a
 * prop, or else gets a generic impact. A reload samples an animation clip over time and plays
 * three sound cues at set fractions of its progress. Picking up and putting away reset the draw
 * delay, the recoil and the reload pose.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// The high execution order runs this component's callbacks after those with lower order
    /// values, such as the default of 0.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(4000)]
    public sealed class PlayerPistol : RepairCarryable
    {
        public const int MagazineSize = 8;
        public const float ReloadSeconds = 2.8f;
        [Range(0.5f, 2f)] public float reloadPlaybackSpeed = 1f;
        /// <summary>
        /// The three stage points are fractions of ReloadProgress, checked in turn as out, in, then
        /// slide, so they are expected in increasing order.
        /// </summary>
        [Range(0f, 1f)] public float magazineOutPoint = .16f;
        [Range(0f, 1f)] public float magazineInPoint = .66f;
        [Range(0f, 1f)] public float slidePoint = .84f;
        public Transform muzzle, frontSight, rearSight, rightGrip, leftGrip, magazine, slide;
        public Material effectMaterial, impactMaterial, casingMaterial;
        [Header("Recoil")] public Vector2 hipCameraKick = new(2.3f, 3.2f);
        public Vector2 aimCameraKick = new(1.8f, 2.6f);
        [Range(1, 25)] public float muzzleKick = 12f;
        [Range(.04f, .4f)] public float recoilReturnTime = .16f;
        [Header("Editable reload animation")] public Transform reloadMotion; public AnimationClip reloadClip, emptyReloadClip;
        [Header("One-handed grip")] public Vector3 rightHandAngles = new(15f, 0, 0);
        [Min(.1f)] public float shotInterval = .17f; [Min(1)] public float range = 250f, bulletDamage = 34f;
        [Header("Optional audio (empty by default)")] public AudioClip shotSound, emptySound, magazineOutSound, magazineInSound, slideSound;
        public int Ammo { get; private set; } = MagazineSize;
        public bool IsReloading { get; private set; }
        public float AimAmount { get; private set; }
        /// <summary>
        /// Obstruction is 0 at a distance of .85 × Scale and 1 at .35 × Scale, so the .25 threshold
        /// means a wall closer than .725 × Scale.
        /// </summary>
        public bool IsObstructed => obstruction > .25f;
        public RaycastHit LastHit { get; private set; }
        public bool HitSomething { get; private set; }
        public int ShotsFired { get; private set; }
        public Vector3 RightGrip => rightGrip ? rightGrip.position : transform.position;
        public Quaternion RightHandRotation => (rightGrip ? rightGrip.rotation : transform.rotation) * Quaternion.Euler(rightHandAngles);
        /// <summary>
        /// This is non-null only mid-reload, between 7% and 82% progress, and only if a magazine is
        /// set; the target sits .015 × Scale along the grip's negative right axis from the
        /// magazine.
        /// </summary>
        public Vector3? LeftHandTarget => IsReloading && ReloadProgress > .07f && ReloadProgress < .82f && magazine ?
            magazine.position - (rightGrip ? rightGrip.right : transform.right) * (.015f * PlayerBody.Scale) : null;
        /// <summary>
        /// This is real time, meaning clip length over playback speed, with the speed floored at
        /// .1; a 2.8 s clip at speed 2 takes 1.4 s.
        /// </summary>
        public float ReloadDuration => (activeReload ? activeReload.length : ReloadSeconds) / Mathf.Max(.1f, reloadPlaybackSpeed);
        /// <summary>
        /// reloadTime already includes the playback speed, so it is divided by the unscaled clip
        /// length; without a clip it falls back to ReloadSeconds.
        /// </summary>
        public float ReloadProgress => Mathf.Clamp01(reloadTime / (activeReload ? Mathf.Max(.1f, activeReload.length) : ReloadSeconds));
        /// <summary>
        /// True only while the current carried item is a PlayerPistol that passes CanOperate.
        /// </summary>
        public static bool LeanControlsActive => Current is PlayerPistol p && p.CanOperate;
        public static bool InteractionModifierHeld => Keyboard.current != null && (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed);
        /// <summary>
        /// kick holds recoil as Euler-style degrees (x muzzle-up, y yaw, z roll) and decays toward
        /// zero; sway comes from how fast the view turns.
        /// </summary>
        AudioSource sound; AnimationClip activeReload; Vector3 magazineRest, slideRest, kick, kickVelocity; Quaternion magazineRotation;
        /// <summary>
        /// drawUntil is the end of the short draw delay after pickup, during which both reload and
        /// fire are refused.
        /// </summary>
        FirstPersonController player; FirstPersonCameraEffects cameraEffects; Vector2 sway; Quaternion lastView; float reloadTime, nextShot, obstruction; float drawUntil; int reloadStage;
        /// <summary>
        /// This is the hip position relative to the hand, in units that PoseWeapon multiplies by
        /// PlayerBody.Scale.
        /// </summary>
        protected override Vector3 HoldOffset => new(.18f, -.16f, .45f);
        public override string Prompt => Loc.T("[E] Take pistol");

        protected override void Awake()
        {
            base.Awake(); body.mass = .8f;
            // Rest poses are captured once so ResetReloadPose can undo whatever the sampled reload
            // clips leave on the magazine and slide.
            if (magazine) magazineRest = magazine.localPosition; if (magazine) magazineRotation = magazine.localRotation; if (slide) slideRest = slide.localPosition;
            // Reload clips are posed by hand through SampleAnimation, so the Animation component
            // is switched off to keep it from driving them as well.
            Animation anim = GetComponent<Animation>(); if (anim) anim.enabled = false;
            sound = gameObject.AddComponent<AudioSource>(); sound.playOnAwake = false; sound.spatialBlend = .8f; sound.minDistance = 1f; sound.maxDistance = 45f; sound.dopplerLevel = 0f; sound.rolloffMode = AudioRolloffMode.Logarithmic; GameAudio.Route(sound);
        }

        protected override void OnPickedUp()
        {
            player = hand ? hand.GetComponentInParent<FirstPersonController>() : null;
            cameraEffects = hand ? hand.GetComponentInParent<FirstPersonCameraEffects>() : null;
            if (hand) lastView = hand.transform.rotation;
            drawUntil = Time.time + .22f;
            // Max keeps a later pending cooldown, so a quick re-draw cannot shorten the fire
            // delay.
            nextShot = Mathf.Max(nextShot, drawUntil);
            sway = Vector2.zero; kick = Vector3.zero; kickVelocity = Vector3.zero;
        }

        protected override void OnPutAway()
        {
            // Putting the pistol away mid-reload cancels it without refilling, so Ammo keeps its
            // pre-reload count.
            IsReloading = false; AimAmount = 0; reloadTime = 0; reloadStage = 0; kick = Vector3.zero; kickVelocity = Vector3.zero;
            ResetReloadPose();
            if (cameraEffects) cameraEffects.ResetWeaponMotion();
        }
        /// <summary>
        /// Besides being held, every gameplay action needs the cursor locked and time running, so a
        /// pause or an open menu blocks input.
        /// </summary>
        bool CanOperate => IsCarried && hand && hand.isActiveAndEnabled && player && player.isActiveAndEnabled && !GameSettingsMenu.BlockGameplayInput && !PlayerBody.BeltOpen && !GameControls.Held(GameCommand.Toolbox) && Cursor.lockState == CursorLockMode.Locked && Time.timeScale > 0f;

        protected override void Carry()
        {
            if (!CanOperate) return;
            Mouse mouse = Mouse.current;
            bool wantsAim = mouse != null && mouse.rightButton.isPressed && !IsReloading;
            // Full aim is reached in .18 s, and starting a reload eases it back to hip.
            AimAmount = Mathf.MoveTowards(AimAmount, wantsAim ? 1 : 0, Time.deltaTime / .18f);
            Quaternion delta = Quaternion.Inverse(lastView) * hand.transform.rotation; lastView = hand.transform.rotation;
            // DeltaAngle turns Euler values such as 350° into -10°, giving a signed per-frame
            // turn.
            Vector2 rotationDelta = new(Mathf.DeltaAngle(0, delta.eulerAngles.y), Mathf.DeltaAngle(0, delta.eulerAngles.x));
            // The smoothing factor does not depend on frame rate, and the target is clamped to
            // magnitude 5; a 1° yaw turn in one frame aims for a sway of 2.5.
            sway = Vector2.Lerp(sway, Vector2.ClampMagnitude(rotationDelta * 2.5f, 5f), 1 - Mathf.Exp(-Time.deltaTime * 12f));
            kick = Vector3.SmoothDamp(kick, Vector3.zero, ref kickVelocity, recoilReturnTime, Mathf.Infinity, Time.deltaTime);
            float hitDistance = range * PlayerBody.Scale;
            if (Raycast(hand.transform.position, hand.transform.forward, 1.1f * PlayerBody.Scale, out RaycastHit obstacle)) hitDistance = obstacle.distance;
            // With nothing within the probe range, hitDistance stays at the full range and
            // obstruction is 0; a wall at .6 × Scale gives .5.
            obstruction = Mathf.InverseLerp(.85f * PlayerBody.Scale, .35f * PlayerBody.Scale, hitDistance);
            if (GameControls.Pressed(GameCommand.Reload)) BeginReload();
            // PoseWeapon is outside the if and runs on every operable Carry; firing comes after it
            // so the muzzle position is current.
            if (IsReloading) UpdateReload(Time.deltaTime); PoseWeapon();
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) TryFire();
        }

        void PoseWeapon()
        {
            float aim = Mathf.SmoothStep(0, 1, AimAmount);
            Vector3 rear = rearSight ? rearSight.localPosition : new Vector3(0, .075f, 0);
            // Aiming shifts the pistol by the negated rear-sight offset so the sight moves toward
            // the hand's forward line.
            Vector3 aiming = Vector3.Lerp(HoldOffset, new Vector3(-rear.x, -rear.y, .45f), aim);
            float speed = player ? new Vector2(player.GetComponent<CharacterController>().velocity.x, player.GetComponent<CharacterController>().velocity.z).magnitude / PlayerBody.Scale : 0;
            // Bob reaches full strength at a horizontal speed of 5 scaled units per second and
            // drops to 15% when fully aimed.
            float bob = Mathf.Clamp01(speed / 5f) * (1 - aim * .85f); aiming += new Vector3(Mathf.Sin(Time.time * 8) * .009f, Mathf.Sin(Time.time * 16) * .006f, 0) * bob;
            aiming += new Vector3(Mathf.Sin(Time.time * 1.4f) * .001f, Mathf.Sin(Time.time * 1.9f) * .001f, -kick.x * .004f);
            aiming += new Vector3(0, -.09f, -.13f) * obstruction;
            // Obstruction also pitches the pistol by up to 30°, matching the pull down and back on
            // the line above.
            Vector3 recoil = new(-kick.x + sway.y * (1 - aim * .85f) + obstruction * 30f, -sway.x * (1 - aim * .85f) + kick.y, kick.z);
            transform.SetPositionAndRotation(hand.transform.position + hand.transform.rotation * (aiming * PlayerBody.Scale), hand.transform.rotation * Quaternion.Euler(recoil));
            // An empty pistol holds the slide .024 back; otherwise the slide follows kick.x and
            // reaches .026 at a kick of 5 or more.
            if (slide && !IsReloading) slide.localPosition = slideRest + Vector3.back * (Ammo == 0 ? .024f : Mathf.Clamp01(kick.x / 5f) * .026f);
        }

        public bool BeginReload()
        {
            if (!CanOperate || IsReloading || Ammo == MagazineSize || Time.time < drawUntil) return false;
            // The empty-reload clip is used only at zero ammo and only if assigned; with no usable
            // clip the reload is refused.
            activeReload = Ammo == 0 && emptyReloadClip ? emptyReloadClip : reloadClip;
            if (!activeReload) return false;
            IsReloading = true; reloadTime = 0; reloadStage = 0;
            // A generic reload sound plays only when none of the three stage clips is assigned, so
            // the two never overlap.
            if (!magazineOutSound && !magazineInSound && !slideSound) GameAudio.At(Sound.GunReload, transform.position, 1);
            // Sampling at time 0 snaps the parts into the clip's first pose right away.
            activeReload.SampleAnimation(gameObject, 0f);
            return true;
        }

        void UpdateReload(float dt)
        {
            reloadTime += dt * Mathf.Max(.1f, reloadPlaybackSpeed);
            float progress = ReloadProgress;
            // The while loop lets a long frame pass several stage points at once; jumping from .1
            // to .7 triggers both the magazine-out and magazine-in cues.
            while (reloadStage < 3 && progress >= (reloadStage == 0 ? magazineOutPoint : reloadStage == 1 ? magazineInPoint : slidePoint))
            {
                reloadStage++;
                Play(reloadStage == 1 ? magazineOutSound : reloadStage == 2 ? magazineInSound : slideSound, .6f);
            }
            activeReload.SampleAnimation(gameObject, Mathf.Min(reloadTime, activeReload.length));
            if (reloadTime < activeReload.length) return;
            // Finishing always refills to a full magazine, then allows a shot .12 s later.
            Ammo = MagazineSize; IsReloading = false; ResetReloadPose(); nextShot = Time.time + .12f;
        }

        void ResetReloadPose()
        {
            if (reloadMotion) reloadMotion.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            if (magazine) magazine.SetLocalPositionAndRotation(magazineRest, magazineRotation);
            if (slide) slide.localPosition = slideRest;
        }

        public bool TryFire()
        {
            // The cooldown is set before the ammo check, so dry-fire clicks are rate-limited too.
            if (!CanOperate || IsReloading || Time.time < nextShot || IsObstructed) return false; nextShot = Time.time + shotInterval;
            if (Ammo == 0) { Play(emptySound, .5f); return false; }
            Vector3 origin = muzzle ? muzzle.position : transform.position;
            Vector3 eye = origin - hand.transform.position;
            // Something between the eye and the muzzle cancels the shot; the cooldown is already
            // spent but no ammo is used.
            if (Raycast(hand.transform.position, eye.normalized, eye.magnitude, out RaycastHit obstacle)) return false;
            Vector3 direction = hand.transform.forward;
            float movement = player.GetComponent<CharacterController>().velocity.magnitude / PlayerBody.Scale;
            // Spread in degrees is .85 at hip and .035 when aimed, plus up to 1.1 or .2 for
            // movement at 6 scaled units per second or more; fully aimed at that speed gives
            // .235°.
            float spread = Mathf.Lerp(.85f, .035f, AimAmount) + Mathf.Clamp01(movement / 6f) * Mathf.Lerp(1.1f, .2f, AimAmount);
            // Scaling the unit disc by tan(spread) gives a sideways offset at unit distance, which
            // bends the forward direction by at most the spread angle.
            Vector2 cone = Random.insideUnitCircle * Mathf.Tan(spread * Mathf.Deg2Rad);
            direction = (direction + hand.transform.right * cone.x + hand.transform.up * cone.y).normalized;
            Vector3 destination = hand.transform.position + direction * range * PlayerBody.Scale;
            if (Raycast(hand.transform.position, direction, range * PlayerBody.Scale, out RaycastHit aim)) destination = aim.point;
            Vector3 travel = destination - origin;
            // This second trace runs from the muzzle to the aimed point, so walls near the gun
            // block the shot; the small extra length makes sure the aimed surface itself is
            // reached.
            HitSomething = Raycast(origin, travel.normalized, travel.magnitude + .02f * PlayerBody.Scale, out RaycastHit hit);
            LastHit = hit; Ammo--; ShotsFired++;
            if (HitSomething)
            {
                ZombieHitZone zone = hit.collider.GetComponent<ZombieHitZone>();
                bool hurt = zone && zone.Hit(bulletDamage, hit.point, hit.normal, travel.normalized);
                BreakableLamp lamp = hit.collider.GetComponentInParent<BreakableLamp>();
                bool broke = lamp && lamp.TryBreak(hit, new Ray(origin, travel.normalized), PlayerBody.Scale, effectMaterial);
                HeldProp prop = hit.collider.GetComponentInParent<HeldProp>();
                // A generic push and impact effect apply only when no zombie, lamp or prop handler
                // took the hit.
                if (!(prop && prop.ReactToPistolHit(travel.normalized, effectMaterial)) && !hurt && !broke)
                {
                    if (hit.rigidbody && !hit.rigidbody.isKinematic) hit.rigidbody.AddForceAtPosition(travel.normalized * (5f * PlayerBody.Scale), hit.point, ForceMode.Impulse);
                    PistolEffects.Impact(hit, PlayerBody.Scale, effectMaterial, impactMaterial, travel.normalized);
                }
            }
            PistolEffects.Shot(origin, transform.rotation, PlayerBody.Scale, effectMaterial, casingMaterial);
            GameAudio.PistolShot(shotSound, origin);
            kick += new Vector3(muzzleKick * Mathf.Lerp(1, .85f, AimAmount), Random.Range(-1.6f, 1.6f), Random.Range(-3f, 3f));
            // Vector3.Min only caps each axis from above (24, 8, 8), and clearing the velocity
            // restarts the SmoothDamp return from the new kick.
            kick = Vector3.Min(kick, new Vector3(24, 8, 8)); kickVelocity = Vector3.zero;
            Vector2 viewKick = Vector2.Lerp(hipCameraKick, aimCameraKick, AimAmount);
            player.AddViewKick(Random.Range(viewKick.x, viewKick.y), Random.Range(-.55f, .55f));
            if (cameraEffects) cameraEffects.AddWeaponImpulse(Random.Range(-.9f, .9f), .014f * PlayerBody.Scale);
            return true;
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the nearest one is picked by hand; triggers,
        /// zombie CharacterController capsules, the pistol's own children and the player's
        /// hierarchy are skipped.
        /// </summary>
        bool Raycast(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default; float limit = distance; bool found = false;
            foreach (RaycastHit candidate in Physics.RaycastAll(origin, direction, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!(candidate.collider is CharacterController && candidate.collider.GetComponent<ZombieActor>()) && candidate.distance <= limit && !candidate.transform.IsChildOf(transform) && !(player && candidate.transform.IsChildOf(player.transform))) { nearest = candidate; limit = candidate.distance; found = true; }
            return found;
        }

        /// <summary>
        /// Pitch is reset to 1 before each one-shot cue.
        /// </summary>
        void Play(AudioClip clip, float volume) { if (sound && clip) { sound.pitch = 1; sound.PlayOneShot(clip, volume); } }

        protected override void OnGUI()
        {
            if (!CanOperate) return;
            // The status label is chosen in priority order: reloading, then empty, then blocked,
            // then the plain label.
            string status = IsReloading ? Loc.T("RELOADING") : Ammo == 0 ? Loc.T("EMPTY") : IsObstructed ? Loc.T("MUZZLE BLOCKED") : Loc.T("PISTOL");
            InteractionHud.Prompt(Screen.width - 160, Screen.height - 145, status + "  " + Ammo + " / " + MagazineSize, 18, 1f);
            InteractionHud.Footer(Loc.F("[LMB] Fire   [RMB HOLD] Aim   [{0}] Reload", GameControls.Label(GameCommand.Reload)));
            InteractionHud.Prompt(Screen.width / 2f, Screen.height - 120, Loc.F("[{0}/{1}] Lean   [{2}] Interact", GameControls.Label(GameCommand.LeanLeft), GameControls.Label(GameCommand.LeanRight), GameControls.Label(GameCommand.Interact)), 14, 1f);
        }
    }
}
