// Stand-in for Unity (UnityEngine): Camera with Unity's projection conventions (screen origin bottom-left, pixel
// coordinates over pixelWidth x pixelHeight, z = distance along the view). Nothing is drawn: Render() is a no-op.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        float m_Aspect = -1f;
        Matrix4x4? m_Projection, m_WorldToCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;

        // ---- statics
        public static Camera current { get { return null; } } // only set while rendering, and nothing renders here

        public static Camera main
        {
            get
            {
                foreach (var c in Live()) if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras { get { return Live().ToArray(); } }

        static List<Camera> Live()
        {
            var list = new List<Camera>();
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c && c.isActiveAndEnabled) list.Add(c);
            return list.OrderBy(c => c.depth).ToList();
        }

        // ---- sizes
        int TargetWidth { get { return targetTexture ? targetTexture.width : Screen.width; } }
        int TargetHeight { get { return targetTexture ? targetTexture.height : Screen.height; } }

        public Rect pixelRect
        {
            get
            {
                Rect r = rect; float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y), x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * w, y0 * h, Mathf.Max(0f, x1 - x0) * w, Mathf.Max(0f, y1 - y0) * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth { get { return Mathf.RoundToInt(pixelRect.width); } }
        public int pixelHeight { get { return Mathf.RoundToInt(pixelRect.height); } }

        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set { m_Aspect = value; }
        }

        // ---- matrices (OpenGL conventions, as Unity's)
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCamera.HasValue) return m_WorldToCamera.Value;
                // The matrix is built from rotation and position only, so it ignores a scaled
                // camera transform. Unity's matrix is the transform's full world-to-local matrix
                // with z negated, and it includes the scale.
                var t = transform;
                Quaternion inv = Quaternion.Inverse(t.rotation);
                Vector3 xr = inv * Vector3.right, yr = inv * Vector3.up, zr = inv * Vector3.forward; // world axes in camera space
                Vector3 p = inv * -t.position;
                var m = new Matrix4x4();
                // camera space: x right, y up, z backwards (looking down -z)
                m.m00 = xr.x; m.m01 = yr.x; m.m02 = zr.x; m.m03 = p.x;
                m.m10 = xr.y; m.m11 = yr.y; m.m12 = zr.y; m.m13 = p.y;
                m.m20 = -xr.z; m.m21 = -yr.z; m.m22 = -zr.z; m.m23 = -p.z;
                m.m33 = 1f;
                return m;
            }
            set { m_WorldToCamera = value; }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                var m = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    float size = orthographicSize;
                    m.m00 = 1f / (size * aspect); m.m11 = 1f / size;
                    m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                    m.m00 = cot / aspect; m.m11 = cot;
                    m.m22 = (f + n) / (n - f); m.m23 = 2f * f * n / (n - f); m.m32 = -1f;
                }
                return m;
            }
            set { m_Projection = value; }
        }

        /// <summary>
        /// This stub always returns zero; Unity reports the camera's velocity from its movement
        /// between frames.
        /// </summary>
        public Vector3 velocity { get { return Vector3.zero; } }

        // ---- projection (worked in the camera's local axes: x right, y up, z forward)
        float TanHalf { get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        /// <summary>
        /// This method, like ViewportToWorldPoint, works from fieldOfView, orthographicSize, aspect
        /// and the transform directly. Matrices assigned through worldToCameraMatrix or
        /// projectionMatrix therefore do not change the result here, whereas Unity uses such custom
        /// matrices for these conversions.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            Vector3 l = Quaternion.Inverse(t.rotation) * (position - t.position);
            float x, y;
            if (orthographic)
            {
                x = l.x / (orthographicSize * aspect); y = l.y / orthographicSize;
            }
            else
            {
                float z = Mathf.Abs(l.z) < 1e-7f ? (l.z < 0f ? -1e-7f : 1e-7f) : l.z;
                x = l.x / (z * TanHalf * aspect); y = l.y / (z * TanHalf);
            }
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position); Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var t = transform;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f, z = position.z;
            Vector3 l = orthographic
                ? new Vector3(x * orthographicSize * aspect, y * orthographicSize, z)
                : new Vector3(x * TanHalf * aspect * z, y * TanHalf * z, z);
            return t.position + t.rotation * l;
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width > 0f ? (position.x - p.x) / p.width : 0f, p.height > 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        // The ray from the near plane through the viewport point (perspective: from the camera's position).
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var t = transform;
            Vector3 onNear = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic) return new Ray(onNear, t.rotation * Vector3.forward);
            Vector3 onFar = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(onNear, PhysicsGeometry.Norm(onFar - onNear));
        }

        public Ray ScreenPointToRay(Vector3 pos) { return ViewportPointToRay(ScreenToViewportPoint(pos)); }

        // ---- rendering (nothing is drawn)
        public void Render() { }
        /// <summary>
        /// Copies the camera settings and the transform's position and rotation, but not the
        /// GameObject's layer, which Unity's CopyFrom also sets to match the other camera.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; rect = other.rect; depth = other.depth;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; cameraType = other.cameraType;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
