/*
 * Runs a short opening radio briefing in the Operator scene during story runs. It creates itself
 * in that scene and waits for the wake-up sequence to end. It then freezes and hides the player,
 * turns the camera toward a radio and types out subtitle lines with voice ticks. A single elapsed
 * timer drives all of it: LateUpdate eases the camera turn from it, RefreshSubtitle maps it onto
 * the line list, and NextLine jumps it forward. Stop restores the state captured in Begin, tears
 * down the subtitle overlay and can record the intro as seen in PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Interactions
{
    /// Opening lines in the Operator scene during a story run. The operator slowly turns
    /// toward the live radio, you cannot move, and each subtitle disappears
    /// after its short spoken line.
    [DefaultExecutionOrder(11000)]
    [DisallowMultipleComponent]
    public sealed class OperatorRadioBriefing : MonoBehaviour
    {
        /// <summary>
        /// Finish sets this PlayerPrefs key to 1; ShouldPlay depends only on the game mode, not on
        /// HasSeen.
        /// </summary>
        public const string SeenKey = "palehorse.operator.radio-intro.seen.v1";
        public static OperatorRadioBriefing Active { get; private set; }
        /// <summary>
        /// True both while Start waits for the wake-up and while the briefing runs, and Replay uses
        /// it to refuse a second start.
        /// </summary>
        public static bool IsPlaying => Active && (Active.waiting || Active.playing);
        public static bool HasSeen => PlayerPrefs.GetInt(SeenKey, 0) == 1;
        public static bool ShouldPlay => StationRun.Mode == StationGameMode.Story;

        public OperatorTutorialContent content;
        public Transform radio;
        [Min(.1f)] public float turnDuration = 1.4f;

        FirstPersonController player;
        FirstPersonCameraEffects effects;
        MoonThemedGame.Repair.PlayerBody body;
        Camera view;
        /// <summary>
        /// The restore flags hold the enabled states captured in Begin so Stop can put them back;
        /// ownsContent marks a content asset created at runtime that OnDestroy must destroy.
        /// </summary>
        bool waiting, playing, restoreMovement, restoreEffects, restoreBody, ownsContent;
        float elapsed;
        OperatorTutorialContent.Line spokenLine;
        int spokenCharacter;
        /// <summary>
        /// Holds each player renderer's enabled state from before the briefing, recorded only the
        /// first time HideBody sees that renderer.
        /// </summary>
        readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// initialRotation is the world rotation the turn starts from, while the local pose
        /// restores the camera on Stop.
        /// </summary>
        Quaternion initialRotation, localRotation;
        Vector3 localPosition;
        PanelSettings panel;
        GameObject overlay;
        Label subtitle, skip;
        VisualElement card;

        /// <summary>
        /// Clears static state at subsystem registration so a play session without a domain reload
        /// starts with no stale instance or handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { Active = null; SceneManager.sceneLoaded -= Loaded; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing the handler first keeps it from being subscribed twice.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            Ensure(SceneManager.GetActiveScene());
        }
        static void Loaded(Scene scene, LoadSceneMode mode) => Ensure(scene);
        static void Ensure(Scene scene)
        {
            if (scene.name != "Operator" || !OperatorRadioBriefing.ShouldPlay) return;
            // Only one briefing per scene, and the component creates itself, so the scene needs no
            // setup.
            if (FindFirstObjectByType<OperatorRadioBriefing>()) return;
            var go = new GameObject("Operator / First morning radio briefing");
            go.AddComponent<OperatorRadioBriefing>();
        }

        IEnumerator Start()
        {
            if (!ShouldPlay) yield break;
            Active = this; waiting = true;
            // Waiting one frame lets a wake-up started elsewhere be seen as playing, so it is not
            // started twice.
            yield return null;
            if (!OperatorWakeUp.IsPlaying)
            {
                var wake = FindFirstObjectByType<OperatorWakeUp>();
                if (!wake) wake = new GameObject("Operator / Wake Up From Bed").AddComponent<OperatorWakeUp>();
                wake.Begin();
            }
            while (OperatorWakeUp.IsPlaying) yield return null;
            // ShouldPlay is checked again because the mode may change during the wait; if it did,
            // Active is released without playing.
            if (ShouldPlay) Begin();
            else { waiting = false; if (Active == this) Active = null; }
        }

        public bool Begin()
        {
            // Returns false if the briefing is already running or the game is outside play mode.
            if (playing || !Application.isPlaying) return false;
            player = FindFirstObjectByType<FirstPersonController>();
            view = player ? player.GetComponentInChildren<Camera>() : null;
            // Without a player camera the briefing gives up and releases Active.
            if (!player || !view) { waiting = false; if (Active == this) Active = null; return false; }
            // Content is chosen in this order: the serialized reference, then the Resources asset,
            // then an empty instance owned by this component.
            if (!content) content = Resources.Load<OperatorTutorialContent>("OperatorTutorialContent");
            if (!content) { content = ScriptableObject.CreateInstance<OperatorTutorialContent>(); ownsContent = true; }
            // With no radio assigned, it takes a HeldProp from this scene whose IsRadio is true,
            // and the search order is unspecified.
            if (!radio)
                foreach (var prop in FindObjectsByType<HeldProp>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (prop.gameObject.scene == gameObject.scene && prop.IsRadio) { radio = prop.transform; break; }

            Active = this; waiting = false; playing = true; elapsed = 0f; spokenLine = null; spokenCharacter = 0;
            initialRotation = view.transform.rotation;
            localPosition = view.transform.localPosition; localRotation = view.transform.localRotation;
            // The controller, camera effects and body are disabled so that only this component
            // moves the camera, and each previous state is kept for Stop.
            restoreMovement = player.enabled; player.enabled = false;
            effects = view.GetComponentInParent<FirstPersonCameraEffects>();
            restoreEffects = effects && effects.enabled; if (effects) effects.enabled = false;
            body = player.GetComponent<MoonThemedGame.Repair.PlayerBody>();
            restoreBody = body && body.enabled; if (body) body.enabled = false;
            HideBody();
            BuildOverlay();
            // The cursor is unlocked but hidden during playback, and Stop locks it again.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = false;
            RefreshSubtitle();
            return true;
        }

        Vector3 RadioPoint
        {
            // Aims at the centre of the radio's renderer bounds, else the radio's position, else
            // one unit ahead of the starting view so the direction never collapses to zero.
            get
            {
                if (radio && radio.TryGetComponent(out Renderer r)) return r.bounds.center;
                return radio ? radio.position : view.transform.position + initialRotation * Vector3.forward;
            }
        }

        /// <summary>
        /// Runs again in every LateUpdate, so a renderer that other code turns on mid-briefing is
        /// hidden again.
        /// </summary>
        void HideBody()
        {
            foreach (var r in player.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderers.ContainsKey(r)) renderers.Add(r, r.enabled);
                r.enabled = false;
            }
        }

        /// <summary>
        /// Builds a UI Toolkit overlay with its own PanelSettings, scaled from a 1280x720 reference
        /// that matches height. Every element ignores picking, so pointer input passes through.
        /// </summary>
        void BuildOverlay()
        {
            var assets = Resources.Load<SettingsMenuAssets>("SettingsMenuAssets");
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.hideFlags = HideFlags.HideAndDontSave;
            if (assets) panel.themeStyleSheet = assets.theme;
            panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panel.referenceResolution = new Vector2Int(1280, 720);
            panel.match = 1;
            overlay = new GameObject("Radio briefing / subtitles");
            overlay.transform.SetParent(transform, false);
            var doc = overlay.AddComponent<UIDocument>();
            doc.panelSettings = panel; doc.sortingOrder = 2050;
            var root = doc.rootVisualElement;
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute; root.style.top = root.style.bottom = root.style.left = root.style.right = 0;
            card = new VisualElement { pickingMode = PickingMode.Ignore }; root.Add(card);
            card.style.position = Position.Absolute; card.style.left = Length.Percent(12); card.style.right = Length.Percent(12);
            card.style.bottom = 58; card.style.paddingLeft = card.style.paddingRight = 14;
            card.style.paddingTop = card.style.paddingBottom = 9;
            card.style.backgroundColor = new Color(0, 0, 0, .66f);
            subtitle = new Label { pickingMode = PickingMode.Ignore, name = "radio-subtitle" }; card.Add(subtitle);
            subtitle.style.fontSize = 22; subtitle.style.color = new Color(.96f, .95f, .88f);
            subtitle.style.whiteSpace = WhiteSpace.Normal; subtitle.style.unityTextAlign = TextAnchor.MiddleCenter;
            skip = new Label { pickingMode = PickingMode.Ignore, name = "radio-skip" }; root.Add(skip);
            skip.style.position = Position.Absolute; skip.style.left = 0; skip.style.right = 0; skip.style.bottom = 24;
            skip.style.fontSize = 13; skip.style.unityTextAlign = TextAnchor.MiddleCenter;
            skip.style.color = new Color(.7f, .72f, .65f);
            if (assets && assets.font)
            {
                subtitle.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
                skip.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            }
        }

        void Update()
        {
            // Nothing advances while the developer console is open. Escape ends the briefing and
            // marks it seen, and Space skips ahead; otherwise time runs until TotalDuration.
            if (!playing || DeveloperConsole.IsOpen) return;
            var keys = Keyboard.current;
            if (keys != null && keys.escapeKey.wasPressedThisFrame) { Finish(); return; }
            if (keys != null && keys.spaceKey.wasPressedThisFrame) { NextLine(); return; }
            elapsed += Time.deltaTime;
            RefreshSubtitle();
            if (elapsed >= TotalDuration) Finish();
        }

        float TotalDuration
        {
            // The total is the turn plus a 0.5 s tail plus each non-null line's seconds, counted
            // as at least 1. For example, a turn of 1.4 with lines of 3 and 0.5 gives 1.4+0.5+3+1
            // = 5.9.
            get
            {
                float t = turnDuration + .5f;
                if (content && content.radioLines != null)
                    foreach (var line in content.radioLines) if (line != null) t += Mathf.Max(1, line.seconds);
                return t;
            }
        }

        /// <summary>
        /// Moves elapsed to 0.2 s into the next line's slot, and during the turn it jumps to the
        /// first line. For example, with a turn of 1.4 and lines of 3 and 2, elapsed 2.0 becomes
        /// 4.6, while elapsed 5.0 becomes 6.6, which reaches 6.9-0.5 and finishes.
        /// </summary>
        public void NextLine()
        {
            if (!playing) return;
            // Stops the voice of the current line before moving on.
            GameAudio.StopRadioVoice();
            float start = turnDuration;
            if (elapsed < start) { elapsed = start + .2f; RefreshSubtitle(); return; }
            if (content && content.radioLines != null)
                foreach (var line in content.radioLines)
                {
                    if (line == null) continue;
                    start += Mathf.Max(1, line.seconds);
                    if (elapsed >= start) continue;
                    elapsed = start + .2f;
                    // TotalDuration minus the tail is the end of the last line, so landing there
                    // means no line is left.
                    if (elapsed >= TotalDuration - .5f) Finish(); else RefreshSubtitle();
                    return;
                }
            // No slot boundary lies ahead, so the briefing is in its tail and ends.
            Finish();
        }

        void RefreshSubtitle()
        {
            if (subtitle == null) return;
            if (skip != null)
                skip.text = Loc.Russian ? "[ПРОБЕЛ] Следующая реплика   [ESC] Пропустить всё" :
                                          "[SPACE] Next line   [ESC] Skip all";
            // t is the time since the turn ended, and it is negative during the turn, when no
            // subtitle shows.
            float t = elapsed - turnDuration;
            subtitle.text = "";
            card.style.opacity = 0;
            if (t < 0 || !content || content.radioLines == null) return;
            // Subtracts each slot length until t falls inside a slot, leaving t as the time into
            // that line.
            foreach (var line in content.radioLines)
            {
                if (line == null) continue;
                float d = Mathf.Max(1, line.seconds);
                if (t >= d) { t -= d; continue; }
                var text = line.Text ?? "";
                // A new line stops the previous voice and restarts the count of voiced characters.
                if (spokenLine != line)
                {
                    GameAudio.StopRadioVoice();
                    spokenLine = line; spokenCharacter = 0;
                }
                int visible = VisibleCharacters(text, t, d);
                bool spokenGlyph = false;
                // At most one voice tick plays per frame, and only if a newly revealed character
                // is a letter or digit, so spaces and punctuation stay silent.
                for (int i = spokenCharacter; i < visible; i++) spokenGlyph |= char.IsLetterOrDigit(text[i]);
                if (spokenGlyph) GameAudio.VoiceCharacter();
                spokenCharacter = visible;
                subtitle.text = text.Substring(0, visible);
                // Fades in over the first 0.2 s and out over the last 0.3 s. With d = 3, both t =
                // 0.1 and t = 2.85 give 0.5.
                card.style.opacity = Mathf.Clamp01(Mathf.Min(t / .2f, (d - t) / .3f));
                break;
            }
        }

        public bool Speaking => playing;
        public string CurrentSubtitle => subtitle == null ? "" : subtitle.text;

        /// <summary>
        /// Gives reveal weights: 7 for sentence ends, 4 for clause marks, 1.3 for whitespace and 1
        /// for anything else.
        /// </summary>
        static float CharacterTime(char c)
        {
            if (char.IsWhiteSpace(c)) return 1.3f;
            if (c == '.' || c == '!' || c == '?' || c == '…') return 7;
            if (c == ',' || c == ';' || c == ':') return 4;
            return 1;
        }

        /// <summary>
        /// The reveal rate is the total weight divided by (duration − 0.75), with at least 30 units
        /// per second, so text finishes early in the slot. For "Hi." (weight 9) over 3 s, the rate
        /// clamps to 30, so at t = 0.05 there are 1.5 units and 1 character shows.
        /// </summary>
        static int VisibleCharacters(string text, float time, float duration)
        {
            float total = 0;
            foreach (var c in text) total += CharacterTime(c);
            float seconds = Mathf.Max(0f, time) * Mathf.Max(30f, total / Mathf.Max(.1f, duration - .75f));
            int count = 0;
            while (count < text.Length && seconds >= CharacterTime(text[count])) seconds -= CharacterTime(text[count++]);
            return count;
        }

        void LateUpdate()
        {
            // Re-aims every frame, so a moving radio is tracked. SmoothStep eases the turn over
            // turnDuration, after which the camera holds on the radio.
            if (!playing || !view) return;
            HideBody();
            Vector3 direction = RadioPoint - view.transform.position;
            if (direction.sqrMagnitude > .001f)
                view.transform.rotation =
                    Quaternion.Slerp(initialRotation, Quaternion.LookRotation(direction), Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / turnDuration)));
        }

        public void Finish() { Stop(true); }
        /// <summary>
        /// Can be called more than once safely. OnDisable passes false, so disabling the component
        /// does not record the intro as seen.
        /// </summary>
        void Stop(bool markSeen)
        {
            GameAudio.StopRadioVoice();
            waiting = false;
            if (playing)
            {
                playing = false;
                // The final world rotation is read before the local pose is reset, then passed as
                // yaw and signed pitch; DeltaAngle turns 350° into −10°.
                var final = view ? view.transform.rotation : initialRotation;
                if (view) { view.transform.localPosition = localPosition; view.transform.localRotation = localRotation; }
                if (player) {
                    var angles = final.eulerAngles;
                    player.SetViewPose(player.transform.position, angles.y, Mathf.DeltaAngle(0, angles.x));
                    foreach (var pair in renderers) if (pair.Key) pair.Key.enabled = pair.Value;
                    if (body) body.enabled = restoreBody;
                    if (effects) effects.enabled = restoreEffects;
                    player.enabled = restoreMovement;
                }
                if (markSeen) { PlayerPrefs.SetInt(SeenKey, 1); PlayerPrefs.Save(); }
                // The cursor is not locked while the developer console is open.
                if (!DeveloperConsole.IsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            }
            // Teardown and the release of Active also run when the briefing was only waiting.
            renderers.Clear();
            if (overlay) { overlay.SetActive(false); Destroy(overlay); }
            if (panel) Destroy(panel);
            overlay = null; panel = null; card = null; subtitle = null; skip = null;
            if (Active == this) Active = null;
        }
        [ContextMenu("Replay radio intro (Play Mode)")]
        public void Replay() { if (Application.isPlaying && !IsPlaying) Begin(); }
        void OnDisable() { Stop(false); }
        /// <summary>
        /// Destroys only content created in Begin, never a serialized or Resources asset.
        /// </summary>
        void OnDestroy() { if (Active == this) Active = null; if (ownsContent && content) Destroy(content); }
    }
}
