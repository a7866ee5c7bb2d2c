/*
 * Stores editable MoonFinder data in an asset and applies its three reward kinds to the loaded
 * scene. MoonFinderContent holds models, icons, a price, bilingual texts and the profile list that
 * Find searches by id. MoonFinderWorldRewards is found or created once per scene by Ensure. It
 * loads the content from Resources when none is assigned, and it finds or builds a sliding garage
 * door whose lock follows HasGarageKeys. Grant unlocks that door, calls the satellite network's
 * PacifyRival, or spawns one giant apple scaled to appleHeight and placed on a clear, flat LAND
 * spot found by downward raycasts.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    [CreateAssetMenu(menuName = "Moon Game/MoonFinder Content")]
    public sealed class MoonFinderContent : ScriptableObject
    {
        public GameObject shopModel;
        public GameObject appleModel;
        public VectorImage moonIcon, appleIcon;

        /// <summary>
        /// Min only clamps values in the inspector; code reading price sees whatever is stored.
        /// </summary>
        [Min(0)] public int price = 40;
        /// <summary>
        /// English text comes first and Russian second, the same order as every other text in this
        /// asset.
        /// </summary>
        public MoonFinderText shopDescription =
            new("You can find your love even on the moon",
                "Даже на луне ты можешь найти любовь");

        [Header("Editable English / Russian dialogue graph")]
        public MoonFinderProfile[] profiles = Array.Empty<MoonFinderProfile>();

        [Header("Apple chat")]
        [Min(1)] public int appleClicksRequired = 5;
        public MoonFinderText appleMessage = new("Apple.", "Яблоко.");
        public MoonFinderText appleReply = new("Apple!", "Яблоко!");
        public MoonFinderText appleEnding = new("A very large apple is waiting outside. Love grows.",
            "Снаружи тебя ждёт очень большое яблоко. Любовь растёт.");

        /// <summary>
        /// Returns the first profile whose id is ordinally equal to the argument, or null when none
        /// matches; with duplicate ids the earlier entry wins.
        /// </summary>
        public MoonFinderProfile Find(string id) =>
            Array.Find(profiles, p => p != null && p.id == id);
    }

    /// <summary>Runtime gameplay changed by MoonFinder rewards.</summary>
    public sealed class MoonFinderWorldRewards : MonoBehaviour
    {
        /// <summary>
        /// Loaded from Resources in Awake when left empty.
        /// </summary>
        public MoonFinderContent content;
        /// <summary>
        /// BindGarage compares this case-insensitively against every transform name in the scene.
        /// </summary>
        public string garageObjectName = "Garage_Door";
        public MoonThemedGame.Interactions.DoorInteractable garage;
        /// <summary>
        /// World height the apple is scaled to; it also sets the spacing of the search rings and
        /// the size of the clearance box.
        /// </summary>
        [Min(1)] public float appleHeight = 12f;

        /// <summary>
        /// Only Grant sets this, so a bound garage stays locked until the keys reward arrives.
        /// </summary>
        public bool HasGarageKeys { get; private set; }
        public GameObject GiantApple { get; private set; }

        /// <summary>
        /// Searches every root of the scene, including inactive children, and returns the first
        /// existing instance. Otherwise it creates one at a fixed spawn point, and that point also
        /// becomes the centre of the apple search.
        /// </summary>
        public static MoonFinderWorldRewards Ensure(UnityEngine.SceneManagement.Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                var found = root.GetComponentInChildren<MoonFinderWorldRewards>(true);
                if (found) return found;
            }
            var go = new GameObject("MoonFinder Rewards / Apple Spawn");
            // A new GameObject goes into the active scene, so it is moved explicitly into the
            // requested one.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = new Vector3(60f, 20f, -95f);
            return go.AddComponent<MoonFinderWorldRewards>();
        }

        void Awake()
        {
            if (!content) content = Resources.Load<MoonFinderContent>("MoonFinderContent");
            // Applies the lock to a door assigned in the inspector, because BindGarage returns
            // early in that case.
            if (garage) garage.locked = !HasGarageKeys;
            BindGarage();
        }

        /// <summary>
        /// Does nothing once a door is bound. Otherwise it takes the first transform in this
        /// object's scene whose name matches. An existing DoorInteractable is reused as it is,
        /// while a newly added one gets its slide offset and timing set here. If nothing matches,
        /// garage stays null and a later Grant retries.
        /// </summary>
        public void BindGarage()
        {
            if (garage) return;
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!string.Equals(t.name, garageObjectName, StringComparison.OrdinalIgnoreCase)) continue;
                    bool hadDoor = t.TryGetComponent(out MoonThemedGame.Interactions.DoorInteractable door);
                    garage = hadDoor ? door : t.gameObject.AddComponent<MoonThemedGame.Interactions.DoorInteractable>();
                    if (!hadDoor)
                    {
                        var renderers = t.GetComponentsInChildren<Renderer>();
                        if (renderers.Length > 0)
                        {
                            // Seeds the union with the first renderer's bounds, because a default
                            // Bounds would pull the world origin into it.
                            Bounds bounds = renderers[0].bounds;
                            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
                            // A door 4 units tall gets a 4.3-unit upward slide, slightly more than
                            // its full height.
                            Vector3 worldOffset = Vector3.up * (bounds.size.y + 0.3f);
                            // Slide up by the garage's full height, expressed in the parent's space.
                            garage.openOffset = t.parent
                                ? t.parent.InverseTransformVector(worldOffset) : worldOffset;
                        }
                        garage.useWorldSlideDirection = false;
                        garage.slideLeftAlongDoor = false;
                        garage.duration = 1.4f;
                    }
                    // Reused and new doors both get the current lock state and start
                    // unhighlighted.
                    garage.locked = !HasGarageKeys;
                    garage.SetHighlighted(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Any enum value not listed is ignored, and GiantApple can only ever produce one apple.
        /// </summary>
        public void Grant(MoonFinderReward reward)
        {
            switch (reward)
            {
                case MoonFinderReward.GarageKeys:
                    HasGarageKeys = true;
                    // Binding first gives a garage that was not found in Awake another chance
                    // before it is unlocked.
                    BindGarage();
                    if (garage) garage.locked = false;
                    break;
                case MoonFinderReward.CerberusTruce:
                    MoonThemedGame.Scavenger.SatelliteNetwork.Instance.PacifyRival();
                    break;
                case MoonFinderReward.GiantApple:
                    SpawnApple();
                    break;
            }
        }

        /// <summary>
        /// Returns without doing anything when an apple already exists or when the content, model,
        /// mesh filter or its MeshRenderer is missing. It copies only the mesh, materials and local
        /// rotation into fresh objects instead of instantiating the model.
        /// </summary>
        void SpawnApple()
        {
            if (GiantApple || !content || !content.appleModel) return;
            MeshFilter sourceFilter = content.appleModel.GetComponentInChildren<MeshFilter>();
            if (!sourceFilter || !sourceFilter.TryGetComponent(out MeshRenderer sourceRenderer)) return;
            Vector3 position = ApplePosition();

            GiantApple = new GameObject("MoonFinder // Giant Apple");
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(GiantApple, gameObject.scene);
            var visual = new GameObject("Apple model");
            visual.transform.SetParent(GiantApple.transform, false);
            visual.transform.localRotation = content.appleModel.transform.localRotation;
            visual.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            // A mesh 0.5 units tall with appleHeight 12 gets a scale of 24. The Max stops a flat
            // mesh from dividing by zero.
            visual.transform.localScale = Vector3.one * (appleHeight / Mathf.Max(0.001f, renderer.bounds.size.y));
            // Stand the base on the ground, centred horizontally on the chosen spot.
            Bounds visualBounds = renderer.bounds;
            // The root still sits at the origin, so subtracting the measured horizontal centre and
            // lowest point puts the mesh's base exactly on the chosen position.
            GiantApple.transform.position = position - new Vector3(
                visualBounds.center.x, visualBounds.min.y, visualBounds.center.z);
            // Renderer bounds are in world space, so they are read again after the move before the
            // collider is fitted in the root's local space.
            visualBounds = renderer.bounds;
            BoxCollider collider = GiantApple.AddComponent<BoxCollider>();
            collider.center = GiantApple.transform.InverseTransformPoint(visualBounds.center);
            collider.size = visualBounds.size;
        }

        /// <summary>
        /// Casts rays from rings around this object. Ring 0 is one ray at the centre, and rings 1
        /// to 4 each have 12 rays, 30 degrees apart, at a radius of ring × 1.5 × appleHeight. With
        /// a height of 12 the radii are 18, 36, 54 and 72. Each ray starts 500 units up and reaches
        /// 2000 down.
        /// </summary>
        Vector3 ApplePosition()
        {
            Vector3? fallback = null;
            const int rings = 5, samples = 12;
            for (int ring = 0; ring < rings; ring++)
            for (int i = 0; i < (ring == 0 ? 1 : samples); i++)
            {
                float angle = i * Mathf.PI * 2f / (ring == 0 ? 1 : samples);
                Vector3 origin = transform.position + new Vector3(
                    Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * appleHeight * 1.5f + Vector3.up * 500f;
                RaycastHit[] hits = Physics.RaycastAll(
                    origin, Vector3.down, 2000f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so they are sorted nearest first to
                // test surfaces from the top down.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    // Skips surfaces steeper than about 53 degrees, where the normal's y falls
                    // below 0.6.
                    if (hit.normal.y < 0.6f) continue;
                    // The fallback comes only from the centre ray and accepts any flat surface;
                    // ??= keeps the topmost one.
                    if (ring == 0) fallback ??= hit.point;
                    // Only the LAND terrain counts as floor.
                    if (!string.Equals(hit.collider.name, "LAND", StringComparison.OrdinalIgnoreCase)) continue;
                    bool occupied = false;
                    // Overlap the apple's full bounds, not just its centre.
                    Vector3 halfExtents = new(appleHeight * 0.5f, appleHeight * 0.49f, appleHeight * 0.5f);
                    foreach (Collider other in Physics.OverlapBox(
                                 hit.point + Vector3.up * (appleHeight * 0.5f + 0.15f),
                                 halfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                        if (other != hit.collider) { occupied = true; break; }
                    if (!occupied) return hit.point;
                }
            }
            // With no clear LAND spot, the apple goes on the centre ray's first flat hit, or else
            // at this object's own position.
            return fallback ?? transform.position;
        }
    }
}
