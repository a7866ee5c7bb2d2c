/*
 * Eight weather kinds, where Sunny is zero and the default.
 */
namespace MoonThemedGame.Weather
{
    public enum WeatherKind
    {
        Sunny,
        MoonDust,
        Radiation,
        MeteoriteRain,
        DeepNight,
        CryogenicFront,
        AshenCalm,
        Horde,
    }
}
