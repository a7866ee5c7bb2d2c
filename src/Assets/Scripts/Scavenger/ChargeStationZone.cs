using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>The charging area of a charge building: the rover charges and unloads its cargo while it stands inside.</summary>
    [DisallowMultipleComponent]
    public sealed class ChargeStationZone : MonoBehaviour
    {
        public Vector3 localCenter;
        public Vector3 localSize = new Vector3(4f, 3f, 4f);

        /// <summary>
        /// The point is tested in this transform's local space, so the box turns and scales with
        /// the building. Points exactly on a face count as inside.
        /// </summary>
        public bool Contains(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point) - localCenter;
            return Mathf.Abs(local.x) <= localSize.x * 0.5f && Mathf.Abs(local.y) <= localSize.y * 0.5f
                && Mathf.Abs(local.z) <= localSize.z * 0.5f;
        }
    }
}
