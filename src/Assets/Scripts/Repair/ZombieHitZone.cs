using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// One body collider of a zombie. A shot here hurts the zombie by the part's weight, the head most, and throws up a
    /// dark spatter. Once the zombie is dead it returns false, so the shot strikes the corpse like any other body.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ZombieHitZone : MonoBehaviour
    {
        public ZombieBodyPart part = ZombieBodyPart.Torso;
        private ZombieActor actor;

        private float Weight
        {
            get
            {
                switch (part)
                {
                    case ZombieBodyPart.Head: return 2.5f;
                    case ZombieBodyPart.Arm: return 0.6f;
                    case ZombieBodyPart.Leg: return 0.7f;
                    default: return 1f;
                }
            }
        }

        private void Awake() => actor = GetComponentInParent<ZombieActor>();

        public bool Hit(float damage, Vector3 point, Vector3 normal, Vector3 direction)
        {
            if (!actor.Damage(damage * Weight, direction)) return false;
            ZombieImpact.Emit(point, normal, Mathf.Abs(actor.transform.lossyScale.y), null, false);
            return true;
        }
    }
}
