/*
 * Adds a RepairBay to each enabled RepairRobotDropper that lacks one, both after the first scene
 * load and on every later load, and keeps the first bay to wake as the static Active. On Start, a
 * bay spawns a wrench from the ShopCatalog resource next to the dropper's landing point, unless a
 * RepairWrench or PlayerBody already exists. It also exposes the dropper's parts and passes
 * deliveries to a scrap tube, creating one in its scene if none is assigned.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Repair
{
    [DisallowMultipleComponent, RequireComponent(typeof(RepairRobotDropper))]
    public sealed class RepairBay : MonoBehaviour
    {
        public static RepairBay Active { get; private set; }
        public Vector3 wrenchOffset = new(2.4f, .5f, 1.3f);
        public ScrapTubeDelivery deliveryTube;
        RepairRobotDropper dropper;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallOnLoad()
        {
            // Removing before adding keeps the handler from being subscribed twice if this runs
            // again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Install();
        }
        static void OnSceneLoaded(Scene s, LoadSceneMode m) { Install(); }
        static void Install()
        {
            foreach (RepairRobotDropper d in Object.FindObjectsByType<RepairRobotDropper>(FindObjectsSortMode.None))
                if (d.enabled && !d.GetComponent<RepairBay>()) d.gameObject.AddComponent<RepairBay>();
        }

        /// <summary>
        /// The first bay to wake wins; later ones leave Active alone.
        /// </summary>
        void Awake() { dropper = GetComponent<RepairRobotDropper>(); if (!Active) Active = this; }
        void Start()
        {
            if (Object.FindAnyObjectByType<RepairWrench>() || Object.FindAnyObjectByType<PlayerBody>()) return;
            MoonThemedGame.Scavenger.ShopCatalog catalog = Resources.Load<MoonThemedGame.Scavenger.ShopCatalog>("ShopCatalog");
            if (!catalog || !catalog.wrench) return;
            GameObject wrench = Instantiate(catalog.wrench);
            wrench.name = "Wrench";
            wrench.AddComponent<RepairWrench>().Settle(Point(wrenchOffset), Anchor.position.y);
        }
        Transform Anchor { get { return dropper && dropper.landingPoint ? dropper.landingPoint : transform; } }
        /// <summary>
        /// The offset turns only with the anchor's yaw; an anchor facing 90° maps (2.4, .5, 1.3) to
        /// (1.3, .5, -2.4).
        /// </summary>
        Vector3 Point(Vector3 offset) { return Anchor.position + Quaternion.Euler(0, Anchor.eulerAngles.y, 0) * offset; }

        public GameObject[] Parts { get { return dropper ? dropper.AllParts : System.Array.Empty<GameObject>(); } }
        /// <summary>
        /// Returns false for a null prefab or when no tube can be found or created.
        /// </summary>
        public bool Deliver(GameObject prefab) { if (!prefab) return false; if (!deliveryTube) deliveryTube = ScrapTubeDelivery.EnsureInScene(gameObject.scene); return deliveryTube && deliveryTube.Enqueue(prefab); }
        void OnDestroy() { if (Active == this) Active = null; }
        /// <summary>
        /// Clearing Active at subsystem registration, before any scene loads, keeps a reference
        /// from an earlier play session from carrying over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { Active = null; }
    }
}
