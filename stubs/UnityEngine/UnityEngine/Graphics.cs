// Stand-in for Unity (UnityEngine): Graphics and GL. Nothing is drawn; blits and clears only carry the colour of render textures.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);
        /// <summary>
        /// Unlike Unity, which renders source through the material's shader (to the screen when
        /// dest is null), this stub ignores mat and pass, draws nothing and only copies the single
        /// contents colour.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            // As Unity, a blit leaves the destination active.
            RenderTexture.active = dest;
            if (!dest) return;
            if (source is RenderTexture rt && rt) dest.contents = rt.contents;
            else if (source is Texture2D t && t && t.isReadable) dest.contents = t.GetPixel(0, 0);
        }
        public static void Blit(Texture source, Material mat) => Blit(source, null, mat, -1);
        public static void Blit(Texture source, Material mat, int pass) => Blit(source, null, mat, pass);
        /// <summary>
        /// Scale and offset are ignored here, whereas Unity applies them to the source coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest, null, -1);

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
    }

    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static bool wireframe { get; set; }

        // Clears the active render texture (the screen when none: nothing to keep).
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (clearColor) RenderTexture.Fill(RenderTexture.active, backgroundColor);
        }
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Flush() { }
    }
}
