/*
 * Lets the player use the PcMonitorTerminal on the same object: it can be targeted only while the
 * terminal is enabled, not focused or transitioning, and the screen centre maps onto its panel.
 * Interacting focuses the terminal.
 */
using MoonThemedGame.Computer;
using UnityEngine;

namespace MoonThemedGame.Interactions
{
    [DisallowMultipleComponent, RequireComponent(typeof(PcMonitorTerminal))]
    public sealed class TerminalInteractable : Interactable
    {
        public override string Prompt => "E — Use computer";
        PcMonitorTerminal terminal;

        void Awake()
        {
            terminal = GetComponent<PcMonitorTerminal>();
        }

        public override bool CanInteract(Camera camera)
        {
            // The panel check uses the screen centre, where PlayerInteractor aims its ray.
            return base.CanInteract(camera) && terminal && terminal.isActiveAndEnabled
                && !terminal.IsFocused && !terminal.IsTransitioning
                && terminal.TryGetPanelPosition(camera, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), out _);
        }

        public override void Interact()
        {
            if (terminal) terminal.Focus(false);
        }
    }
}
