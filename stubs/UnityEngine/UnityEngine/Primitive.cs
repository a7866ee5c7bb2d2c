// Stand-in for Unity (UnityEngine): GameObject.CreatePrimitive and PrimitiveType.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        static Material defaultMaterial;
        internal static Material DefaultMaterial
        {
            get
            {
                if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return defaultMaterial;
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var box = go.AddComponent<BoxCollider>(); box.center = Vector3.zero; box.size = Vector3.one; break;
                case PrimitiveType.Sphere:
                    var sphere = go.AddComponent<SphereCollider>(); sphere.center = Vector3.zero; sphere.radius = .5f; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = Vector3.zero; capsule.radius = .5f; capsule.height = 2f; capsule.direction = 1; break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            return go;
        }
    }
}
