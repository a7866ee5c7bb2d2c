using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using UnityEngine;
using Xunit;

// What the tests do again and again as a player would: start in Operator, aim, sit at the PC, use the console.
public static class Play
{
    /// <summary>
    /// The middle of a 1920×1080 screen. SitDown checks that the PC panel is hit at this point.
    /// </summary>
    static readonly Vector2 ScreenCentre = new Vector2(960f, 540f);

    public static FirstPersonController Player => Object.FindFirstObjectByType<FirstPersonController>();

    // Operator as the game starts it there: the wake-up plays, then the first-morning radio briefing is skipped (Esc).
    public static FirstPersonController StartInOperator()
    {
        Placements.Boot("Operator");
        Host.Wait(6.5f); // the wake-up (5.4 s), then the briefing begins; tests' timings (blinking warnings) count on this
        // Allows up to 600 polls of 0.1 s, so 60 s more. The loop exits only once the wake-up has
        // ended and the briefing is playing.
        for (int i = 0; i < 600 && (OperatorWakeUp.IsPlaying || !OperatorRadioBriefing.IsPlaying); i++) Host.Wait(0.1f);
        Assert.True(OperatorRadioBriefing.IsPlaying, "the radio briefing never started");
        Host.Key("Escape");
        for (int i = 0; i < 100 && OperatorRadioBriefing.IsPlaying; i++) Host.Wait(0.1f);
        Assert.False(OperatorRadioBriefing.IsPlaying, "Esc did not skip the briefing");
        return Player;
    }

    // Turns the operator's view to a point with the mouse (0.1 degree per pixel at the default sensitivity).
    public static void Aim(Vector3 point)
    {
        var player = Player;
        var d = point - Camera.main.transform.position;
        float yaw = Quaternion.LookRotation(new Vector3(d.x, 0f, d.z)).eulerAngles.y;
        float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        // Each pixel is 0.1°, so a 30° turn is 300 px. DeltaAngle keeps the yaw turn within
        // -180..180, so the view turns the short way.
        Host.MouseLook(Mathf.DeltaAngle(player.transform.eulerAngles.y, yaw) / 0.1f, (player.Pitch - pitch) / 0.1f);
        // Gives the turn two frames to land before the caller reads what is aimed at.
        Host.Frame(2);
    }

    // Holds a key down for a while, then lets go.
    public static void Hold(string key, float seconds)
    {
        Host.Press(key);
        Host.Wait(seconds);
        Host.Release(key);
        Host.Frame();
    }

    // Clicks a button or text on the screen, which must be there.
    public static void Click(string nameOrText)
    {
        Assert.True(Host.Click(nameOrText), "nothing to click called " + nameOrText);
        Host.Frame(2);
    }

    // Looks down at the PC's screen from where the operator stands, then presses E.
    public static PcMonitorTerminal SitDown()
    {
        var terminal = Object.FindAnyObjectByType<PcMonitorTerminal>();
        // Tilts the view 4 px (0.4°) a frame for at most 120 frames, 48° in all, until the panel
        // is under the centre.
        for (int i = 0; i < 120 && !terminal.TryGetPanelPosition(Camera.main, ScreenCentre, out _); i++)
        {
            Host.MouseLook(0f, -4f);
            Host.Frame();
        }
        Assert.True(terminal.TryGetPanelPosition(Camera.main, ScreenCentre, out _), "the operator cannot aim at the PC screen");
        Host.Key("E");
        // The terminal's own focus time plus 0.2 s of slack.
        Host.Wait(terminal.focusDuration + 0.2f);
        Assert.True(terminal.IsFocused);
        return terminal;
    }

    // Types the note's credentials at the PC's login and waits for the desktop.
    public static void EnterPassword(PcMonitorTerminal terminal)
    {
        Host.Type("Apple\n");
        Host.Type("12345\n");
        Host.Wait(2.5f);
        Assert.True(PcLogin.IsUnlocked(terminal));
    }

    // Starts in Operator, sits down at the PC and logs in with the note's password.
    public static PcMonitorTerminal LogIn()
    {
        StartInOperator();
        var terminal = SitDown();
        EnterPassword(terminal);
        return terminal;
    }

    // Clicks the desktop's scavenger icon and waits out the handshake.
    public static ScavengerLink ConnectRover(PcMonitorTerminal terminal)
    {
        var link = terminal.GetComponent<ScavengerLink>();
        Assert.True(Host.Click("scavenger"));
        Host.Wait(link.handshakeDuration + 0.2f);
        Assert.Equal(LinkPhase.Live, link.Phase);
        return link;
    }

    public static ScavengerLink ConnectRover() => ConnectRover(LogIn());

    // Opens the developer console (F3+F4).
    public static void OpenConsole()
    {
        Host.Key("F3+F4");
        Assert.True(DeveloperConsole.IsOpen);
    }

    // Types a command into the open console and sends it (Enter).
    public static void Run(string command)
    {
        Host.Type(command);
        Host.Key("Enter");
    }

    // Runs commands in the developer console and returns the screen with their answers; closes the console (Esc)
    // if the last one left it open.
    public static string Console(params string[] commands)
    {
        OpenConsole();
        foreach (var command in commands) Run(command);
        // The screen is read before Esc, so the answers are still on it. Esc is pressed only when
        // the console is still open.
        string screen = Host.ScreenText();
        if (DeveloperConsole.IsOpen) Host.Key("Escape");
        return screen;
    }
}
