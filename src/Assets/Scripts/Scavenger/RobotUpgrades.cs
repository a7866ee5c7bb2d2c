using System;
using MoonThemedGame.Computer;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// What one shop upgrade is.
    /// </summary>
    public enum Upgrade { Capacity, Drain, Speed, Headlights, Cargo, Arm }

    /// <summary>
    /// Run-only upgrades bought at the operator's shop mode.  Levelling one
    /// costs credits and changes the robot *for the rest of this run only*:
    /// <see cref="ResetForRun"/> wipes the lot the moment the player leaves,
    /// so the next drop starts from stock again.
    ///
    /// Stats scale what the robot is reading anyway (battery cells, drain
    /// rate, drive speed, cargo bay) rather than being changed outright, so
    /// the rest of the game - the cell hopper, the oxygen canister, the depot
    /// sale - keeps working unchanged against larger numbers.
    /// </summary>
    public static class RobotUpgrades
    {
        public static event Action Changed;

        /// <summary>
        /// Order must match the enum values and the rows of Prices, because levels and prices are
        /// indexed by (int)upgrade.
        /// </summary>
        public static readonly Upgrade[] All =
        {
            Upgrade.Capacity,
            Upgrade.Drain,
            Upgrade.Speed,
            Upgrade.Headlights,
            Upgrade.Cargo,
            Upgrade.Arm,
        };

        // Price of each level, in credits.  A shorter array means the shop
        // stops at a lower level for that one.
        static readonly int[][] Prices =
        {
            new[] { 10, 18, 30 }, // Capacity
            new[] { 10, 18, 30 }, // Drain
            new[] { 12, 20, 32 }, // Speed
            new[] { 20 },         // Headlights
            new[] { 8, 15, 25 },  // Cargo
            new[] { 25 },         // Arm
        };

        // Per-level multipliers, level 0 first (stock).
        static readonly float[] CapacityScales = { 1f, 1.4f, 1.85f, 2.4f };
        /// <summary>
        /// Every scale table holds four entries, levels 0 to 3. The longest Prices row has three
        /// levels, so a longer Prices row would index past these tables.
        /// </summary>
        static readonly float[] DrainScales = { 1f, 0.8f, 0.62f, 0.45f };
        static readonly float[] SpeedScales = { 1f, 1.2f, 1.4f, 1.6f };
        static readonly int[] CargoSlotsByLevel = { 2, 3, 4, 5 };

        /// <summary>Fog-thinning of the beam itself: only with the headlights fitted.</summary>
        const float LampFogScale = 0.35f;

        /// <summary>
        /// Sized from All, indexed by the enum's integer value, so enum values must stay contiguous
        /// from 0.
        /// </summary>
        static readonly int[] levels = new int[All.Length];

        public static int Level(Upgrade upgrade) => levels[(int)upgrade];

        public static int MaxLevel(Upgrade upgrade) => Prices[(int)upgrade].Length;

        /// <summary>
        /// Uses &gt;= so a level past the price list still counts as maxed.
        /// </summary>
        public static bool IsMax(Upgrade upgrade) => Level(upgrade) >= MaxLevel(upgrade);

        /// <summary>The next level's price, or 0 once maxed.</summary>
        public static int Price(Upgrade upgrade) => IsMax(upgrade) ? 0 : Prices[(int)upgrade][Level(upgrade)];

        /// <summary>
        /// Multiplier the current battery-cell upgrade applies to a cell charge.
        /// </summary>
        public static float CapacityScale => CapacityScales[Level(Upgrade.Capacity)];

        public static float DrainScale => DrainScales[Level(Upgrade.Drain)];

        public static float SpeedScale => SpeedScales[Level(Upgrade.Speed)];

        /// <summary>
        /// True once the headlights are fitted.
        /// </summary>
        public static bool Lamps => Level(Upgrade.Headlights) > 0;

        /// <summary>
        /// Multiplier for how opaque the moon's fog reads.  1 is stock; fitted
        /// headlights thin it.
        /// </summary>
        public static float FogScale => Lamps ? LampFogScale : 1f;

        /// <summary>
        /// Stock is 2 slots. Three cargo purchases reach 5.
        /// </summary>
        public static int CargoSlots => CargoSlotsByLevel[Level(Upgrade.Cargo)];

        /// <summary>The manipulator arm, which lets the robot pull levers.</summary>
        public static bool HasArm => Level(Upgrade.Arm) > 0;

        /// <summary>
        /// Wipes every upgrade back to stock.  Called as a run is left, so the
        /// shop re-offers them all at full price next time.
        /// </summary>
        public static void ResetForRun()
        {
            // Raises Changed so listeners refresh to stock stats.
            Array.Clear(levels, 0, levels.Length);
            Changed?.Invoke();
        }

        /// <summary>
        /// Buys the next level of an upgrade if the operator can pay for it.
        /// </summary>
        public static bool TryBuy(Upgrade upgrade, PcMonitorTerminal terminal)
        {
            // The Unity bool check also rejects a destroyed terminal. Nothing is charged on any
            // failure.
            if (IsMax(upgrade) || !terminal || terminal.Credits < Price(upgrade))
            {
                return false;
            }

            // Pay before the increment, because Price reads the current level. For example, Speed
            // at level 1 costs 20, so 50 credits become 30 and the level becomes 2. Swapping the
            // two lines would charge 32.
            terminal.SetCredits(terminal.Credits - Price(upgrade));
            levels[(int)upgrade]++;
            Changed?.Invoke();
            return true;
        }

        public static string Title(Upgrade upgrade)
        {
            switch (upgrade)
            {
                case Upgrade.Capacity: return Loc.T("BATTERY CELLS");
                case Upgrade.Drain: return Loc.T("POWER REGULATOR");
                case Upgrade.Speed: return Loc.T("DRIVE WHEELS");
                case Upgrade.Headlights: return Loc.T("FOG LAMPS");
                case Upgrade.Arm: return Loc.T("MANIPULATOR ARM");
                // Any enum value not listed falls through to the cargo title.
                default: return Loc.T("CARGO BAY");
            }
        }

        /// <summary>One-line summary of the current level's effect.</summary>
        public static string Value(Upgrade upgrade, int level)
        {
            switch (upgrade)
            {
                case Upgrade.Capacity:
                    // Level 2 gives 100 × 1.85, shown as "185 CELL".
                    return Loc.F("{0} CELL", Mathf.RoundToInt(100f * CapacityScales[level]));
                case Upgrade.Drain:
                    // Level 2 gives (1 − 0.62) × 100, shown as "-38% DRAIN".
                    return level == 0 ? Loc.T("STOCK DRAIN") : Loc.F("-{0}% DRAIN", Mathf.RoundToInt((1f - DrainScales[level]) * 100f));
                case Upgrade.Speed:
                    return level == 0 ? Loc.T("STOCK SPEED") : Loc.F("+{0}% SPEED", Mathf.RoundToInt((SpeedScales[level] - 1f) * 100f));
                case Upgrade.Headlights:
                    // Headlights have one level, so this is always (1 − 0.35) × 100, shown as "FOG
                    // -65%".
                    return level == 0 ? Loc.T("STOCK LAMPS") : Loc.F("FOG -{0}%", Mathf.RoundToInt((1f - LampFogScale) * 100f));
                case Upgrade.Arm:
                    return Loc.T(level == 0 ? "NO ARM" : "PULLS LEVERS");
                default:
                    // The caller must keep level in 0 to 3 here and for the scale tables above.
                    return Loc.F("{0} SLOTS", CargoSlotsByLevel[level]);
            }
        }

        public static string Description(Upgrade upgrade)
        {
            switch (upgrade)
            {
                case Upgrade.Capacity: return Loc.T("Bigger battery, longer runs.");
                case Upgrade.Drain: return Loc.T("Battery drains slower.");
                case Upgrade.Speed: return Loc.T("Higher top speed and acceleration.");
                case Upgrade.Headlights: return Loc.T("Longer, brighter beams. Cut through moon dust.");
                case Upgrade.Arm: return Loc.T("Lets the robot pull levers.");
                default: return Loc.T("More room for salvage.");
            }
        }

        /// <summary>
        /// Static state can outlive a play session in the editor, so a shop
        /// level could silently carry into the next one.  Upgrades are
        /// intentionally run-only, so every entry point starts from stock.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            Array.Clear(levels, 0, levels.Length);
            // Drops subscribers left from a previous session so they are not invoked against stale
            // objects.
            Changed = null;
        }
    }
}
