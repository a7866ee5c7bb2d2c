/*
 * Five enumerations numbered from zero, so Ready, Neutral, GarageKeys, Story and English are their
 * default values.
 */
namespace MoonThemedGame.Computer
{
    public enum LanriRaState
    {
        Ready,
        Playing,
        Paused,
        Intermission,
        Dead,
    }

    public enum MoonFinderEmotion
    {
        Neutral,
        Angry,
        Love,
    }

    public enum MoonFinderReward
    {
        GarageKeys,
        CerberusTruce,
        GiantApple,
    }

    public enum StationGameMode
    {
        Story,
        Endless,
    }

    public enum TerminalLanguage
    {
        English,
        Russian,
    }
}
