/*
 * Plays the Operator scene's station jobs: waking and the radio briefing, movement, interaction
 * prompts, carried props, apples, the pistol and lamps, language-dependent charge screens, and
 * being fired. Most tests start through Play.StartInOperator and aim at objects found in the
 * scene. They then send keys or clicks and assert on component state and screen text. Checks
 * usually wait out the relevant durations first.
 */
using MoonThemedGame;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Jobs 9-12 and 24 in the Operator scene: wake-up and briefing, walking, aiming and interacting, charge screens, fired.
public class StationTests
{
    [Fact]
    public void StoryWakesOnTheBedThenTheRadioBriefs()
    {
        Placements.Boot("MENU");
        Host.Frame(5);
        Host.Click("wake");
        Host.Wait(1.5f);
        Host.Click("wake");
        Host.Click("story");
        Host.Wait(0.5f);
        Assert.True(OperatorWakeUp.IsPlaying);
        // The camera height while lying on the bed is the baseline; after the wake-up, the camera
        // must have risen by more than 0.5 m.
        float lying = Camera.main.transform.position.y;
        Host.Wait(6f);
        Assert.False(OperatorWakeUp.IsPlaying);
        Assert.True(Camera.main.transform.position.y > lying + 0.5f);
        Host.Wait(3f);
        Assert.True(OperatorRadioBriefing.IsPlaying);
        var first = OperatorRadioBriefing.Active.CurrentSubtitle;
        Assert.Contains("[SPACE] Next line", Host.ScreenText());
        // Space advances to the next subtitle; Escape ends the briefing and records it as seen.
        Host.Key("Space");
        Host.Wait(0.5f);
        Assert.NotEqual(first, OperatorRadioBriefing.Active.CurrentSubtitle);
        Host.Key("Escape");
        Assert.False(OperatorRadioBriefing.IsPlaying);
        Assert.True(OperatorRadioBriefing.HasSeen);
    }

    [Fact]
    public void OperatorWalksLooksJumpsCrouchesAndLights()
    {
        var player = Play.StartInOperator();
        var start = player.transform.position;
        Host.Press("S");
        Host.Wait(0.6f);
        Host.Release("S");
        Host.Frame(2);
        // S moves the operator toward −z by more than 0.5 m.
        Assert.True(player.transform.position.z < start.z - 0.5f);
        float yaw = player.transform.eulerAngles.y;
        Host.MouseLook(300f, 0f);
        Host.Frame(2);
        // A 300-unit horizontal mouse move turns the operator between 25° and 35°.
        Assert.InRange(Mathf.DeltaAngle(yaw, player.transform.eulerAngles.y), 25f, 35f);
        float ground = player.transform.position.y;
        Host.Key("Space");
        Host.Wait(0.2f);
        Assert.True(player.transform.position.y > ground + 0.2f);
        Host.Wait(1f);
        Host.Press("LeftCtrl");
        Host.Wait(0.5f);
        Assert.True(player.IsCrouching);
        Host.Release("LeftCtrl");
        // Two seconds after Ctrl is released, the operator is standing again.
        Host.Wait(2f);
        Assert.False(player.IsCrouching);
        Host.Key("F");
        Assert.True(player.GetComponent<OperatorFlashlight>().IsOn);
    }

    [Fact]
    public void DoorsNotesAndRadioAnswerTheOperator()
    {
        Play.StartInOperator();
        var door = Object.FindFirstObjectByType<DoorInteractable>();
        Play.Aim(door.transform.position);
        Assert.Contains("[E] Open", Host.ScreenText());
        Host.Key("E");
        Host.Wait(1f);
        Assert.True(door.IsOpen);
        // A second E on the same aimed door closes it again.
        Host.Key("E");
        Host.Wait(1f);
        Assert.False(door.IsOpen);

        var radio = GameObject.Find("Radio").GetComponent<HeldProp>();
        Play.Aim(radio.transform.position);
        Assert.Contains("Take radio", Host.ScreenText());
        // While the radio is aimed at, Up switches it on and Down switches it off.
        Host.Key("Up");
        Assert.True(radio.RadioOn);
        Host.Key("Down");
        Assert.False(radio.RadioOn);

        var note = Object.FindFirstObjectByType<NotesCredentials>();
        Play.Aim(note.transform.position);
        Assert.Contains("Read note", Host.ScreenText());
        Host.Key("E");
        Host.Wait(1f);
        Assert.True(note.GetComponent<NoteInspectable>().Viewing);
        // Reading the note shows its login text on screen until Escape closes it.
        Assert.Contains("Login: Apple\nPassword: 12345", Host.ScreenText());
        Host.Key("Escape");
        Host.Wait(1f);
        Assert.False(note.GetComponent<NoteInspectable>().Viewing);
    }

    // The radio is carried and thrown; a door that the scene locks refuses the operator.
    [Fact]
    public void PropsAreCarriedAndThrownAndLockedDoorsRefuse()
    {
        Play.StartInOperator();
        var radio = GameObject.Find("Radio").GetComponent<HeldProp>();
        Play.Aim(radio.transform.position);
        Host.Key("E");
        Assert.True(radio.IsHeld);
        Assert.Contains("[G] Throw", Host.ScreenText());
        var held = radio.transform.position;
        Host.Key("G");
        Assert.False(radio.IsHeld);
        Host.Wait(0.3f);
        // The thrown radio must travel more than 1 m in 0.3 s.
        Assert.True(Vector3.Distance(radio.transform.position, held) > 1f);

        var door = Object.FindFirstObjectByType<DoorInteractable>();
        door.locked = true; // as a scene locks it
        Play.Aim(door.transform.position);
        // A locked door shows no Open prompt and ignores E.
        Assert.DoesNotContain("[E] Open", Host.ScreenText());
        Host.Key("E");
        Host.Wait(1f);
        Assert.False(door.IsOpen);
    }

    // The dispenser gives an apple that is eaten; the next is shot with the pistol, as is the room's lamp.
    [Fact]
    public void DispensedApplesAreEatenOrShotAndLampsBreak()
    {
        var player = Play.StartInOperator();
        var station = Object.FindFirstObjectByType<AppleStation>();
        Play.Aim(station.transform.position);
        Host.Press("W");
        Host.Wait(0.5f);
        Host.Release("W");
        // The operator steps forward for half a second and re-aims, so the station is within
        // reach.
        Play.Aim(station.transform.position);
        Assert.Contains("Dispense Suspicious Apple", Host.ScreenText());
        Host.Key("E");
        var apple = GameObject.Find("Suspicious Apple").GetComponent<EdibleProp>();
        Play.Aim(apple.transform.position);
        // E takes the apple into the hand; LMB then eats it, and after eatDuration it is destroyed
        // and the dose has risen.
        Host.Key("E");
        Assert.Contains("[LMB] Eat", Host.ScreenText());
        Host.MouseClick();
        Host.Wait(apple.eatDuration + 0.1f);
        Assert.False(apple);
        Assert.True(player.GetComponent<OperatorIntoxication>().Dose > 0f);

        Play.Console("pistol");
        // Tab is held while the mouse turns toward the belt holder, and releasing it draws the
        // pistol.
        Host.Press("Tab");
        Host.Frame(2);
        Host.MouseLook(300f, 0f); // to the pistol's holder on the belt
        Host.Frame(2);
        Host.Release("Tab");
        Host.Wait(0.3f);
        var pistol = Object.FindFirstObjectByType<PlayerPistol>();
        Assert.True(pistol.IsCarried);
        Play.Aim(station.transform.position);
        Host.Key("LeftAlt+E"); // E leans while the pistol is out
        apple = GameObject.Find("Suspicious Apple").GetComponent<EdibleProp>();
        Play.Aim(apple.transform.position);
        Host.MouseClick();
        // The shot destroys the apple by the time of the next assertion, leaving an AppleShotBurst
        // behind.
        Assert.False(apple);
        Assert.NotNull(Object.FindFirstObjectByType<AppleShotBurst>());

        var lamp = Object.FindFirstObjectByType<BreakableLamp>();
        Play.Aim(lamp.glass.bounds.center);
        Host.Wait(0.2f);
        Host.MouseClick();
        Assert.True(lamp.IsBroken);
        Assert.False(lamp.glass.enabled);
        // NotEmpty keeps the All check from passing on an empty list.
        Assert.NotEmpty(lamp.lights);
        Assert.All(lamp.lights, light => Assert.False(light.enabled));
    }

    [Fact]
    public void ChargeScreensFollowTheLanguage()
    {
        Play.StartInOperator();
        var assets = Resources.Load<ChargeDisplayAssets>("ChargeDisplayAssets");
        var screen = GameObject.Find("ChargeMonitor").GetComponent<MeshRenderer>().sharedMaterial;
        // The English texture has 6 letters and the Russian one 7; Loc.Set swaps both on the
        // shared material at once.
        Assert.Same(assets.english, screen.GetTexture("_BaseMap"));
        Assert.Equal(6f, screen.GetFloat("_LetterCount"));
        Loc.Set(GameLanguage.Russian);
        Assert.Same(assets.russian, screen.GetTexture("_BaseMap"));
        Assert.Equal(7f, screen.GetFloat("_LetterCount"));
    }

    [Fact]
    public void OfflineRoverWithoutEvacuationFundsGetsTheOperatorFired()
    {
        Play.StartInOperator();
        var terminal = Object.FindFirstObjectByType<PcMonitorTerminal>();
        var rover = Object.FindFirstObjectByType<ScavengerRobotState>();
        // Three emptyings, each followed by an evacuation, leave 5 credits: two free ones, then
        // one costing 15.
        for (int evacuation = 0; evacuation < 3; evacuation++)
        {
            rover.ApplyEnergyDamage(rover.capacity);
            Host.Wait(rover.shutdownDelay + 0.5f);
            Assert.Equal(RobotStatus.Offline, rover.Status);
            Assert.True(rover.OrderEvacuation(terminal));
            Host.Wait(rover.evacuationTime + 0.5f);
        }
        Assert.Equal(5, terminal.Credits);
        // A fourth emptying with only 5 credits ends the game: the fired screen shows, time stops,
        // and its button returns to MENU.
        rover.ApplyEnergyDamage(rover.capacity);
        Host.Wait(rover.shutdownDelay + 0.5f);
        Host.Frame(2);
        Assert.Contains("YOU ARE FIRED", Host.ScreenText());
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Host.Click("[RETURN TO MENU]"));
        Host.Frame(3);
        Assert.Equal("MENU", SceneManager.GetActiveScene().name);
    }
}
