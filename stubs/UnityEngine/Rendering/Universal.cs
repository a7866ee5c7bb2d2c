// Stand-in for Unity (UnityEngine.Rendering.Universal): the URP camera data, one per camera, kept on the camera's object.
namespace UnityEngine.Rendering.Universal
{
    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
