/*
 * Finds mesh renderers whose names start with CHARGEMONITOR once underscores, spaces and dots are
 * stripped and the text is uppercased, and adds this component to them. The component swaps in its
 * own copy of a screen material, with texture and letter count following Loc's language. Scanning
 * runs after the first scene load and again on each later load. Disabling restores the original
 * material and mesh.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Computer
{
    [DisallowMultipleComponent, RequireComponent(typeof(MeshRenderer))]
    public sealed class ChargeMonitorDisplay : MonoBehaviour
    {
        MeshRenderer screen;
        Material instance, originalMaterial;
        Mesh originalMesh;
        ChargeDisplayAssets assets;

        /// <summary>
        /// For example "Charge_Monitor.2" normalizes to "CHARGEMONITOR2" and counts as a screen.
        /// </summary>
        public static bool IsScreen(string name) => Normalize(name).StartsWith("CHARGEMONITOR", System.StringComparison.Ordinal);
        public static string Normalize(string name) => name.Replace("_", "").Replace(" ", "").Replace(".", "").ToUpperInvariant();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; InstallScene(); }
        static void Loaded(Scene scene, LoadSceneMode mode) => InstallScene();
        public static void InstallScene()
        {
            foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                if (IsScreen(r.name) && !r.GetComponent<ChargeMonitorDisplay>()) r.gameObject.AddComponent<ChargeMonitorDisplay>();
        }
        void OnEnable()
        {
            assets = Resources.Load<ChargeDisplayAssets>("ChargeDisplayAssets");
            // Without assets, instance stays null, so Refresh does nothing.
            if (!assets || !assets.screenMaterial) return;
            screen = GetComponent<MeshRenderer>(); originalMaterial = screen.sharedMaterial;
            var filter = GetComponent<MeshFilter>();
            // Only a name that normalizes to exactly CHARGEMONITOR keeps its own mesh;
            // "ChargeMonitor_2" gets the secondary mesh.
            if (filter && Normalize(name) != "CHARGEMONITOR" && assets.secondaryScreen) { originalMesh = filter.sharedMesh; filter.sharedMesh = assets.secondaryScreen; }
            instance = new Material(assets.screenMaterial) { name = name + " / localized CRT", hideFlags = HideFlags.DontSave };
            screen.sharedMaterial = instance; Loc.Changed += Refresh; Refresh();
        }
        void Refresh()
        {
            if (!instance) return;
            instance.SetTexture("_BaseMap", Loc.Russian ? assets.russian : assets.english);
            // Russian text uses 7 letters, English 6.
            instance.SetFloat("_LetterCount", Loc.Russian ? 7 : 6);
        }
        void OnDisable()
        {
            Loc.Changed -= Refresh;
            // The original is restored only if the renderer still shows this copy.
            if (screen && screen.sharedMaterial == instance) screen.sharedMaterial = originalMaterial;
            if (originalMesh) GetComponent<MeshFilter>().sharedMesh = originalMesh;
            if (instance) Destroy(instance);
            instance = null;
        }
    }
}
