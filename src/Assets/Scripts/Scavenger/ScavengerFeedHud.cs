/*
 * Renders the remote robot's video-feed HUD with Unity's immediate-mode GUI and keeps a short,
 * timestamped event log alongside it. While the link is connected, Update refreshes the
 * needed-part markers five times a second and resamples telemetry four times a second. It also
 * watches charging, radiation, weather, cover and uplink, logging a line only when one of them
 * changes. OnConnected, called by ScavengerLink, resets that per-session state and hooks the
 * drive's flip event. OnGUI draws only on repaint, building styles lazily in EnsureStyles and then
 * picking the handshake, terminated or live screen from the link phase. Most text goes through
 * Draw, which jitters, glitches and dims glyphs by a deterministic hash of line salt, glyph index
 * and a tenth-of-a-second tick, scaled by Interference.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using MoonThemedGame.Interactions;

namespace MoonThemedGame.Scavenger
{
    // The video feed's HUD: handshake and termination screens, live alerts and prompts, navigation
    // markers and the charge badge, rendered as a worn text terminal that glitches with interference.
    [DisallowMultipleComponent]
    public sealed class ScavengerFeedHud : MonoBehaviour
    {
        /// <summary>
        /// Replacement glyphs for corrupted characters; Draw picks one by hashing the glyph index
        /// with the current tick.
        /// </summary>
        private const string GlitchChars = "#%&@*/\\|=+-_?";
        /// <summary>
        /// Filler lines added at random intervals while the picture is up, unless the noise check
        /// chooses the failing set instead.
        /// </summary>
        private static readonly string[] RoutineLog =
        {
            "PING base.station ... ok", "SERVO BUS 4/4 ok", "IMU recal ... ok", "LENS heater on",
            "UPLINK frame resync", "THERMAL loop nominal", "MEM 61% heap ok", "GPS-L lock 7 sat",
            "DUST on lens: 12%", "WHEEL ENC drift 0.02", "WATCHDOG kick", "CAM exposure auto",
        };

        /// <summary>
        /// Chosen in place of the routine lines when noise exceeds 0.2, with a chance of noise +
        /// 0.3, so at noise 0.5 about four lines in five come from here.
        /// </summary>
        private static readonly string[] FailingLog =
        {
            "WARN signal degraded", "ERR packet crc", "WARN cell undervolt", "ERR frame dropped",
            "WARN brownout imminent", "ERR uplink timeout",
        };

        // Boot transcript shown while the handshake is in progress.
        private static readonly string[] Handshake =
        {
            "DIAL SCAV_BOT  ch 0x3F2A", "DIRECT LINK", "HANDSHAKE", "AUTH OPERATOR", "VIDEO STREAM",
        };

        /// <summary>
        /// Base ink for ordinary HUD text; Dim darkens it to 80% for secondary lines.
        /// </summary>
        public Color phosphor = new Color(0.78f, 0.96f, 0.8f);
        /// <summary>
        /// Ink for failures, alerts and prompts the operator cannot act on yet.
        /// </summary>
        public Color warning = new Color(1f, 0.3f, 0.22f);
        /// <summary>
        /// Share of glyphs dimmed in worn lines: Draw compares a per-glyph hash with it, so 0.12
        /// dims about one glyph in eight, and the same ones each frame.
        /// </summary>
        [Range(0f, 1f)] public float wear = 0.12f;

        /// <summary>
        /// If left empty in the inspector, Awake takes the terminal's font.
        /// </summary>
        public Font font;

        /// <summary>
        /// Logged once at the start of every connection.
        /// </summary>
        public string firmware = "PH-SCAV 0.9.3b";

        /// <summary>
        /// Reused by Draw for the per-glyph rich-text string and cleared at the start of each call.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder(256);
        /// <summary>
        /// Holds at most five timestamped lines; AddLog drops the oldest ones.
        /// </summary>
        private readonly Queue<string> log = new Queue<string>();

        private ScavengerLink link;
        private RoverRouteTrail routeTrail;
        private GUIStyle text, big, ghost;
        /// <summary>
        /// nextSample and nextLog are Time.time deadlines; OnConnected zeroes them so the first
        /// Update samples and logs at once.
        /// </summary>
        private float connectedAt, nextSample, nextLog;
        /// <summary>
        /// Telemetry recomputed on each sample tick from link quality plus random spread.
        /// </summary>
        private float latency, loss, rssi, cellTemp;
        /// <summary>
        /// Packet counter, randomly seeded on connect and raised on each sample while the picture
        /// is up.
        /// </summary>
        private int packets;
        private string notice;
        private float noticeUntil;
        /// <summary>
        /// These flags hold last frame's condition so Update logs only on a change, not every
        /// frame.
        /// </summary>
        private bool subscribed, weakSignal, leavingSoon, covered, charging, irradiated;
        /// <summary>
        /// Stays true while a front remains near, so each approach produces one warning.
        /// </summary>
        private bool frontWarned;
        // Stunt readout state. The flip count lives on the drive; the HUD only owns how long its
        // banner stays up.
        private ScavengerDrive stuntDrive;
        /// <summary>
        /// Last count reported by the drive, shown as "x3" and so on when above one.
        /// </summary>
        private int flipCount;
        private float flipUntil;
        // Parts still required by the repair orders, per prefab.
        private readonly Dictionary<GameObject, int> neededParts = new Dictionary<GameObject, int>();
        /// <summary>
        /// Time.time after which Update rebuilds the order markers, every 0.2 seconds.
        /// </summary>
        private float nextMarkerRefresh;
        /// <summary>
        /// Scratch list reused on each refresh to avoid allocating.
        /// </summary>
        private readonly List<SalvagePiece> markerCandidates = new List<SalvagePiece>();
        /// <summary>
        /// Result of the last refresh, read by DrawNavigationMarkers and handed to the route trail.
        /// </summary>
        private readonly List<SalvagePiece> orderMarkers = new List<SalvagePiece>();
        /// <summary>
        /// Soft round dot drawn for every marker, created on first use and released in OnDestroy.
        /// </summary>
        private Texture2D markerDot;
        private GUIStyle markerText;
        private RfPatchPanel patch;
        private GUIStyle chargeText, chargeCells, cargoText;

        /// <summary>
        /// Marks at most as many pieces of each part as the repair orders still need, preferring
        /// order targets and then the nearest. For example, with two units needed and five matching
        /// pieces lying around, only the two best-ranked ones get a marker.
        /// </summary>
        private void RefreshOrderMarkers()
        {
            orderMarkers.Clear();
            // Without a robot or a RepairMessagesApp on this object, the list stays empty and no
            // piece is marked.
            if (!link.robot || !TryGetComponent(out RepairMessagesApp repair)) { return; }
            repair.GetUnstockedSalvageNeeds(neededParts);
            if (neededParts.Count == 0) { return; }

            markerCandidates.Clear();
            // A piece qualifies only if it still exists, is uncollected, lies in this scene, has a
            // prefab and that prefab still has a positive need.
            foreach (SalvagePiece piece in SalvagePiece.All)
            {
                if (!piece || piece.Collected || piece.gameObject.scene != gameObject.scene ||
                    !piece.prefab || !neededParts.TryGetValue(piece.prefab, out int needed) ||
                    needed <= 0)
                {
                    continue;
                }
                markerCandidates.Add(piece);
            }
            // Distances are measured from the robot's current position; squared lengths are enough
            // for ordering.
            Vector3 origin = link.robot.position;
            markerCandidates.Sort((left, right) =>
            {
                // Order targets first, then the nearest pieces.
                int a = link.Salvage ? link.Salvage.IsOrderTarget(right).CompareTo(link.Salvage.IsOrderTarget(left)) : 0;
                if (a != 0) { return a; }
                float leftDistance = (left.transform.position - origin).sqrMagnitude;
                return leftDistance.CompareTo((right.transform.position - origin).sqrMagnitude);
            });
            // Greedy pass in sorted order: each marked piece takes one unit of its part's demand,
            // so later pieces of an exhausted part are skipped.
            foreach (SalvagePiece piece in markerCandidates)
            {
                // The indexer cannot miss here, because the filter above only kept pieces whose
                // prefab is in the dictionary.
                if (neededParts[piece.prefab] <= 0) { continue; }
                orderMarkers.Add(piece);
                SubtractSupply(piece.prefab);
            }
        }

        // Each marked piece uses up one unit of the remaining demand for its part.
        private void SubtractSupply(GameObject prefab)
        {
            // The count never drops below zero, and a prefab missing from the dictionary is left
            // alone.
            if (prefab && neededParts.TryGetValue(prefab, out int remaining))
            {
                neededParts[prefab] = Mathf.Max(0, remaining - 1);
            }
        }

        // Screen-space markers for needed pieces, the planner waypoint, the access control and the
        // base, pinned to an inner margin when off screen.
        private void DrawNavigationMarkers(bool showTargets)
        {
            // Needs both the robot camera and the robot transform; distances in the labels are
            // measured from the robot.
            Camera cam = link.robotCamera;
            if (!cam || !link.robot) { return; }
            // The route trail and the piece and access-control markers follow showTargets, which
            // DrawLive sets from whether there is a picture.
            if (showTargets && routeTrail) { routeTrail.Draw(cam); }

            // Built from text, so EnsureStyles must already have run; OnGUI calls it before
            // DrawContent.
            if (markerText == null)
            {
                markerText = new GUIStyle(text)
                {
                    richText = false, fontSize = Mathf.Max(16, text.fontSize),
                    alignment = TextAnchor.MiddleLeft,
                };
            }
            if (!markerDot)
            {
                // A 24×24 white dot whose colour comes from GUI.color at draw time, so one texture
                // serves every ink.
                markerDot = new Texture2D(24, 24, TextureFormat.RGBA32, false)
                {
                    name = "Navigation target dot",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                markerDot.filterMode = FilterMode.Bilinear;
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 24; x++)
                    {
                        float radius = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(12, 12));
                        // Alpha is 1 up to radius 11, fades to 0 over the last pixel and is 0
                        // outside radius 12, giving an anti-aliased disc.
                        markerDot.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(12f - radius)));
                    }
                markerDot.Apply();
            }

            // Dot size in pixels follows the screen height within 8–12: 720 p gives 8, 1080 p
            // gives 10.8, 1440 p gives 12.
            float iconSize = Mathf.Clamp(Screen.height / 100f, 8f, 12f);
            // Draws one marker: a dot at the target's screen position, or at the inner margin edge
            // when the target is off screen or behind, with a distance label to its right.
            void Marker(Vector3 worldPoint, string prefix, Color ink)
            {
                // z < 0 means behind the camera and the projection mirrors, so flip the direction
                // back; a point straight behind goes to the bottom edge.
                Vector3 viewport = cam.WorldToViewportPoint(worldPoint);
                Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
                if (viewport.z < 0f) { direction = -direction; }
                if (viewport.z < 0f && direction.sqrMagnitude < 0.00001f) { direction = Vector2.down; }
                // Keep each off-screen point on the edge of the inner margin.
                if (viewport.z < 0f || Mathf.Abs(direction.x) > 0.46f || Mathf.Abs(direction.y) > 0.35f)
                {
                    direction *= Mathf.Min(0.46f / Mathf.Max(0.0001f, Mathf.Abs(direction.x)),
                                           0.35f / Mathf.Max(0.0001f, Mathf.Abs(direction.y)));
                }
                // Viewport y grows upward but GUI y grows downward, hence the subtraction.
                Vector2 screen = new Vector2(
                    Mathf.Round((0.5f + direction.x) * Screen.width),
                    Mathf.Round((0.5f - direction.y) * Screen.height));
                // A second clamp in pixels keeps the dot within 24..width−110 horizontally and
                // 100..height−125 vertically.
                screen.x = Mathf.Clamp(screen.x, 24f, Screen.width - 110f);
                screen.y = Mathf.Clamp(screen.y, 100f, Screen.height - 125f);
                // Distance is rounded up to whole metres, with invariant culture so digits never
                // pick up local separators.
                string label = prefix + Mathf.CeilToInt(Vector3.Distance(link.robot.position, worldPoint))
                    .ToString(CultureInfo.InvariantCulture) + " m";
                Vector2 labelSize = markerText.CalcSize(new GUIContent(label));
                // Pulls the dot left far enough that dot, gap and label fit on screen; Max keeps
                // the bound at 24 even on very narrow screens.
                screen.x = Mathf.Clamp(screen.x, 24f, Mathf.Max(24f, Screen.width - labelSize.x - iconSize - 14f));
                Rect rect = new Rect(screen.x + iconSize, Mathf.Round(screen.y - labelSize.y / 2f),
                    labelSize.x + 4f, labelSize.y);

                // Layering runs from the back: a larger black dot as an outline, a dark backing
                // box, the label drawn four times in black at one-pixel offsets, then dot and
                // label in ink.
                Color oldColor = GUI.color;
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(screen.x - iconSize / 2f - 2f, screen.y - iconSize / 2f - 2f,
                    iconSize + 4f, iconSize + 4f), markerDot);
                GUI.color = new Color(0f, 0f, 0f, 0.65f);
                GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 1f, rect.width + 6f, rect.height + 2f),
                    Texture2D.whiteTexture);
                GUI.color = Color.white;
                markerText.normal.textColor = Color.black;
                GUI.Label(new Rect(rect.x - 1f, rect.y + 0f, rect.width, rect.height), label, markerText);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 0f, rect.width, rect.height), label, markerText);
                GUI.Label(new Rect(rect.x + 0f, rect.y - 1f, rect.width, rect.height), label, markerText);
                GUI.Label(new Rect(rect.x + 0f, rect.y + 1f, rect.width, rect.height), label, markerText);
                GUI.color = ink;
                GUI.DrawTexture(new Rect(screen.x - iconSize / 2f, screen.y - iconSize / 2f,
                    iconSize, iconSize), markerDot);
                markerText.normal.textColor = ink;
                GUI.Label(rect, label, markerText);
                // GUI.color is shared immediate-mode state, so it is put back for whatever draws
                // next.
                GUI.color = oldColor;
            }

            // The planner is optional; without one, or without a waypoint, every marked piece is
            // drawn.
            var planner = GetComponent<MoonThemedGame.Computer.RoutePlannerApp>();
            foreach (SalvagePiece piece in orderMarkers)
            {
                // A piece at the planner's waypoint is already covered by the waypoint marker.
                if (showTargets && piece && !piece.Collected &&
                    (!planner || !planner.HasWaypoint ||
                     Vector3.Distance(piece.transform.position, planner.Waypoint) > 2f))
                {
                    Marker(piece.transform.position + Vector3.up * Mathf.Max(0.4f, piece.radius * 0.5f),
                        "", Color.white);
                }
            }
            if (planner && planner.HasWaypoint)
            {
                // The waypoint marker is not gated by showTargets, so it stays up even without a
                // picture.
                Marker(planner.Waypoint, Loc.Russian ? "МЕТКА " : "WAYPOINT ", new Color(1f, 0.8f, 0.38f));
            }
            // The access-control label tells the operator whether they can press it or still need
            // the arm upgrade.
            if (showTargets && routeTrail && routeTrail.AccessControl)
            {
                Marker(routeTrail.AccessControl.GripPosition,
                    RobotUpgrades.HasArm ? (Loc.Russian ? "КНОПКА " : "BUTTON ")
                        : (Loc.Russian ? "НУЖЕН МАНИПУЛЯТОР " : "ARM REQUIRED "),
                    Color.white);
            }
            // The base marker is drawn on every call that gets past the camera check.
            Marker(link.BaseWaypoint, Loc.Russian ? "БАЗА " : "BASE ", new Color(0.65f, 1f, 0.8f));
        }

        // The marker texture is created at runtime; release it and the flip subscription.
        private void OnDestroy()
        {
            if (markerDot) { Destroy(markerDot); }
            if (stuntDrive) { stuntDrive.SuccessfulFlip -= OnFlip; }
        }

        // Subscribed once per connection so a pooled or restored robot never flips twice.
        private void OnFlip(int count) { flipCount = count; flipUntil = Time.time + 2.5f; }

        /// <summary>
        /// Null when the link is missing, so callers test it before reading robot state.
        /// </summary>
        private ScavengerRobotState State =>
            link ? link.state : null;

        // Noise on the channel, raised by a rising spike while the link is terminating.
        private float Interference
        {
            get
            {
                // Example: halfway through termination the spike is 0.5 / 1 × 2 = 1, so the second
                // half of shutdown runs at full interference whatever the link reports.
                float value = link ? link.Noise : 0f;
                if (link && link.Phase == LinkPhase.Terminating)
                {
                    value = Mathf.Max(value,
                        Mathf.Clamp01(link.PhaseTime / link.terminateDuration * 2f));
                }
                return value;
            }
        }
        
        /// <summary>
        /// Seconds since the current connection began; used for log timestamps, the session clock
        /// and the help timeout.
        /// </summary>
        private float Uptime => Time.time - connectedAt;

        /// <summary>
        /// Caches sibling components and makes sure a route trail exists, adding one if the object
        /// has none.
        /// </summary>
        private void Awake()
        {
            link = GetComponent<ScavengerLink>();
            routeTrail = GetComponent<RoverRouteTrail>();
            if (!routeTrail) { routeTrail = gameObject.AddComponent<RoverRouteTrail>(); }
            // Used only when no font was assigned and the terminal's assets are reachable.
            if (!font && link && link.terminal && link.terminal.assets)
            {
                font = link.terminal.assets.font;
            }
        }
        
        // Called by ScavengerLink the instant a connection is established.
        public void OnConnected()
        {
            // Follow the current drive's flips for this session.
            if (stuntDrive) { stuntDrive.SuccessfulFlip -= OnFlip; }
            // The link may hand over a different drive each session, so the old handler comes off
            // before the new one goes on.
            stuntDrive = link.Drive;
            if (stuntDrive) { stuntDrive.SuccessfulFlip += OnFlip; }
            // Clears a banner left over from the previous session.
            flipUntil = 0f;
            // These link and network events are hooked at most once per component, guarded by
            // subscribed, unlike the flip event.
            if (!subscribed && link.Network)
            {
                link.UplinkChanged += OnUplinkChanged;
                link.Network.Selected += OnHandover;
                link.Network.RivalChanged += OnRival;
                subscribed = true;
            }

            // Cleared so conditions still present at connect time are logged again as fresh
            // changes on the next Update.
            weakSignal = leavingSoon = false;
            covered = false;
            charging = false;
            connectedAt = Time.time;
            // Random starting count so each session's packet total looks different.
            packets = Random.Range(10_000, 40_000);
            log.Clear();

            AddLog(Loc.T("LINK ESTABLISHED  ch 0x3F2A"));
            AddLog(Loc.F("FW {0}", firmware));
            // Logs the uplink state at connect time instead of waiting for the next change.
            OnUplinkChanged(link.Uplink);
            nextSample = nextLog = 0f;
        }


        // Called by the link for state changes the operator might have missed: shown briefly and logged.
        public void Notify(string message)
        {
            // Shown for three seconds by DrawLive and kept in the log.
            notice = message;
            noticeUntil = Time.time + 3f;
            AddLog(message);
        }

        /// <summary>
        /// Falls back to the looked-up "NONE" text when there is no network or no active satellite.
        /// </summary>
        private string SatName => link.Network && link.Network.Active != null ? link.Network.Active.name : Loc.T("NONE");

        /// <summary>
        /// Ignored while disconnected; otherwise logs the reason for a bad status, or a localized
        /// success line for Ok.
        /// </summary>
        private void OnUplinkChanged(UplinkStatus status)
        {
            if (!link.Connected) { return; }
            AddLog(status != UplinkStatus.Ok ? Reason(status) : Loc.Russian ? "СОЕДИНЕНИЕ УСТАНОВЛЕНО" : "CONNECTION ESTABLISHED");
        }

        private void OnHandover(Satellite satellite)
        {
        }

        private void OnRival(RivalPhase phase) { }

        /// <summary>
        /// Maps each failing status to its message key and looks it up through Loc.T; any other
        /// status maps to an empty key.
        /// </summary>
        public static string Reason(UplinkStatus status)
        {
            string key;
            switch (status)
            {
                case UplinkStatus.Intercepted: key = "SIGNAL HIJACKED BY RIVAL SATELLITE"; break;
                case UplinkStatus.Hopping: key = "RECEIVER RETUNING TO NEW CHANNEL"; break;
                case UplinkStatus.OutOfRange: key = "SATELLITE OUT OF RANGE"; break;
                case UplinkStatus.NoSatellite: key = "NO SATELLITE SELECTED"; break;
                default: key = ""; break;
            }

            return Loc.T(key);
        }

        /// <summary>
        /// Example: an uptime of 125.7 s floors to 125 and is stamped "[02:05]"; once a sixth line
        /// arrives, the oldest one is dropped.
        /// </summary>
        private void AddLog(string line)
        {
            int seconds = Mathf.FloorToInt(Uptime);
            log.Enqueue(string.Format("[{0:00}:{1:00}] {2}", seconds / 60, seconds % 60, line));
            while (log.Count > 5) { log.Dequeue(); }
        }
        
        /// <summary>
        /// Does nothing unless connected; otherwise keeps the markers, telemetry and log in step
        /// with the link.
        /// </summary>
        private void Update()
        {
            if (!link || !link.Connected) { return; }
            if (Time.time >= nextMarkerRefresh)
            {
                nextMarkerRefresh = Time.time + 0.2f;
                RefreshOrderMarkers();
            }
            // The trail gets the current marker list every frame, even between rebuilds.
            if (routeTrail) { routeTrail.Refresh(orderMarkers); }

            ScavengerRobotState s = State;
            bool up = link.HasPicture;
            float noise = Interference;

            // Values change only on this quarter-second tick, so the readouts stay stable between
            // samples.
            if (Time.time >= nextSample)
            {
                // Four samples a second.
                nextSample = Time.time + 0.25f;
                // Example: with degradation 0.5 and no noise, latency is 295–335 ms and RSSI −82.5
                // to −87.5 dBm; without a picture they read 0 ms, 100% loss and −120 dBm.
                float bad = link.Degradation;

                // Latency is mostly RTT, which has a floor independent of signal quality.
                latency = up ? 120f + Random.Range(0f, 40f) + 700f * bad * bad + 900f * noise * noise : 0f;
                // Loss follows the link's expected loss with ±15% spread plus up to 0.3 points,
                // capped at 99.9.
                loss = up ? Mathf.Min(99.9f, link.ExpectedLoss * Random.Range(0.85f, 1.15f) + Random.Range(0f, 0.3f)) : 100f;
                // Signed, in dBm.
                rssi = up ? -60f - 45f * bad - Random.Range(0f, 5f) - 20f * noise : -120f;
                // Cell temperature only wanders ±0.4 around −34, whatever the link state.
                cellTemp = -34f + Random.Range(-0.4f, 0.4f);
                // Integer Random.Range excludes the upper bound, so 20–29 packets per sample,
                // about 80–116 a second.
                if (up) { packets += Random.Range(20, 30); }
            }

            // On undocking, a charge at or above 0.999 is logged as "CHARGE FULL" and anything
            // lower as undocked.
            bool chargingNow = s && s.Charging;
            if (chargingNow && !charging) { AddLog(Loc.T("DOCKED AT CHARGE STATION - CHARGING")); }
            else if (!chargingNow && charging) { AddLog(Loc.T(s && s.Normalized >= 0.999f ? "CHARGE FULL" : "UNDOCKED FROM CHARGER")); }
            charging = chargingNow;
            
            // Logs the start and end of radiation exposure, one line for each change.
            bool irradiatedNow = s && s.Irradiated;
            if (irradiatedNow && !irradiated) { AddLog(Loc.T("WARN RADIATION RISING - cell drain growing")); }
            else if (!irradiatedNow && irradiated) { AddLog(Loc.T("RADIATION LEVEL NORMAL")); }
            irradiated = irradiatedNow;

            // Forecast warning: once per approaching front, when a different weather is less than
            // twenty seconds away.
            MoonThemedGame.Weather.MoonWeatherSystem weather = MoonThemedGame.Weather.MoonWeatherSystem.Active;
            // Only the next forecast entry is examined; sunny weather and a repeat of the current
            // kind never count as a front.
            if (weather)
            {
                MoonThemedGame.Weather.WeatherForecast next = weather.Forecast(0);
                bool frontNearby = next.kind != MoonThemedGame.Weather.WeatherKind.Sunny
                    && next.kind != weather.Current && weather.Remaining < 20f;
                if (frontNearby && !frontWarned)
                {
                    AddLog(Loc.F("WARN WEATHER FRONT - {0} IN {1}s",
                        Loc.T(MoonThemedGame.Weather.MoonWeatherSystem.Name(next.kind)),
                        Mathf.CeilToInt(weather.Remaining)));
                }
                // Set from the current check every frame, so the warning re-arms once the front
                // arrives or the window passes.
                frontWarned = frontNearby;
            }

            // Cover is explained in words, not only through its symptoms.
            bool coveredNow = link.Cover > 0.3f;
            // Example: a cover of 0.42 crosses the 0.3 threshold and logs "42%"; falling back to
            // 0.3 or below logs the clear-sky line.
            if (coveredNow && !covered) { AddLog(Loc.F("WARN overhead cover {0}% - signal degraded", Mathf.RoundToInt(link.Cover * 100f))); }
            else if (!coveredNow && covered) { AddLog(Loc.T("SKY CLEAR - signal restored")); }
            covered = coveredNow;

            // Weak signal is blamed on the satellite only for a direct Ok uplink under open sky,
            // so relay or cover cases are not misreported.
            bool weakNow = link.Uplink == UplinkStatus.Ok && !link.ViaRelay && !coveredNow && link.UplinkQuality < 0.35f;
            if (weakNow && !weakSignal) { AddLog(Loc.F("WARN {0} signal weak", SatName)); }
            weakSignal = weakNow;

            // Warns once when the active satellite is about to leave range, quoting the seconds it
            // has left rounded up.
            bool fadingNow = link.Uplink == UplinkStatus.Ok && !link.ViaRelay && link.Network.ActiveLeavingSoon;
            if (fadingNow && !leavingSoon) { AddLog(Loc.F("WARN {0} leaves range in {1}s", SatName, Mathf.CeilToInt(link.Network.Active.TimeLeft(link.Network.Clock)))); }
            leavingSoon = fadingNow;
            
            if (Time.time >= nextLog)
            {
                // The next filler line comes 1.2–3 s later, twice as often when noise is above
                // 0.4; no filler is logged without a picture.
                nextLog = Time.time + Random.Range(1.2f, 3f) * (noise > 0.4f ? 0.5f : 1f);
                if (up)
                {
                    AddLog(Loc.T(noise > 0.2f && Random.value < noise + 0.3f ? Pick(FailingLog) : Pick(RoutineLog)));
                }
            }
        }

        /// <summary>
        /// Integer Random.Range excludes the upper bound, so every index from zero to the last is
        /// reachable.
        /// </summary>
        private static string Pick(string[] lines) => lines[Random.Range(0, lines.Length)];

        /// <summary>
        /// Draws nothing unless connected; the patch panel is looked up lazily on first use.
        /// </summary>
        private void OnGUI()
        {
            if (!link || !link.Connected) { return; }

            if (!patch) { patch = GetComponent<RfPatchPanel>(); }

            // HUD drawing happens only on repaint; it uses no controls that need layout or input
            // events.
            if (Event.current.type == EventType.Repaint)
            {
                EnsureStyles();
                DrawContent();
            }

            // The patch panel gets every event, not just repaints, so it can handle its own input.
            if (patch) { patch.Gui(); }
        }

        /// <summary>
        /// Layout unit is a 42nd of the screen height: at 1080 p, unit ≈ 25.7 px and line ≈ 34.7
        /// px.
        /// </summary>
        private void DrawContent()
        {
            float unit = Screen.height / 42f;
            float line = unit * 1.35f;

            switch (link.Phase)
            {
                case LinkPhase.Connecting:
                    DrawHandshake(line);
                    return;
                case LinkPhase.Terminating:
                    DrawTerminated(unit, line);
                    return;
            }

            DrawLive(unit, line);
        }

        /// <summary>
        /// Plays the boot transcript against the link's phase clock, revealing one step per equal
        /// slice of the handshake duration.
        /// </summary>
        private void DrawHandshake(float line)
        {
            float t = link.PhaseTime;
            // Example: a 5 s handshake over five steps gives one step per second.
            float step = link.handshakeDuration / Handshake.Length;
            bool uplinkOk = link.Uplink == UplinkStatus.Ok;
            Vector2 origin = new Vector2(Screen.width * 0.3f, Screen.height * 0.36f);

            Draw(new Rect(origin.x, origin.y - line * 1.5f, Screen.width, line),
                 Loc.T("ESTABLISHING CONNECTION") + Dots(t), phosphor, 80, text);

            for (int i = 0; i < Handshake.Length; i++)
            {
                float since = t - step * i;
                // Steps whose start time has not come yet are not drawn, and nor is anything after
                // them.
                if (since < 0f) { break; }

                // Each step shows working dots, then its result: the direct link fails without an
                // uplink, and the video stream fails without power or uplink.
                string result;
                bool fail = false;
                // The first step has no result; other steps show growing dots for 80% of their
                // slice, e.g. 0.3 s into a 1 s step shows 1 + 3 = 4 dots.
                if (i == 0) { result = ""; }
                else if (since < step * 0.8f) { result = " " + new string('.', 1 + Mathf.FloorToInt(since / step * 10f)); }
                else if (i == 1) { fail = !uplinkOk; result = " .... " + Loc.T(uplinkOk ? "OK" : "FAIL"); }
                else
                {
                    // Only the final step can fail here, and it fails when either power or the
                    // uplink is missing.
                    fail = i == Handshake.Length - 1 && !(link.Powered && uplinkOk);
                    result = " ......... " + Loc.T(fail ? "NO CARRIER" : "OK");
                }
                // Salts 81 onward give each transcript line its own jitter and glitch pattern.
                Draw(new Rect(origin.x, origin.y + line * i, Screen.width, line),
                     "> " + Loc.T(Handshake[i]) + result, fail ? warning : phosphor, 81 + i, text);
            }
        }

        /// <summary>
        /// Shutdown screen: a banner, then the session length and packet count, then a dimmer
        /// closing line.
        /// </summary>
        private void DrawTerminated(float unit, float line)
        {
            Rect block = new Rect(0f, Screen.height * 0.36f, Screen.width, unit * 3f);
            // Fraction of the termination elapsed, 0 at the start and 1 at the end.
            float fade = link.PhaseTime / link.terminateDuration;

            // Flicker in the second half of the shutdown. Flicker the text, not the backing.
            if (Mathf.Repeat(Time.time * 14f, 1f) < 0.15f && fade > 0.5f) { return; }

            Alert(block, Loc.T("CONNECTION TERMINATED"), warning, 70);

            // Session clock as minutes and seconds of uptime, e.g. 125 s reads 02:05.
            int seconds = Mathf.FloorToInt(Uptime);
            Draw(new Rect(0f, block.yMax + unit * 0.5f, Screen.width, line),
                 Loc.F("LINK CLOSED BY OPERATOR   SESSION {0:00}:{1:00}   PKT {2}", seconds / 60, seconds % 60, packets),
                 phosphor, 71, Centered(text));
            Draw(new Rect(0f, block.yMax + unit * 0.5f + line, Screen.width, line),
                 Loc.Russian ? "СОЕДИНЕНИЕ ЗАКРЫТО" : "CONNECTION CLOSED", Dim(phosphor), 72, Centered(text));
        }

        /// <summary>
        /// Cycles one, two and three dots, each for a third of a second: t = 0.5 gives floor(1.5) %
        /// 3 = 1, so two dots.
        /// </summary>
        private static string Dots(float t) => new string('.', 1 + Mathf.FloorToInt(t * 3f) % 3);

        /// <summary>
        /// Live-feed overlay: markers, banners, prompts and key help, each gated on picture, robot
        /// status and whether the tuner is open.
        /// </summary>
        private void DrawLive(float unit, float line)
        {
            ScavengerRobotState s = State;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Markers stay hidden while the tuner panel is open.
            if (!patch || !patch.IsOpen) { DrawNavigationMarkers(link.HasPicture); }
            // Flip banner, shown briefly after each successful flip.
            if (link.HasPicture && Time.time < flipUntil
                && (!patch || !patch.IsOpen))
            {
                // A white banner just above the status banners, shown for 2.5 s after each flip.
                Alert(new Rect(0f, Screen.height * 0.25f, Screen.width, unit * 3f),
                    (Loc.Russian ? "КРУТОЙ ФЛИП" : "NICE FLIP")
                    + (flipCount > 1 ? " x" + flipCount : ""),
                    Color.white, 110);
            }
            // The charge badge and status banners appear only when robot state exists.
            if (s)
            {
                DrawChargeBadge(s);
                Rect bannerRect = new Rect(0f, Screen.height * 0.38f, Screen.width, unit * 3f);
                Rect commandRect = new Rect(0f, bannerRect.yMax + unit * 0.5f, Screen.width, line);

                // Online robots get no banner here; failing and evacuating robots show a countdown
                // rounded up to whole seconds.
                switch (s.Status)
                {
                    case RobotStatus.Failing:
                        Alert(bannerRect, Loc.F("SIGNAL LOSS IN {0}", Mathf.CeilToInt(s.TimeLeft)),
                              warning, 30);
                        break;
                    case RobotStatus.Offline:
                        Alert(bannerRect, Loc.T("ROBOT OFFLINE"), warning, 31);
                        // Offers a free evacuation while the price is zero; otherwise quotes the
                        // price next to the terminal's credit balance.
                        Draw(commandRect, s.EvacuationPrice == 0
                            ? string.Format(Loc.Russian ? "[E] БЕСПЛАТНАЯ ЭВАКУАЦИЯ [ОСТАЛОСЬ {0}]" : "[E] FREE EVACUATION [{0} LEFT]", s.FreeEvacuationsRemaining)
                            : Loc.F("[E] ORDER EVACUATION - {0} CR   BALANCE {1} CR", s.EvacuationPrice, link.terminal.Credits),
                            phosphor, 32, Centered(text));
                        break;
                    case RobotStatus.Evacuating:
                        Alert(bannerRect, Loc.F("EVACUATION EN ROUTE  {0}", Mathf.CeilToInt(s.TimeLeft)), phosphor, 33);
                        break;
                }
            }

            // A rival hack in progress: its progress and the tuner key.
            if (link.Network && link.Network.Rival == RivalPhase.Incoming)
            {
                // The hack readout is hidden while the tuner is open.
                if (!patch || !patch.IsOpen)
                {
                    Draw(new Rect(0f, Screen.height * 0.15f, Screen.width, line),
                         string.Format(Loc.Russian ? "ВЗЛОМ {0}%   [{1}] ТЮНЕР" : "HACK {0}%   [{1}] TUNER",
                                       Mathf.RoundToInt(link.Network.RivalProgress * 100f),
                                       GameControls.Label(GameCommand.RobotPanel)),
                         warning, 96, Centered(text));
                }
            }

            // Blinks on for 75% of each two-thirds-of-a-second cycle, showing the drain multiplier
            // with one decimal in invariant culture.
            if (s && s.Irradiated && link.HasPicture && Mathf.Repeat(Time.time * 1.5f, 1f) < 0.75f)
                Draw(new Rect(0f, unit * 8.4f, Screen.width, line),
                    Loc.F("RADIATION - CELL DRAIN x{0} - RETURN TO BASE",
                          s.RadiationMultiplier.ToString("0.0", inv)),
                    warning, 97, Centered(text));

            // Lever or button prompt, only with a live picture and an online robot.
            RobotLever lever = link.NearLever;
            // Lever and button prompts need a live picture and an online robot.
            if (lever && link.HasPicture && s && s.Status == RobotStatus.Online)
            {
                bool canReach = RobotUpgrades.HasArm && link.ArmCanReach(lever);
                // Checks run in order: no arm, arm busy, in reach, out of reach, so a busy arm
                // hides the reach result.
                string prompt = !RobotUpgrades.HasArm
                    ? Loc.T(lever.button ? "BUTTON - MANIPULATOR ARM REQUIRED (SHOP)"
                        : "LEVER - MANIPULATOR ARM REQUIRED (SHOP)")
                    : link.ArmBusy ? Loc.T("ARM ENGAGED...")
                    : canReach
                        ? (lever.button ? Loc.F("[E] PRESS BUTTON - {0}", Loc.T(lever.label))
                            : Loc.F("[E] PULL LEVER  ({0})", Loc.T(lever.on ? "ON" : "OFF")))
                    : Loc.T(lever.button ? "BUTTON - DRIVE CLOSER, ARM CAN'T REACH"
                        : "LEVER - DRIVE CLOSER, ARM CAN'T REACH");
                // Phosphor when the operator can act or the arm is already working, warning ink
                // otherwise.
                Draw(new Rect(0f, Screen.height * 0.7f, Screen.width, line), prompt,
                     canReach || link.ArmBusy ? phosphor : warning, 41, Centered(text));
            }

            // Salvage pickup prompt, only when no lever prompt is shown.
            SalvageField salvage = link.Salvage;
            // Suppressed whenever a lever is near, so the two prompts never overlap at the same
            // height.
            if (!lever && salvage && salvage.Near && link.HasPicture && s && s.Status == RobotStatus.Online)
            {
                string prompt = salvage.Full
                    ? Loc.T("CARGO FULL - UNLOAD AT THE CHARGE STATION")
                    : Loc.F("[E] PICK UP {0}", SalvageField.PartName(salvage.Near.prefab));
                // Drawn by the shared interaction prompt instead of Draw, so it gets no glyph
                // glitching.
                InteractionHud.Prompt(Screen.width / 2f, Screen.height * 0.7f,
                    GameControls.FormatPrompt(prompt), 16, 1f, false);
            }

            // Notices from Notify sit above the prompts until their three seconds run out.
            if (notice != null && Time.time < noticeUntil)
                Draw(new Rect(0f, Screen.height * 0.62f, Screen.width, line), notice, phosphor, 40, Centered(text));

            // Shown whenever the link reports that the robot can be righted.
            if (link.CanRecoverRobot)
                Draw(new Rect(0f, Screen.height * 0.54f, Screen.width, line),
                     Loc.F("[{0}] RIGHT THE ROBOT", GameControls.Label(GameCommand.RobotRecover)),
                     warning, 62, Centered(text));

            // While airborne the help line switches to flip controls; on the ground it shows
            // handbrake and camera keys.
            string help = link.Drive && link.Drive.Airborne
                ? Loc.F("[UP] FRONT FLIP   [DOWN] BACK FLIP   {0}/{1} - MOVE",
                        GameControls.Label(GameCommand.Forward),
                        GameControls.Label(GameCommand.Backward))
                : Loc.F("[{0}] HANDBRAKE   MOUSE / RIGHT STICK - LOOK   [{1}] / MMB - RECENTER",
                        GameControls.Label(GameCommand.RobotHandbrake),
                        GameControls.Label(GameCommand.RobotCameraReset));
            // Ground help appears only during the first 15 s of a session; airborne help appears
            // on every jump.
            if (Uptime < 15f || (link.Drive && link.Drive.Airborne))
                Draw(new Rect(unit, Screen.height - unit - line * 2f, Screen.width, line),
                     help, Dim(phosphor), 61, text);

            // The tuner and exit line is always drawn on the bottom row.
            Draw(new Rect(unit, Screen.height - unit - line, Screen.width, line),
                 string.Format(Loc.Russian ? "[{0}] ТЮНЕР   [ESC] ВЕРНУТЬСЯ К ПК"
                         : "[{0}] TUNER   [ESC] BACK TO PC",
                     GameControls.Label(GameCommand.RobotPanel)), Dim(phosphor), 60, text);
        }

        /// <summary>
        /// Distance and bearing to the nearest salvage, measured on the ground plane so height
        /// differences don't skew the angle.
        /// </summary>
        private string SalvageLine()
        {
            SalvageField field = link.Salvage;
            if (!field || !field.Closest || !link.robot) { return Loc.T("SALVAGE NO SIGNAL"); }

            Vector3 to = field.Closest.transform.position - link.robot.position;
            to.y = 0f;
            Vector3 ahead = link.Drive ? link.Drive.Forward : link.robot.forward;
            ahead.y = 0f;
            // Unity's signed angle around the up axis is positive for targets to the right and
            // negative to the left.
            int bearing = Mathf.RoundToInt(Vector3.SignedAngle(ahead, to, Vector3.up));

            // Within ±10° reads "^^"; −25 reads "<< 25"; 40 reads "40 >>".
            string arrow = Mathf.Abs(bearing) <= 10 ? "^^" : bearing < 0 ? "<< " + (-bearing) : bearing + " >>";
            return Loc.F("SALVAGE {0}M  {1}", Mathf.RoundToInt(field.ClosestDistance), arrow);
        }

        /// <summary>
        /// Relay links show only quality and cover; satellite links add time left in range, or out
        /// of range.
        /// </summary>
        private string SatLine()
        {
            string cover = link.Cover > 0f ? Loc.F("  COVER {0}%", Mathf.RoundToInt(link.Cover * 100f)) : "";
            if (link.ViaRelay) { return Loc.F("LINK BASE RELAY  Q {0}%{1}", Mathf.RoundToInt(link.UplinkQuality * 100f), cover); }

            Satellite active = link.Network ? link.Network.Active : null;
            if (active == null) { return Loc.T("SAT NONE"); }
            float now = link.Network.Clock;
            return active.InRange(now)
                ? Loc.F("SAT {0}  Q {1}%  LEFT {2}{3}", active.name, Mathf.RoundToInt(link.UplinkQuality * 100f), Clock(active.TimeLeft(now)), cover)
                : Loc.F("SAT {0}  OUT OF RANGE", active.name);
        }

        // Command labels read through GameControls so they follow the operator's rebinding.
        private static string DriveKeys =>
            GameControls.Label(GameCommand.Forward) + "/"
            + GameControls.Label(GameCommand.Left) + "/"
            + GameControls.Label(GameCommand.Backward) + "/"
            + GameControls.Label(GameCommand.Right);

        /// <summary>
        /// Labels come from GameControls, so they follow the current bindings.
        /// </summary>
        private static string SatelliteKeys =>
            GameControls.Label(GameCommand.SatelliteOne) + "/"
            + GameControls.Label(GameCommand.SatelliteTwo) + "/"
            + GameControls.Label(GameCommand.SatelliteThree);

        /// <summary>
        /// Four-cell bar; the count must be 0–4, or the padding length would go negative.
        /// </summary>
        private static string Bars(int bars) => "[" + new string('|', bars) + new string('.', 4 - bars) + "]";

        /// <summary>
        /// Seconds are rounded up, so 61.2 reads "01:02".
        /// </summary>
        private static string Clock(float seconds)
        {
            int s = Mathf.CeilToInt(seconds);
            return string.Format("{0:00}:{1:00}", s / 60, s % 60);
        }

        // Charge, charge cells and cargo in the top-left corner, scaled with the screen height.
        private void DrawChargeBadge(ScavengerRobotState state)
        {
            // Scale is screen height over 720, clamped to 0.7–2.5: 720 p gives fonts of 27, 20 and
            // 14; 1440 p doubles them.
            float scale = Mathf.Clamp(Screen.height / 720f, 0.7f, 2.5f);
            if (chargeText == null)
            {
                chargeText = new GUIStyle(text) { fontStyle = FontStyle.Normal, alignment = TextAnchor.UpperLeft };
            }
            if (chargeCells == null) { chargeCells = new GUIStyle(chargeText); }
            if (cargoText == null) { cargoText = new GUIStyle(text) { fontStyle = FontStyle.Normal }; }
            chargeText.fontSize = Mathf.RoundToInt(27f * scale);
            chargeCells.fontSize = Mathf.RoundToInt(20f * scale);
            cargoText.fontSize = Mathf.RoundToInt(14f * scale);

            Color oldColor = GUI.color;
            float x = 18f * scale;
            float y = 18f * scale;
            float width = 238f * scale;
            GUI.color = Color.white;
            // Charge lines turn to warning ink on low charge or lost power; the cargo line stays
            // phosphor.
            Color ink = state.LowCharge || !link.Powered ? warning : phosphor;
            // Percent is rounded up and zero-padded, so any charge above zero shows at least
            // "001%".
            ShadowLabel(new Rect(x, y, width, 38f * scale),
               (Loc.Russian ? "ЗАРЯД " : "CHARGE ") + Mathf.CeilToInt(state.Normalized * 100f).ToString("000") + "%",
               chargeText, ink);
            ShadowLabel(new Rect(x, y + 35f * scale, width, 30f * scale), Bar(state.Normalized, 16), chargeCells, ink);
            ShadowLabel(new Rect(x, y + 66f * scale, width, 23f * scale),
               (Loc.Russian ? "ГРУЗ " : "CARGO ") + state.Cargo + "/" + state.cargoCapacity,
               cargoText, phosphor);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Builds the shared styles once; sizes follow the screen height at that first call, e.g.
        /// 1080 / 46 rounds to 23 and the big style to 55.
        /// </summary>
        internal void EnsureStyles()
        {
            if (text != null) { return; }

            int size = Mathf.RoundToInt(Screen.height / 46f);
            text = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, richText = true, wordWrap = false, clipping = TextClipping.Overflow,
            };
            if (font) { text.font = font; }

            big = new GUIStyle(text) { fontSize = Mathf.RoundToInt(size * 2.4f), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // A plain-text copy used for halos and ghosts; CopyLayout retunes it before each use.
            ghost = new GUIStyle(text) { richText = false };
        }

        /// <summary>
        /// Returns a new style on each call, so callers can change it without affecting the shared
        /// one.
        /// </summary>
        private static GUIStyle Centered(GUIStyle style) => new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
        /// <summary>
        /// Keeps alpha and scales each colour channel to 80%.
        /// </summary>
        private static Color Dim(Color c) => new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f, c.a);

        /// <summary>
        /// Rounds up so any positive value fills a cell: 0.51 over 16 cells gives ceil(8.16) = 9
        /// filled and 7 empty.
        /// </summary>
        private static string Bar(float value, int cells)
        {
            int filled = Mathf.Clamp(Mathf.CeilToInt(value * cells), 0, cells);
            return "[" + new string('|', filled) + new string('.', cells - filled) + "]";
        }

        /// <summary>
        /// Charging takes priority over every status; anything other than online, failing or
        /// offline reads as evacuating.
        /// </summary>
        private static string StatusText(ScavengerRobotState state)
        {
            string key;
            if (state.Charging) { key = "CHARGING"; }
            else
            {
                switch (state.Status)
                {
                    case RobotStatus.Online: key = state.LowCharge ? "LOW CHARGE" : "ONLINE"; break;
                    case RobotStatus.Failing: key = "CRITICAL"; break;
                    case RobotStatus.Offline: key = "OFFLINE"; break;
                    default: key = "EVACUATING"; break;
                }
            }

            return Loc.T(key);
        }
        
        // A big banner on a dark backing with a faint pulsing halo, drawn without glyph wear.
        private void Alert(Rect rect, string message, Color color, int salt)
        {
            // The pulse runs from 0.6 to 1.0, so halo alpha moves between 0.18 and 0.3.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 6f);

            // The backing is sized to the big style, and the ghost copies that layout so the halo
            // lines up with the banner text.
            Backing(rect, message, big);
            CopyLayout(big);

            // Faint, so the words stay the thing that is read.
            ghost.normal.textColor = new Color(color.r, color.g, color.b, 0.3f * pulse);
            for (int i = 0; i < 4; i++)
            {
                // Four diagonal offsets of ±3 px by ±2 px form the halo around the text.
                Vector2 offset = new Vector2(i % 2 == 0 ? 3 : -3, i < 2 ? 2 : -2);
                GUI.Label(new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height), message, ghost);
            }

            // Drawn without wear so banners skip the second backing, flicker and dimmed glyphs;
            // the ink is lifted 25% toward white.
            Draw(rect, message, Color.Lerp(color, Color.white, 0.25f), salt, big, worn: false);
        }

        /// <summary>
        /// Dark box behind the text's measured extent, centred when the style is centred and
        /// anchored top-left otherwise.
        /// </summary>
        private static void Backing(Rect rect, string message, GUIStyle style)
        {
            // Measures with rich text off, using the untagged message, so the box matches what is
            // actually read.
            GUIStyle probe = new GUIStyle(style) { richText = false };
            Vector2 size = probe.CalcSize(new GUIContent(message));
            float x = style.alignment == TextAnchor.MiddleCenter ? rect.center.x - size.x * 0.5f : rect.x;
            float y = style.alignment == TextAnchor.MiddleCenter ? rect.center.y - size.y * 0.5f : rect.y;

            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x - 4f, y, size.x + 8f, size.y), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Matches the shared ghost style to the style about to be drawn; Alert and Draw both reuse
        /// it.
        /// </summary>
        private void CopyLayout(GUIStyle style)
        {
            ghost.fontSize = style.fontSize;
            ghost.fontStyle = style.fontStyle;
            ghost.alignment = style.alignment;
            ghost.font = style.font;
        }

        // Draws one HUD line with channel jitter, a faint ghost and per-glyph glitching. `worn` adds
        // a dark backing, brightness flicker and glyph wear.
        internal void Draw(Rect rect, string message, Color color, int salt,
                         GUIStyle style, bool worn = true)
        {
            // The message is passed through GameControls.FormatPrompt first, so measuring and
            // glitching work on that result.
            message = GameControls.FormatPrompt(message);
            float noise = Interference;

            // Whole-line jitter, rare and small, salted per line.
            int tick = Mathf.FloorToInt(Time.time * 10f);
            // The tick changes ten times a second; jitter chance is 3% per tick plus 30% of the
            // noise, and the shift grows to ±(2 + 10·noise) px.
            if (Hash(salt, tick, 1) < 0.03f + 0.3f * noise)
            {
                rect.x += (Hash(salt, tick, 2) - 0.5f) * (4f + 20f * noise);
            }

            // Per-line brightness flicker.
            float brightness = worn ? 0.88f + 0.12f * Hash(salt, tick, 3) : 1f;

            // Worn lines get the dark backing box; unworn lines leave that to their caller.
            if (worn) { Backing(rect, message, style); }
            CopyLayout(style);

            // Two faint offset copies at 12% of the flickered brightness read as phosphor
            // ghosting.
            ghost.normal.textColor = new Color(color.r, color.g, color.b, 0.12f * brightness);
            GUI.Label(new Rect(rect.x + 2f, rect.y, rect.width, rect.height), message, ghost);
            GUI.Label(new Rect(rect.x - 1f, rect.y + 1f, rect.width, rect.height), message, ghost);

            builder.Clear();
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                // Spaces are passed through untouched, so glitches and colour tags fall only on
                // visible glyphs.
                if (c == ' ') { builder.Append(c); continue; }

                // Signal noise, gated by time as well as index so a glyph flickers rather than being
                // bad forever.
                if (Hash(salt * 31 + i, tick, 4) < 0.004f + 0.12f * noise * noise)
                {
                    // Glitch chance per glyph is 0.004 + 0.12·noise², e.g. about 3.4% at noise
                    // 0.5; the replacement glyph changes with the tick.
                    c = GlitchChars[Mathf.FloorToInt(Hash(i, tick, 5) * GlitchChars.Length) % GlitchChars.Length];
                }

                // A fixed share of glyphs (`wear`) is dimmed; noise dims every glyph further.
                float glyphAlpha = worn && Hash(salt * 17 + i, 0, 6) < wear ? 0.35f + 0.25f * Hash(i, salt, 7) : 1f;
                // Noise can cut a glyph's alpha by up to 60%, varying per glyph and tick, on top
                // of the line brightness.
                glyphAlpha *= brightness * (1f - 0.6f * noise * Hash(i, tick, 8));

                // Each glyph gets its own colour tag with its alpha, so the style's own colour
                // only matters for text outside the tags.
                builder.Append("<color=#").Append(ColorUtility.ToHtmlStringRGBA(new Color(color.r, color.g, color.b, glyphAlpha)))
                       .Append('>').Append(c).Append("</color>");
            }

            style.normal.textColor = color;
            GUI.Label(rect, builder.ToString(), style);
        }

        // Integer hash to [0,1). Deterministic per (glyph, bucket) so the noise has structure:
        // a character that glitches stays glitched for a few frames and has changed again in
        // another few, which is what scrolling interference looks like.
        private static float Hash(int a, int b, int c)
        {
            // Mixes the three inputs with large multipliers, XOR and shift rounds; identical
            // arguments always give the same value.
            uint h = (uint)(a * 73856093 ^ b * 19349663 ^ c * 83492791);
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return ((h ^ (h >> 15)) & 0xFFFFFFu) / 16_777_216f;
        }

        // Label with a one-pixel black drop shadow.
        internal static void ShadowLabel(Rect rect, string value, GUIStyle style, Color ink)
        {
            // Leaves the style's text colour set to ink after drawing.
            style.normal.textColor = Color.black;
            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), value, style);
            style.normal.textColor = ink;
            GUI.Label(rect, value, style);
        }
    }
}
