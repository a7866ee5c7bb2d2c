/*
 * Holds the editor-assigned resources for the PC monitor screen: UI layout, styles, font, icons,
 * translation text, render resolution and screen material. Instances are created from the asset
 * menu.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    [CreateAssetMenu(menuName = "Moon Game/PC Monitor Assets")]
    public sealed class PcMonitorAssets : ScriptableObject
    {
        public VisualTreeAsset layout;
        public StyleSheet styleSheet;
        public ThemeStyleSheet theme;
        public Font font;
        public VectorImage shopIcon, scavengerIcon, messagesIcon, coinIcon, cursorIcon, mapIcon;
        public TextAsset translations;
        /// <summary>
        /// The default render size is 960 by 512 pixels.
        /// </summary>
        public Vector2Int resolution = new(960, 512);
        public Material screenMaterial;
    }
}
