/*
 * Runs a repaired robot's self-test show. Configure sorts the slots into battery, wheel and lamp
 * parts and builds the effect objects under one child: battery LED cubes, lamp spot lights and,
 * later, wheel proxies. Each frame, Update checks which parts are fitted and secured and sets
 * Powered from the secured batteries. It queues lamp, wheel and all-wheel reactions when parts
 * become secure or power arrives, and runs them one at a time with a gap between them. LateUpdate
 * poses the proxies, LEDs and beams from the current phase. SetInspection and CompleteInspection
 * override the queue while an inspection runs, and Shutdown restores the lamp property blocks and
 * destroys the effects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Order 150 makes Update and LateUpdate run after scripts with a lower execution order,
    /// including default-order scripts at 0.
    /// </summary>
    [DefaultExecutionOrder(150), DisallowMultipleComponent]
    public sealed class RepairRobotRevival : MonoBehaviour
    {
        /// <summary>
        /// Tracks one slot. fitted means the visual is active and not mid-install. secure mirrors
        /// the owner's check, and revision counts each change of secure.
        /// </summary>
        private sealed class Part
        {
            public GameObject visual;
            public Kind kind;
            public bool fitted, secure;
            /// <summary>
            /// Bumped on every secure change, so a queued Reaction carrying an older value is
            /// discarded.
            /// </summary>
            public int revision;
            public Transform indicator;
            public Renderer indicatorRenderer;
            public Vector3 indicatorAnchor;
            public MaterialPropertyBlock indicatorBlock;
            /// <summary>
            /// Starting at -10 puts Time.time - insertion past the 0.4 s insertion pulse from the
            /// first frame, so nothing flickers at start.
            /// </summary>
            public float insertion = -10f;
        }
        /// <summary>
        /// Made for each emissive material slot of a lamp renderer. Only the slot with lensMaterial
        /// set receives emission and owns a beam; the other slots are held black.
        /// </summary>
        private sealed class Channel
        {
            public Part part;
            public MeshFilter mesh;
            public Bounds lens;
            public Light beam;
            public float brightness;
            public int material;
            public Renderer renderer;
            /// <summary>
            /// original keeps the block captured at setup so RestoreMaterials can put it back.
            /// block is the live copy that gets edited.
            /// </summary>
            public MaterialPropertyBlock original, block;
            public bool lensMaterial;
            /// <summary>
            /// Equals the square root of the authored emission, but never below 1. An authored peak
            /// component of 4 gives a scale of 2.
            /// </summary>
            public float emissionScale = 1f;
        }
        /// <summary>
        /// One queued test. It either targets a part, with a snapshot of its revision, or is a
        /// synchronized all-wheel test whose part is null.
        /// </summary>
        private sealed class Reaction
        {
            public Part part;
            public int revision;
            public bool synchronized;
        }
        /// <summary>
        /// Stands in for one wheel mesh while it animates. The real renderer is hidden and
        /// wasEnabled restores it later.
        /// </summary>
        private sealed class WheelVisual
        {
            public Part part;
            public MeshFilter source;
            public Renderer original;
            public bool wasEnabled;
            public Transform proxy;
            /// <summary>
            /// The local axis along which the mesh bounds are thinnest, used as the spin axis.
            /// </summary>
            public Vector3 axle;
            /// <summary>
            /// Marks a strongly elongated mesh. It gets only a tiny rotation plus a small forward
            /// slide.
            /// </summary>
            public bool longModule;
        }
        private enum Kind { Battery, Wheel, Lamp }
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor"),
            BaseColor = Shader.PropertyToID("_BaseColor");

        [Min(0.1f)] public float wheelCheckDuration = 1f;
        /// <summary>
        /// Peak swing in degrees for a single-wheel test. Synchronized tests use 9 degrees instead,
        /// and long modules use 0.65.
        /// </summary>
        [Range(0f, 60f)] public float wheelCheckAngle = 32f;
        /// <summary>
        /// Idle time after each reaction ends before the next queued one may start.
        /// </summary>
        [Min(0.05f)] public float sequenceGap = .16f;
        [Min(0f)] public float idleLampGlow = .65f, peakLampGlow = 2.6f;

        private readonly List<Part> parts = new();
        private readonly List<Channel> channels = new();
        private readonly Queue<Reaction> queue = new();
        private readonly List<WheelVisual> wheels = new();
        private RepairRobotTarget owner;
        private RepairRobotPersonality personality;
        private GameObject effects;
        private Material indicatorMaterial;
        private Reaction current;
        /// <summary>
        /// Horizontal facing in local space, pointing from the robot centre toward the centroid of
        /// its lamps.
        /// </summary>
        private Vector3 forward;
        /// <summary>
        /// length is the size scale for every offset, light range and LED edge. gap counts down
        /// between reactions.
        /// </summary>
        private float length, timer, gap;
        /// <summary>
        /// Previous frame's AllWheelsSecure, kept so only the rising edge queues a synchronized
        /// test.
        /// </summary>
        private bool configured, allWheelsWereSecure;
        private RepairDiagnosticPhase inspectionPhase;
        private float inspectionProgress;
        /// <summary>
        /// Makes sure wheel proxies are created only once for each RunningGear inspection phase.
        /// </summary>
        private bool inspectionGearStarted;

        public bool Powered { get; private set; }
        public bool IsTesting => inspectionPhase != RepairDiagnosticPhase.None ||
            current != null || queue.Count > 0;
        public RepairRevivalStyle Style { get; private set; }
        public int WheelChecksCompleted { get; private set; }
        public int LampChecksCompleted { get; private set; }
        public int SynchronizedChecksCompleted { get; private set; }

        /// <summary>
        /// Shutdown runs first, so configuring again frees the previous effects, channels and
        /// parts. The style comes from the display name; "finder" is checked before "skate", so a
        /// name containing both becomes Finder.
        /// </summary>
        internal void Configure(RepairRobotTarget robot, IReadOnlyList<RepairRobotTarget.Slot> slots)
        {
            Shutdown();
            owner = robot;
            var name = robot.Definition ? robot.Definition.DisplayName : robot.name;
            Style = name.IndexOf("finder", System.StringComparison.OrdinalIgnoreCase) >= 0
                ? RepairRevivalStyle.Finder
                : name.IndexOf("skate", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? RepairRevivalStyle.Skate : RepairRevivalStyle.Walker;
            var bounds = RepairPartMount.GeometryBounds(transform);
            // Sets the size scale to 65% of the bounds diagonal, with a floor of 0.2. A 1×1×1
            // robot gives 1.732 × 0.65 ≈ 1.126.
            length = Mathf.Max(.2f, bounds.size.magnitude * .65f);
            var lampCenter = Vector3.zero; int lampCount = 0;
            foreach (var slot in slots)
            {
                // Classifies each slot by a substring of its visual's name. Slots matching none of
                // the three substrings are ignored, and "battery" wins when a name matches more
                // than one.
                var n = slot.visual.name.ToLowerInvariant();
                Kind kind;
                if (n.Contains("battery")) kind = Kind.Battery;
                else if (n.Contains("wheel")) kind = Kind.Wheel;
                else if (n.Contains("headlight")) kind = Kind.Lamp;
                else continue;
                var part = new Part { visual = slot.visual, kind = kind };
                parts.Add(part);
                if (kind == Kind.Lamp) { lampCenter += RepairPartMount.GeometryBounds(slot.visual.transform).center; lampCount++; }
            }
            // Points from the robot centre to the lamp centroid, then flattens the result. With no
            // lamps, or lamps straight above the centre, it falls back to transform.forward.
            // Storing it in local space lets it follow the robot's rotation.
            forward = lampCount > 0 ? lampCenter / lampCount - bounds.center : transform.forward;
            forward.y = 0; forward = forward.sqrMagnitude > .0001f ? forward.normalized : transform.forward;
            forward = transform.InverseTransformDirection(forward).normalized;
            // Every generated object is parented here. IsEffect can then recognise them, and
            // Shutdown removes them all with one Destroy.
            effects = new GameObject("Repair self-test effects");
            effects.transform.SetParent(transform, false);
            effects.layer = gameObject.layer;
            // Indicators and beams parent under effects, so this loop must come after effects is
            // created.
            foreach (var part in parts)
                if (part.kind == Kind.Battery) CreateIndicator(part, bounds.center);
                else if (part.kind == Kind.Lamp) CreateChannels(part);
            configured = true;
            LampChecksCompleted = WheelChecksCompleted = SynchronizedChecksCompleted = 0;
            personality = GetComponent<RepairRobotPersonality>();
            // Adds the personality component if it is missing. It is configured last, once parts
            // and effects exist.
            if (!personality) personality = gameObject.AddComponent<RepairRobotPersonality>();
            personality.Configure(robot, this, slots);
        }

        /// <summary>
        /// Returns false when no effects object exists.
        /// </summary>
        internal bool IsEffect(Transform source) => effects && source.IsChildOf(effects.transform);

        /// <summary>
        /// Creates the unlit material once and shares it across all indicators. If the shader
        /// cannot be found, no indicator is made, and LateUpdate skips parts whose indicator is
        /// null.
        /// </summary>
        private void CreateIndicator(Part part, Vector3 robotCenter)
        {
            if (!indicatorMaterial)
            {
                var shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (!shader) return;
                indicatorMaterial = new Material(shader)
                { name = "Repair / power indicator", hideFlags = HideFlags.DontSave };
            }
            var bounds = RepairPartMount.GeometryBounds(part.visual.transform);
            var outward = bounds.center - robotCenter;
            // Points from the robot centre to the battery, flattened. When the two nearly
            // coincide, it falls back to the world-space forward.
            outward.y = 0; outward = outward.sqrMagnitude > .001f ? outward.normalized : transform.TransformDirection(forward);
            // Gives the distance from the box centre to its face along a unit direction. Extents
            // (.1,.2,.3) with outward (1,0,0) give 0.1.
            float surfaceOffset = Vector3.Dot(bounds.extents, Abs(outward));
            // Starts just outside that face and 45% of the half-height up. BatterySurface then
            // snaps this guess to the real mesh surface.
            var anchor = bounds.center + outward * (surfaceOffset + length * .003f) +
                Vector3.up * bounds.extents.y * .45f;
            anchor = BatterySurface(part.visual.transform, bounds, outward, anchor);
            var indicator = GameObject.CreatePrimitive(PrimitiveType.Cube);
            indicator.name = "Battery / power LED";
            // Disabling the collider takes effect at once, while Destroy only removes it at the
            // end of the frame.
            var collider = indicator.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            indicator.transform.SetParent(effects.transform, false); indicator.layer = part.visual.layer;
            part.indicator = indicator.transform;
            // Stored in the battery's local space, so LateUpdate can keep the LED attached as the
            // part moves.
            part.indicatorAnchor = part.visual.transform.InverseTransformPoint(anchor);
            float edge = length * .012f;
            // Makes the LED edge 1.2% of length. Dividing by the parent's lossyScale keeps that
            // world size whatever the robot's scale.
            indicator.transform.localScale = Divide(Vector3.one * edge, effects.transform.lossyScale);
            part.indicatorRenderer = indicator.GetComponent<Renderer>();
            part.indicatorRenderer.sharedMaterial = indicatorMaterial;
            part.indicatorRenderer.shadowCastingMode = ShadowCastingMode.Off;
            // The LED starts hidden; LateUpdate shows it once its intensity rises above 0.005.
            part.indicatorBlock = new MaterialPropertyBlock(); indicator.SetActive(false);
        }

        /// <summary>
        /// For each renderer under the lamp, picks one lens material slot by score, then makes a
        /// Channel for every emissive slot. Each slot is blacked out at once, so nothing glows
        /// before power.
        /// </summary>
        private void CreateChannels(Part part)
        {
            var meshes = part.visual.GetComponentsInChildren<MeshFilter>(true);
            // Lens materials, nozzle lamps and shell labels are often
            // separate submeshes. If any material already glows, materials
            // without their own glow never compete for the lens.
            bool hasAuthoredLens = false;
            foreach (var candidate in meshes)
                if (candidate.TryGetComponent(out Renderer authoredRenderer))
                    foreach (var material in authoredRenderer.sharedMaterials)
                        if (material && material.HasProperty(Emission)
                            && material.GetColor(Emission).maxColorComponent > .1f)
                            hasAuthoredLens = true;
            foreach (var mesh in meshes)
            {
                if (!mesh.sharedMesh || !mesh.TryGetComponent(out Renderer renderer)) continue;
                var materials = renderer.sharedMaterials; int lens = -1; float bestImportance = -1;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (!material || !material.HasProperty(Emission)) continue;
                    float internalGlow = material.GetColor(Emission).maxColorComponent;
                    // Once any authored glow exists, slots without their own glow are skipped when
                    // choosing the lens.
                    if (hasAuthoredLens && internalGlow <= .1f) continue;
                    var texture = material.HasProperty(BaseColor) && material.HasProperty("_BaseMap")
                        ? material.GetTexture("_BaseMap") : null;
                    var textureName = texture ? texture.name.ToLowerInvariant() : "";
                    // Any glowing slot scores over 100, so it beats every texture-based score. A
                    // tie keeps the earlier slot because the comparison is strict.
                    float score = internalGlow > .1f ? 100 + internalGlow :
                        textureName.Contains("comp2") ? 20 : textureName == "robot" ? 10 : 1;
                    if (score > bestImportance) { bestImportance = score; lens = i; }
                }
                // Only the chosen lens material slot of a renderer gets a beam.
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i] || !materials[i].HasProperty(Emission)) continue;
                    var channel = new Channel
                    {
                        part = part, mesh = mesh, renderer = renderer, material = i,
                        lensMaterial = i == lens, original = new MaterialPropertyBlock(),
                        block = new MaterialPropertyBlock(),
                        emissionScale = Mathf.Max(1f, Mathf.Sqrt(materials[i].GetColor(Emission).maxColorComponent))
                    };
                    // Both blocks start as copies of the existing per-slot overrides. Only
                    // emission is changed, and the untouched original is what gets restored.
                    renderer.GetPropertyBlock(channel.original, i); renderer.GetPropertyBlock(channel.block, i);
                    channel.block.SetColor(Emission, Color.black); renderer.SetPropertyBlock(channel.block, i);
                    if (channel.lensMaterial)
                    {
                        // Clamps the submesh index, because a renderer can have more materials
                        // than the mesh has submeshes. A near-zero submesh box falls back to the
                        // whole mesh bounds.
                        channel.lens = mesh.sharedMesh.GetSubMesh(Mathf.Min(i, mesh.sharedMesh.subMeshCount - 1)).bounds;
                        if (channel.lens.size.sqrMagnitude < .000001f) channel.lens = mesh.sharedMesh.bounds;
                        var beamObject = new GameObject("Headlights / self-test beam");
                        beamObject.transform.SetParent(effects.transform, false);
                        // The beam's range scales with length. It stays disabled until the
                        // channel's brightness passes 0.01.
                        channel.beam = beamObject.AddComponent<Light>(); channel.beam.type = LightType.Spot;
                        channel.beam.color = LampColor; channel.beam.range = length * 2.6f;
                        channel.beam.spotAngle = 48f; channel.beam.innerSpotAngle = 26f;
                        channel.beam.shadows = LightShadows.None; channel.beam.enabled = false;
                    }
                    channels.Add(channel);
                }
            }
        }

        private Color LampColor => Style == RepairRevivalStyle.Finder ? new Color(.65f, .86f, .8f)
            : Style == RepairRevivalStyle.Skate ? new Color(.92f, .88f, .7f) : new Color(1f, .77f, .4f);
        private bool Secure(Part part) => part.visual && owner.IsPartSecured(part.visual);
        /// <summary>
        /// Returns false when the robot has no wheels, so a wheel-less robot never gets a
        /// synchronized test.
        /// </summary>
        private bool AllWheelsSecure()
        {
            bool any = false;
            foreach (var part in parts)
                if (part.kind == Kind.Wheel) { any = true; if (!part.secure) return false; }
            return any;
        }
        /// <summary>
        /// Records the part's current revision, so a later secure change makes this entry stale.
        /// </summary>
        private void Queue(Part part) => queue.Enqueue(new Reaction { part = part, revision = part.revision });
        /// <summary>
        /// Boot order is every secured lamp, then every secured wheel, then one synchronized test
        /// if all wheels are secure.
        /// </summary>
        private void QueueBoot()
        {
            foreach (var part in parts)
                if (part.kind == Kind.Lamp && part.secure) Queue(part);
            foreach (var part in parts)
                if (part.kind == Kind.Wheel && part.secure) Queue(part);
            if (AllWheelsSecure()) queue.Enqueue(new Reaction { synchronized = true });
        }

        private void Update()
        {
            if (!configured || !owner) return;
            // While being collected, tests stop but Powered keeps its value, so lamps hold their
            // idle glow.
            if (owner.IsBeingCollected) { StopTests(); UpdateLamps(Time.deltaTime); return; }
            // When the owner no longer accepts parts, power drops and the lamps fade to zero.
            if (!owner.Accepts) { StopTests(); Powered = false; UpdateLamps(Time.deltaTime); return; }
            // Powered is rebuilt from scratch each frame. wasPowered keeps last frame's value for
            // edge detection.
            bool wasPowered = Powered; Powered = false;
            foreach (var part in parts)
            {
                bool fitted = part.visual && part.visual.activeSelf &&
                    (!part.visual.TryGetComponent(out RepairPartMount installing) || !installing.IsInstalling);
                // The timestamp is taken only on a battery's rising edge of fitted. It drives the
                // LED pulse and the brief lamp flicker.
                if (fitted && !part.fitted && part.kind == Kind.Battery) part.insertion = Time.time;
                part.fitted = fitted;
                bool secure = Secure(part);
                if (secure != part.secure)
                {
                    // Increasing revision invalidates any queued reaction for this part.
                    part.secure = secure; part.revision++;
                    if (secure && part.kind == Kind.Battery)
                        RepairFeedbackFx.For(part.visual)?.BootVent();
                    // Unsecuring the part under test aborts the test without counting it. A
                    // synchronized test is aborted by any part losing security.
                    if (!secure && current != null && (current.part == part || current.synchronized)) EndCurrent(false);
                    // Parts secured during an inspection are not tested
                    // separately; a later boot self-check sees the installed part.
                    if (secure && wasPowered && part.kind != Kind.Battery && inspectionPhase == RepairDiagnosticPhase.None) Queue(part);
                }
                // Any single secured battery is enough to power the robot.
                if (part.kind == Kind.Battery && secure) Powered = true;
            }

            bool allWheels = AllWheelsSecure();
            // During an inspection the queue is frozen. allWheelsWereSecure still updates, so
            // returning to None does not fire a stale synchronized test.
            if (inspectionPhase != RepairDiagnosticPhase.None)
            {
                allWheelsWereSecure = allWheels;
                UpdateLamps(Time.deltaTime);
                return;
            }
            // Losing power clears everything. Gaining power starts a fresh boot sequence. Wheels
            // newly all secure while already powered add one synchronized test.
            if (!Powered) StopTests();
            else if (!wasPowered) { StopTests(); QueueBoot(); }
            else if (allWheels && !allWheelsWereSecure) queue.Enqueue(new Reaction { synchronized = true });
            allWheelsWereSecure = allWheels;
            if (current != null)
            {
                timer += Time.deltaTime;
                // Reaching Duration counts the test as completed.
                if (timer >= Duration) EndCurrent(true);
            }
            else if ((gap -= Time.deltaTime) <= 0)
            {
                while (queue.Count > 0)
                {
                    var next = queue.Dequeue();
                    // Skips stale entries. A synchronized test needs every wheel still secure, and
                    // a part test needs the same revision it was queued with. If a wheel is
                    // secured (rev 1), unsecured (rev 2) and secured again (rev 3), the rev 1
                    // entry is dropped and the rev 3 entry runs.
                    if (next.synchronized ? !AllWheelsSecure() : !next.part.secure || next.revision != next.part.revision) continue;
                    current = next; timer = 0;
                    if (next.synchronized)
                    {
                        foreach (var part in parts)
                            if (part.kind == Kind.Wheel)
                            {
                                AddWheelVisuals(part);
                                RepairFeedbackFx.For(part.visual)?.WheelStarted();
                            }
                    }
                    else if (next.part.kind == Kind.Wheel)
                    {
                        AddWheelVisuals(next.part);
                        if (RepairFeedbackFx.For(next.part.visual) is { } fx) fx.WheelStarted();
                        else break;
                    }
                    // At most one reaction starts per frame.
                    break;
                }
            }
            UpdateLamps(Time.deltaTime);
        }

        /// <summary>
        /// Lamp tests last 0.85 s and synchronized tests 0.7 s. Wheel tests scale
        /// wheelCheckDuration by style: Walker ×1.25, Finder ×1, Skate ×0.65. With the default of
        /// 1, a Skate wheel test lasts 0.65 s.
        /// </summary>
        private float Duration => current != null && current.part?.kind == Kind.Lamp ? .85f :
            current != null && current.synchronized ? .7f :
            wheelCheckDuration * (Style == RepairRevivalStyle.Walker ? 1.25f : Style == RepairRevivalStyle.Finder ? 1f : .65f);

        private void UpdateLamps(float dt)
        {
            foreach (var channel in channels)
            {
                if (!channel.renderer) continue;
                // The baseline is an idle glow for secured lamps while powered.
                float target = Powered && channel.part.secure ? idleLampGlow : 0f;
                if (current != null && current.part == channel.part && channel.part.kind == Kind.Lamp)
                {
                    float phase = Mathf.Clamp01(timer / Duration);
                    // A sin² bell rising from 0.06 to peakLampGlow. Halfway through, sin² equals 1
                    // and the lamp is at peak.
                    target = Mathf.Lerp(.06f, peakLampGlow, Mathf.Pow(Mathf.Sin(phase * Mathf.PI), 2));
                }
                // The power inspection dims lamps to 35%.
                if (inspectionPhase == RepairDiagnosticPhase.Power) target *= .35f;
                if (inspectionPhase == RepairDiagnosticPhase.Lights)
                {
                    // The lights inspection overrides everything else. Each fitted lamp pulses
                    // once over the progress. An unsecured lamp is cut to 22% and flickers through
                    // five peaks, ranging between 0.35 and 1 of that level.
                    target = Powered && channel.part.fitted
                        ? peakLampGlow * Mathf.Pow(Mathf.Sin(inspectionProgress * Mathf.PI), 2) : 0f;
                    if (!channel.part.secure)
                        target *= .22f * (.35f + .65f * Mathf.Pow(Mathf.Sin(inspectionProgress * Mathf.PI * 5f), 2));
                }
                // A battery inserted less than 0.4 s ago gives fitted lamps a brief flicker of up
                // to 0.18.
                if (channel.part.fitted) foreach (var battery in parts)
                    if (battery.kind == Kind.Battery && battery.fitted && Time.time - battery.insertion < .4f)
                        target = Mathf.Max(target, Mathf.Sin(Mathf.Clamp01((Time.time - battery.insertion) / .4f) * Mathf.PI) * .18f);
                // Exponential smoothing at rate 12 per second, independent of frame rate. After
                // 1/12 s, brightness has moved about 63% of the way to the target.
                channel.brightness = Mathf.Lerp(channel.brightness, target, 1 - Mathf.Exp(-dt * 12));
                var color = inspectionPhase == RepairDiagnosticPhase.Lights && !channel.part.secure
                    ? new Color(1f, .48f, .12f) : LampColor;
                // Only the lens slot emits; every other slot stays black.
                channel.block.SetColor(Emission, channel.lensMaterial
                    ? color * (channel.brightness * channel.emissionScale) : Color.black);
                channel.renderer.SetPropertyBlock(channel.block, channel.material);
                if (channel.beam)
                {
                    channel.beam.color = color;
                    channel.beam.enabled = channel.part.fitted && channel.brightness > .01f;
                    // Intensity scales with length squared, to match the beam range, which grows
                    // with length.
                    channel.beam.intensity = channel.brightness * length * length * 4f;
                }
            }
        }
        /// <summary>
        /// Clones each enabled MeshRenderer of the part, skipping bolt subtrees, into a proxy under
        /// effects. It copies materials, shadow settings and property blocks, then hides the
        /// original. A renderer already hidden by an earlier call is skipped, so repeat calls add
        /// no duplicates.
        /// </summary>
        private void AddWheelVisuals(Part part)
        {
            foreach (var source in part.visual.GetComponentsInChildren<MeshFilter>())
            {
                if (!source.sharedMesh || source.GetComponentInParent<RepairBolt>() ||
                    !source.TryGetComponent(out MeshRenderer original) || !original.enabled) continue;
                var proxy = new GameObject("Wheel / visual self-test"); proxy.layer = original.gameObject.layer;
                proxy.transform.SetParent(effects.transform, false);
                var filter = proxy.AddComponent<MeshFilter>(); filter.sharedMesh = source.sharedMesh;
                var renderer = proxy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = original.sharedMaterials;
                renderer.shadowCastingMode = original.shadowCastingMode; renderer.receiveShadows = original.receiveShadows;
                var block = new MaterialPropertyBlock(); original.GetPropertyBlock(block); renderer.SetPropertyBlock(block);
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                { original.GetPropertyBlock(block, i); renderer.SetPropertyBlock(block, i); }
                var v = source.sharedMesh.bounds.size;
                // The axle is the smallest local bounds dimension, with ties going to x and then
                // y. Size (.1,.4,.4) gives Vector3.right.
                var axle = v.x <= v.y && v.x <= v.z ? Vector3.right : v.y <= v.z ? Vector3.up : Vector3.forward;
                // middle is the remaining dimension. Size (.1,.2,.6) gives min .1, max .6 and
                // middle .2; since .6 > .45, the module counts as long.
                float min = Mathf.Min(v.x, Mathf.Min(v.y, v.z)), max = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
                float middle = v.x + v.y + v.z - min - max;
                wheels.Add(new WheelVisual
                {
                    part = part, source = source, original = original, wasEnabled = original.enabled,
                    proxy = proxy.transform, axle = axle, longModule = max > middle * 2.25f
                });
                // The proxy stands in for the original until EndCurrent restores it.
                original.enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (!configured) return;
            // The RunningGear inspection drives the phase from its progress. Otherwise the current
            // reaction's elapsed fraction is used, or 0 when idle.
            float phase = inspectionPhase == RepairDiagnosticPhase.RunningGear ? inspectionProgress :
                current != null ? Mathf.Clamp01(timer / Duration) : 0;
            float ramp = Mathf.Pow(Mathf.Sin(phase * Mathf.PI), 2);
            // Skate wheels swing forward and back, since sin(2πp)·sin(πp) changes sign. The other
            // styles rise once and return.
            float walk = Style == RepairRevivalStyle.Skate ? Mathf.Sin(phase * Mathf.PI * 2) * Mathf.Sin(phase * Mathf.PI) : ramp;
            foreach (var wheel in wheels)
            {
                if (!wheel.source || !wheel.proxy) continue;
                var original = wheel.source.transform;
                // Unsecured wheels in the RunningGear inspection only jitter, with a small
                // amplitude of 0.22.
                float motion = inspectionPhase == RepairDiagnosticPhase.RunningGear && !wheel.part.secure
                    ? Mathf.Sin(phase * Mathf.PI) * Mathf.Sin(phase * Mathf.PI * 10f) * .22f : walk;
                float degrees = (wheel.longModule ? .65f :
                    current != null && current.synchronized ? 9f : wheelCheckAngle) * motion;
                // Rotates about the mesh bounds centre rather than the pivot. The proxy is placed
                // so the centre stays at the original's world position.
                var rotation = original.rotation * Quaternion.AngleAxis(degrees, wheel.axle);
                var center = wheel.source.sharedMesh.bounds.center;
                var position = original.TransformPoint(center) -
                    rotation * Vector3.Scale(center, original.lossyScale);
                // Long modules slide along the facing by at most 0.3% of length instead of visibly
                // spinning.
                if (wheel.longModule) position += transform.TransformDirection(forward) * (length * .003f * motion);
                wheel.proxy.SetPositionAndRotation(position, rotation);
                // Makes the proxy's world scale equal the original's, whatever the effects
                // object's scale.
                wheel.proxy.localScale = Divide(original.lossyScale, effects.transform.lossyScale);
            }
            foreach (var part in parts)
            {
                if (!part.indicator || !part.visual) continue;
                float insertion = Mathf.Sin(Mathf.Clamp01((Time.time - part.insertion) / .4f) * Mathf.PI);
                // A secured battery shows 0.8. A fitted but unsecured one shows only the 0.4 s
                // insertion pulse, up to 0.45, and an unfitted one shows nothing.
                float intensity = part.secure ? .8f : part.fitted ? insertion * .45f : 0;
                if (inspectionPhase == RepairDiagnosticPhase.Power && part.fitted)
                    intensity = .2f + .6f * Mathf.Pow(Mathf.Sin(inspectionProgress * Mathf.PI * (part.secure ? 1 : 3)), 2);
                part.indicator.gameObject.SetActive(intensity > .005f);
                part.indicator.position = part.visual.transform.TransformPoint(part.indicatorAnchor);
                if (personality) personality.PoseEffect(part.indicator, false);
                // Amber during the power inspection for an unsecured part, green otherwise.
                var led = inspectionPhase == RepairDiagnosticPhase.Power && !part.secure
                    ? new Color(1f, .5f, .12f) : new Color(.35f, 1f, .57f);
                // Intensity is carried in the colour of the unlit material, doubled.
                part.indicatorBlock.SetColor(BaseColor, led * intensity * 2);
                part.indicatorRenderer.SetPropertyBlock(part.indicatorBlock);
            }
            var direction = transform.TransformDirection(forward);
            foreach (var channel in channels)
            {
                if (!channel.beam || !channel.mesh) continue;
                // Puts the beam on the lens box face in the facing direction, nudged 0.6% of
                // length forward.
                var local = channel.mesh.transform.InverseTransformDirection(direction).normalized;
                float surface = Vector3.Dot(channel.lens.extents, Abs(local));
                channel.beam.transform.position = channel.mesh.transform.TransformPoint(channel.lens.center + local * surface) + direction * length * .006f;
                bool active = current != null && current.part == channel.part || inspectionPhase == RepairDiagnosticPhase.Lights;
                float testPhase = inspectionPhase == RepairDiagnosticPhase.Lights ? inspectionProgress : phase;
                float yaw = Style == RepairRevivalStyle.Finder && active
                    ? Mathf.Sin(testPhase * Mathf.PI * 2) * 8 : 0;
                // Aims forward and pitches down 12 degrees. Finder adds a ±8 degree yaw sweep
                // while its lamp is being tested.
                channel.beam.transform.rotation = Quaternion.LookRotation(direction, transform.up) * Quaternion.Euler(12, yaw, 0);
                if (personality) personality.PoseEffect(channel.beam.transform, true);
            }
        }

        /// <summary>
        /// Counts a check only if completed is true. In every case it restores all hidden wheel
        /// renderers, drops the proxies, clears current and restarts the gap.
        /// </summary>
        private void EndCurrent(bool completed)
        {
            if (completed && current != null)
            {
                if (current.synchronized) SynchronizedChecksCompleted++;
                else if (current.part.kind == Kind.Wheel) WheelChecksCompleted++;
                else if (current.part.kind == Kind.Lamp) LampChecksCompleted++;
            }
            foreach (var wheel in wheels)
            {
                if (wheel.original) wheel.original.enabled = wheel.wasEnabled;
                // Deactivating hides the proxy at once, since Destroy is deferred to the end of
                // the frame.
                if (wheel.proxy) { wheel.proxy.gameObject.SetActive(false); Destroy(wheel.proxy.gameObject); }
            }
            wheels.Clear(); current = null; gap = sequenceGap;
        }

        /// <summary>
        /// A phase change clears the queue and any test through StopTests, then sets the new phase.
        /// Wheel proxies are created once for RunningGear, only while powered, and for fitted
        /// wheels even if they are unsecured. Losing power ends any running wheel visuals.
        /// </summary>
        internal void SetInspection(RepairDiagnosticPhase phase, float progress)
        {
            if (phase != inspectionPhase) { StopTests(); inspectionPhase = phase; inspectionGearStarted = false; }
            inspectionProgress = Mathf.Clamp01(progress);
            if (phase == RepairDiagnosticPhase.RunningGear && Powered && !inspectionGearStarted)
            {
                inspectionGearStarted = true;
                foreach (var part in parts)
                    if (part.kind == Kind.Wheel && part.fitted)
                    {
                        AddWheelVisuals(part);
                        RepairFeedbackFx.For(part.visual)?.WheelStarted();
                    }
            }
            if (!Powered && wheels.Count > 0) EndCurrent(false);
        }
        /// <summary>
        /// A synchronized check is counted only if the running-gear stage actually created wheel
        /// visuals. Switching to None then clears the state through SetInspection.
        /// </summary>
        internal void CompleteInspection(bool passed)
        {
            if (passed && inspectionGearStarted) SynchronizedChecksCompleted++;
            SetInspection(RepairDiagnosticPhase.None, 0);
            if (passed && personality) personality.BeginReaction();
        }

        /// <summary>
        /// Clears the queue, ends the current test without counting it, and leaves inspection mode.
        /// </summary>
        internal void StopTests()
        {
            if (personality) personality.StopReaction();
            queue.Clear();
            if (current != null || wheels.Count > 0) EndCurrent(false);
            inspectionPhase = RepairDiagnosticPhase.None;
        }
        /// <summary>
        /// Resetting Powered makes the next Update see a rising power edge and queue a new boot
        /// sequence.
        /// </summary>
        private void OnEnable()
        {
            if (effects) effects.SetActive(true);
            Powered = false;
        }
        /// <summary>
        /// Puts back the lamps' original property blocks, so a disabled robot shows its authored
        /// emission.
        /// </summary>
        private void OnDisable() { StopTests(); RestoreMaterials(); if (effects) effects.SetActive(false); }
        private void RestoreMaterials()
        {
            foreach (var channel in channels)
                if (channel.renderer) channel.renderer.SetPropertyBlock(channel.original, channel.material);
        }
        private void OnDestroy() => Shutdown();
        /// <summary>
        /// Detaching first means the effects object stops being a child of the robot before its
        /// deferred destruction. The shared indicator material is destroyed too, so the next
        /// Configure creates a new one.
        /// </summary>
        private void Shutdown()
        {
            StopTests(); RestoreMaterials();
            channels.Clear(); parts.Clear(); configured = false; Powered = false; allWheelsWereSecure = false;
            if (effects) { effects.SetActive(false); effects.transform.SetParent(null, true); Destroy(effects); effects = null; }
            if (indicatorMaterial) { Destroy(indicatorMaterial); indicatorMaterial = null; }
        }
        /// <summary>
        /// For each non-bolt mesh, a temporary MeshCollider casts three rays inward along normal,
        /// from outside the bounds, at heights 0.45, 0 and -0.3 of the half-height. The hit nearest
        /// the ray origin, which is the outermost surface, wins, offset slightly along its normal.
        /// With no hits, the anchor estimate is returned.
        /// </summary>
        private Vector3 BatterySurface(Transform part, Bounds bounds, Vector3 normal, Vector3 fallback)
        {
            float limit = bounds.extents.magnitude + length * .05f, best = float.PositiveInfinity;
            var point = fallback;
            foreach (var mesh in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mesh.sharedMesh || mesh.GetComponentInParent<RepairBolt>()) continue;
                var probeObject = new GameObject("Battery surface probe");
                probeObject.transform.SetPositionAndRotation(mesh.transform.position, mesh.transform.rotation);
                probeObject.transform.localScale = mesh.transform.lossyScale;
                var collider = probeObject.AddComponent<MeshCollider>();
                // Syncing transforms places the new collider at its pose before the Raycast on the
                // next lines.
                collider.sharedMesh = mesh.sharedMesh; Physics.SyncTransforms();
                for (int i = 0; i < 3; i++)
                {
                    var inside = bounds.center + Vector3.up * (bounds.extents.y * (i == 0 ? .45f : i == 1 ? 0 : -.3f));
                    var ray = new Ray(inside + normal * limit, -normal);
                    if (collider.Raycast(ray, out var hit, limit * 2) && hit.distance < best)
                    { best = hit.distance; point = hit.point + hit.normal * length * .002f; }
                }
                collider.enabled = false; probeObject.SetActive(false); Destroy(probeObject);
            }
            return point;
        }
        private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        /// <summary>
        /// Takes the absolute divisor, so mirrored scales do not flip the result. The floor of 1e-5
        /// avoids division by zero on a collapsed axis.
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new(a.x / Mathf.Max(1e-5f, Mathf.Abs(b.x)), a.y / Mathf.Max(1e-5f, Mathf.Abs(b.y)),
                a.z / Mathf.Max(1e-5f, Mathf.Abs(b.z)));
    }
}
