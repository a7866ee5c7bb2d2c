/*
 * Turns itself off as soon as it wakes or is enabled, and Close removes the "satellites" and
 * "sat-link" elements from the root of the PcMonitorTerminal on the same object, when that
 * terminal exists; IsOpen always reports false.
 */
using MoonThemedGame.Computer;
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Scavenger
{
    [DisallowMultipleComponent]
    public sealed class SatelliteConsoleApp : MonoBehaviour
    {
        public bool IsOpen => false;

        private void Awake()
        {
            Retire();
        }

        private void OnEnable()
        {
            Retire();
        }

        private void Retire()
        {
            Close();
            enabled = false;
        }

        public void Close()
        {
            PcMonitorTerminal term = GetComponent<PcMonitorTerminal>();
            VisualElement root = term != null ? term.Root : null;
            root?.Q("satellites")?.RemoveFromHierarchy();
            root?.Q("sat-link")?.RemoveFromHierarchy();
        }
    }
}
