/*
 * Lets a prop be picked up by the main camera and carried: each LateUpdate places it at a
 * lower-right point in front of the view, and a sphere cast pulls it closer when something is in
 * the way. Dropping or throwing makes the body dynamic again, and a coroutine re-enables collision
 * with the player once the thrown prop has moved clear. Props that resolve at least one audio clip
 * act as radios: the station list is rebuilt on demand and played through a looping AudioSource
 * whose mix is updated every frame. The static held slot allows one carried prop at a time.
 * InteractionHud draws the boxed OnGUI prompts and keeps the corner prompt from overlapping a
 * footer drawn earlier in the same frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Repair;
using MoonThemedGame.Rendering;
using MoonThemedGame.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Interactions
{
    /// <summary>Pickup carried in front of the camera: interact to grab, the
    /// throw control to toss it. Radios also switch and play stations.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody))]
    public sealed class HeldProp : Interactable
    {
        /// <summary>
        /// Kept within the list's range by the clamp in RefreshStations, so it is safe to index
        /// stations after a refresh.
        /// </summary>
        public int RadioStationIndex { get; private set; } = 0;
        /// <summary>
        /// Each read rebuilds the station list, so IsRadio, RadioStationName and Prompt all pay for
        /// a full refresh.
        /// </summary>
        public int RadioStationCount { get { RefreshStations();return stations.Count; } }
        public bool IsRadio { get { return RadioStationCount > 0; } }
        public bool RadioOn { get { return radioOn; } }
        /// <summary>
        /// Returns an empty string when no station resolves, which is the non-radio case.
        /// </summary>
        public string RadioStationName { get { RefreshStations();return stations.Count>0?stations[RadioStationIndex].name:""; } }
        /// <summary>
        /// Rebuilt from scratch by RefreshStations, never edited incrementally.
        /// </summary>
        private readonly List<AudioClip> stations=new List<AudioClip>();
        public float throwSpeed = 5f;
        [Tooltip("Additional stations. The original Radio Track remains the first station; empty/duplicate slots are skipped.")] public AudioClip[] radioStations=new AudioClip[0];
        public string displayName = "Apple";
        public AudioClip radioTrack;
        /// <summary>
        /// Non-radio props show a take prompt, with a fixed wording for the default display name.
        /// Radios show the take key, the current station and the station keys.
        /// </summary>
        public override string Prompt { get { if(!IsRadio)return displayName=="Apple"?"E — Take apple":Loc.F("E — Take {0}",Loc.T(displayName));return Loc.F("[{0}] Take radio",GameControls.Label(GameCommand.Interact))+"\n"+Loc.F("[{0} / {1}] {2}\n[{3}] Play   [{4}] Off",GameControls.Label(GameCommand.RadioPrevious),GameControls.Label(GameCommand.RadioNext),RadioStationName,GameControls.Label(GameCommand.RadioPlay),GameControls.Label(GameCommand.RadioOff)); } }
        public bool IsHeld { get { return hand != null; } }
        public Camera HoldingCamera { get { return hand; } }
        public static bool Holding { get { return held != null; } }
        public static HeldProp Current { get { return held; } }

        private Rigidbody body;
        private AudioSource audioSource;
        private Camera hand;
        private Collider[] playerColliders, propColliders;
        /// <summary>
        /// Rotation relative to the camera, captured at pickup so the prop keeps its orientation on
        /// screen while carried.
        /// </summary>
        private Quaternion heldRotation;
        /// <summary>
        /// Local mesh-bounds centre. LateUpdate subtracts it so the visual centre, not the pivot,
        /// lands on the hold point.
        /// </summary>
        private Vector3 center;
        /// <summary>
        /// World-space bounds extent length, measured once in Awake. It sizes the hold distance,
        /// the cast radius and the impact burst.
        /// </summary>
        private float radius;
        /// <summary>
        /// Single static slot shared by every HeldProp, so at most one prop is carried at a time.
        /// </summary>
        private static HeldProp held;
        private bool radioOn;
        private EdibleProp edible;
        private Coroutine collisionRestore;
        /// <summary>
        /// Set only by a tossing Drop. OnCollisionEnter emits impact effects only while it is true.
        /// </summary>
        private bool thrown;
        /// <summary>
        /// Time before which further impact bursts are ignored.
        /// </summary>
        private float nextImpactMotes;

        private void Awake()
        {
            edible = GetComponent<EdibleProp>();
            body = GetComponent<Rigidbody>();
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Gravity is off, so once dropped the body moves only by its velocity, damping and
            // collisions as far as this code goes.
            body.useGravity = false;
            body.linearDamping = 0.05f;
            body.angularDamping = 0.05f;
            // Continuous dynamic detection keeps fast throws from tunnelling through thin
            // colliders.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Inspector models may arrive without colliders; derive one from
            // their mesh bounds so raycasts and physics always see the shape.
            if (GetComponent<Collider>() == null)
            {
                // The fallback box needs a MeshFilter with a shared mesh and uses its local bounds
                // for size and centre.
                MeshFilter fallbackMesh=GetComponent<MeshFilter>();
                BoxCollider collider=gameObject.AddComponent<BoxCollider>();
                collider.center=fallbackMesh.sharedMesh.bounds.center;
                collider.size=fallbackMesh.sharedMesh.bounds.size;
            }
            // Gathered after the fallback so an added box collider is included in the
            // collision-ignore pairs.
            propColliders = GetComponentsInChildren<Collider>();

            MeshFilter mf = GetComponent<MeshFilter>();
            center = mf.sharedMesh.bounds.center;
            radius = GetComponent<Renderer>().bounds.extents.magnitude;
            if(IsRadio)EnsureRadioAudio();
        }

        /// <summary>Use the surrounding set pieces that already exist in the
        /// Inspector as passive collision only. Renderers that have their own
        /// collider or rigidbody, monitors and transparent materials are skipped.</summary>
        public void ConfigureSupportColliders(System.Collections.Generic.IEnumerable<MeshRenderer> renderers)
        {
            // Bounds.Expand grows the total size, so this reaches 0.5 m further on each horizontal
            // side and 1 m above and below.
            Bounds supportBounds=GetComponent<Renderer>().bounds;
            supportBounds.Expand(new Vector3(1f,2f,1f));
            foreach(MeshRenderer renderer in renderers)
            {
                // Skips the prop itself, anything under a Rigidbody, renderers that already have a
                // collider, those outside the support area, monitors, null materials and render
                // queues of 2500 or above.
                if(renderer==GetComponent<Renderer>() || renderer.GetComponentInParent<Rigidbody>() ||
                   renderer.GetComponent<Collider>() || !renderer.bounds.Intersects(supportBounds) ||
                   renderer.name.ToLowerInvariant().Contains("monitor") || renderer.sharedMaterial==null ||
                   renderer.sharedMaterial.renderQueue>=2500) continue;
                MeshFilter filter=renderer.GetComponent<MeshFilter>();
                // Charge buildings are excluded. The new MeshCollider reuses the renderer's shared
                // mesh.
                if(filter && filter.sharedMesh && !LandscapeCollisions.IsChargeBuilding(renderer.gameObject))
                    renderer.gameObject.AddComponent<MeshCollider>().sharedMesh=filter.sharedMesh;
            }
        }
        /// <summary>
        /// Builds the list in order: catalog radio tracks (only when the prop qualifies as an
        /// original radio), then the own track, then the extra slots. For example, catalog [A,B],
        /// track A and slots [C,null,C] give [A,B,C].
        /// </summary>
        private void RefreshStations()
        {
            stations.Clear();
            // A prop counts as original if it has its own track, any extra slot, or a name
            // starting with "radio" in any letter case.
            bool original=radioTrack||(radioStations!=null&&radioStations.Length>0)||name.ToLowerInvariant().StartsWith("radio");
            var catalog=GameAudio.Catalog;
            // Catalog clips skip the duplicate check, but later Add calls compare against them by
            // reference and by name.
            if(original && catalog!=null)foreach(AudioClip clip in catalog.RadioTracks)if(clip)stations.Add(clip);
            Add(radioTrack);
            if(radioStations!=null)foreach(AudioClip clip in radioStations)Add(clip);
            // Re-clamps the index after the list may have shrunk, e.g. index 4 with three stations
            // becomes 2.
            RadioStationIndex=stations.Count>0?Mathf.Clamp(RadioStationIndex,0,stations.Count-1):0;
        }
        private void Add(AudioClip clip)
        {
            if(clip && !stations.Exists(c=>c==clip||c.name==clip.name))stations.Add(clip);
        }
        private void EnsureRadioAudio()
        {
            // The AudioSource is created once and reused for every later station change.
            if(audioSource)return;
            audioSource=gameObject.AddComponent<AudioSource>();
            audioSource.loop=true;audioSource.playOnAwake=false;audioSource.spatialBlend=1;
            // Defaults for 3D playback: linear rolloff between 2 m and 22 m at 0.65 volume.
            // UpdateRadioMix overrides these while an operator camera exists.
            audioSource.minDistance=2;audioSource.maxDistance=22;audioSource.rolloffMode=AudioRolloffMode.Linear;audioSource.volume=.65f;
            GameAudio.RouteRadio(audioSource);
        }
        public bool CycleRadioStation(int direction=1)
        {
            RefreshStations();if(stations.Count==0||direction==0)return false;
            // Only the sign of direction matters. Wraps in both directions, e.g. index 0 of 3 with
            // -1 gives (0-1+3)%3 = 2.
            RadioStationIndex=(RadioStationIndex+(direction>0?1:-1)+stations.Count)%stations.Count;
            // Cycling always restarts playback, even if the radio was off.
            PlayRadio(true);return true;
        }
        public void PlayRadio(bool restart=false)
        {
            RefreshStations();if(stations.Count==0)return;EnsureRadioAudio();
            AudioClip selected=stations[RadioStationIndex];
            // Without restart, a radio already playing the selected clip keeps playing
            // uninterrupted.
            if(!restart&&radioOn&&audioSource.clip==selected&&audioSource.isPlaying)return;
            // The mix is applied before Play so the first audible frame already has the right
            // volume and pan.
            audioSource.Stop();audioSource.clip=selected;UpdateRadioMix();audioSource.time=0;audioSource.Play();radioOn=true;
        }
        public void StopRadio(){if(audioSource)audioSource.Stop();radioOn=false;} 

        /// <summary>
        /// With an operator camera the radio is played in 2D, with distance fade and pan computed
        /// here. For example, 12 m away gives InverseLerp(2,22,12)=0.5 and a volume of
        /// base×0.5×0.55. A radio straight to the camera's right pans to 0.65.
        /// </summary>
        private void UpdateRadioMix()
        {
            if(!audioSource || !audioSource.clip)return;
            Camera operatorCamera=GameAudio.RadioOperatorCamera;
            float baseVolume=GameAudio.RadioVolume(audioSource.clip);
            if(operatorCamera)
            {
                Vector3 toRadio=transform.position-operatorCamera.transform.position;
                float distanceAttenuation=1f-Mathf.InverseLerp(audioSource.minDistance,audioSource.maxDistance,toRadio.magnitude);
                audioSource.spatialBlend=0f;
                audioSource.panStereo=Vector3.Dot(toRadio.normalized,operatorCamera.transform.right)*.65f;
                audioSource.volume=baseVolume*distanceAttenuation*.55f;
            }
            else
            {
                // Without an operator camera it falls back to plain 3D audio at the clip's base
                // volume.
                audioSource.spatialBlend=1f;
                audioSource.panStereo=0f;
                audioSource.volume=baseVolume;
            }
        }
        /// <summary>Pistol hits shatter edible props or switch a radio's station.</summary>
        public bool ReactToPistolHit(Vector3 direction,Material particleMaterial)
        {
            if(!isActiveAndEnabled)return false;
            // A hit radio changes station but still reports false, as it does not shatter.
            if(IsRadio){CycleRadioStation();return false;}
            // Looked up again in case an EdibleProp was added after Awake.
            if(!edible)edible=GetComponent<EdibleProp>();
            return edible && edible.ShatterFromShot(direction,particleMaterial);
        }

        public override bool CanInteract(Camera camera)
        {
            // Blocked while any HeldProp or RepairCarryable is being carried.
            return base.CanInteract(camera) && held == null && RepairCarryable.Current == null;
        }

        private void Start()
        {
            body.Sleep();
        }

        public override void Interact()
        {
            // Refuses a second pickup and needs a main camera to act as the hand.
            if (held != null || Camera.main == null) return;
            // Cancels a pending post-throw restore so it cannot re-enable player collisions while
            // the prop is carried again.
            if (collisionRestore != null) { StopCoroutine(collisionRestore); collisionRestore = null; }
            held = this; hand = Camera.main;
            // Stored so that hand rotation × heldRotation in LateUpdate reproduces the current
            // rotation, avoiding a jump at pickup.
            heldRotation = Quaternion.Inverse(hand.transform.rotation) * transform.rotation;
            thrown = false;
            GameAudio.At(Sound.ToolPickup, transform.position);
            body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            // Kinematic, so LateUpdate can set the transform directly without physics pushing
            // back.
            body.isKinematic = true;
            // Carried pieces ignore the player's own colliders while held.
            FirstPersonController owner = hand.GetComponentInParent<FirstPersonController>();
            // Without a FirstPersonController above the camera there are no player colliders to
            // ignore.
            playerColliders = owner ? owner.GetComponentsInChildren<Collider>() : new Collider[0];
            foreach (Collider p in propColliders)
                foreach (Collider c in playerColliders) Physics.IgnoreCollision(p, c, true);
            SetHighlighted(false);
        }

        public void RadioInput()
        {
            // Needs a keyboard and unblocked gameplay input.
            if(!IsRadio||GameSettingsMenu.BlockGameplayInput||Keyboard.current==null)return;
            // Next, previous and play are exclusive in that priority. Off is checked separately,
            // so pressing play and off together ends with the radio off.
            if(GameControls.Pressed(GameCommand.RadioNext))CycleRadioStation();
            else if(GameControls.Pressed(GameCommand.RadioPrevious))CycleRadioStation(-1);
            else if(GameControls.Pressed(GameCommand.RadioPlay))PlayRadio();
            if(GameControls.Pressed(GameCommand.RadioOff))StopRadio();
        }

        private void LateUpdate()
        {
            // The radio mix follows the operator camera every frame, whether or not the prop is
            // carried.
            if(audioSource && radioOn)UpdateRadioMix();
            if (hand == null) return;
            if (GameSettingsMenu.BlockGameplayInput) return;
            // Throw is checked before anything else, and the return skips positioning for this
            // frame.
            if (Keyboard.current != null && GameControls.Pressed(GameCommand.Throw)) { Drop(true); return; }
            FirstPersonController owner = hand.GetComponentInParent<FirstPersonController>();
            // A disabled camera or controller drops the prop in place rather than leaving it stuck
            // to an inactive view.
            if (!hand.enabled || (owner && !owner.enabled)) { Drop(false); return; }
            RadioInput();
            Vector3 rayOrigin = hand.transform.position;
            // Hold distance grows with size, e.g. radius 0.3 gives 0.95 m, and radius 1.2 gives
            // 1.85, clamped to 1.6.
            float desiredDistance = Mathf.Clamp(0.65f + radius, 0.85f, 1.6f);
            // Offset 0.25 m right and 0.22 m down so the prop sits in the lower right of the view.
            Vector3 rayTarget = rayOrigin + hand.transform.forward * desiredDistance
                                + hand.transform.right * 0.25f - hand.transform.up * 0.22f;
            float distance = Vector3.Distance(rayOrigin, rayTarget);
            // Cast radius is 65% of the prop radius, clamped to 0.08–0.35, against all layers with
            // triggers ignored.
            foreach (RaycastHit hit in Physics.SphereCastAll(rayOrigin, Mathf.Clamp(radius * 0.65f, 0.08f, 0.35f),
                                                             (rayTarget - rayOrigin).normalized, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.rigidbody == body) continue;
                if (owner && hit.transform.IsChildOf(owner.transform)) continue;
                // Stops 0.05 m short of the nearest hit but never closer than 0.25 m, e.g. a hit
                // at 0.6 gives 0.55 and a hit at 0.2 gives 0.25.
                distance = Mathf.Min(distance, Mathf.Max(0.25f, hit.distance - 0.05f));
            }
            transform.rotation = hand.transform.rotation * heldRotation;
            // Subtracting the rotated and scaled centre offset places the mesh bounds centre on
            // the cast point.
            transform.position = rayOrigin + (rayTarget - rayOrigin).normalized * distance
                                 - transform.TransformVector(center);
        }

        public void Drop(bool toss = true)
        {
            if (hand == null) return;
            // Read before hand is cleared, since it supplies the throw direction.
            Vector3 throwDir = hand.transform.forward;
            hand = null; held = null;
            body.isKinematic = false;
            body.linearVelocity = toss ? throwDir * throwSpeed : Vector3.zero;
            thrown = toss;
            // Coroutines cannot run on an inactive object, so in that case collisions are restored
            // immediately.
            if (toss && gameObject.activeInHierarchy) collisionRestore = StartCoroutine(RestoreAfterThrow());
            else RestorePlayerCollisions();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Effects fire only for thrown, free props on contacts with a relative speed of at
            // least 0.8.
            if(!thrown || hand || collision.contactCount==0 || Time.time<nextImpactMotes ||
               collision.relativeVelocity.magnitude<.8f)return;
            // 0.6 s cooldown so bouncing does not spam bursts.
            nextImpactMotes=Time.time+.6f;
            ContactPoint contact=collision.GetContact(0);
            // Burst size follows the prop: twice the radius, at least 0.25.
            ImmersionFx.Burst(transform,contact.point,contact.normal,Mathf.Max(.25f,radius*2),10,true,false,false);
        }

        // Removed for the throw flight, restored once the body has clearly left
        // the player (or the safety cap passes). The toss then collides normally.
        private IEnumerator RestoreAfterThrow()
        {
            // Checks for at most 30 physics steps, about 0.6 s at Unity's default fixed timestep,
            // before forcing the restore.
            for (int i = 0; i < 30; i++)
            {
                yield return new WaitForFixedUpdate();
                // A regrab ends the wait, leaving Interact's collision ignoring in place.
                if (hand != null) yield break;
                bool near = false;
                foreach (Collider p in propColliders)
                    foreach (Collider c in playerColliders)
                        if (p != null && c != null && p.bounds.Intersects(c.bounds)) near = true;
                if (!near) break;
            }
            RestorePlayerCollisions();
            collisionRestore = null;
        }

        private void RestorePlayerCollisions()
        {
            // Null until the first pickup, when there is nothing to restore.
            if (playerColliders == null) return;
            foreach (Collider p in propColliders)
                foreach (Collider c in playerColliders) if (p && c) Physics.IgnoreCollision(p, c, false);
        }

        protected override void OnDisable()
        {
            // Stops a pending restore and re-enables collisions, since the coroutine cannot finish
            // once the object is disabled.
            if (collisionRestore != null) { StopCoroutine(collisionRestore); collisionRestore = null; RestorePlayerCollisions(); }
            Drop(false);
            base.OnDisable();
        }

        private void OnGUI()
        {
            if (hand == null || GameSettingsMenu.BlockGameplayInput) return;
            string text=Loc.F("[{0}] Throw",GameControls.Label(GameCommand.Throw));
            // Edible props add their eat hint in front of the throw hint.
            if(edible)text=(edible.IsEating?Loc.T("Eating..."):Loc.T("[LMB] Eat"))+"   "+text;
            if(IsRadio)text+="\n"+Loc.F("[{0} / {1}] {2}\n[{3}] Play   [{4}] Off",GameControls.Label(GameCommand.RadioPrevious),GameControls.Label(GameCommand.RadioNext),RadioStationName,GameControls.Label(GameCommand.RadioPlay),GameControls.Label(GameCommand.RadioOff));
            // Shown as the footer, which Corner later avoids within the same frame.
            InteractionHud.Footer(text);
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { held = null; }
    }

    /// <summary>
    /// Base for everything the player can aim at and use. It supplies range, the default prompt and
    /// outline highlighting.
    /// </summary>
    public abstract class Interactable : MonoBehaviour
    {
        [Min(0.1f)] public float interactionDistance = 2.5f;
        public InteractionOutline outline;

        public abstract void Interact();
        public virtual bool CanInteract(Camera camera) { return isActiveAndEnabled; }
        public virtual string Prompt { get { return "E — Interact"; } }

        public void SetHighlighted(bool value)
        {
            // The outline is found or added only when highlighting is turned on. Turning it off
            // with no outline does nothing.
            if (!outline && value)
            {
                outline = GetComponent<InteractionOutline>();
                if (!outline) outline = gameObject.AddComponent<InteractionOutline>();
            }
            if (outline) outline.SetHighlighted(value);
        }

        /// <summary>
        /// Disabled objects drop their highlight so the outline does not linger.
        /// </summary>
        protected virtual void OnDisable() { SetHighlighted(false); }
    }

    /// <summary>Wrapped, readable notices. Interactions use a lower baseline
    /// than shell prompts, and the two cannot occupy the same row.</summary>
    public static class InteractionHud
    {
        /// <summary>
        /// One cached style per pixel size.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
        private static Font font;
        private static FirstPersonController player;
        private static Rect footerRect;
        /// <summary>
        /// Matches bracketed key labels such as "[E]" that contain no closing bracket or line
        /// break.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex keys=new System.Text.RegularExpressions.Regex(@"\[[^\]\r\n]+\]");
        private static readonly Color background = new Color(.015f, .023f, .022f, .86f),
                                      accent = new Color(.66f, .82f, .73f, .9f);

        public static bool Suppressed
        {
            get
            {
                if(DeveloperConsole.IsOpen||OperatorRadioBriefing.IsPlaying)return true;
                // Searched again on each call while no player exists.
                if(!player)player=UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
                return player && player.Noclip;
            }
        }
        private static GUIStyle Style(int size)
        {
            GUIStyle existing;
            if (styles.TryGetValue(size, out existing)) return existing;
            // The font comes once from the ShopCatalog resource. Styles cached earlier keep the
            // font they were built with.
            if (!font)
            {
                MoonThemedGame.Scavenger.ShopCatalog c = Resources.Load<MoonThemedGame.Scavenger.ShopCatalog>("ShopCatalog");
                if (c) font = c.hudFont;
            }
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                font = font, fontSize = size, alignment = TextAnchor.UpperLeft,
                wordWrap = true, richText = true, padding = new RectOffset()
            };
            style.normal.textColor = new Color(.88f, .92f, .88f);
            styles[size] = style;
            return style;
        }

        /// <summary>
        /// Draws a boxed, wrapped prompt and returns its rectangle. It returns an empty rectangle
        /// when suppressed, blank or fully transparent, and callers use that width to detect that
        /// nothing was drawn.
        /// </summary>
        public static Rect Prompt(float centerX, float top, string text, int size = 17,
                                  float opacity = 1f, bool prominent = false)
        {
            if (Suppressed) return new Rect();
            if (string.IsNullOrWhiteSpace(text) || opacity <= 0f) return new Rect();
            text=GameControls.FormatHint(text);
            // Scale is screen height over 900, clamped to 1–1.3 (or 1–2.4 when prominent), e.g.
            // 1080 px gives 1.2.
            float scale=Mathf.Clamp(Screen.height/900f,1f,prominent?2.4f:1.3f);
            // The first row is the title. Body rows are two sizes smaller but at least 14, e.g.
            // size 17 at scale 1.2 gives 20 and 18.
            int titleSize=Mathf.RoundToInt(size*scale),bodySize=Mathf.Max(14,titleSize-2);
            float h=Mathf.Round(13*scale), v=Mathf.Round(5*scale);
            string[] rows = text.Split('\n');
            // Key labels are tinted with rich-text colour tags.
            for(int i=0;i<rows.Length;i++)rows[i]=keys.Replace(rows[i],match=>"<color=#B6D7C2>"+match.Value+"</color>");
            float width=0;
            for(int i=0;i<rows.Length;i++)width=Mathf.Max(width,Style(i==0?titleSize:bodySize).CalcSize(new GUIContent(rows[i])).x);
            // Width is at least 100 and at most 650×scale or the screen width minus 32.
            width=Mathf.Clamp(Mathf.Ceil(width)+h*2+2,100,Mathf.Min(650*scale,Screen.width-32));
            float textWidth=width-h*2,height=h*2;
            float[] rowHeights=new float[rows.Length];
            // Row heights are measured with wrapping at the text width, plus the row gap between
            // rows.
            for(int i=0;i<rows.Length;i++){rowHeights[i]=Mathf.Ceil(Style(i==0?titleSize:bodySize).CalcHeight(new GUIContent(rows[i]),textWidth));height+=rowHeights[i]+(i>0?v:0);}
            // Keeps the box at least 16 px inside the screen edges.
            var r = new Rect(Mathf.Round(Mathf.Clamp(centerX - width / 2f, 16f, Screen.width - width - 16f)),
                             Mathf.Round(Mathf.Clamp(top, 16f, Mathf.Max(16f, Screen.height - height - 16f))),
                             Mathf.Ceil(width), Mathf.Ceil(height));
            Color c = GUI.color;
            GUI.color = new Color(background.r, background.g, background.b, (prominent ? .95f : background.a) * opacity);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(accent.r, accent.g, accent.b, accent.a * opacity);
            // Left accent bar 2 px wide, inset 8 px top and bottom, plus a faint 20 px tick along
            // the top.
            GUI.DrawTexture(new Rect(r.x, r.y + 8, 2, r.height - 16), Texture2D.whiteTexture);
            GUI.color = new Color(accent.r, accent.g, accent.b, .3f * opacity);
            GUI.DrawTexture(new Rect(r.x + 2, r.y, 20, 1), Texture2D.whiteTexture);
            float y=r.y+h;
            for(int i=0;i<rows.Length;i++)
            {
                Rect row=new Rect(r.x+h,y,textWidth,rowHeights[i]);
                // The title is fully opaque and later rows are drawn at 80% of the opacity.
                GUI.color=new Color(1,1,1,(i==0?1:.8f)*opacity);
                GUI.Label(row,rows[i],Style(i==0?titleSize:bodySize));
                y+=rowHeights[i]+v;
            }
            GUI.color = c;
            return r;
        }
        /// <summary>
        /// Frame of the last footer, so Corner only reacts to a footer drawn in the same frame.
        /// </summary>
        private static int footerFrame=-1;
        public static void Footer(string text)
        {
            float scale=Mathf.Clamp(Screen.height/900f,1f,2.4f);
            // Prominent size 24 prompt, centred 96×scale above the bottom edge.
            footerRect=Prompt(Screen.width/2f,Screen.height-96*scale,text,24,1,true);
            footerFrame=Time.frameCount;
        }
        public static void Corner(string text)
        {
            // Left-aligned at x=16, placed higher (170 instead of 96 × scale) on screens narrower
            // than 1000 px.
            float scale=Mathf.Clamp(Screen.height/900f,1f,2.4f),top=Screen.height-(Screen.width<1000?170:96)*scale;
            if(footerFrame==Time.frameCount&&footerRect.width>0)
            {
                // Estimates the corner box width from a single-line measure plus padding, under
                // the same cap as Prompt.
                float width=Mathf.Min(Style(Mathf.RoundToInt(24*scale)).CalcSize(new GUIContent(GameControls.FormatHint(text))).x+28*scale,Mathf.Min(650*scale,Screen.width-32));
                // If the corner box would reach the footer's left edge with a 12×scale gap, it
                // moves at least 78×scale above the footer. This only works when Footer ran
                // earlier in the frame.
                if(16+width+12*scale>footerRect.xMin)top=Mathf.Min(top,footerRect.yMin-78*scale);
            }
            Prompt(16,top,text,24,1,true);
        }
    }
}
