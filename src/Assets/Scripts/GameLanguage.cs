/*
 * Two language choices, where English is zero and the default.
 */
namespace MoonThemedGame
{
    public enum GameLanguage
    {
        English,
        Russian,
    }
}
