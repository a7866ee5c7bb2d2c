using MoonThemedGame.Computer;
using UnityEngine;
using Xunit;

// Job 32: the trailer boot sequence, placed on the station PC's screen with its serialized references.
public class TrailerTests
{
    [Fact]
    public void BootTextThenCompletedThenLogoAndWelcome()
    {
        Placements.Boot("Operator");
        Host.Frame(2);
        // Placed on the station PC's screen and kept disabled; the one recording the trailer switches it on.
        var trailer = Object.FindAnyObjectByType<TrailerBootSequence>();
        // The placed sequence starts disabled; enabling it starts the timing below.
        Assert.False(trailer.enabled);
        Assert.Same(Object.FindAnyObjectByType<PcMonitorTerminal>().screenRenderer, trailer.screenRenderer);
        trailer.enabled = true;

        // Phases counted from enabling: initializing at 3 s, completed at 7.8 s, welcome at 14.8
        // s.
        Host.Wait(3f);
        Assert.Equal("INITIALIZING", trailer.Phase);
        Assert.Contains("> INITIALIZING SYSTEM...", Host.ScreenText());
        Host.Wait(4.8f);
        Assert.Equal("COMPLETED", trailer.Phase);
        Assert.Contains("INITIALIZATION COMPLETED", Host.ScreenText());
        Host.Wait(7f);
        Assert.Equal("WELCOME", trailer.Phase);
        Assert.NotNull(trailer.LogoTexture);
        Assert.Contains("Welcome to PALE HORSE!", Host.ScreenText());
    }
}
