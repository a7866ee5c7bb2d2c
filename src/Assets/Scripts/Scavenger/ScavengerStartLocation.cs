/*
 * Finds or creates the scene object that marks the robot's start: a root named ObjectName with a
 * child named MarkerName. CreateMarkerFor places the root below the robot at ground height, facing
 * the robot's detected forward direction flattened onto the horizontal plane.
 */
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>Named scene origin for the robot, with a child marker.</summary>
    public static class ScavengerStartLocation
    {
        public const string ObjectName = "Scavenger Start Location", MarkerName = "Robot Start";
        public static Transform Find() => GameObject.Find(ObjectName)?.transform;
        public static Transform Marker(Transform location) => location ? location.Find(MarkerName) : null;

        public static GameObject CreateMarkerFor(Transform robot, Renderer chargeBuilding)
        {
            Renderer[] parts = robot.GetComponentsInChildren<Renderer>();
            // Bounds start from the first renderer, or from a one-unit box at the robot when it
            // has none.
            Bounds bounds = parts.Length > 0 ? parts[0].bounds : new Bounds(robot.position, Vector3.one);
            foreach (Renderer part in parts) bounds.Encapsulate(part.bounds);
            Vector3 forward = robot.TransformDirection(ScavengerLink.DetectForward(robot, bounds.center));
            forward.y = 0;
            // If the flattened direction is nearly zero, world forward is used instead.
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.forward;
            // Ground height is the bottom of the charge building when one is given, otherwise the
            // bottom of the robot's bounds.
            float ground = chargeBuilding ? chargeBuilding.bounds.min.y : bounds.min.y;
            var root = new GameObject(ObjectName).transform;
            root.SetPositionAndRotation(new Vector3(robot.position.x, ground, robot.position.z), Quaternion.LookRotation(forward));
            new GameObject(MarkerName).transform.SetParent(root, false);
            return root.gameObject;
        }
    }
}
