/*
 * Stores a cooldown deadline as Unix-epoch seconds in PlayerPrefs under the given key, so it
 * survives restarts; Start sets and saves it, and Remaining counts down toward it.
 */
using System; using System.Globalization; using UnityEngine;
namespace MoonThemedGame.Computer
{
    public sealed class LanriRaLockout
    {
        readonly string key; readonly Func<double> clock; double until;
        public LanriRaLockout(string key, Func<double> clock = null) { this.key = key; this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0); double.TryParse(PlayerPrefs.GetString(key, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out until); if (double.IsNaN(until) || double.IsInfinity(until)) until = 0; }
        /// <summary>
        /// Rounds up, so 0.2 s left reads as 1; a past deadline gives 0.
        /// </summary>
        public int Remaining { get { return (int)Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, until - clock()))); } }
        public void Start(int seconds) { until = clock() + Math.Max(0, seconds); PlayerPrefs.SetString(key, until.ToString("R", CultureInfo.InvariantCulture)); PlayerPrefs.Save(); }
    }
}
