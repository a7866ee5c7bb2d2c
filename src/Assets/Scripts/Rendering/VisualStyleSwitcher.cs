/*
 * Keeps one persistent host object that publishes the current look to every shader as the global
 * float "_MoonVisualStyle" and flips it between Retro and ColorAscii on each press of the
 * visual-style command. ResetState clears the static handle at subsystem registration, before
 * Install runs ahead of the first scene load, so each play session creates exactly one host.
 */
using MoonThemedGame.Interactions;
using UnityEngine;

namespace MoonThemedGame.Rendering
{
    /// <summary>
    /// The game's look, retro cel shading or colour ASCII, switched by GameCommand.VisualStyle (F6) in every scene.
    /// The shaders read it from "_MoonVisualStyle".
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VisualStyleSwitcher : MonoBehaviour
    {
        private static VisualStyleSwitcher active;
        private VisualStyle style;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() => active = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (active) return;
            var host = new GameObject("Rendering / Visual style");
            active = host.AddComponent<VisualStyleSwitcher>();
            DontDestroyOnLoad(host);
        }

        /// <summary>
        /// Publishes the field's default style at once, so shaders read a defined value before the
        /// first toggle.
        /// </summary>
        private void Awake() => Shader.SetGlobalFloat("_MoonVisualStyle", (float)style);

        private void Update()
        {
            // Presses are ignored while the settings menu is open.
            if (GameSettingsMenu.IsOpen || !GameControls.Pressed(GameCommand.VisualStyle)) return;
            style = style == VisualStyle.Retro ? VisualStyle.ColorAscii : VisualStyle.Retro;
            Shader.SetGlobalFloat("_MoonVisualStyle", (float)style);
        }
    }
}
