using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// A module of the final AURINKO robot. When all its fasteners are loose it comes off on interact:
    /// the tool in hand returns to the belt and the module is taken in hand.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AurinkoModule : Interactable
    {
        private List<RepairBolt> fasteners = new List<RepairBolt>();
        private GameObject prefab;

        private static string T(string english, string russian) => Loc.Russian ? russian : english;

        public bool Removed { get; private set; }
        /// <summary>
        /// Destroyed bolts count as loose, and progress at or below .0001 counts as fully out. With
        /// no fasteners the module can always be removed.
        /// </summary>
        public bool CanRemove => isActiveAndEnabled && !Removed && fasteners.TrueForAll(bolt => !bolt || bolt.Progress <= .0001f);

        public override string Prompt
        {
            get
            {
                if (CanRemove) return "[" + GameControls.Label(GameCommand.Interact) + "] " + T("Remove module", "Снять деталь");
                // Same threshold as CanRemove, so the count is zero exactly when the remove prompt
                // shows.
                int tight = fasteners.FindAll(bolt => bolt && bolt.Progress > .0001f).Count;
                return T("AURINKO MODULE\nFasteners to loosen: ", "ДЕТАЛЬ AURINKO\nОткрутить креплений: ") + tight;
            }
        }

        internal void Configure(List<RepairBolt> bolts, GameObject part)
        {
            fasteners = bolts;
            prefab = part;
            interactionDistance = 3.5f;
            // A box around the module lets the aim find it in front of the robot's hull.
            Bounds geometry = RepairPartMount.GeometryBounds(transform);
            var box = gameObject.AddComponent<BoxCollider>();
            box.center = transform.InverseTransformPoint(geometry.center);
            // 10% larger than the geometry. A mirrored scale makes InverseTransformVector return
            // negative components, hence the Abs below.
            Vector3 size = transform.InverseTransformVector(geometry.size * 1.1f);
            box.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        }

        public override bool CanInteract(Camera camera) => base.CanInteract(camera) && !Removed;

        public override void Interact()
        {
            if (!CanRemove) return;
            Camera view = Camera.main;
            PlayerBody body = view ? view.GetComponentInParent<PlayerBody>() : null;
            RepairCarryable carried = RepairCarryable.Current;
            // Frees the hands first. The tool goes back on the belt, or is dropped when there is
            // no body or it has no belt slot.
            if (carried && !(body && body.TryStowCarriedTool())) carried.Drop(false);
            Remove(true);
        }

        /// <summary>Takes the module off the robot, into the free hands when asked.</summary>
        internal void Remove(bool takeInHand)
        {
            Removed = true;
            SetHighlighted(false);
            // Bounds are read while the object is still active, so the prop or sound appears where
            // the module stood.
            Bounds geometry = RepairPartMount.GeometryBounds(transform);
            gameObject.SetActive(false);
            // Falls back to a pickup sound when there is no prefab or the hands are still busy.
            if (takeInHand && prefab && !RepairCarryable.Current && !HeldProp.Holding)
                RepairPartProp.Create(prefab, geometry.center, geometry.min.y).Interact();
            else GameAudio.At(Sound.PartPickup, geometry.center);
        }
    }
}
