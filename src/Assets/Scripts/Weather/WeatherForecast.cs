/*
 * An immutable value that pairs a weather kind with how long until it starts and how long it
 * lasts, set once through the constructor.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace MoonThemedGame.Weather
{
    public readonly struct WeatherForecast
    {
        public readonly WeatherKind kind;
        public readonly float startsIn;
        public readonly float duration;
        public WeatherForecast(WeatherKind kind, float startsIn, float duration)
        {
            this.kind = kind;
            this.startsIn = startsIn;
            this.duration = duration;
        }
    }
}
