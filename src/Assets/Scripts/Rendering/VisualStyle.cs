/*
 * Two visual styles, where Retro is zero and the default.
 */
namespace MoonThemedGame.Rendering
{
    public enum VisualStyle
    {
        Retro,
        ColorAscii,
    }
}
