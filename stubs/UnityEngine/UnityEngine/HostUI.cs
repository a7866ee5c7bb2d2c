// Stand-in for Unity (not Unity's API): the host side of UI Toolkit: the UI hooks of the frame (UIFrame: scheduler, keyboard,
// typed text and mouse to the panels), the panels' text for the screen, and clicking a UI element by its name or text.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Host
    {
        static partial void ResetUI() => UIElements.UIRuntime.Reset();
        static partial void UIFrame() => UIElements.UIRuntime.Frame();
        static partial void CollectUIText(List<string> lines) => UIElements.UIRuntime.CollectText(lines);

        /// Clicks the first displayed, enabled UI Toolkit element (panels front to back) whose name or text is nameOrText
        /// (case-insensitive, trimmed; then "contains"), preferring clickable ones. A screen panel's element is clicked at its
        /// centre; for a panel drawn on a render texture, the mouse goes to the point of the 3D screen that shows it.
        /// The click goes through the Input System (the mouse moves and rests a frame, then MouseClick: three frames).
        /// False when nothing matched.
        public static bool ClickUIElement(string nameOrText) => UIElements.UIRuntime.Click(nameOrText);
    }
}
