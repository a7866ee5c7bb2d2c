// Stand-in for Unity (not Unity's API): the physics part of the host: the fixed step that integrates the
// non-kinematic rigidbodies and then solves their contacts, and the reset at boot.
namespace UnityEngine
{
    public static partial class Host
    {
        static partial void PhysicsStep(float fixedDeltaTime) { StepPhysics(fixedDeltaTime); }

        static partial void ResetPhysics()
        {
            Physics.Reset();
            AI.NavMesh.Reset();
        }

        internal static void StepPhysics(float dt)
        {
            if (dt <= 0f) return;
            var bodies = Object.FindObjectsByType<Rigidbody>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var body in bodies)
            {
                if (!body || !body.gameObject.activeInHierarchy) continue;
                try { body.Step(dt); }
                catch (System.Exception ex) { Debug.LogException(ex, body); }
            }
            foreach (var body in bodies)
                if (body && body.gameObject.activeInHierarchy) body.Collide();
        }
    }
}
