/*
 * Places a copy of a prefab on open floor near the player. The copy is instantiated far away with
 * its colliders switched off, and its combined renderer bounds are measured. Candidate spots are
 * then tried in rings around the player's facing. A spot is accepted when it has a walkable floor
 * below it, a clear line from the player and an empty box where the part would sit. The first spot
 * that passes receives the part, which gets its colliders restored and a RepairPartProp attached.
 * When there are no renderers or no spot passes, the copy is destroyed and false is returned.
 */
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    /// Spawns a repair part prefab near the player, using renderer bounds
    /// so it cannot overlap the player or nearby props.
    /// </summary>
    public static class DeveloperPartSpawner
    {
        /// <summary>
        /// Returns false when there is no FirstPersonController, the prefab is null, the prefab has
        /// no renderers, or all 24 candidates fail.
        /// </summary>
        public static bool Spawn(GameObject prefab)
        {
            var player = Object.FindFirstObjectByType<FirstPersonController>();
            if (!player || !prefab)
                return false;

            GameObject instance = Object.Instantiate(prefab);
            instance.name = "Part / " + prefab.name;
            // Parking the copy 10000 units out on each axis keeps it away from the area being
            // tested while it is measured. Its yaw follows the player's heading, applied on top of
            // the prefab's own rotation.
            instance.transform.SetPositionAndRotation(
                Vector3.one * 10000f,
                Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f) * prefab.transform.rotation);
            // Colliders, including those on inactive children, are turned off so the part cannot
            // hit its own raycasts and box check. Their enabled flags are saved so each can be
            // restored exactly.
            var colliders = instance.GetComponentsInChildren<Collider>(true);
            var colliderWasEnabled = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
            {
                colliderWasEnabled[i] = colliders[i].enabled;
                colliders[i].enabled = false;
            }

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                Object.Destroy(instance);
                return false;
            }

            // Seeding from the first renderer rather than a default Bounds keeps the world origin
            // out of the union.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers)
                bounds.Encapsulate(r.bounds);

            // Pushes pending transform changes into the physics scene so the queries below see
            // current poses.
            Physics.SyncTransforms();
            var controller = player.GetComponent<CharacterController>();
            Vector3 playerCenter = controller
                ? controller.bounds.center
                : player.transform.position + Vector3.up;
            // Each radius is the larger horizontal extent. For example, player extents of 0.4 and
            // part extents of 0.3 give a clearance of 1.2, so the rings are tried at 1.2, 1.8 and
            // 2.4.
            float playerRadius = controller ? Mathf.Max(controller.bounds.extents.x, controller.bounds.extents.z) : 0.6f;
            float partRadius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            float clearance = playerRadius + partRadius + 0.5f;

            // Looking nearly straight up or down flattens forward to almost nothing, so world
            // forward is used instead.
            Vector3 horizontalForward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            if (horizontalForward.sqrMagnitude < 0.1f)
                horizontalForward = Vector3.forward;

            var scales = new[] { 1f, 1.5f, 2f };
            // Every heading is tried at the nearest distance before the next scale. The order goes
            // straight ahead first, then alternates sides while widening, and ends directly
            // behind.
            var headings = new[] { 0f, -35f, 35f, -70f, 70f, -110f, 110f, 180f };
            foreach (float scale in scales)
            {
                float distance = clearance * scale;
                for (int i = 0; i < headings.Length; i++)
                {
                    Vector3 direction = Quaternion.AngleAxis(headings[i], Vector3.up) * horizontalForward;
                    Vector3 origin = playerCenter + direction * distance + Vector3.up * 2f;
                    // Each ray starts 2 units above the candidate and reaches 12 down. A hit
                    // counts as floor only if it faces upward (normal.y above 0.6, slopes under
                    // about 53 degrees) and is not part of the player. The nearest such hit, which
                    // is the highest floor, wins.
                    RaycastHit[] rawFloorHits = Physics.RaycastAll(origin, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
                    float floorDistance = float.PositiveInfinity;
                    Vector3 floorPoint = default;
                    foreach (RaycastHit rawHit in rawFloorHits)
                    {
                        if (rawHit.normal.y > 0.6f && !rawHit.transform.IsChildOf(player.transform) && rawHit.distance < floorDistance)
                        {
                            floorDistance = rawHit.distance;
                            floorPoint = rawHit.point;
                        }
                    }

                    if (float.IsPositiveInfinity(floorDistance))
                        continue;

                    // Lifting the center by half the part's height plus 0.08 leaves the bottom of
                    // the part just above the floor.
                    Vector3 candidateCenter = floorPoint + Vector3.up * (bounds.extents.y + 0.08f);
                    bool lineBlocked = false;
                    Vector3 lineDelta = candidateCenter - playerCenter;
                    // Rejects spots that cannot be reached in a straight line from the player,
                    // such as spots behind a wall. Hits on the player or on the part itself are
                    // ignored.
                    foreach (RaycastHit pathHit in Physics.RaycastAll(playerCenter, lineDelta.normalized, lineDelta.magnitude, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (!pathHit.transform.IsChildOf(player.transform)
                            && !pathHit.transform.IsChildOf(instance.transform)) { lineBlocked = true; break; }
                    }

                    // The axis-aligned box is shrunk to 98% so surfaces that merely touch it do
                    // not count.
                    if (lineBlocked || Physics.CheckBox(candidateCenter, bounds.extents * 0.98f, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                        continue;

                    // Moves the part by the gap between its bounds center and the chosen center,
                    // because the bounds center need not match the pivot.
                    instance.transform.position += candidateCenter - bounds.center;
                    // Instantiate puts the part in the active scene, so it is moved into the
                    // player's scene.
                    SceneManager.MoveGameObjectToScene(instance, player.gameObject.scene);
                    for (int c = 0; c < colliders.Length; c++)
                        colliders[c].enabled = colliderWasEnabled[c];
                    var prop = instance.AddComponent<RepairPartProp>();
                    prop.prefab = prefab;
                    prop.ReleaseFromDelivery(Vector3.zero);
                    return true;
                }
            }

            Object.Destroy(instance);
            return false;
        }
    }
}
