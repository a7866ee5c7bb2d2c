using MoonThemedGame.Repair;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>The dark haze of the repair bay: a box of fog around the drop point, published to the shaders
    /// with the bay's <see cref="ScavengerBayBlackout"/> settings.</summary>
    [DisallowMultipleComponent]
    public sealed class RepairBayFogVolume : MonoBehaviour
    {
        public Vector3 size = new Vector3(10f, 6f, 10f);
        RepairRobotDropper dropper;
        ScavengerBayBlackout blackout;

        /// <summary>Gives the dropper's bay its fog once; later calls find it in place.</summary>
        public static void EnsureFor(RepairRobotDropper dropper)
        {
            // An existing volume makes the call return early, so repeated calls never add a second
            // one.
            if (dropper.GetComponent<RepairBayFogVolume>()) return;
            var volume = dropper.gameObject.AddComponent<RepairBayFogVolume>();
            volume.dropper = dropper;
            // The last blackout found in the dropper's own scene wins. If none is found, one is
            // added to the dropper.
            foreach (var settings in FindObjectsByType<ScavengerBayBlackout>(FindObjectsSortMode.None))
                if (settings.gameObject.scene == dropper.gameObject.scene) volume.blackout = settings;
            if (!volume.blackout) volume.blackout = dropper.gameObject.AddComponent<ScavengerBayBlackout>();
        }

        void LateUpdate()
        {
            // The landing point is optional, and the dropper itself anchors the fog without it.
            Transform anchor = dropper.landingPoint ? dropper.landingPoint : dropper.transform;
            // The box rests on the anchor. With the default height of 6, its centre is 3 m above
            // it.
            Vector3 center = anchor.position + Vector3.up * size.y * 0.5f;
            Shader.SetGlobalVector("_RepairBayFogCenter", center);
            Shader.SetGlobalVector("_RepairBayFogExtents", size * 0.5f);
            Shader.SetGlobalColor("_RepairBayFogColor", blackout.fogColor);
            Shader.SetGlobalFloat("_RepairBayFogDensity", blackout.fogDensity);
            Shader.SetGlobalFloat("_RepairBayFogEdge", blackout.edgeFade);
        }

        /// <summary>
        /// Shader globals outlive this component, so the density is zeroed to take the fog off
        /// every shader.
        /// </summary>
        void OnDisable() => Shader.SetGlobalFloat("_RepairBayFogDensity", 0f);
    }
}
