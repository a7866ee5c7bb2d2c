/*
 * Creates zombie instances and picks a visible free spot near the first-person operator for one.
 * Create instantiates the prefab under an inactive staging root, so the clone takes on the
 * requested position, rotation and scale before it is detached and the root destroyed.
 * SpawnNearOperator loads the "Zombie" resource and tries candidate points around the operator in
 * a fixed order, and it returns null if none passes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Repair {
public static class ZombieSpawner {
    public static ZombieActor Create(GameObject prefab, Vector3 position, Quaternion rotation, float scale = 1f) {
        if (!prefab || !prefab.GetComponent<ZombieActor>()) return null;
        var root = new GameObject("Zombie / spawn staging");
        root.SetActive(false);
        root.transform.SetPositionAndRotation(position, rotation);
        // The scale is made positive with a floor of 0.01, so -2 becomes 2.
        root.transform.localScale = Vector3.one * Mathf.Max(0.01f, Mathf.Abs(scale));
        var instance = Object.Instantiate(prefab, root.transform, worldPositionStays: false);
        instance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        instance.transform.localScale = Vector3.one;
        // Detaching with world position kept gives the instance the root's pose and scale, so a
        // scale of 1.5 becomes its local scale.
        instance.transform.SetParent(null, worldPositionStays: true);
        Object.Destroy(root);
        return instance.GetComponent<ZombieActor>();
    }

    /// <summary>
    /// Places the zombie at the first sampled spot around the operator that has walkable ground,
    /// room for its body and a clear line of sight from the operator's eye.
    /// </summary>
    public static ZombieActor SpawnNearOperator() {
        var op = Object.FindFirstObjectByType<FirstPersonController>();
        var prefab = Resources.Load<GameObject>("Zombie");
        var definition = prefab ? prefab.GetComponent<ZombieActor>() : null;
        if (!op || !definition) return null;
        // Every distance and size below is multiplied by the player body scale, which is floored
        // at 0.1.
        float scale = Mathf.Max(0.1f, PlayerBody.Scale);
        var controller = op.GetComponent<CharacterController>();
        var eye = controller ? controller.bounds.center : op.transform.position + Vector3.up * scale;
        var forward = Vector3.ProjectOnPlane(op.transform.forward, Vector3.up).normalized;
        // When the operator looks nearly straight up or down, the flattened forward vector
        // collapses, so world forward is used instead.
        if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
        float[] distances = { 4f, 6f, 2.5f };
        float[] offsets = { 0f, -35f, 35f, -70f, 70f, 180f };
        // Up to 18 candidates are tried: 4 units ahead first, then 35 and 70 degrees to either
        // side, then directly behind, with the same angles then tried at 6 and at 2.5 units.
        foreach (float distance in distances) foreach (float angle in offsets) {
            var requested = op.transform.position + (Quaternion.AngleAxis(angle, Vector3.up) * forward) * distance * scale;
            RaycastHit ground = default; bool grounded = false;
            // A ray cast down from 3 units above covers 8 units. It keeps the nearest hit whose
            // normal.y exceeds 0.65, which is a slope under about 49 degrees, and which does not
            // belong to the operator.
            foreach (var candidate in Physics.RaycastAll(requested + Vector3.up * 3f * scale, Vector3.down, 8f * scale, ~0, QueryTriggerInteraction.Ignore))
                if (candidate.normal.y > 0.65f && !candidate.transform.IsChildOf(op.transform) && (!grounded || candidate.distance < ground.distance)) { ground = candidate; grounded = true; }
            if (!grounded) continue;
            var feet = ground.point + Vector3.up * 0.03f * scale;
            // A capsule of radius 0.3 from 0.34 to 1.45 units above the feet must touch no
            // non-trigger collider on any layer.
            if (Physics.CheckCapsule(feet + Vector3.up * 0.34f * scale, feet + Vector3.up * 1.45f * scale, 0.30f * scale, ~0, QueryTriggerInteraction.Ignore)) continue;
            var viewTarget = feet + Vector3.up * scale; var delta = viewTarget - eye; bool obstructed = false;
            // Any collider between the eye and a point one unit above the feet, apart from the
            // operator's own, blocks the spot.
            foreach (var hit in Physics.RaycastAll(eye, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(op.transform)) { obstructed = true; break; }
            if (obstructed) continue;
            // The zombie faces against the operator's flat forward, so the straight-ahead
            // candidate ends up facing the operator.
            var zombie = Create(prefab, feet, Quaternion.LookRotation(-forward), scale);
            zombie.name = "Zombie";
            SceneManager.MoveGameObjectToScene(zombie.gameObject, op.gameObject.scene);
            return zombie;
        }
        return null;
    }
}
}
