using MoonThemedGame.Audio;
using UnityEngine;
using Xunit;

// Job 8: the audio service plays the cues the game asks for.
public class AudioTests
{
    // The service's sources are named "Part / part": GameObject.Find would read the slashes as a path.
    static AudioSource Source(string name) =>
        System.Array.Find(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), source => source.name == name);

    [Fact]
    public void MenuMusicPlaysAndMenuClicksPlayCues()
    {
        Placements.Boot("MENU");
        Host.Wait(3f);
        var music = Source("Menu / credits music");
        Assert.True(music.isPlaying);
        Assert.NotNull(music.clip);
        // Taken after the music has started, so only the cues from the two clicks below can raise
        // the count.
        int before = GameAudio.EventsPlayed;
        // The first click focuses the CRT and moves the camera in. The second, after the move,
        // reaches the menu itself.
        Host.Click("wake");
        Host.Wait(1.5f);
        Host.Click("wake");
        Assert.True(GameAudio.EventsPlayed > before);
        Assert.Contains(GameAudio.LastEvent, new[] { Sound.Icon, Sound.MenuHover });
    }

    [Fact]
    public void OperatorAmbienceAndFootstepsPlay()
    {
        Play.StartInOperator(); // the operator wakes up, then Esc skips the radio briefing
        Host.Wait(1f);
        Assert.True(Source("BaseAmbient").isPlaying);
        Assert.True(Source("Ventilation").isPlaying);
        // S is held for 1.5 s so the operator walks long enough to play at least one step cue.
        Host.Press("S");
        Host.Wait(1.5f);
        Host.Release("S");
        Assert.Contains(GameAudio.LastEvent, new[] { Sound.Step1, Sound.Step2, Sound.Step3, Sound.Step4 });
    }
}
