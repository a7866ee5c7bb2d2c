/*
 * Holds, as one asset created from the editor's asset menu, the UI Toolkit layout, style sheets,
 * font, weather icons, materials, meteorite prefab and a target resolution used by the weather
 * code. Icon is its only logic and picks one of the icon fields for a weather kind.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Weather
{
    [CreateAssetMenu(menuName = "Moon Game/Weather Assets")]
    public sealed class MoonWeatherAssets : ScriptableObject
    {
        public VisualTreeAsset layout;
        public StyleSheet styleSheet;
        public ThemeStyleSheet theme;
        public Font font;
        public VectorImage sunny;
        public VectorImage dust;
        public VectorImage toxicity;
        public VectorImage meteors;
        public VectorImage night;
        public VectorImage snow;
        public VectorImage wind;
        public VectorImage horde;
        public Material screenMaterial;
        public Material atmosphereMaterial;
        public Material particleMaterial;
        public Material warningMaterial;
        public GameObject meteoritePrefab;
        public Vector2Int resolution = new(640, 1080);

        /// <summary>
        /// Horde uses the toxicity icon when no horde icon is assigned, because Unity treats a
        /// missing object as false. Any kind not listed here gets the sunny icon.
        /// </summary>
        public VectorImage Icon(WeatherKind kind) => kind switch
        {
            WeatherKind.MoonDust => dust,
            WeatherKind.Radiation => toxicity,
            WeatherKind.MeteoriteRain => meteors,
            WeatherKind.DeepNight => night,
            WeatherKind.CryogenicFront => snow,
            WeatherKind.AshenCalm => wind,
            WeatherKind.Horde => horde ? horde : toxicity,
            _ => sunny
        };
    }
}
