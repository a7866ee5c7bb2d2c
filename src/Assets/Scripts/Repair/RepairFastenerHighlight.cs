/*
 * Created once per run by Ensure inside the given scene. Each LateUpdate rebuilds the outline's
 * mesh list only when RepairBolt.RegistryVersion changes. It shows the outline while a camera and
 * an active controller exist and the menu is closed, and casts a view ray to find the aimed bolt.
 * SetAimed is called only when that bolt changes.
 */
using System.Collections.Generic;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Repair
{
    // Outlines the highlight meshes of all repair bolts and marks the bolt the player aims at.
    public sealed class RepairFastenerHighlight : MonoBehaviour
    {
        /// <summary>
        /// Static, so Ensure makes at most one holder until Reset clears it.
        /// </summary>
        static RepairFastenerHighlight instance;
        InteractionOutline persistent;
        public RepairBolt Target { get; private set; }

        public static void Ensure(Scene scene)
        {
            if (instance) return;
            var holder = new GameObject("Repair / fastener highlights");
            SceneManager.MoveGameObjectToScene(holder, scene);
            instance = holder.AddComponent<RepairFastenerHighlight>();
        }

        void LateUpdate()
        {
            var camera = Camera.main;
            var controller = camera ? camera.GetComponentInParent<FirstPersonController>() : null;
            if (!persistent)
            {
                persistent = gameObject.AddComponent<InteractionOutline>();
                persistent.widthPixels = 2f;
                persistent.outlineColor = new Color(0.62f, 0.9f, 0.72f, 0.85f);
            }
            // registryVersion starts at -1, so the first frame always builds the list.
            if (registryVersion != RepairBolt.RegistryVersion)
            {
                meshes.Clear();
                foreach (var bolt in RepairBolt.All)
                    if (bolt) bolt.AddHighlightMeshes(meshes);
                persistent.targets = meshes.ToArray();
                registryVersion = RepairBolt.RegistryVersion;
            }
            persistent.SetHighlighted(camera && (!controller || controller.isActiveAndEnabled) &&
                meshes.Count > 0 && !GameSettingsMenu.IsOpen);

            RepairBolt aimed = null;
            if (camera && (!controller || controller.isActiveAndEnabled) &&
                Cursor.lockState == CursorLockMode.Locked &&
                !GameSettingsMenu.BlockGameplayInput && !PlayerBody.BeltOpen)
            {
                // Reach scales with PlayerBody.Scale: 3.5 m at scale 1.
                aimed = RepairBolt.Aimed(new Ray(camera.transform.position, camera.transform.forward),
                    3.5f * PlayerBody.Scale, 7f, true);
            }
            // Bolts that do not need a highlight never become the target.
            if (aimed && !aimed.NeedsHighlight) aimed = null;
            // An unchanged target skips the SetAimed calls.
            if (Target == aimed) return;
            if (Target) Target.SetAimed(false);
            Target = aimed;
            if (Target) Target.SetAimed(true);
        }

        void OnDisable()
        {
            if (persistent) persistent.SetHighlighted(false);
            if (Target) Target.SetAimed(false);
            Target = null;
        }

        /// <summary>
        /// Clears the static instance when the scripting subsystems start, so Ensure builds a new
        /// holder.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { instance = null; }

        int registryVersion = -1;
        readonly List<MeshRenderer> meshes = new List<MeshRenderer>();
    }
}
