// Stand-in for Unity (UnityEngine.AI): NavMesh. Paths are straight lines between the two points, SamplePosition
// gives the point itself, NavMesh.Raycast finds nothing in the way; data, settings and builds are plain records.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        static int nextAgentType = 1;
        static int nextInstance = 1;
        internal static readonly HashSet<int> instances = new HashSet<int>();
        internal static readonly HashSet<int> agentTypes = new HashSet<int>();

        internal static void Reset()
        {
            instances.Clear(); agentTypes.Clear();
        }

        public static NavMeshBuildSettings CreateSettings()
        {
            var s = GetSettingsByIndex(0);
            s.agentTypeID = nextAgentType++;
            agentTypes.Add(s.agentTypeID);
            return s;
        }

        public static void RemoveSettings(int agentTypeID) { agentTypes.Remove(agentTypeID); }

        /// <summary>
        /// Any index gives the same fixed values with agentTypeID 0, unlike Unity, which reads the
        /// agent type at that index from the project's navigation settings.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByIndex(int index)
        {
            return new NavMeshBuildSettings
            {
                agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.75f, agentSlope = 45f,
                voxelSize = 0.1666667f, tileSize = 256, minRegionArea = 2f
            };
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default(NavMeshDataInstance);
            return AddNavMeshData(navMeshData, navMeshData.position, navMeshData.rotation);
        }

        /// <summary>
        /// Only an id is recorded, and the position and rotation are dropped; Unity places the
        /// navmesh at that pose.
        /// </summary>
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            if (navMeshData == null) return default(NavMeshDataInstance);
            int id = nextInstance++;
            instances.Add(id);
            return new NavMeshDataInstance { id = id };
        }

        /// <summary>
        /// Always succeeds at the point itself, ignoring maxDistance and areaMask; Unity returns
        /// the nearest navmesh point in range, or false if there is none.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            return SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        }

        /// <summary>
        /// Always a straight two-corner path marked complete, ignoring areaMask; Unity searches the
        /// navmesh and can return partial or no paths.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            path.corners_ = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            return CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        }

        // Nothing stands in the way on the stand-in's navmesh: no hit, and hit.position is the target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1, hit = false };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            return Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
        }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] corners_ = new Vector3[0];

        public NavMeshPath() { }

        // A fresh array at each call, as in Unity.
        public Vector3[] corners { get { return (Vector3[])corners_.Clone(); } }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners() { corners_ = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        internal int agentTypeID;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
        internal List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid { get { return id != 0 && NavMesh.instances.Contains(id); } }
        public Object owner { get; set; }
        public void Remove() { NavMesh.instances.Remove(id); }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }

    public static class NavMeshBuilder
    {
        // One source per enabled solid collider in the bounds and layers, leaving out the markups' ignored roots.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            if (results == null) return;
            results.Clear();
            // RenderMeshes gives an empty list in this stub; Unity collects render meshes for it.
            if (geometry != NavMeshCollectGeometry.PhysicsColliders) return;
            foreach (var c in Physics.AllColliders())
            {
                if (c.isTrigger || (includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                bool ignored = false;
                if (markups != null)
                    foreach (var m in markups)
                        if (m.ignoreFromBuild && m.root && c.transform.IsChildOf(m.root)) { ignored = true; break; }
                if (ignored) continue;
                Bounds b = c.bounds;
                if (!includedWorldBounds.Intersects(b)) continue;
                NavMeshBuildSourceShape shape = c is BoxCollider ? NavMeshBuildSourceShape.Box : c is SphereCollider ? NavMeshBuildSourceShape.Sphere
                    : c is CapsuleCollider || c is CharacterController ? NavMeshBuildSourceShape.Capsule : c is TerrainCollider ? NavMeshBuildSourceShape.Terrain : NavMeshBuildSourceShape.Mesh;
                results.Add(new NavMeshBuildSource
                {
                    shape = shape, transform = c.transform.localToWorldMatrix, size = b.size, area = defaultArea,
                    sourceObject = c is MeshCollider mc ? (Object)mc.sharedMesh : c, component = c
                });
            }
        }

        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            var all = new List<NavMeshBuildSource>();
            CollectSources(new Bounds(Vector3.zero, Vector3.one * 1e9f), includedLayerMask, geometry, defaultArea, markups, all);
            results.Clear();
            foreach (var s in all) if (root == null || (s.component && s.component.transform.IsChildOf(root))) results.Add(s);
        }

        /// <summary>
        /// Only stores the sources and bounds and ignores the settings; Unity builds the navmesh
        /// from them.
        /// </summary>
        public static bool UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            if (data == null) return false;
            data.sources = sources == null ? new List<NavMeshBuildSource>() : new List<NavMeshBuildSource>(sources);
            data.sourceBounds = localBounds;
            return true;
        }

        // Builds at once: the operation is already done.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return new AsyncOperation();
        }

        public static void Cancel(NavMeshData data) { }
    }
}
