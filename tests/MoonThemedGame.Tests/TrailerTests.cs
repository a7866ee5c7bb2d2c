using MoonThemedGame.Computer;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// Job 32: the trailer boot sequence, placed on a monitor with its serialized references.
public class TrailerTests
{
    [Fact]
    public void BootTextThenCompletedThenLogoAndWelcome()
    {
        Placements.Boot("MENU");
        Host.Frame(2);
        var monitor = GameObject.CreatePrimitive(PrimitiveType.Quad);
        monitor.SetActive(false);
        monitor.transform.position = new Vector3(3f, 1.5f, 0f);
        var trailer = monitor.AddComponent<TrailerBootSequence>();
        var crt = Resources.Load<Material>("Materials/CrtScreen");
        trailer.screenRenderer = monitor.GetComponent<MeshRenderer>();
        trailer.screenMaterial = crt;
        trailer.stripedLogoMaterial = crt;
        trailer.logoRimMaterial = crt;
        trailer.font = Resources.Load<Font>("Fonts/StationMono");
        trailer.theme = Resources.Load<ThemeStyleSheet>("UI/StationTheme");
        monitor.SetActive(true);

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
