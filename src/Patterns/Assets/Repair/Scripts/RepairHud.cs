using MoonThemedGame.Interactions;

namespace MoonThemedGame.Repair
{
    // Tool and part hints drawn below the reticle, in the same panel style as interaction prompts.
    // Call from OnGUI.
    public static class RepairHud
    {
        public static void Hint(float centerX, float y, string text, int size)
        {
            InteractionHud.Prompt(centerX, y, text, size);
        }
    }
}
