/*
 * Lets the player patch one of the satellite network's channel outputs into a tuner jack and then
 * lock the carrier onto it, all through immediate-mode GUI. Open saves the cursor state and frees
 * the cursor, and Close restores it. Update closes the panel when the link leaves its live phase
 * or when the timed close after a contested lock comes due. Gui rebuilds the layout from the
 * screen size on every call, passes mouse-down events to HandleInput and draws only on Repaint.
 * The plugged and held channel indices, with -1 meaning none, are shared by input, drawing and
 * TryLock, which either penalises a bad lock or calls Repel with the plugged channel.
 */
using System.Globalization;
using MoonThemedGame.Audio;
using MoonThemedGame.ValleyHollow;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// The carrier tuner panel (`[H]`): patch a channel output into the tuner's
    /// jack, then lock on. Drawn with immediate-mode GUI, resolution independent,
    /// CRT green.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RfPatchPanel : MonoBehaviour
    {
        /// <summary>
        /// Scaled seconds between a lock that beats a rival and the automatic close that Update
        /// performs.
        /// </summary>
        private const float LockedCloseDelay = 1.4f;
        /// <summary>
        /// Scaled seconds that a Say message replaces the default hint line.
        /// </summary>
        private const float MessageSeconds = 4f;
        /// <summary>
        /// Pixels between the one-pixel dark scanline strips, so every third row of the panel is
        /// darkened.
        /// </summary>
        private const float SCANLINE_GAP = 3f;
        private const float CableFlowSpeed = 3f;
        /// <summary>
        /// Seconds the pulse front takes to run from the output end to the tuner end of a cable. By
        /// the time it arrives, the 0.9 s fade has left it at about 28% brightness.
        /// </summary>
        private const float PulseSeconds = 0.65f;
        private const float CableFlashSeconds = 0.9f;

        /// <summary>
        /// Both are sibling components found in Awake and either may be missing, so the properties
        /// below fall back when they are.
        /// </summary>
        private ScavengerLink link;
        private ScavengerFeedHud hud;
        /// <summary>
        /// Channel index seated in the tuner jack, or -1 when the tuner is empty.
        /// </summary>
        private int plugged;
        private string message;
        private bool messageAlarm;
        /// <summary>
        /// Scaled time until which the current message is shown.
        /// </summary>
        private float messageUntil;
        /// <summary>
        /// Scaled time of the next noise refresh, which limits the bars to about 11 updates a
        /// second.
        /// </summary>
        private float nextNoise;
        /// <summary>
        /// Cursor state captured by Open and given back by Close.
        /// </summary>
        private CursorLockMode previousLock;
        private bool previousVisible;
        /// <summary>
        /// Cable glow texture, built once in EnsureStyles and destroyed in OnDestroy.
        /// </summary>
        private Texture2D dot;
        private Color pulseColor;
        private GUIStyle text;
        private GUIStyle center;
        private GUIStyle right;
        /// <summary>
        /// Channel whose cable is in the player's hand, or -1 for an empty hand.
        /// </summary>
        private int held = -1;
        /// <summary>
        /// A value of -1 means no close is pending, because Update only acts when this is above
        /// zero.
        /// </summary>
        private float closeAt = -1f;
        /// <summary>
        /// Per-channel bar levels, reallocated in Gui whenever the channel count changes.
        /// </summary>
        private float[] noise = new float[0];
        /// <summary>
        /// Starts far in the past so every flash term works out to zero before the first Pulse, for
        /// example 1 - (t + 10) / 0.8 &lt; 0.
        /// </summary>
        private float cablePulse = -10f;

        public bool IsOpen { get; private set; }
        private SatelliteNetwork Network => link ? link.Network : null;
        private Color Phosphor => hud ? hud.phosphor : new Color(0.78f, 0.96f, 0.8f);
        private Color Warning => hud ? hud.warning : new Color(1f, 0.3f, 0.22f);

        private void Awake()
        {
            link = GetComponent<ScavengerLink>();
            hud = GetComponent<ScavengerFeedHud>();
        }

        /// <summary>
        /// Closing here gives the cursor back if the component is disabled while the panel is open.
        /// </summary>
        private void OnDisable() => Close();

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        private void Open()
        {
            // Opening needs a live, powered link, while closing has no such condition, so a lost
            // link never traps the cursor.
            if (IsOpen || !link || link.Phase != LinkPhase.Live || !link.Powered) return;
            IsOpen = true;
            held = -1;
            closeAt = -1f;
            // The tuner boots up on the wire the valley already runs on.
            if (Network) plugged = Network.CarrierChannel;
            // Saved before the cursor is freed so Close restores whatever lock state the game had.
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Close()
        {
            // The guard lets OnDisable, Update and Toggle all call Close without restoring cursor
            // state that was never saved.
            if (!IsOpen) return;
            IsOpen = false;
            held = -1;
            GameAudio.Hover(this, null, Sound.Icon);
            Cursor.lockState = previousLock;
            Cursor.visible = previousVisible;
        }

        private void Update()
        {
            // Checked every frame so the panel closes as soon as the link is no longer live.
            if (IsOpen && (!link || link.Phase != LinkPhase.Live)) Close();
            if (IsOpen && closeAt > 0f && Time.time >= closeAt) Close();
        }

        // ---------------------------------------------------------------- layout

        private static string Ghz(float value) =>
            value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Ready only needs an in-range channel that is not jammed, so the channel already carrying
        /// the signal also counts as ready.
        /// </summary>
        private bool Ready => Network && plugged >= 0 && plugged < Network.channels.Length &&
                              !Network.IsJammed(plugged);

        private void TryLock()
        {
            var net = Network;
            if (!Ready)
            {
                GameAudio.Ui(Sound.Error);
                Pulse(Warning);
                // Read before PenalizeLock so the message describes the rival phase at the moment
                // of the failed attempt. A lockPenalty of 0.05 shows as "+5% TO RIVAL".
                var wasIncoming = net.Rival == RivalPhase.Incoming;
                net.PenalizeLock();
                // A plugged but unready channel is reported as jammed.
                var excuse = plugged < 0 ? Loc.T("TUNER IS EMPTY") : Loc.F("CH{0} IS JAMMED", plugged + 1);
                Say(Loc.F("ERR NO LOCK - {0}", excuse) + (wasIncoming ? Loc.F("  +{0}% TO RIVAL", Mathf.RoundToInt(net.lockPenalty * 100f)) : ""), true);
                return;
            }

            // Any phase other than None counts, Hijacked included, and it is read before Repel
            // acts on the network.
            var rivalIncoming = net.Rival != RivalPhase.None;

            net.Repel(plugged);

            GameAudio.Ui(Sound.Confirm);
            Pulse(new Color(0.5f, 1f, 0.62f));
            Say(rivalIncoming
                ? Loc.F("CARRIER LOCKED CH{0} - {1} LOST THE SIGNAL", plugged + 1, net.rivalName)
                : Loc.F("CARRIER STABLE CH{0}", plugged + 1), false);
            // Only a lock that contested a rival schedules the close, so a plain retune leaves the
            // panel open.
            if (rivalIncoming) closeAt = Time.time + LockedCloseDelay;
        }

        /// <summary>
        /// Stamps unscaled time, so the cable front, tuner colour and button flash still animate
        /// when the time scale is zero.
        /// </summary>
        private void Pulse(Color color)
        {
            pulseColor = color;
            cablePulse = Time.unscaledTime;
        }

        private void Say(string value, bool alarm)
        {
            message = value;
            messageAlarm = alarm;
            messageUntil = Time.time + MessageSeconds;
        }

        private static string Bar(float value, int cells)
        {
            // With value 0.5 and 18 cells, 9 cells are filled, giving "[|||||||||.........]".
            // Values outside 0..1 clamp to an empty or full bar.
            var filled = Mathf.Clamp(Mathf.RoundToInt(value * cells), 0, cells);
            return "[" + new string('|', filled) + new string('.', cells - filled) + "]";
        }

        /// <summary>Panel text goes through ScavengerFeedHud's GUI so it gets the same
        /// look as the rest of the HUD; without a HUD it falls back to a plain label.</summary>
        private void Print(Rect rect, string value, Color color, int salt, GUIStyle style)
        {
            // Every call site passes its own salt, which is offset by 400 before it goes to
            // hud.Draw.
            if (hud) hud.Draw(rect, value, color, 400 + salt, style, true);
            else
            {
                // The fallback writes the colour into the shared style, so any later direct
                // GUI.Label call must set its own colour first.
                style.normal.textColor = color;
                GUI.Label(rect, value, style);
            }
        }

        /// <summary>The cursor in GUI coordinates, read straight off the current event.</summary>
        private static Vector2 Pointer => Event.current.mousePosition;

        internal void Gui()
        {
            // Nothing is drawn or handled until the panel is open and a network exists.
            if (!IsOpen || !Network) return;
            if (hud) hud.EnsureStyles();

            var net = Network;
            var count = net.channels.Length;
            // At 1920x1080 this gives min(756, 806.4) = 756 high and 1134 wide, with line = 42.
            var panelHeight = Mathf.Min(Screen.height * 0.7f, Screen.width * 0.42f);
            var panelWidth = panelHeight * 1.5f;
            // Every row, jack and font size scales from this eighteenth of the panel height, which
            // keeps the layout resolution independent.
            var line = panelHeight / 18f;
            EnsureStyles(line);
            var panel = new Rect((Screen.width - panelWidth) * 0.5f,
                                 (Screen.height - panelHeight) * 0.5f,
                                 panelWidth, panelHeight);
            float Row(float row) => panel.y + line * row;
            var inner = panelWidth * 0.04f;

            // -------------------------------------------------------- geometry
            // Outputs along a row, the tuner centred below them, the lock button
            // in the bottom right corner.
            var outputs = new Vector2[count];
            // Outputs spread from 20% to 80% of the width, so four channels sit at 0.2, 0.4, 0.6
            // and 0.8. The Max(1, ...) keeps a single channel from dividing by zero and places it
            // at 20%.
            for (var i = 0; i < count; i++)
                outputs[i] = new Vector2(panel.x + panelWidth * (0.2f + 0.6f * i / Mathf.Max(1, count - 1)), Row(11.2f));
            var tuner = new Vector2(panel.x + panelWidth * 0.5f, Row(14.4f));
            // Click radius around each output; the tuner accepts 1.5 times this.
            var reach = line * 0.9f;
            var lockButton = new Rect(panel.xMax - inner - panelWidth * 0.3f, Row(16.2f), panelWidth * 0.3f, line * 1.2f);

            // Input is handled on every event before the repaint check, and it uses the same
            // geometry that gets drawn.
            HandleInput(outputs, tuner, reach, lockButton);

            // Layout and input events stop here, and only Repaint goes on to draw.
            if (Event.current.type != EventType.Repaint) return;

            var ready = Ready;
            var phosphor = Phosphor;
            var dim = phosphor * 0.6f;
            var warning = Warning;
            var mouse = Pointer;
            // Holds either a string or a boxed channel index, and the first test that matches
            // wins.
            object hotZone = null;
            if (lockButton.Contains(mouse)) hotZone = "lock";
            else if (Vector2.Distance(mouse, tuner) < reach * 1.5f) hotZone = "tuner";
            else
                for (var i = 0; i < outputs.Length; i++)
                    if (Vector2.Distance(mouse, outputs[i]) < reach) { hotZone = i; break; }
            GameAudio.Hover(this, hotZone, Sound.Icon);

            Fill(panel, new Color(0.004f, 0.012f, 0.008f, 0.96f));
            Frame(panel, dim, 1f);
            Frame(new Rect(panel.x + 4f, panel.y + 4f, panel.width - 8f, panel.height - 8f),
                  phosphor * 0.25f, 1f);

            Print(new Rect(panel.x + inner, Row(0.6f), panelWidth, line), Loc.T("RCVR-2 [CARRIER TUNER]"),
                  phosphor, 0, text);
            Print(new Rect(panel.x, Row(0.6f), panelWidth - inner, line), Loc.T("[H] / [ESC] EXIT"),
                  dim, 1, right);

            // The alert text is shown for 70% of each 0.625 s cycle.
            var blink = Mathf.Repeat(Time.time * 1.6f, 1f) < 0.7f;
            switch (net.Rival)
            {
                case RivalPhase.Incoming:
                    if (blink) Print(new Rect(panel.x + inner, Row(2f), panelWidth, line),
                                     Loc.F("ALERT  {0} IS JAMMING THE CARRIER", net.rivalName),
                                     warning, 2, text);
                    Print(new Rect(panel.x + inner, Row(3f), panelWidth, line),
                          Loc.F("INTERCEPT {0} {1,3}%", Bar(net.RivalProgress, 20),
                                Mathf.RoundToInt(net.RivalProgress * 100f)), warning, 3, text);
                    break;
                case RivalPhase.Hijacked:
                    if (blink) Print(new Rect(panel.x + inner, Row(2f), panelWidth, line),
                                     Loc.F("ALERT  SIGNAL HIJACKED BY {0}", net.rivalName),
                                     warning, 2, text);
                    break;
                default:
                    Print(new Rect(panel.x + inner, Row(2f), panelWidth, line),
                          Loc.T(net.Hopping ? "RETUNING..." : "NO RIVAL CARRIER"), dim, 2, text);
                    break;
            }
            Print(new Rect(panel.x + inner, Row(4.3f), panelWidth, line),
                  Loc.T("> PLUG A FREE CHANNEL INTO THE TUNER, THEN LOCK"), phosphor, 4, text);

            // A new array starts all bars at zero.
            if (noise.Length != count) noise = new float[count];
            if (Time.time >= nextNoise)
            {
                nextNoise = Time.time + 0.09f;
                for (var i = 0; i < count; i++)
                {
                    var target = net.IsJammed(i) ? Random.Range(0.7f, 1f)
                               : i == net.CarrierChannel ? Random.Range(0.45f, 0.55f)
                               : Random.Range(0.05f, 0.15f);
                    // Each refresh covers 60% of the gap to a fresh random target, so after three
                    // refreshes a level has made 1 - 0.4^3 = 93.6% of a change. Jammed channels
                    // aim high, the carrier near 0.5 and the others low.
                    noise[i] = Mathf.Lerp(noise[i], target, 0.6f);
                }
            }
            for (var i = 0; i < count; i++)
            {
                var jammed = net.IsJammed(i);
                // The carrier channel is tagged CARRIER and drawn at 75% brightness instead of
                // being tagged FREE.
                var free = !jammed && i != net.CarrierChannel;
                var tag = Loc.T(jammed ? "JAMMED" : free ? "FREE" : "CARRIER");
                Print(new Rect(panel.x + inner, Row(5.7f + i), panelWidth, line),
                      Loc.F("CH{0} {1} GHz {2} {3}", i + 1, Ghz(net.channels[i]), Bar(noise[i], 18), tag),
                      jammed ? warning : phosphor * (free ? 1f : 0.75f), 10 + i, text);
            }

            for (var i = 0; i < count; i++)
            {
                var hover = Vector2.Distance(mouse, outputs[i]) < reach;
                var labelColor = hover ? Color.white
                               : net.IsJammed(i) ? warning : dim;
                Print(new Rect(outputs[i].x - panelWidth * 0.08f, outputs[i].y - line * 1.1f,
                               panelWidth * 0.16f, line),
                      Loc.F("CH{0}", i + 1), labelColor, 20 + i, center);
                // A jack shows as filled while its cable is either seated or held.
                Jack(outputs[i], line, plugged == i || held == i, hover, phosphor);
            }

            // Decays linearly over 0.8 s, so 0.2 s after a pulse it is 0.75.
            var flash = Mathf.Clamp01(1f - (Time.unscaledTime - cablePulse) / 0.8f);
            // Tuner colour is phosphor when ready, dim when empty and warning otherwise, blended
            // toward the pulse colour by the flash.
            var tunerJack = Color.Lerp(ready ? phosphor : plugged < 0 ? dim : warning, pulseColor, flash);
            var tunerTag = ready ? "[OK]" : plugged < 0 ? "[--]" : "[!!]";
            var state = plugged < 0 ? Loc.T("EMPTY")
                      : net.IsJammed(plugged) ? Loc.F("CH{0} JAMMED", plugged + 1)
                      : Loc.F("CH{0} FREE", plugged + 1);
            Print(new Rect(tuner.x - panelWidth * 0.3f, tuner.y + line * 0.7f, panelWidth * 0.6f, line),
                  Loc.F("{0} TUNER  {1}", tunerTag, state), tunerJack, 30, center);
            // The tuner only highlights on hover while a cable is in the hand.
            Jack(tuner, line, plugged >= 0, held >= 0 && Vector2.Distance(mouse, tuner) < reach * 1.5f, phosphor);

            if (plugged >= 0) Cable(outputs[plugged], tuner, line, phosphor * 0.75f);
            // The held cable follows the mouse and blinks at 2 Hz.
            if (held >= 0) Cable(outputs[held], mouse, line,
                                 Mathf.Repeat(Time.time * 4f, 1f) < 0.5f ? phosphor : phosphor * 0.7f);

            // The button that actually moves the carrier.
            var inside = lockButton.Contains(mouse);
            // The button is filled only when it is ready or under the cursor, and ready gets dark
            // label text on the bright fill.
            if (ready || inside)
                Fill(lockButton, ready ? phosphor * (inside ? 0.85f : 0.6f) : phosphor * 0.15f);
            Frame(lockButton, ready ? phosphor : dim, 1f);
            if (flash > 0f)
                Frame(lockButton, new Color(pulseColor.r, pulseColor.g, pulseColor.b, flash), 2f);
            // The shared center style was last coloured by Jack or Print, so it is set again right
            // before this label.
            center.normal.textColor = ready ? new Color(0.01f, 0.03f, 0.02f) : dim;
            GUI.Label(lockButton, Loc.T("[ TAKE OVER BOT ]"), center);

            var messageRect = new Rect(panel.x + inner, lockButton.y, panelWidth * 0.6f, lockButton.height);
            if (message != null && Time.time < messageUntil)
                Print(messageRect, message, messageAlarm ? warning : phosphor, 50, text);
            else
                Print(messageRect, Loc.T("> CLICK A CHANNEL, THEN THE TUNER"), dim, 51, text);

            // Scanlines and a slow sweep over the whole panel.
            for (float y = panel.y; y < panel.yMax; y += SCANLINE_GAP)
                Fill(new Rect(panel.x, y, panel.width, 1f), new Color(0f, 0f, 0f, 0.28f));
            // The sweep runs from -0.15 to 1.15 of the panel height over 6.5 s, so it enters and
            // leaves partly off the panel.
            var sweep = Mathf.Repeat(Time.time * 0.2f, 1.3f) - 0.15f;
            Fill(new Rect(panel.x, panel.y + panel.height * sweep, panel.width, panel.height * 0.06f),
                 new Color(phosphor.r, phosphor.g, phosphor.b, 0.03f));
        }

        private void HandleInput(Vector2[] outputs, Vector2 tuner, float reach, Rect lockButton)
        {
            var e = Event.current;
            // Only mouse-down events act, so drags and releases do nothing.
            if (e.type != EventType.MouseDown) return;
            var mouse = Pointer;

            // Right click drops whatever is in the player's hand.
            if (e.button == 1)
            {
                // A right click always empties the hand and consumes the event, with a sound only
                // if something was held.
                if (held >= 0) GameAudio.Ui(Sound.Icon);
                held = -1;
                e.Use();
                return;
            }
            // Middle and other buttons pass through unconsumed.
            if (e.button != 0) return;
            e.Use();

            if (lockButton.Contains(mouse))
            {
                GameAudio.Ui(Sound.Icon);
                // Clicking lock drops any held cable before the attempt.
                held = -1;
                TryLock();
                return;
            }

            // Grabbing a plugged output pulls its cable (then click the tuner to seat it).
            for (var i = 0; i < outputs.Length; i++)
            {
                if (Vector2.Distance(mouse, outputs[i]) >= reach) continue;
                GameAudio.Ui(Sound.Icon);
                // Grabbing the seated channel unplugs it, so the cable moves from the tuner into
                // the hand.
                if (plugged == i) plugged = -1;
                held = i;
                return;
            }

            // Holding CH2 with CH1 seated seats CH2 and leaves the hand empty. An empty hand with
            // CH1 seated unplugs CH1 and puts it in the hand.
            if (Vector2.Distance(mouse, tuner) < reach * 1.5f)
            {
                GameAudio.Ui(Sound.Icon);
                var wasPlugged = plugged;
                if (held >= 0) plugged = held;          // seat whatever was in the hand
                else plugged = -1;                      // click with an empty hand: unplug it
                if (plugged >= 0) Pulse(Network.IsJammed(plugged) ? Warning : Phosphor);
                held = held >= 0 ? -1 : wasPlugged;     // an empty hand picks the old cable up
                return;
            }

            // A left click anywhere else drops the held cable.
            held = -1;
        }

        /// <summary>
        /// The plugged parameter shadows the field and only chooses the glyph and brightness.
        /// </summary>
        private void Jack(Vector2 position, float line, bool plugged, bool hover, Color phosphor)
        {
            var rect = new Rect(position.x - line * 1.5f, position.y - line * 0.5f, line * 3f, line);
            center.normal.textColor = hover ? Color.white
                                    : plugged ? phosphor : phosphor * 0.55f;
            GUI.Label(rect, plugged ? "(@)" : "( )", center);
        }

        /// <summary>A patch cable hanging between two jacks, with light travelling down it.</summary>
        private void Cable(Vector2 from, Vector2 to, float line, Color color)
        {
            // The cable hangs from just below the jack's centre.
            from.y += line * 0.45f;
            // Slack grows with span, at 0.8 line plus 10% of the distance.
            var slack = line * 0.8f + Vector2.Distance(from, to) * 0.1f;
            var width = line * 0.2f;
            // At least 12 segments, otherwise one dot every 1.6 cable widths.
            var steps = Mathf.Max(12, Mathf.RoundToInt(Vector2.Distance(from, to) / (width * 1.6f)));
            var phase = Time.time * CableFlowSpeed;
            for (var k = 0; k <= steps; k++)
            {
                var frac = k / (float)steps;
                // A parabola so the slack actually sags, instead of a straight rope.
                var at = Vector2.Lerp(from, to, frac) + Vector2.up * (slack * 4f * frac * (1f - frac));
                // Brightness ripples between 0.3 and 1.0 and travels along the cable over time.
                var flow = 0.65f + 0.35f * Mathf.Sin((frac * steps * 0.5f - phase) * 1.3f);
                var age = Time.unscaledTime - cablePulse;
                // A narrow bright band, about ±0.1 of the length wide, centred at frac = age /
                // 0.65 and fading out over 0.9 s.
                var front = Mathf.Clamp01(1f - Mathf.Abs(frac - age / PulseSeconds) * 10f)
                          * Mathf.Clamp01(1f - age / CableFlashSeconds);
                var lit = Color.Lerp(color, pulseColor, front);
                // Each step draws a faint halo 2.8 widths across and then a solid core one width
                // across.
                GUI.color = new Color(lit.r, lit.g, lit.b, 0.15f * flow + front * 0.35f);
                GUI.DrawTexture(new Rect(at.x - width * 1.4f, at.y - width * 1.4f, width * 2.8f, width * 2.8f), dot);
                GUI.color = new Color(lit.r, lit.g, lit.b, Mathf.Max(flow, front));
                GUI.DrawTexture(new Rect(at.x - width * 0.5f, at.y - width * 0.5f, width, width), dot);
            }
            // GUI.color is global, so it is reset to white for the rest of the GUI.
            GUI.color = Color.white;
        }

        private static void Fill(Rect rect, Color color)
        {
            GUI.color = color;
            // A tinted white texture gives a flat coloured rectangle.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        private static void Frame(Rect rect, Color color, float width)
        {
            // The four edges are drawn inside the rect, so a frame never grows it.
            Fill(new Rect(rect.x, rect.y, rect.width, width), color);
            Fill(new Rect(rect.x, rect.yMax - width, rect.width, width), color);
            Fill(new Rect(rect.x, rect.y, width, rect.height), color);
            Fill(new Rect(rect.xMax - width, rect.y, width, rect.height), color);
        }

        private void EnsureStyles(float line)
        {
            // Font size is 62% of a row, and the styles are only rebuilt when this size changes,
            // as on a resize.
            var size = Mathf.RoundToInt(line * 0.62f);
            if (text == null || text.fontSize != size)
            {
                text = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, richText = true, wordWrap = false,
                    clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft,
                };
                if (hud && hud.font) text.font = hud.font;
                center = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter };
                right = new GUIStyle(text) { alignment = TextAnchor.MiddleRight };
            }
            // The texture is built once and does not depend on line.
            if (dot) return;
            // The glow along a patch cable: a soft round blob, scaled into
            // rectangles and tinted. hideFlags keep it out of scene files and saves.
            const int dotSize = 32;
            dot = new Texture2D(dotSize, dotSize, TextureFormat.RGBA32, false)
            {
                name = "Patch cable dot", hideFlags = HideFlags.HideAndDontSave,
            };
            for (var y = 0; y < dotSize; y++)
                for (var x = 0; x < dotSize; x++)
                {
                    var c = new Vector2(x + 0.5f - dotSize * 0.5f, y + 0.5f - dotSize * 0.5f).magnitude;
                    // Alpha is 16 minus the distance from the centre, clamped, so the disc is
                    // opaque out to radius 15 and a pixel 15.5 out gets 0.5.
                    dot.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(dotSize * 0.5f - c)));
                }
            dot.Apply();
        }

        private void OnDestroy()
        {
            // The texture is created in code with HideAndDontSave, so it is destroyed here along
            // with the component.
            if (dot) Destroy(dot);
        }
    }
}
