using UnityEngine;

namespace MoonThemedGame.Rendering
{
    /// <summary>
    /// The operator room's light volume: a box in this transform's space whose light fades out over edgeBlend at its
    /// walls. The shaders get it to keep the room's own lighting inside it; GameAudio crossfades the room's ambience
    /// with the same box.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StationRoomLighting : MonoBehaviour
    {
        /// <summary>Centre of the room, in this transform's space.</summary>
        public Vector3 roomCenter;
        public Vector3 roomSize = new Vector3(6f, 3f, 6f);
        [Min(0.01f)] public float edgeBlend = 0.75f;

        private void LateUpdate()
        {
            Shader.SetGlobalMatrix("_StationRoomWorldToLocal", transform.worldToLocalMatrix);
            Shader.SetGlobalVector("_StationRoomCenter", roomCenter);
            Shader.SetGlobalVector("_StationRoomExtents", new Vector4(roomSize.x * 0.5f, roomSize.y * 0.5f, roomSize.z * 0.5f, edgeBlend));
        }

        private void OnDisable() => Shader.SetGlobalVector("_StationRoomExtents", Vector4.zero);
    }
}
