/*
 * Tracks the current run's game mode and whether endless mode is unlocked, with the unlock flag
 * kept in PlayerPrefs. Selecting a mode resets robot upgrades, and Mode returns to Story at
 * startup.
 */
using UnityEngine;

namespace MoonThemedGame.Computer
{
    public static class StationRun
    {
        public const string EndlessUnlockKey = "palehorse.endless.unlocked.v1";
        public static StationGameMode Mode { get; private set; }
        public static bool EndlessUnlocked => PlayerPrefs.GetInt(EndlessUnlockKey, 0) == 1;

        public static bool Select(StationGameMode mode)
        {
            // While endless is locked, this returns false and leaves Mode and upgrades unchanged.
            if (mode == StationGameMode.Endless && !EndlessUnlocked) return false;
            Mode = mode;
            Scavenger.RobotUpgrades.ResetForRun();
            return true;
        }

        public static void UnlockEndless()
        {
            PlayerPrefs.SetInt(EndlessUnlockKey, 1);
            // Writes the flag to disk now instead of waiting for application quit.
            PlayerPrefs.Save();
        }

        internal static void ContinueEndless() { if (EndlessUnlocked) Mode = StationGameMode.Endless; }
        internal static void DebugReplayStory() { Mode = StationGameMode.Story; }
        /// <summary>
        /// Clears the static Mode at startup even when the editor skips domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { Mode = StationGameMode.Story; }
    }
}
