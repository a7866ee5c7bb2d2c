// Stand-in for Unity (UnityEngine): Gizmos draw nothing; colour and matrix are kept.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Unity types exposure as a settable Texture; this stub makes it a bool fixed at false.
        /// </summary>
        public static bool exposure => false;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Ray r) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawMesh(Mesh mesh, Vector3 position = default, Quaternion rotation = default, Vector3 scale = default) { }
        public static void DrawMesh(Mesh mesh, int submeshIndex, Vector3 position = default, Quaternion rotation = default, Vector3 scale = default) { }
    }
}
