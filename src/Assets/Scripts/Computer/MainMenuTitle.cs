/*
 * Builds a floating 3D title in front of the menu camera, either from an authored prefab's
 * children or from procedurally extruded letters, with a caption label in the UI overlay. The
 * constructor sizes letters from the field of view and places a holder that faces the same way as
 * the camera. Animate, called each frame, pushes letters away from the pointer, springs them home,
 * bobs them and fades everything out as focus rises. Dispose destroys what the constructor
 * created.
 */
using System.Collections.Generic;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    public sealed class MainMenuTitle : System.IDisposable
    {
        /// <summary>
        /// Per-letter state: home is the rest position in holder space, offset and angle (Euler
        /// degrees) are spring displacements, and phase staggers the bob.
        /// </summary>
        private sealed class Letter
        {
            public Transform transform;
            public Vector3 home, offset, velocity, angle, angularVelocity;
            public float phase;
        }

        private readonly GameObject holder;
        private readonly Camera camera;
        private readonly VisualElement captionGroup;
        private readonly Label caption;
        private readonly Material material;
        private readonly List<Letter> letters = new();
        private readonly Dictionary<char, Mesh> meshes = new();
        /// <summary>
        /// Letter height in holder units; spacing, push impulses and the offset clamp are all
        /// multiples of it.
        /// </summary>
        private readonly float height;
        public int LetterCount => letters.Count;
        public float MaximumDisplacement { get; private set; }
        public Transform WorldRoot => holder.transform;

        public MainMenuTitle(VisualElement overlay, Transform parent, Camera camera, MainMenuAssets assets)
        {
            this.camera = camera;
            // 4.7 * tan(fov/2) is the frame height visible at depth 2.35, which is where the
            // holder goes, so letters are 14.5% or 12.6% of that height: at a 60° field of view,
            // 2.713 * 0.126 ≈ 0.342.
            height = 4.7f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * (assets.titleModel ? 0.145f : 0.126f);
            holder = new GameObject("Menu / PALE HORSE / 3D letters");
            holder.transform.SetParent(parent, false);
            holder.transform.SetPositionAndRotation(camera.ViewportToWorldPoint(new Vector3(0.575f, .725f, 2.35f)), camera.transform.rotation);
            material = new Material(assets.titleMaterial) { name = "PALE HORSE / letter metal", renderQueue = 3000 };
            if (assets.titleModel) AddAuthoredModel(assets.titleModel);
            else { AddWord("PALE", 0); AddWord("HORSE", 1); }
            captionGroup = new VisualElement { pickingMode = PickingMode.Ignore };
            captionGroup.style.position = Position.Absolute; captionGroup.style.left = Length.Percent(54); captionGroup.style.top = Length.Percent(assets.titleModel ? 56 : 52);
            overlay.Add(captionGroup);
            caption = new Label { pickingMode = PickingMode.Ignore }; caption.style.fontSize = 12; caption.style.color = new Color(.65f, .70f, .66f);
            captionGroup.Add(caption);
            Relocalize();
        }
        public void Relocalize()
        {
            caption.text = Loc.Russian ? "ЛУННАЯ СТАНЦИЯ 7  /  НЕТ СИГНАЛА С ЗЕМЛИ" : "LUNAR STATION 7  /  NO SIGNAL FROM EARTH";
        }
        private void AddAuthoredModel(GameObject prefab)
        {
            var instance = Object.Instantiate(prefab, holder.transform);
            var source = new List<Transform>();
            // Children are listed first because reparenting them while iterating
            // instance.transform would alter the collection being walked.
            foreach (Transform child in instance.transform) source.Add(child);
            foreach (var child in source)
            {
                // Prefab positions count in letter heights and are scaled into holder space.
                var home = child.localPosition * height;
                child.SetParent(holder.transform, false);
                child.localPosition = home;
                child.localScale = Vector3.one * height;
                foreach (var renderer in child.GetComponentsInChildren<MeshRenderer>()) { renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
                letters.Add(new Letter { transform = child, home = home, phase = letters.Count * 1.73f });
            }
            Object.Destroy(instance);
        }

        private void AddWord(string word, int row)
        {
            for (int i = 0; i < word.Length; i++)
            {
                char character = word[i];
                // Repeated characters share one mesh, so the second E of PALE HORSE reuses the
                // first.
                if (!meshes.TryGetValue(character, out var mesh)) { mesh = MenuLetterMesh.Create(character); meshes.Add(character, mesh); }
                var object3d = new GameObject(character + " / extruded letter");
                object3d.transform.SetParent(holder.transform, false);
                object3d.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = object3d.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // With height 0.342, the O of HORSE (i 1, row 1) sits at (0.298, -0.424, 0).
                var letter = new Letter { transform = object3d.transform, home = new Vector3(i * height * .87f, -row * height * 1.24f, 0), phase = letters.Count * 1.73f };
                object3d.transform.localPosition = letter.home;
                object3d.transform.localScale = Vector3.one * height;
                letters.Add(letter);
            }
        }

        public void Animate(Vector2 pointer, bool pointerActive, bool click, float focus, float dt, float time)
        {
            // Alpha goes from 1 at focus 0 to 0 at focus 1/3; focus 0.1 gives SmoothStep(0.3) =
            // 0.216, so alpha is 0.784.
            float alpha = 1f - Mathf.SmoothStep(0, 1f, Mathf.Clamp01(focus * 3f));
            captionGroup.style.opacity = alpha;
            holder.SetActive(alpha > .001f);
            // Capping the step keeps the spring stable after long frames; on a 1080-pixel screen
            // the push radius is 205.2 px.
            float step = Mathf.Min(dt, .04f), pushRadius = Mathf.Max(1, Screen.height) * .19f;
            Letter hovered = null;
            foreach (var letter in letters)
            {
                var screen = camera.WorldToScreenPoint(letter.transform.position);
                Vector2 offset = new Vector2(screen.x, screen.y) - pointer;
                float distance = offset.magnitude;
                if (pointerActive && focus < .05f && screen.z > 0 && distance < pushRadius)
                {
                    // If the pointer sits on the letter's projected centre, the letter's phase
                    // supplies a fixed direction instead of dividing by almost zero.
                    Vector2 direction = distance > .5f ? offset / distance : new Vector2(Mathf.Cos(letter.phase), Mathf.Sin(letter.phase));
                    Vector3 worldAway = camera.transform.right * direction.x + camera.transform.up * direction.y;
                    // Of the letters within half the radius, the last one in list order becomes
                    // the hover target for the sound.
                    if (distance < pushRadius * .5f) hovered = letter;
                    float strength = 1f - distance / pushRadius;
                    // A click adds a one-off impulse, while hovering adds an acceleration scaled
                    // by step. The direction is converted to holder space because offset lives
                    // there.
                    letter.velocity += holder.transform.InverseTransformDirection(worldAway) * strength * height * (click ? 5.3f : 8f * step);
                    // Holder-local +z points away from the camera, since the holder copies its
                    // rotation, so pushed letters also recede.
                    letter.velocity.z += strength * height * (click ? .8f : .25f * step);
                    letter.angularVelocity += new Vector3(-direction.y * 45f, direction.x * 65f, direction.x * 75f) * strength * (click ? 1f : step);
                }
                // Damped spring toward home, with velocity updated before position; the clamp
                // keeps letters within 2.8 heights of home.
                letter.velocity += (-letter.offset * .8f - letter.velocity * .75f) * step;
                letter.offset = Vector3.ClampMagnitude(letter.offset + letter.velocity * step, height * 2.8f);
                letter.angularVelocity += (-letter.angle * .65f - letter.angularVelocity * .7f) * step;
                letter.angle = Vector3.ClampMagnitude(letter.angle + letter.angularVelocity * step, 80f);
                var bob = new Vector3(Mathf.Sin(time * .45f + letter.phase) * .08f, Mathf.Sin(time * .58f + letter.phase) * .12f, Mathf.Sin(time * .35f + letter.phase) * .10f) * height;
                letter.transform.localPosition = letter.home + letter.offset + bob;
                letter.transform.localRotation = Quaternion.Euler(letter.angle + new Vector3(Mathf.Sin(time * .4f + letter.phase) * 7f, 10 + Mathf.Cos(time * .33f + letter.phase) * 9f, Mathf.Sin(time * .4f + letter.phase) * 3f));
                // Scaling by alpha shrinks letters as they fade; MaximumDisplacement is a running
                // maximum that only rises.
                letter.transform.localScale = Vector3.one * height * alpha; MaximumDisplacement = Mathf.Max(MaximumDisplacement, letter.offset.magnitude);
            }
            GameAudio.Hover(this, hovered, Sound.BigHover);
        }
        /// <summary>
        /// Destroying the holder takes the letter objects with it; the meshes and the material copy
        /// sit outside the hierarchy and are destroyed separately.
        /// </summary>
        public void Dispose()
        {
            foreach (var mesh in meshes.Values) if (mesh) Object.Destroy(mesh);
            if (material) Object.Destroy(material);
            if (holder) Object.Destroy(holder);
        }
    }
}
