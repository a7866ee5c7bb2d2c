/*
 * Boots the MENU scene through Placements and drives the monitor's main menu with clicks on named
 * elements, keys and raw mouse clicks. After each step it reads MainMenuController.Active and the
 * screen text. StartFocused is the shared opening for tests that need the menu focused, while the
 * others boot and wait five frames themselves. The last test follows a run from the mode list into
 * the Operator scene.
 */
using MoonThemedGame.Computer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Jobs 1-3: the main menu on the Smaller_monitor in MENU, its actions, and starting a run.
public class MenuTests
{
    // The game as the player starts it; the first click on the CRT focuses it and the camera moves in.
    static MainMenuController StartFocused()
    {
        Placements.Boot("MENU");
        Host.Frame(5);
        Assert.True(Host.Click("wake"));
        Host.Wait(1.5f);
        return MainMenuController.Active;
    }

    [Fact]
    public void MainMenuAppearsOnStart()
    {
        Placements.Boot("MENU");
        Host.Frame(5);
        var screen = Host.ScreenText();
        Assert.Contains("AWAITING OPERATOR", screen);
        Assert.Contains("[LMB] TERMINAL", screen);
        Assert.Contains("STATION 7", screen);
        // This boot count of three is the baseline that the apple toss test adds to.
        Assert.Equal(3, MainMenuController.Active.FloatingAppleCount);
    }

    [Fact]
    public void WakeShowsModesWithEndlessLockedAndEscapeStepsBack()
    {
        var menu = StartFocused();
        Assert.True(menu.IsFocused);
        Assert.Contains("[ESC] BACK", Host.ScreenText());
        // A second click on wake, now that the menu is focused, opens the mode list.
        Host.Click("wake");
        var screen = Host.ScreenText();
        Assert.Contains("STORY", screen);
        Assert.Contains("[LOCKED]", screen);
        Host.Key("Escape");
        Assert.DoesNotContain("[LOCKED]", Host.ScreenText());
        // Escape steps back one level at a time: the first press leaves the mode list and the
        // second drops focus.
        Host.Key("Escape");
        Assert.False(menu.IsFocused);
    }

    [Fact]
    public void SettingsLanguageAndExitOpenFromTheMenu()
    {
        StartFocused();
        Host.Click("menu-language");
        Assert.True(MoonThemedGame.Loc.Russian);
        Host.Click("menu-language");
        Assert.False(MoonThemedGame.Loc.Russian);
        Host.Click("menu-settings");
        Assert.True(MoonThemedGame.Interactions.GameSettingsMenu.IsOpen);
        Host.Click("resume");
        Host.Click("menu-exit");
        Assert.Contains("EXIT TO DESKTOP?", Host.ScreenText());
    }

    [Fact]
    public void PowerButtonAndAppleToss()
    {
        Placements.Boot("MENU");
        Host.Frame(5);
        var menu = MainMenuController.Active;
        var power = GameObject.Find("Button_Red").GetComponent<Renderer>().bounds.center;
        var point = Camera.main.WorldToScreenPoint(power);
        Host.MoveMouse(point.x, point.y);
        Host.MouseClick();
        // The menu starts powered, so the first click on the power button turns it off and the
        // second turns it back on.
        Assert.False(menu.Powered);
        Host.MouseClick();
        Assert.True(menu.Powered);
        int apples = menu.FloatingAppleCount;
        // A click at (20, 20) on the screen, away from the power button, tosses one more apple.
        Host.MoveMouse(20f, 20f);
        Host.MouseClick();
        Assert.Equal(apples + 1, menu.FloatingAppleCount);
    }

    [Fact]
    public void StoryWakesUpInOperator()
    {
        StartFocused();
        Host.Click("wake");
        Host.Key("Down"); // selects STORY MODE
        Host.Press("Enter");
        Host.Frame(1);
        Assert.Contains("WAKING UP...", Host.ScreenText());
        Assert.Equal(StationGameMode.Story, StationRun.Mode);
        Host.Release("Enter");
        Host.Wait(0.5f);
        Assert.Equal("Operator", SceneManager.GetActiveScene().name);
        Assert.True(MoonThemedGame.Interactions.OperatorWakeUp.IsPlaying);
    }
}
