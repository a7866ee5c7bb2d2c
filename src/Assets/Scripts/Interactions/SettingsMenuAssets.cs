/*
 * Holds a font, theme style sheet and style sheet. OperatorWakeUp loads it from Resources to theme
 * its overlay.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Interactions
{
    public sealed class SettingsMenuAssets : ScriptableObject
    {
        public Font font;
        public ThemeStyleSheet theme;
        public StyleSheet style;
    }
}
