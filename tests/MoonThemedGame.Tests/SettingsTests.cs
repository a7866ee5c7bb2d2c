/*
 * Plays the settings menu opened with Escape and checks what each control changes. Each test boots
 * the MENU scene and opens settings, either through the OpenSettings helper or from the Operator
 * scene. It clicks named UI elements, then asserts on three things: on-screen text, values saved
 * in PlayerPrefs, and live engine state such as time scale, listener volume, key bindings and the
 * active language.
 */
using MoonThemedGame;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

// Jobs 4, 5 and 7: the settings menu (Esc), key bindings and the language.
public class SettingsTests
{
    // The game as the player starts it, with the settings opened by Escape over the unfocused menu.
    static void OpenSettings()
    {
        // Five frames let the menu scene finish starting before Escape is sent.
        Placements.Boot("MENU");
        Host.Frame(5);
        Host.Key("Escape");
        Assert.True(GameSettingsMenu.IsOpen);
    }

    [Fact]
    public void EscapeOpensSettingsThatPauseSaveAndResume()
    {
        OpenSettings();
        var screen = Host.ScreenText();
        Assert.Contains("MASTER VOLUME", screen);
        Assert.Contains("CAMERA SHAKE [ON]", screen);
        // An open settings menu pauses the game by setting time scale to 0; resuming restores 1.
        Assert.Equal(0f, Time.timeScale);
        Host.Click("camera-shake");
        Assert.Contains("CAMERA SHAKE [OFF]", Host.ScreenText());
        // The shake setting is stored as 0 when off; the read falls back to 1 when the key is
        // missing.
        Assert.Equal(0, PlayerPrefs.GetInt("comfort.shake", 1));
        Host.Click("resume");
        Assert.False(GameSettingsMenu.IsOpen);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void MasterVolumeIsSavedAndShown()
    {
        OpenSettings();
        var slider = Object.FindFirstObjectByType<GameSettingsMenu>().GetComponentInChildren<UIDocument>()
            .rootVisualElement.Q<Slider>("master-volume");
        // The slider is set directly, and one frame later the value is saved, applied to
        // AudioListener and shown as a percentage (0.35 gives "35%").
        slider.value = 0.35f;
        Host.Frame(1);
        Assert.Equal(0.35f, PlayerPrefs.GetFloat("audio.master"), 3);
        Assert.Equal(0.35f, AudioListener.volume, 3);
        Assert.Contains("35%", Host.ScreenText());
        Host.Click("language"); // the readout keeps the volume in the other language
        Assert.Contains("35%", Host.ScreenText());
    }

    [Fact]
    public void ExitAsksBeforeQuitting()
    {
        OpenSettings();
        Host.Click("quit");
        Assert.Contains("EXIT TO DESKTOP?", Host.ScreenText());
        Host.Click("cancel-quit");
        Assert.False(Host.QuitRequested);
        Host.Click("quit");
        Host.Click("confirm-quit");
        Assert.True(Host.QuitRequested);
    }

    [Fact]
    public void MainMenuButtonReturnsFromOperator()
    {
        Play.StartInOperator(); // the operator wakes up, then Esc skips the radio briefing
        Host.Key("Escape");
        Assert.True(GameSettingsMenu.IsOpen);
        Host.Click("main-menu");
        Host.Frame(3);
        Assert.Equal("MENU", SceneManager.GetActiveScene().name);
        Assert.Contains("AWAITING OPERATOR", Host.ScreenText());
    }

    [Fact]
    public void KeyBindingsRebindRefuseAndRestore()
    {
        OpenSettings();
        Host.Click("controls");
        Assert.Contains("Interact / take", Host.ScreenText());
        Host.Click("bind-Interact");
        Assert.Contains("PRESS KEY...", Host.ScreenText());
        // G already belongs to Throw object, so it is refused and the rebind keeps waiting; Y is
        // then accepted.
        Host.Key("G");
        Assert.Contains("Already assigned: Throw object.", Host.ScreenText());
        Host.Key("Y");
        // The binding is saved as the Key enum's integer value under "controls.Interact".
        Assert.Equal((int)Key.Y, PlayerPrefs.GetInt("controls.Interact"));
        Assert.Equal(Key.Y, GameControls.Binding(GameCommand.Interact));
        Host.Click("bind-Interact");
        // Escape during "PRESS KEY..." cancels the rebind instead of being bound.
        Host.Key("Escape");
        Assert.Contains("Assignment cancelled.", Host.ScreenText());
        Host.Click("reset-keys");
        Assert.Contains("Default keys restored.", Host.ScreenText());
        Assert.Equal(Key.E, GameControls.Binding(GameCommand.Interact));
        // Restoring defaults removes the saved binding rather than writing E.
        Assert.False(PlayerPrefs.HasKey("controls.Interact"));
    }

    [Fact]
    public void LanguageSwitchesTextsAndIsRemembered()
    {
        OpenSettings();
        Host.Click("language");
        Assert.True(Loc.Russian);
        Assert.Equal((int)GameLanguage.Russian, PlayerPrefs.GetInt("language"));
        // The translation must differ from the English key, and the screen must show that
        // translation.
        Assert.NotEqual("RESUME", Loc.T("RESUME"));
        Assert.Contains(Loc.T("RESUME"), Host.ScreenText());
        Host.Click("language");
        Assert.False(Loc.Russian);
        Assert.Contains("RESUME", Host.ScreenText());
    }
}
