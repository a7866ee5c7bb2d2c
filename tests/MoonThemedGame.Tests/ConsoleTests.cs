/*
 * Each test starts the Operator scene through Play, types console commands and checks the replies
 * in the screen text and the game state they change. The tests also check that console typing
 * stays out of the seated PC login, and that Escape closes the console.
 */
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using UnityEngine;
using Xunit;

// Job 6: the developer console (F3+F4) in the Operator scene.
public class ConsoleTests
{
    [Fact]
    public void CommandsAnswerAndChangeTheGame()
    {
        Play.StartInOperator();
        Play.OpenConsole();
        Play.Run("help");
        Assert.Contains("noclip [on|off]", Host.ScreenText());
        Play.Run("balance");
        Assert.Contains("Credits: 20", Host.ScreenText());
        Play.Run("credits 15");
        // The balance read 20 just before, so the command adds to it rather than setting it: 20 +
        // 15 = 35.
        Assert.Equal(35, Object.FindFirstObjectByType<PcMonitorTerminal>().Credits);
        Play.Run("weather night");
        Assert.Contains("Weather set:", Host.ScreenText());
        Play.Run("noclip on");
        Assert.Contains("Noclip ON.", Host.ScreenText());
        Play.Run("frobnicate");
        Assert.Contains("Unknown command or invalid arguments. Type help.", Host.ScreenText());
        Play.Run("close");
        Assert.False(DeveloperConsole.IsOpen);
    }

    [Fact]
    public void TypingInTheConsoleLeavesThePcLoginAlone()
    {
        Play.StartInOperator();
        var terminal = Play.SitDown();
        Play.Console("balance");
        Play.EnterPassword(terminal); // "Apple" alone in the USER field, not "balanceApple"
    }

    [Fact]
    public void TabCompletesAndEscapeCloses()
    {
        Play.StartInOperator();
        Play.OpenConsole();
        Host.Type("bal");
        Host.Key("Tab");
        Host.Key("Enter");
        Assert.Contains("Credits: 20", Host.ScreenText());
        Play.Run("clear");
        // clear empties the output, so the earlier balance reply must no longer be on screen.
        Assert.DoesNotContain("Credits: 20", Host.ScreenText());
        Host.Key("Escape");
        Assert.False(DeveloperConsole.IsOpen);
        Assert.Equal(1f, Time.timeScale);
    }
}
