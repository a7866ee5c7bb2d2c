/*
 * Tracks the robot's charge and runs a status machine in Update: Online, then Failing, then
 * Offline, then Evacuating, then back to Online. While Online, charge drains at a weather-scaled
 * rate or refills at the charger, and reaching zero starts a shutdown countdown. Charging during
 * Failing restores Online, and Offline is left only through OrderEvacuation, which charges
 * terminal credits once the free evacuations are used. Every status change goes through SetStatus,
 * which resets the shared timer and raises StatusChanged.
 */
using MoonThemedGame.Computer;
using MoonThemedGame.Weather;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>Charge, signal and evacuation status of the robot.</summary>
    [DisallowMultipleComponent]
    public sealed class ScavengerRobotState : MonoBehaviour
    {
        [Min(1f)] public float capacity = 100f;
        [Tooltip("Charge per second while the operator is connected.")]
        public float drainPerSecond = 1f;
        [Tooltip("Charge per second while parked at the CHARGE station.")]
        public float chargePerSecond = 8f;
        [Range(0f, 1f)] public float lowChargeThreshold = 0.2f;
        [Min(0f)] public float shutdownDelay = 10f;
        /// <summary>Price of an evacuation once the free evacuations are used up.</summary>
        [Min(0f)] public int evacuationCost = 15;
        [Min(0f)] public float evacuationTime = 8f;
        [Min(0)] public int cargoCapacity = 2;
        public const int FreeEvacuations = 2;
        public int Cargo { get; set; }
        public float Charge { get; private set; }
        public float Normalized => Charge / capacity;
        public RobotStatus Status { get; private set; }
        public bool Active { get; set; }
        public bool AtCharger { get; set; }
        /// <summary>
        /// Only Online or Failing robots charge, and only while below capacity.
        /// </summary>
        public bool Charging => AtCharger && (Status == RobotStatus.Online || Status == RobotStatus.Failing) && Charge < capacity;
        public bool LowCharge => Status == RobotStatus.Online && Normalized <= lowChargeThreshold;
        public float TimeLeft => Mathf.Max(0f, timer);
        public int EvacuationsUsed { get; private set; }
        /// <summary>
        /// After three evacuations this is 0 and the price becomes evacuationCost.
        /// </summary>
        public int FreeEvacuationsRemaining => Mathf.Max(0, FreeEvacuations - EvacuationsUsed);
        public int EvacuationPrice => FreeEvacuationsRemaining > 0 ? 0 : evacuationCost;
        public bool HasSignal => Status == RobotStatus.Online || Status == RobotStatus.Failing;
        /// <summary>
        /// Online above the threshold gives 0, and low charge ramps from 0.05 at the threshold to
        /// 0.35 at empty. With a 0.2 threshold, 0.1 charge gives 0.2. Failing rises from 0.5 to 1
        /// as the countdown runs out, and any other status gives 1.
        /// </summary>
        public float Interference => Status == RobotStatus.Online
            ? (LowCharge ? Mathf.Lerp(0.35f, 0.05f, Normalized / lowChargeThreshold) : 0f)
            : Status == RobotStatus.Failing ? Mathf.Lerp(1f, 0.5f, timer / Mathf.Max(0.01f, shutdownDelay)) : 1f;
        public event System.Action<RobotStatus> StatusChanged;
        /// <summary>
        /// Shutdown countdown while Failing and evacuation countdown while Evacuating, set only by
        /// SetStatus.
        /// </summary>
        private float timer;

        private void Awake() => Charge = capacity;
        public float WeatherEnergyMultiplier => MoonWeatherSystem.Active
            ? MoonWeatherSystem.Active.EnergyMultiplier(transform.position) : 1f;
        public float RadiationMultiplier => MoonWeatherSystem.Active &&
            MoonWeatherSystem.Active.Current == WeatherKind.Radiation ? WeatherEnergyMultiplier : 1f;
        public bool Irradiated => MoonWeatherSystem.Active &&
            MoonWeatherSystem.Active.Current == WeatherKind.Radiation && RadiationMultiplier > 1.05f;
        /// <summary>
        /// An inactive robot drains only the weather excess above 1. With multiplier 1.5 and drain
        /// 1, it loses 0.5 per second idle and 1.5 active.
        /// </summary>
        private float Drain => Active ? drainPerSecond * WeatherEnergyMultiplier : drainPerSecond * (WeatherEnergyMultiplier - 1f);
        private void Update()
        {
            float dt = Time.deltaTime;
            switch (Status)
            {
                case RobotStatus.Online:
                    if (Charging) Charge = Mathf.Min(capacity, Charge + chargePerSecond * dt);
                    else Charge = Mathf.Max(0f, Charge - Drain * dt);
                    if (Charge <= 0f) SetStatus(RobotStatus.Failing, shutdownDelay);
                    break;
                case RobotStatus.Failing:
                    // Any charging during Failing returns the robot to Online and clears the
                    // countdown.
                    if (Charging) { Charge = Mathf.Min(capacity, Charge + chargePerSecond * dt); SetStatus(RobotStatus.Online, 0f); break; }
                    timer -= dt; if (timer <= 0f) SetStatus(RobotStatus.Offline, 0f);
                    break;
                case RobotStatus.Evacuating:
                    timer -= dt;
                    // A finished evacuation refills the charge completely.
                    if (timer <= 0f) { Charge = capacity; SetStatus(RobotStatus.Online, 0f); }
                    break;
            }
        }
        public bool CanAffordEvacuation(PcMonitorTerminal terminal) => terminal && terminal.Credits >= EvacuationPrice;
        public void ApplyEnergyDamage(float amount)
        {
            // Damage applies only while Online and only for positive amounts.
            if (Status != RobotStatus.Online || amount <= 0f) return;
            Charge = Mathf.Max(0f, Charge - amount);
            if (Charge <= 0f) SetStatus(RobotStatus.Failing, shutdownDelay);
        }
        public bool OrderEvacuation(PcMonitorTerminal terminal)
        {
            // Allowed only from Offline. The price is read before EvacuationsUsed increments, so a
            // free evacuation covers this order.
            if (Status != RobotStatus.Offline || !CanAffordEvacuation(terminal)) return false;
            terminal.SetCredits(terminal.Credits - EvacuationPrice);
            EvacuationsUsed++;
            SetStatus(RobotStatus.Evacuating, evacuationTime); return true;
        }
        private void SetStatus(RobotStatus status, float duration) { Status = status; timer = duration; StatusChanged?.Invoke(status); }
    }
}
