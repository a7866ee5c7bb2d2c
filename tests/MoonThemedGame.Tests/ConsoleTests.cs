using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using UnityEngine;
using Xunit;

// Job 6: the developer console (F3+F4) in the Operator scene.
public class ConsoleTests
{
    static void OpenConsole()
    {
        Placements.Boot("Operator");
        Host.Wait(6.5f); // the operator wakes up, then the radio briefing begins
        Host.Key("Escape"); // skips the radio briefing
        Host.Key("F3+F4");
        Assert.True(DeveloperConsole.IsOpen);
    }

    static void Run(string command)
    {
        Host.Type(command);
        Host.Key("Enter");
    }

    [Fact]
    public void CommandsAnswerAndChangeTheGame()
    {
        OpenConsole();
        Run("help");
        Assert.Contains("noclip [on|off]", Host.ScreenText());
        Run("balance");
        Assert.Contains("Credits: 20", Host.ScreenText());
        Run("credits 15");
        Assert.Equal(35, Object.FindFirstObjectByType<PcMonitorTerminal>().Credits);
        Run("weather night");
        Assert.Contains("Weather set:", Host.ScreenText());
        Run("noclip on");
        Assert.Contains("Noclip ON.", Host.ScreenText());
        Run("frobnicate");
        Assert.Contains("Unknown command or invalid arguments. Type help.", Host.ScreenText());
        Run("close");
        Assert.False(DeveloperConsole.IsOpen);
    }

    [Fact]
    public void TabCompletesAndEscapeCloses()
    {
        OpenConsole();
        Host.Type("bal");
        Host.Key("Tab");
        Host.Key("Enter");
        Assert.Contains("Credits: 20", Host.ScreenText());
        Run("clear");
        Assert.DoesNotContain("Credits: 20", Host.ScreenText());
        Host.Key("Escape");
        Assert.False(DeveloperConsole.IsOpen);
        Assert.Equal(1f, Time.timeScale);
    }
}
