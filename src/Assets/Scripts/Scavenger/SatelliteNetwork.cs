using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    [Serializable]
    public sealed class Satellite
    {
        public string name;
        [Min(10f)] public float period = 180f;
        [Min(5f)] public float window = 100f;
        public float offset;

        /// <summary>
        /// Mathf.Repeat wraps into [0, period), so each pass repeats every period seconds, shifted
        /// by offset. For example, period 180, offset 30 and time 200 give 50.
        /// </summary>
        private float Cycle(float time) => Mathf.Repeat(time + offset, period);

        /// <summary>
        /// The satellite is in view for the first window seconds of each cycle. With the defaults
        /// that is 100 of every 180 seconds.
        /// </summary>
        public bool InRange(float time) => Cycle(time) < window;

        /// <summary>Seconds until this satellite slips over the horizon, assuming it is in view now.</summary>
        public float TimeLeft(float time) => InRange(time) ? window - Cycle(time) : 0f;

        /// <summary>
        /// For example, with period 180 and a cycle of 150, the satellite rises again in 30
        /// seconds.
        /// </summary>
        public float TimeToReturn(float time) => InRange(time) ? 0f : period - Cycle(time);

        /// <summary>0 at rise, 1 at set.</summary>
        public float WindowProgress(float time) => InRange(time) ? Cycle(time) / window : 0f;

        /// <summary>Angle from overhead, in radians: negative rising, positive setting.</summary>
        public float Angle(float time) => 2 * Mathf.PI * (Cycle(time) - window * 0.5f) / period;

        public float Strength(float time)
        {
            // The strength is 0.85 at rise and set and 1.0 at mid-pass, so it never drops below
            // 0.85 while in range.
            return InRange(time) ? 0.85f + 0.15f * Mathf.Sin(Mathf.PI * Cycle(time) / window) : 0f;
        }

        /// <summary>0-4, for a little signal display.</summary>
        public int Bars(float time)
        {
            // The strength range 0.85 to 1 becomes 3.4 to 4 before rounding up. The clamp keeps
            // any result within 1 to 4 bars while in range.
            return InRange(time) ? Mathf.Clamp(Mathf.CeilToInt(Strength(time) * 4f), 1, 4) : 0;
        }
    }

    /// <summary>
    /// Satellite passes, rival interception and carrier-specific receiver
    /// simulation.
    /// </summary>
    public sealed class SatelliteNetwork : MonoBehaviour
    {
        private static SatelliteNetwork instance;

        public static SatelliteNetwork Instance
        {
            get
            {
                // Unity's bool conversion treats a destroyed component as missing, so a stale
                // reference is looked up again.
                if (instance) return instance;
                instance = FindAnyObjectByType<SatelliteNetwork>();
                // If the scene has none, a new object is created, and its serialized fields keep
                // their defaults.
                if (!instance) instance = new GameObject("Rover Security").AddComponent<SatelliteNetwork>();
                return instance;
            }
        }

        public List<Satellite> satellites;
        /// <summary>Warn the operator this many seconds before the active satellite leaves range.</summary>
        [Tooltip("Warn the operator this many seconds before the active satellite leaves range.")]
        public float leaveWarning;

        /// <summary>Anything this close above the robot's antenna counts as cover.</summary>
        [Tooltip("Anything this close above the robot's antenna counts as cover.")]
        public float skyCheckHeight;
        /// <summary>Share of the signal lost when the sky above is fully covered.</summary>
        [Tooltip("Share of the signal lost when the sky above is fully covered."), Range(0f, 1f)] public float coverPenalty;

        [Header("Rival intercept")]
        public string rivalName;
        [Tooltip("Seconds of connection before the first rival attack (min, max).")]
        public Vector2 rivalFirstAttack;
        [Tooltip("Seconds of connection between later rival attacks (min, max).")]
        public Vector2 rivalInterval;
        public float interceptDuration;
        [Range(0f, 1f)] public float interceptJam;
        /// <summary>Intercept progress the rival gains for each failed carrier lock.</summary>
        [Tooltip("Intercept progress the rival gains for each failed carrier lock."), Range(0f, 1f)]
        public float lockPenalty;
        /// <summary>Seconds without a picture while the receiver retunes after a successful lock.</summary>
        [Tooltip("Seconds without a picture while the receiver retunes after a successful lock.")]
        public float retuneDuration;
        public int hijackCreditLoss;
        [Range(0f, 1f)] public float hijackEnergyFraction;

        [Header("Receiver")]
        public float[] channels;

        public event System.Action<Satellite> Selected
        {
            add { }
            remove { }
        }
        public event System.Action<RivalPhase> RivalChanged;

        public int ActiveIndex { get; private set; }
        /// <summary>
        /// This is null whenever ActiveIndex is outside the list.
        /// </summary>
        public Satellite Active => ActiveIndex >= 0 && ActiveIndex < satellites.Count ? satellites[ActiveIndex] : null;
        public float Clock => Time.time;
        public bool ActiveLeavingSoon => false;
        public RivalPhase Rival { get; private set; }
        /// <summary>Identifies which equipment/link the interception targets.</summary>
        public int RivalTarget => Rival == RivalPhase.None ? -1 : ActiveIndex;
        /// <summary>0 (repelled) to 1 (downlink taken).</summary>
        public float RivalProgress { get; private set; }
        /// <summary>Seconds remaining while a carrier loss is being re-established.</summary>
        public float HopTimeLeft { get; private set; }
        public bool Hopping => HopTimeLeft > 0f;
        public bool RivalOnActive => Rival != RivalPhase.None;
                public float Jam => 1f;

        /// <summary>The carrier currently held by the receiver.</summary>
        public int CarrierChannel { get; private set; }
        /// <summary>Channels blocked by the active intercept. Every other carrier remains usable.</summary>
        public bool[] Jammed { get; private set; } = new bool[0];
        /// <summary>
        /// This buffer holds eight hits per ray. Any hits beyond the eighth are not seen by Cover.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[8];
        // negative means "not timed yet": the first attack uses its own window.
        private float rivalTimer = -1f;

        /// <summary>The scene's blackout pass parks the rival entity here rather than destroying it.</summary>
        public bool RivalPacified { get; private set; }
        /// <summary>
        /// EndRival re-rolls rivalTimer, but TickRival returns early while RivalPacified is set.
        /// Nothing here clears the flag.
        /// </summary>
        public void PacifyRival()
        {
            RivalPacified = true;
            HopTimeLeft = 0f;
            System.Array.Clear(Jammed, 0, Jammed.Length);
            EndRival();
        }
        public bool IsJammed(int channel)
        {
            // This is false with no rival and for any index outside Jammed.
            return Rival != RivalPhase.None && channel >= 0 && channel < Jammed.Length && Jammed[channel];
        }
        /// <summary>Advance the intercept while the robot has a link. Does not touch it if there is none.</summary>
        public void TickRival(bool exposed)
        {
            float delta = Time.deltaTime;
            // The hop countdown keeps running even while the rival is pacified.
            if (HopTimeLeft > 0f) HopTimeLeft = Mathf.Max(0f, HopTimeLeft - delta);
            if (RivalPacified) return;
            // This rolls lazily on the first tick. After any EndRival the timer is positive, so
            // rivalInterval is used from then on.
            if (rivalTimer < 0f) rivalTimer = UnityEngine.Random.Range(rivalFirstAttack.x, rivalFirstAttack.y);
            switch (Rival)
            {
                case RivalPhase.None:
                    // The countdown only advances while the robot is exposed.
                    if (!exposed) break;
                    rivalTimer -= delta;
                    // Progress is reset and the channels jammed before the phase change, so
                    // RivalChanged listeners see the new jam set.
                    if (rivalTimer <= 0f) { RivalProgress = 0f; JamChannels(); SetRival(RivalPhase.Incoming); }
                    break;
                case RivalPhase.Incoming:
                    if (!exposed) break;
                    // Progress rises by 1/interceptDuration per exposed second, with a floor of
                    // 0.1 s against division by zero. For example, 20 s gives 0.05 per second.
                    RivalProgress = Mathf.Min(1f, RivalProgress + delta / Mathf.Max(0.1f, interceptDuration));
                    // Hijacked is raised and then EndRival sets None in the same call, so
                    // listeners get both events and the phase never stays Hijacked.
                    if (RivalProgress >= 1f) { SetRival(RivalPhase.Hijacked); EndRival(); }
                    break;
            }
        }
        private void JamChannels()
        {
            // With fewer than two channels there would be no open channel to hop to, so a
            // four-channel set is used instead.
            if (channels == null || channels.Length < 2) channels = new float[] { 2.15f, 2.3f, 2.45f, 2.6f };
            // This keeps the held carrier valid if the channel array shrank.
            CarrierChannel = Mathf.Clamp(CarrierChannel, 0, channels.Length - 1);
            Jammed = new bool[channels.Length];
            int openChannel;
            // The open channel is always one other than the current carrier. The loop ends because
            // at least two channels exist.
            do { openChannel = UnityEngine.Random.Range(0, channels.Length); }
            while (channels.Length > 1 && openChannel == CarrierChannel);
            // Exactly one channel is left open.
            for (int i = 0; i < Jammed.Length; i++) Jammed[i] = i != openChannel;
        }
        /// <summary>Re-lock onto a carrier that is not blocked by the active intercept.</summary>
        public void Repel(int channel)
        {
            // Out-of-range and jammed channels are ignored.
            if (channel < 0 || channel >= channels.Length || IsJammed(channel)) return;
            CarrierChannel = channel;
            // Without a rival, this only changes the carrier.
            if (Rival == RivalPhase.None) return;
            // Seamlessly take the good carrier, and immediately end the attempt.
            HopTimeLeft = 0f;
            EndRival();
        }
        public void PenalizeLock()
        {
            // Failed locks only count during an incoming attack.
            if (Rival != RivalPhase.Incoming) return;
            RivalProgress = Mathf.Min(1f, RivalProgress + lockPenalty);
            if (RivalProgress >= 1f) { SetRival(RivalPhase.Hijacked); EndRival(); }
        }
        private void EndRival()
        {
            System.Array.Clear(Jammed, 0, Jammed.Length);
            RivalProgress = 0f;
            // The next attack waits for a fresh roll within rivalInterval of exposed time.
            rivalTimer = UnityEngine.Random.Range(rivalInterval.x, rivalInterval.y);
            SetRival(RivalPhase.None);
        }
        private void SetRival(RivalPhase phase)
        {
            // No event is raised when the phase does not change.
            if (Rival == phase) return;
            Rival = phase;
            RivalChanged?.Invoke(phase);
        }
        public void Select(int index)
        {
        }

        /// <summary>
        /// Checks the sky above the antenna: one vertical ray and eight
        /// angled ones, so a lid or an overhang shows up even off-axis.
        /// </summary>
        private static Vector3[] BuildSkyRays()
        {
            // There is one vertical ray and eight tilted ones, nine in total.
            Vector3[] rays = new Vector3[1 + 8];
            rays[0] = Vector3.up;
            for (int i = 0; i < 8; i++)
                rays[i + 1] = Quaternion.Euler(0f, i * 45f, 0f) * Quaternion.Euler(35f, 0f, 0f) * Vector3.up;
            return rays;
        }

        private static readonly Vector3[] SkyRays = BuildSkyRays();

        /// <summary>How much of the sky above the robot is blocked by something solid. 0 is clear, 1 is covered.</summary>
        public float Cover(Vector3 antenna, Collider[] ignore)
        {
            int blocked = 0;
            foreach (Vector3 ray in SkyRays)
            {
                // All layers are tested up to skyCheckHeight, and trigger colliders are skipped.
                int count = Physics.RaycastNonAlloc(antenna, ray, hits, skyCheckHeight, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    if (hits[i].normal.y > -0.2f) continue; // only an underside facing down counts as cover
                    if (ignore != null && System.Array.IndexOf(ignore, hits[i].collider) >= 0) continue;
                    blocked++;
                    // Each ray counts at most once, however many blockers it hits.
                    break;
                }
            }
            // For example, 3 blocked rays out of 9 give 0.33.
            return (float)blocked / SkyRays.Length;
        }

        /// <summary>The world state of the link, with no robot needed.</summary>
        public UplinkStatus Threat(out float jam)
        {
            jam = 1f;
            return UplinkStatus.Ok;
        }

        public float ApplyCover(float strength, float cover)
        {
            return strength;
        }

        public UplinkStatus Evaluate(Vector3 antenna, Collider[] ignore, out float quality, out float cover)
        {
            quality = 1f;
            cover = 0f;
            return UplinkStatus.Ok;
        }
        /// <summary>Clear the session instance between play sessions.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() => instance = null;
    }
}
