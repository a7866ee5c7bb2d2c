/*
 * Plays a timed boot animation on a monitor mesh. On enable, BuildDisplay makes a screen
 * RenderTexture, swaps the monitor's material for a copy that shows it, and adds a UI Toolkit
 * panel whose labels draw into that texture. An offscreen camera renders a spinning two-faced logo
 * with a rim into a second texture, which the panel shows as an Image. Update advances Elapsed by
 * clamped real-time deltas, and Refresh maps Elapsed onto three phases: typed initialization text,
 * a blinking banner, then typed welcome text with the rotating logo. Replay restarts the timeline,
 * PreviewAt freezes it at a time, and OnDisable restores the material and destroys everything
 * generated.
 */
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Trailer-only boot-up path. It creates a local monitor-shaped
    /// UI Toolkit panel, renders the boxed logo into a small 3D RenderTexture,
    /// types the boot text, then swaps to a desktop and welcome. It has no gameplay
    /// input side effects and destroys its generated helpers when disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TrailerBootSequence : MonoBehaviour
    {
        /// <summary>
        /// Used for the first clear of the screen texture, the panel clear colour and the root
        /// background, so the screen shows the same colour before and after the UI first draws.
        /// </summary>
        static readonly Color DesktopBlack = new(3 / 255f, 6 / 255f, 8 / 255f, 1);
        /// <summary>
        /// Layer 31 holds only the logo rig: the logo camera renders nothing else, and BuildLogo
        /// removes this bit from the recording camera's mask.
        /// </summary>
        const int LogoLayer = 31;

        /// <summary>
        /// Frames still to skip before Elapsed starts advancing; Replay sets it to 2 and Update
        /// counts it down.
        /// </summary>
        int startupFrames;
        double previousTick;
        /// <summary>
        /// display also marks the whole rig as built: BuildDisplay, Update and Refresh test it, and
        /// OnDisable sets it to null.
        /// </summary>
        RenderTexture display, logoTexture;
        /// <summary>
        /// originalMaterial is the monitor's material from before the swap; the other three are
        /// per-run copies that OnDisable destroys.
        /// </summary>
        Material screenInstance, logoInstance, rimInstance, originalMaterial;
        Mesh rimMesh;
        /// <summary>
        /// Remembered so StopTypingSound stops the source only while it still holds the clip it had
        /// when the sound started.
        /// </summary>
        AudioSource typingVoice;
        AudioClip typingClip;
        /// <summary>
        /// Phase whose text is currently being typed; when Phase changes, the sound stops and
        /// typedCharacters resets.
        /// </summary>
        string typedPhase;
        /// <summary>
        /// Length of the text already scanned for new letters or digits, so each frame scans only
        /// the newly revealed characters.
        /// </summary>
        int typedCharacters;
        PanelSettings panel;
        GameObject uiHost, logoRig;
        Transform logo;
        Label initialization, completed, welcome;
        Image logoImage;

        [Header("Trailer monitor")]
        public MeshRenderer screenRenderer;
        public Camera recordingCamera;
        public Material screenMaterial;
        public Material stripedLogoMaterial;
        public Material logoRimMaterial;
        public Font font;
        public ThemeStyleSheet theme;
        /// <summary>
        /// BuildDisplay raises this to at least 640x360; the default 1536x800 is used as given.
        /// </summary>
        public Vector2Int resolution = new(1536, 800);

        [Header("Timing (seconds)")]
        [Min(.1f)] public float initializationSeconds = 7;

        /// <summary>
        /// Tail of the initialization phase during which the fully typed text is held before the
        /// phase ends.
        /// </summary>
        [Min(0)] public float initializationReadingHold = .6f;

        [Min(.1f)] public float completedSeconds = 1.2f;
        [Min(1f)] public float welcomeSeconds = 6.8f;

        /// <summary>
        /// The same kind of hold for the welcome text, at the end of its reveal span.
        /// </summary>
        [Min(0)] public float finalReadingHold = 1.2f;

        [Header("3D logo")]
        public float logoDegreesPerSecond = 45;
        /// <summary>
        /// Spacing between the front and back logo faces; it also sets the rim's depth.
        /// </summary>
        [Range(.05f, .4f)] public float logoThickness = .2f;
        /// <summary>
        /// Base pitch in degrees; Refresh adds a sine wobble of ±3 degrees on top of it.
        /// </summary>
        [Range(0, 30)] public float logoTilt = 12;

        [Header("Typing sound")]
        public bool playTypingSounds = true;
        [Range(0, 1)] public float typingSoundGain = 1f;

        [Header("Text")]
        [TextArea(6, 10)] public string initializationText =
            "> INITIALIZING SYSTEM...\n" +
            "> RUN PALE HORSE [BUILD_RUV]\n" +
            "> CHECKING LUNAR RELAY... OK\n" +
            "> MOUNTING REPAIR DATABASE... OK\n" +
            "> LINKING SCAVENGER BOT... OK\n" +
            "> OPERATOR INTERFACE READY";
        /// <summary>
        /// Read only once, when BuildDisplay creates the banner label.
        /// </summary>
        public string completedText = "INITIALIZATION COMPLETED";

        [TextArea(5, 10)] public string welcomeText =
            "Welcome to PALE HORSE! Your main task is to maintain the bots and fix the machines, " +
            "parts of which you'll find on the Moon. You will have your own Scavenger Bot for this.\n\n" +
            "Well, good luck with that!.";

        /// <summary>
        /// Sum of the raw settings; Refresh clamps the first two phases to at least .1 s, and the
        /// welcome phase never ends, so Elapsed can go past this value.
        /// </summary>
        public float Duration =>
            initializationSeconds + completedSeconds + welcomeSeconds;

        /// <summary>
        /// Seconds on the boot timeline; Update advances it only while Playing, and PreviewAt sets
        /// it directly.
        /// </summary>
        public float Elapsed { get; private set; }
        /// <summary>
        /// Set by Refresh to one of three strings; null until the first Refresh.
        /// </summary>
        public string Phase { get; private set; }

        /// <summary>
        /// Any phase other than the first two, including null before any Refresh, maps to the
        /// welcome label; a label that has not been built yields null.
        /// </summary>
        public string VisibleText => Phase switch
        {
            "INITIALIZING" => initialization?.text,
            "COMPLETED" => completed?.text,
            _ => welcome?.text
        };

        public RenderTexture DisplayTexture => display;
        public RenderTexture LogoTexture => logoTexture;
        /// <summary>
        /// True after Replay; PreviewAt and OnDisable set it false. It gates timeline advance and
        /// typing sounds.
        /// </summary>
        public bool Playing { get; private set; }

        void OnEnable()
        {
            // Skips enables outside Play Mode, so no textures or helper objects are made in the
            // editor.
            if (!Application.isPlaying) return;
            // If the build fails, display stays null and Update and Refresh do nothing.
            if (BuildDisplay()) Replay();
        }

        bool BuildDisplay()
        {
            // Already built, so nothing more to do; OnDisable clears display, so a later enable
            // builds everything again.
            if (display) return true;

            // All six references are required; on failure the method returns before creating
            // anything.
            if (!screenRenderer || !screenMaterial || !stripedLogoMaterial ||
                !logoRimMaterial || !font || !theme)
            {
                Debug.LogError(
                    "Trailer boot requires its monitor, CRT/logo/rim materials, font and UI theme.",
                    this);
                return false;
            }

            // Values below the minimums are raised, e.g. 320x200 becomes 640x360.
            int width = Mathf.Max(640, resolution.x), height = Mathf.Max(360, resolution.y);
            display = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Trailer / CRT boot display",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            display.Create();

            // The active target is saved and restored in finally, so rendering that follows still
            // goes to the same target even if the clear throws.
            var previous = RenderTexture.active;

            try
            {
                RenderTexture.active = display;
                // Clears colour only: the texture was created with a zero-depth buffer.
                GL.Clear(false, true, DesktopBlack);
            }
            finally { RenderTexture.active = previous; }

            // Saved before the swap; OnDisable puts it back only if the renderer still holds
            // screenInstance.
            originalMaterial = screenRenderer.sharedMaterial;
            screenInstance = new Material(screenMaterial)
            {
                name = "Trailer / live CRT",
                hideFlags = HideFlags.DontSave
            };
            // The copy shows the live display through its _BaseMap texture slot.
            screenInstance.SetTexture("_BaseMap", display);
            screenRenderer.sharedMaterial = screenInstance;

            // Must run before the Image is built, because the Image takes logoTexture as it is at
            // that moment.
            BuildLogo();
            // The panel draws into display rather than the screen; ConstantPixelSize at scale 1
            // makes the pixel positions given to MakeLabel map one-to-one onto texture pixels.
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.hideFlags = HideFlags.DontSave;
            panel.themeStyleSheet = theme;
            panel.targetTexture = display;
            panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            panel.scale = 1;
            panel.clearColor = true;
            panel.colorClearValue = DesktopBlack;

            // Give the panel no real screen-to-panel mapping, so no
            // pointer event can reach its controls.
            panel.SetScreenToPanelSpaceFunction(_ => new Vector2(-10000, -10000));

            // Child of this object, with no change to its local transform; OnDisable destroys it.
            uiHost = new GameObject("Trailer / boot UI") { hideFlags = HideFlags.DontSave };
            uiHost.transform.SetParent(transform, false);
            var document = uiHost.AddComponent<UIDocument>();
            document.panelSettings = panel;
            var root = document.rootVisualElement;
            // The root and every element below ignore picking, so pointer input never interacts
            // with the UI.
            root.pickingMode = PickingMode.Ignore;
            root.style.width = width;
            root.style.height = height;
            root.style.backgroundColor = DesktopBlack;
            root.style.unityFontDefinition = FontDefinition.FromFont(font);

            // Positions are absolute pixels; at width 1536 this header starts at x 104 and is 1328
            // wide, leaving the same 104 px margin on the right.
            var station = MakeLabel(root, "PALE HORSE [STATION TERMINAL]",
                20, 104, 70, width - 208);

            station.style.color = new StyleColor(new Color(.7f, .54f, .24f));
            initialization = MakeLabel(root, "", 31, 120, 172, width - 240);
            // Placed at 43% of the height and centred, e.g. y 344 when the height is 800.
            completed = MakeLabel(root, completedText, 43, 80, height * .43f, width - 160);
            completed.style.unityTextAlign = TextAnchor.MiddleCenter;
            logoImage = new Image
            {
                image = logoTexture,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            root.Add(logoImage);
            logoImage.style.position = Position.Absolute;
            // A 285 px square centred horizontally: (1536 - 285) / 2 = 625.5 at the default width.
            logoImage.style.width = logoImage.style.height = 285;
            logoImage.style.left = (width - 285) * .5f;
            logoImage.style.top = 106;
            // Starts at y 425, below the logo, which ends at 106 + 285 = 391.
            welcome = MakeLabel(root, "", 29, 120, 425, width - 240);

            // Sits 91 px above the bottom edge, i.e. y 709 at height 800.
            var footer = MakeLabel(root, "LUNAR TECHNICAL STATION 7",
                18, 104, height - 91, width - 208);

            footer.style.color = new StyleColor(new Color(.45f, .35f, .16f));
            return true;
        }

        /// <summary>
        /// Makes an absolutely placed, wrapping, non-pickable amber label; callers change its
        /// colour or alignment afterwards where needed.
        /// </summary>
        static Label MakeLabel(VisualElement root, string text, int size,
                               float left, float top, float width)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            root.Add(label);
            label.style.position = Position.Absolute;
            label.style.left = left;
            label.style.top = top;
            label.style.width = width;
            label.style.fontSize = size;
            label.style.color = new Color(1, .85f, .49f);
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        void BuildLogo()
        {
            // A 16-bit depth buffer lets the two faces and the rim hide each other correctly.
            logoTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32)
            {
                name = "Trailer / rotating striped PALE HORSE",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            logoTexture.Create();
            logoRig = new GameObject("Trailer / offscreen logo") { hideFlags = HideFlags.DontSave };
            logoRig.transform.SetParent(transform, false);

            // The transparent logo camera renders offscreen.
            logoRig.transform.localPosition = new Vector3(10000, 10000, 10000);

            // The camera sits 3 units behind the rig origin, looking along the rig's forward axis
            // at the logo; the far plane at 6 easily covers the logo.
            var cameraObject = new GameObject("Logo texture camera") { layer = LogoLayer };
            cameraObject.transform.SetParent(logoRig.transform, false);
            cameraObject.transform.localPosition = Vector3.back * 3;
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = false;
            camera.fieldOfView = 40;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 6;
            // Clears to transparent, so only the logo itself shows over the black UI behind the
            // Image.
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.cullingMask = 1 << LogoLayer;
            camera.targetTexture = logoTexture;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            // Depth -20 orders this camera before cameras with a higher depth.
            camera.depth = -20f;
            cameraObject.AddComponent<LanriRaCamera>();
            // Post-processing, shadows and every volume layer are turned off for this camera, so
            // scene effects do not change the logo texture.
            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.volumeLayerMask = 0;

            // The pivot that Refresh rotates; both faces and the rim are its children.
            logo = new GameObject("PALE HORSE / 3D rotating logo").transform;
            logo.SetParent(logoRig.transform, false);
            logoInstance = new Material(stripedLogoMaterial)
            {
                hideFlags = HideFlags.DontSave
            };
            // With back-face culling each quad shows only one side; the back face is turned 180
            // degrees so the logo still shows an image once it spins around.
            logoInstance.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            // Thickness .2 puts the front face at z -0.1, toward the camera, and the back face at
            // z +0.1.
            MakeLogoFace("Front / striped image", -logoThickness * .5f, 0);
            MakeLogoFace("Back / striped image", logoThickness * .5f, 180);

            var rimObject = new GameObject("Bevelled 3D rim") { layer = LogoLayer };
            rimObject.transform.SetParent(logo, false);
            rimMesh = BuildRimMesh();
            rimObject.AddComponent<MeshFilter>().sharedMesh = rimMesh;
            rimInstance = new Material(logoRimMaterial) { hideFlags = HideFlags.DontSave };
            var rim = rimObject.AddComponent<MeshRenderer>();
            rim.sharedMaterial = rimInstance;
            rim.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rim.receiveShadows = false;

            // The recorded gameplay camera never sees the exclusive logo layer.
            if (recordingCamera)
                recordingCamera.cullingMask &= ~(1 << LogoLayer);
        }

        void MakeLogoFace(string name, float depth, float yaw)
        {
            // A unit quad scaled by 2 spans -1..1, a little wider than the rim's .82 radius. Its
            // collider is removed because nothing needs to hit it.
            var face = GameObject.CreatePrimitive(PrimitiveType.Quad);
            face.name = name;
            face.layer = LogoLayer;
            Destroy(face.GetComponent<Collider>());
            face.transform.SetParent(logo, false);
            face.transform.localPosition = Vector3.forward * depth;
            face.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            face.transform.localScale = Vector3.one * 2;
            var renderer = face.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = logoInstance;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Builds a front-to-back swept circular wall: 97 evenly spaced sections,
        /// each with four rings (two inner edges and two bevelled outer ones).
        /// </summary>
        Mesh BuildRimMesh()
        {
            // The column at angle 2π repeats the first position so the seam gets u = 1 instead of
            // wrapping back to 0; this gives 97 × 4 = 388 vertices.
            const int AngularSegments = 96;
            const int RingsPerSection = 4;
            var vertices = new Vector3[(AngularSegments + 1) * RingsPerSection];
            var uv = new Vector2[vertices.Length];

            // The rim circle is centred at (0.02, 0.05) rather than at the origin of the faces.
            var centre = new Vector3(.02f, .05f, 0);
            // With thickness .2, halfDepth is .1 and segmentHalf is min(.025, .04) = .025, so the
            // rings sit at depths -.1, -.075, .075 and .1.
            float halfDepth = Mathf.Max(.025f, logoThickness * .5f);
            float segmentHalf = Mathf.Min(.025f, halfDepth * .4f);

            for (int a = 0; a <= AngularSegments; a++)
            {
                float angle = a * Mathf.PI * 2 / AngularSegments;

                const float HalfOuterRadius = .82f;
                const float HalfInnerRadius = .79f;

                (float radius, float depth)[] rings =
                {
                    (HalfInnerRadius, -halfDepth),
                    (HalfOuterRadius, -halfDepth + segmentHalf),
                    (HalfOuterRadius, halfDepth - segmentHalf),
                    (HalfInnerRadius, halfDepth)
                };

                for (int ring = 0; ring < RingsPerSection; ring++)
                {
                    var (radius, depth) = rings[ring];

                    vertices[a * RingsPerSection + ring] = new Vector3(
                        centre.x + Mathf.Cos(angle) * radius,
                        centre.y + Mathf.Sin(angle) * radius,
                        depth);

                    // u runs 0..1 around the circle, and v runs 0, 1/3, 2/3, 1 across the four
                    // rings.
                    uv[a * RingsPerSection + ring] = new Vector2(
                        a / (float)AngularSegments,
                        ring / (float)(RingsPerSection - 1));
                }
            }

            // Three faces between the four rings of every angular band.
            var triangles = new int[AngularSegments * (RingsPerSection - 1) * 6];
            int t = 0;

            for (int a = 0; a < AngularSegments; a++)
            {
                for (int ring = 0; ring < RingsPerSection - 1; ring++)
                {
                    // v1 is the same ring in the next column; each ring-to-ring quad becomes two
                    // triangles, 96 × 3 × 6 = 1728 indices in all.
                    int v0 = a * RingsPerSection + ring, v1 = v0 + RingsPerSection;
                    triangles[t++] = v0; triangles[t++] = v1; triangles[t++] = v0 + 1;
                    triangles[t++] = v0 + 1; triangles[t++] = v1; triangles[t++] = v1 + 1;
                }
            }

            var mesh = new Mesh
            {
                name = "Trailer / extruded bevelled logo rim",
                hideFlags = HideFlags.DontSave,
                vertices = vertices,
                uv = uv,
                triangles = triangles
            };

            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        void Update()
        {
            // Nothing runs until BuildDisplay has succeeded.
            if (!display) return;

            // Real time is used, so the timeline does not depend on Time.timeScale.
            double wall = Time.realtimeSinceStartupAsDouble;

            if (Playing)
            {
                // On a fresh runtime build the first rendered frame can occur
                // before the generated UI Toolkit document/panel has resolved.
                // Measure the timeline from the first laid-out boot frame.
                if (startupFrames > 0 || initialization.panel == null ||
                    float.IsNaN(initialization.resolvedStyle.width))
                {
                    // Counts down the frames Replay asked to skip, and also waits while the label
                    // has no panel or no resolved width.
                    startupFrames = Mathf.Max(0, startupFrames - 1);
                }
                else
                {
                    // The delta is clamped to 0..0.1 s, so a 0.5 s hitch moves the timeline
                    // forward by only 0.1 s.
                    Elapsed += Mathf.Clamp((float)(wall - previousTick), 0f, .1f);
                }
            }

            // Updated on every frame, including skipped or paused ones, so the first counted delta
            // spans one frame rather than the whole wait.
            previousTick = wall;
            Refresh();
        }

        void Refresh()
        {
            if (!display) return;

            // Phase boundaries, 7 s and 8.2 s with the default settings; each phase lasts at least
            // .1 s.
            float initializationEnds = Mathf.Max(.1f, initializationSeconds);
            float completedEnds = initializationEnds + Mathf.Max(.1f, completedSeconds);
            bool first = Elapsed < initializationEnds;
            bool second = !first && Elapsed < completedEnds;
            Phase = first ? "INITIALIZING" : second ? "COMPLETED" : "WELCOME";

            // On a phase change, the new text's sound scan starts from its first character.
            if (typedPhase != Phase)
            {
                StopTypingSound();
                typedPhase = Phase;
                typedCharacters = 0;
            }

            initialization.style.display =
                first ? DisplayStyle.Flex : DisplayStyle.None;

            completed.style.display =
                second ? DisplayStyle.Flex : DisplayStyle.None;

            // The logo and the welcome text are shown and hidden together.
            logoImage.style.display =
                welcome.style.display =
                (first || second) ? DisplayStyle.None : DisplayStyle.Flex;

            // The reveal is limited to the beginning of each timeline stage. Its
            // remaining duration simply holds the fully typed screen.
            if (first)
            {
                // Reveal span = phase length minus the hold, with the hold capped so at least .1 s
                // remains; with the defaults 7 - 0.6 = 6.4 s, so at 3.2 s half the text is shown.
                float revealSpan = Mathf.Max(
                    .1f,
                    initializationEnds - Mathf.Min(
                        initializationReadingHold,
                        initializationEnds - .1f));

                string revealed = TypeText(
                    initializationText,
                    Elapsed / revealSpan);
                // floor(Elapsed × 3) flips parity every third of a second, so the cursor blinks on
                // and off for 1/3 s each.
                initialization.text = revealed +
                    (Mathf.FloorToInt(Elapsed * 3) % 2 == 0 ? "_" : "");
                UpdateTypingSound(revealed);
            }

            if (second)
            {
                // The phase is split into four slots that alternate visible and hidden; with the
                // default 1.2 s, each slot lasts .3 s and the banner shows during 0–.3 s and .6–.9
                // s.
                completed.style.opacity = Mathf.FloorToInt(
                    (Elapsed - initializationEnds) /
                        (Mathf.Max(.1f, completedSeconds) / 4f)) % 2 == 0 ? 1f : 0f;
            }

            if (!first && !second)
            {
                // The welcome phase has no end; its clock keeps counting from here.
                float welcomeStarted = completedEnds;
                float welcomeTime = Elapsed - welcomeStarted;
                // With the defaults the reveal lasts 6.8 - 1.2 = 5.6 s.
                float revealSpan = Mathf.Max(
                    .1f,
                    welcomeSeconds - Mathf.Min(
                        finalReadingHold,
                        welcomeSeconds - .1f));

                welcome.text = TypeText(welcomeText, welcomeTime / revealSpan);
                UpdateTypingSound(welcome.text);
                // Pitch wobbles by ±3 degrees around logoTilt with a period of 4π ≈ 12.6 s; yaw
                // grows without bound at logoDegreesPerSecond.
                logo.localRotation =
                    Quaternion.Euler(logoTilt + Mathf.Sin(welcomeTime * .5f) * 3,
                                     welcomeTime * logoDegreesPerSecond, 0);
            }
        }

        /// <summary>
        /// Returns a prefix of length floor(length × clamp01(fraction)), e.g. 25 characters of a
        /// 50-character text at fraction .5; null text gives an empty string.
        /// </summary>
        static string TypeText(string text, float fraction)
        {
            text ??= "";
            int visible = Mathf.Clamp(
                Mathf.FloorToInt(text.Length * Mathf.Clamp01(fraction)),
                0,
                text.Length);

            return text.Substring(0, visible);
        }

        void UpdateTypingSound(string text)
        {
            bool newText = false;

            // Scans only the characters beyond the last checked length, with Min guarding against
            // shorter text; spaces and punctuation alone play no sound.
            for (int i = Mathf.Min(typedCharacters, text.Length); i < text.Length; i++)
                newText |= char.IsLetterOrDigit(text[i]);

            // Recorded even when no sound plays, so later frames do not scan the same characters
            // again.
            typedCharacters = text.Length;
            if (!Playing || !playTypingSounds || !newText) return;

            var voice = GameAudio.Ui(Sound.Keyboard, typingSoundGain);
            // If no source is returned, the previously tracked voice is kept.
            if (!voice) return;

            typingVoice = voice;
            typingClip = voice.clip;
        }

        void StopTypingSound()
        {
            // If the source has since been given a different clip, it is left playing.
            if (typingVoice && typingVoice.clip == typingClip) typingVoice.Stop();

            typingVoice = null;
            typingClip = null;
        }

        [ContextMenu("Replay boot (Play Mode)")]
        public void Replay()
        {
            StopTypingSound();
            typedCharacters = 0;
            typedPhase = null;
            // typedPhase is set to null so the next Refresh counts as a phase change and starts
            // typing from the beginning.
            Elapsed = 0;

            // Start timing only after the new panel has had a real layout pass.
            startupFrames = 2;
            // Resets the time base, so any time spent before the replay is not counted.
            previousTick = Time.realtimeSinceStartupAsDouble;
            Playing = true;
            // Shows the state at time 0 right away instead of waiting for the next Update.
            Refresh();
        }

        /// <summary>
        /// Freezes the timeline at the given time, with negative values clamped to 0; because
        /// Playing is false, Update does not advance it and typing stays silent.
        /// </summary>
        public void PreviewAt(float seconds)
        {
            StopTypingSound();
            Elapsed = Mathf.Max(0, seconds);
            Playing = false;
            Refresh();
        }

        void OnDisable()
        {
            Playing = false;
            StopTypingSound();

            // Puts back the original material only if the renderer still holds this component's
            // copy.
            if (screenRenderer && screenRenderer.sharedMaterial == screenInstance)
                screenRenderer.sharedMaterial = originalMaterial;

            if (uiHost)
            {
                // Deactivated first because Destroy takes effect at the end of the frame, and the
                // object should stop rendering at once.
                uiHost.SetActive(false);
                Destroy(uiHost);
            }

            if (logoRig)
            {
                logoRig.SetActive(false);
                Destroy(logoRig);
            }

            // These objects were created in code and are not components of the destroyed
            // GameObjects, so each one is destroyed separately.
            if (panel) Destroy(panel);
            if (screenInstance) Destroy(screenInstance);
            if (logoInstance) Destroy(logoInstance);
            if (rimInstance) Destroy(rimInstance);
            if (rimMesh) Destroy(rimMesh);

            if (display)
            {
                // Frees the GPU memory before destroying the texture object.
                display.Release();
                Destroy(display);
            }

            if (logoTexture)
            {
                logoTexture.Release();
                Destroy(logoTexture);
            }

            // Clearing display lets a later OnEnable build everything again.
            display = logoTexture = null;
            panel = null;
        }
    }
}
