// Stand-in for Unity (UnityEngine.Rendering): enums, SubMeshDescriptor, CommandBuffer (records nothing), RenderPipelineManager.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default;
        }
    }

    // Nothing is drawn: a command buffer records its commands; Graphics.ExecuteCommandBuffer runs them. Only render
    // targets and clears have an effect (a render texture keeps the colour it was last cleared to).
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        readonly List<Action<RenderTarget>> commands = new List<Action<RenderTarget>>();
        internal sealed class RenderTarget { public RenderTexture texture; }
        public CommandBuffer() { }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();
        internal void Execute()
        {
            var target = new RenderTarget { texture = RenderTexture.active };
            foreach (var c in commands.ToArray()) c(target);
        }
        void Add(Action<RenderTarget> c) => commands.Add(c);
        void Nop() => commands.Add(t => { });
        public void SetRenderTarget(RenderTexture rt) => Add(t => t.texture = rt);
        /// <summary>
        /// The mip level is ignored in this stub, unlike Unity, which targets that mip of the
        /// texture.
        /// </summary>
        public void SetRenderTarget(RenderTexture rt, int mipLevel) => Add(t => t.texture = rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => ClearRenderTarget(clearDepth, clearColor, backgroundColor, 1f);
        /// <summary>
        /// Only the colour is cleared in this stub; clearDepth and depth are ignored, unlike Unity,
        /// which also clears the depth buffer when asked.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
            => Add(t => { if (clearColor) RenderTexture.Fill(t.texture, backgroundColor); });
        public void SetViewport(Rect pixelRect) => Nop();
        /// <summary>
        /// In this stub the draw calls and SetViewport only record an empty step, so nothing is
        /// drawn, unlike Unity, where executing the buffer renders the mesh or renderer into the
        /// current target.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Nop();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Nop();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Nop();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => Nop();
        public void DrawRenderer(Renderer renderer, Material material) => Nop();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => Nop();
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Nop();
        public void Blit(Texture source, RenderTexture dest) => Add(t => Graphics.Blit(source, dest));
        public void Blit(Texture source, RenderTexture dest, Material mat) => Add(t => Graphics.Blit(source, dest, mat));
        public void SetGlobalFloat(string name, float value) => Add(t => Shader.SetGlobalFloat(name, value));
        public void SetGlobalVector(string name, Vector4 value) => Add(t => Shader.SetGlobalVector(name, value));
        public void SetGlobalColor(string name, Color value) => Add(t => Shader.SetGlobalColor(name, value));
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // The host's frame renders each enabled camera after LateUpdate: nothing is drawn between the two events.
        internal static void RenderCamera(Camera camera)
        {
            try { beginCameraRendering?.Invoke(default, camera); endCameraRendering?.Invoke(default, camera); }
            catch (Exception e) { Debug.LogException(e, camera); }
        }
    }
}
