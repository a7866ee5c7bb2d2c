using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Rendering
{
    /// <summary>
    /// The game's look, retro cel shading or colour ASCII, switched by GameCommand.VisualStyle (F6) in every scene and
    /// kept in PlayerPrefs. The shaders read it from "_MoonVisualStyle"; the cameras of in-game screens (LanriRaCamera)
    /// always render the retro look.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VisualStyleSwitcher : MonoBehaviour
    {
        private const string PrefsKey = "visual.style";
        private static readonly int StyleId = Shader.PropertyToID("_MoonVisualStyle");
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

        private void Awake()
        {
            style = (VisualStyle)Mathf.Clamp(PlayerPrefs.GetInt(PrefsKey, (int)VisualStyle.Retro), 0, 1);
            Shader.SetGlobalFloat(StyleId, (float)style);
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
        }

        private void Update()
        {
            if (GameSettingsMenu.IsOpen || !GameControls.Pressed(GameCommand.VisualStyle)) return;
            style = style == VisualStyle.Retro ? VisualStyle.ColorAscii : VisualStyle.Retro;
            PlayerPrefs.SetInt(PrefsKey, (int)style);
            PlayerPrefs.Save();
            Shader.SetGlobalFloat(StyleId, (float)style);
        }

        private void Begin(ScriptableRenderContext context, Camera camera)
        {
            if (camera.GetComponent<LanriRaCamera>()) Shader.SetGlobalFloat(StyleId, (float)VisualStyle.Retro);
        }

        private void End(ScriptableRenderContext context, Camera camera)
        {
            if (camera.GetComponent<LanriRaCamera>()) Shader.SetGlobalFloat(StyleId, (float)style);
        }
    }
}
