/*
 * Drives the Operator scene through a test host that presses keys, moves the mouse and runs frames
 * or waited seconds, then checks the results in the on-screen text, scene objects and public
 * state. Each assertion depends on the waits before it. Play and Placements set up the scene. Host
 * feeds input and advances time. To skip slow or random parts, several tests call the systems
 * directly: AdvanceSchedule with the remaining time, ScheduleStrike at the rover, SpawnAt a chosen
 * point, or a hit zone's Hit.
 */
using System.Collections.Generic;
using System.Linq;
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Weather;
using UnityEngine;
using Xunit;

// Jobs 30-31 in the Operator scene: the weather (its screen, drain and grip, meteors, the horde) and the pistol and
// zombies; then the style switch on F6 and the rules these rest on.
public class WeatherZombieTests
{
    // The line that the screen shows right under a heading ("CURRENT WEATHER" -> "SUNNY").
    static string Under(string heading)
    {
        // IndexOf matches whole lines only, so the heading must stand alone on its line. If the
        // heading is the last line, reading the next one throws instead of failing the assertion.
        var lines = Host.ScreenText().Split('\n').ToList();
        int index = lines.IndexOf(heading);
        Assert.True(index >= 0, heading + " is not on the screen");
        return lines[index + 1];
    }

    /// <summary>
    /// Returns null when no line ends with the magazine counter. Later tests read the same line
    /// with the prefixes PISTOL, RELOADING and EMPTY.
    /// </summary>
    static string PistolStatus() => Host.ScreenText().Split('\n').FirstOrDefault(line => line.EndsWith(" / 8"));

    // The console puts the pistol in the toolbox; TAB held, the mouse moved to its holder and TAB let go takes it.
    static PlayerPistol DrawPistol()
    {
        // The frames between press, mouse move and release give the game updates to see each input
        // before the next one arrives.
        Assert.Contains("Pistol available in toolbox. Hold TAB to select", Play.Console("pistol"));
        Host.Press("Tab");
        Host.Frame(2);
        Host.MouseLook(300f, 0f);
        Host.Frame(2);
        // The marker is checked before TAB is released, because releasing takes whatever entry is
        // marked at that moment.
        Assert.Contains("> PISTOL   ON BELT", Host.ScreenText());
        Host.Release("Tab");
        Host.Wait(0.3f); // the draw
        // The 0.3 second wait comes first; only after the draw is the found pistol expected to be
        // carried.
        var pistol = Object.FindFirstObjectByType<PlayerPistol>();
        Assert.True(pistol.IsCarried);
        return pistol;
    }

    // ---- job 30: the weather ------------------------------------------------------------------------------------

    [Fact]
    public void WeatherMonitorShowsTheCurrentAndNextConditionsAndFollowsTheCycle()
    {
        var player = Play.StartInOperator();
        var monitor = Object.FindFirstObjectByType<WeatherMonitorDisplay>();
        var view = Camera.main.transform;
        Vector3 standing = view.position;
        Play.Aim(monitor.screenRenderer.transform.position);
        Assert.Contains("[E] View weather", Host.ScreenText());
        Host.Key("E");
        // focusDuration plus a 0.2 second margin lets the camera move finish before its position
        // and field of view are read; precision 1 compares the field of view to one decimal place.
        Host.Wait(monitor.focusDuration + 0.2f);
        Assert.True(monitor.IsFocused);
        Assert.True(Vector3.Distance(view.position, monitor.screenRenderer.transform.position) < 2f, "the camera did not come up to the screen");
        Assert.Equal(40f, Camera.main.fieldOfView, 1);

        Assert.Equal("SUNNY", Under("CURRENT WEATHER"));
        Assert.Equal("FOG [MOON DUST]", Under("NEXT CONDITIONS"));
        // With 90 seconds of sun and the focus wait already spent, the countdown should read
        // somewhere from 01:20 to 01:29, so only its first digits are matched.
        Assert.Contains("CHANGES IN 01:2", Host.ScreenText());
        // The sunny spell lasts 90 seconds: the schedule is moved on by its remaining time instead of waiting it out.
        var weather = MoonWeatherSystem.Active;
        weather.AdvanceSchedule(weather.Remaining);
        // A frame after each advance lets the monitor redraw before its lines are read.
        Host.Frame();
        Assert.Equal("FOG [MOON DUST]", Under("CURRENT WEATHER"));
        Assert.Equal("RADIATION", Under("NEXT CONDITIONS"));
        weather.AdvanceSchedule(weather.Remaining);
        Host.Frame();
        Assert.Equal("RADIATION", Under("CURRENT WEATHER"));
        Assert.Contains("ENERGY DRAIN x4", Host.ScreenText());
        Assert.Equal("METEORITE RAIN", Under("NEXT CONDITIONS"));

        // Escape while focused only leaves the monitor. The F6 test shows Escape otherwise opens
        // the settings menu, so that menu is checked as still closed.
        Host.Key("Escape");
        Host.Wait(monitor.focusDuration + 0.2f);
        Assert.False(monitor.IsFocused);
        Assert.False(GameSettingsMenu.IsOpen);
        Assert.True(player.enabled);
        // Standing is within 5 cm of where the view started before E was pressed.
        Assert.True(Vector3.Distance(view.position, standing) < 0.05f, "the camera did not come back");
    }

    [Fact]
    public void RadiationDrainsTheRoverFasterAndTheColdFrontCostsItGrip()
    {
        var link = Play.ConnectRover();
        float charge = link.state.Charge;
        Host.Wait(2f);
        // Two seconds of sunny drain is the baseline for the radiation run.
        float sunnyDrain = charge - link.state.Charge;
        Play.Console("weather radiation");
        charge = link.state.Charge;
        Host.Wait(2f);
        // Precision 1: a sunny drain of 0.5 over 2 s requires the radiation drain to be 2.0 when
        // both are rounded to one decimal.
        Assert.Equal(4f * sunnyDrain, charge - link.state.Charge, 1);
        Assert.Contains("RADIATION - CELL DRAIN x4.0 - RETURN TO BASE", Host.ScreenText());

        // Half a second of reverse throttle (the way out of the yard): the frozen ground gives the wheels less grip.
        Host.Press("S");
        Host.Wait(0.5f);
        // Reversing gives a negative forward speed, so it is negated to compare magnitudes.
        float grippy = -link.Drive.ForwardSpeed;
        Host.Release("S");
        // Three seconds with no throttle let the rover slow before the cryogenic run.
        Host.Wait(3f);
        Play.Console("weather cryogenic");
        Host.Press("S");
        Host.Wait(0.5f);
        float frozen = -link.Drive.ForwardSpeed;
        Host.Release("S");
        // A grippy run of 2.0 m/s, for example, needs the frozen run to stay below 1.4 m/s.
        Assert.True(frozen < 0.7f * grippy, "cryogenic " + frozen + " m/s, before " + grippy + " m/s");
    }

    [Fact]
    public void MeteorRainMarksTheImpactThenStrikesTheRoverAndJoltsItsCamera()
    {
        var link = Play.ConnectRover();
        var weather = MoonWeatherSystem.Active;
        Play.Console("weather meteors");
        Host.Wait(3f);
        // Three seconds into the rain, at least one strike is pending and its warning ring is in
        // the scene.
        Assert.True(weather.PendingStrikes > 0);
        Assert.Contains(Host.Objects, o => o.name == "Meteorite / warning ring");

        // The rain falls where chance puts it; this strike is aimed at the rover itself.
        var strike = weather.ScheduleStrike(link.robot.position - Vector3.up * 0.35f, Vector3.up);
        Assert.Equal("Meteorite / warning ring", strike.GetComponentInChildren<MeshRenderer>().name);
        Host.Wait(4.5f);
        // The strike has not landed 4.5 s after it was scheduled. Within the next 0.7 s it must
        // land, and the struck rover must lose more than 20 charge.
        Assert.False(strike.HasFallen);
        int impacts = weather.Impacts;
        float charge = link.state.Charge;
        Host.Wait(0.7f);
        // A destroyed Unity object converts to false, so this asserts the strike object is gone
        // after landing.
        Assert.False(strike);
        Assert.True(weather.Impacts > impacts);
        Assert.True(charge - link.state.Charge > 20f, "the impact took only " + (charge - link.state.Charge));
        Assert.Contains("METEOR IMPACT - ENERGY LOST", Host.ScreenText());
        Assert.True(link.robotCamera.GetComponent<MeteorCameraShake>().IsShaking);
    }

    [Fact]
    public void TheHordeRisesChasesTheRoverDrainsItOnContactAndIsRunOver()
    {
        var link = Play.ConnectRover();
        var horde = MoonWeatherSystem.Active.GetComponent<HordeWeatherEvent>();
        // The console accepts both commands in one call; speed 3 triples the rover's speed for the
        // ramming at the end.
        Play.Console("weather horde", "speed 3");
        // The horde rises 16-30 m away at random; this one is put 8 m behind the rover to keep the chase short.
        var zombie = horde.SpawnAt(link.robot.position - link.Drive.Forward * 8f);
        Assert.NotNull(zombie);
        Host.Wait(2f);
        // The distance is taken after 2 s and must shrink by more than 1.5 m over the next 2 s.
        float distance = Vector3.Distance(zombie.transform.position, link.robot.position);
        Host.Wait(2f);
        Assert.True(Vector3.Distance(zombie.transform.position, link.robot.position) < distance - 1.5f, "the zombie did not chase the rover");

        // The loop polls every 0.25 s for at most 40 rounds, 10 seconds, and stops as soon as the
        // contact warning shows.
        for (int i = 0; i < 40 && !Host.ScreenText().Contains("HORDE CONTACT [ENERGY LOST]"); i++) Host.Wait(0.25f);
        Assert.Contains("HORDE CONTACT [ENERGY LOST]", Host.ScreenText());
        float charge = link.state.Charge;
        Host.Wait(1.5f);
        // Contact must cost more than 8 charge in 1.5 s.
        Assert.True(charge - link.state.Charge > 8f, "contact drained only " + (charge - link.state.Charge));

        // Full reverse (three times the rover's speed from the console): it hits the zombie at ramming speed.
        Play.Hold("S", 1f);
        Assert.True(zombie.Actor.IsDead);
    }

    // ---- job 31: the pistol and the zombies ---------------------------------------------------------------------

    [Fact]
    public void PistolFiresReloadsAimsAndLeans()
    {
        Play.StartInOperator();
        Host.MouseLook(900f, 0f); // towards the open bay
        Host.Frame(2);
        var pistol = DrawPistol();
        // A drawn pistol starts with a full magazine of eight.
        Assert.Equal("PISTOL  8 / 8", PistolStatus());
        Assert.Contains("[LMB] Fire   [RMB HOLD] Aim   [R] Reload", Host.ScreenText());

        Host.MouseClick();
        Assert.Equal("PISTOL  7 / 8", PistolStatus());
        Assert.Equal(1, pistol.ShotsFired);

        Host.Press("RMB");
        Host.Wait(0.3f);
        // After 0.3 s of holding the right button, aim is fully in at exactly 1.
        Assert.Equal(1f, pistol.AimAmount);
        Host.Release("RMB");
        Host.Press("Q");
        Host.Wait(0.6f);
        // The lean is read from the camera effects, not the pistol; holding Q for 0.6 s must push
        // it below -0.8.
        Assert.True(Object.FindFirstObjectByType<FirstPersonCameraEffects>().WeaponLean < -0.8f);
        Host.Release("Q");

        Host.Key("R");
        // While reloading, the count stays at 7 until ReloadDuration has passed.
        Assert.Equal("RELOADING  7 / 8", PistolStatus());
        Host.Wait(pistol.ReloadDuration);
        Assert.Equal("PISTOL  8 / 8", PistolStatus());
    }

    [Fact]
    public void ConsoleSpawnsAZombieThatChasesAndStrikesAndTwoHeadShotsKillIt()
    {
        var player = Play.StartInOperator();
        Host.MouseLook(900f, 0f); // out of the operator's room, into the bay
        // Two seconds of walking put the operator in the bay; the spawned zombie must appear
        // between 2 and 6.5 m away.
        Play.Hold("W", 2f);
        var pistol = DrawPistol();
        Assert.Contains("Zombie spawned.", Play.Console("spawn zombie"));
        var zombie = Object.FindFirstObjectByType<ZombieActor>();
        float distance = Vector3.Distance(zombie.transform.position, player.transform.position);
        Assert.InRange(distance, 2f, 6.5f);

        float pitch = player.Pitch;
        // The loop polls for up to 10 s for the zombie's blow sound. The zombie must then be
        // within 1 m, and the operator's pitch must have dropped by more than 2.
        for (int i = 0; i < 40 && GameAudio.LastEvent != Sound.ZombieBang; i++) Host.Wait(0.25f);
        Assert.Equal(Sound.ZombieBang, GameAudio.LastEvent);
        Assert.True(Vector3.Distance(zombie.transform.position, player.transform.position) < 1f);
        Assert.True(player.Pitch < pitch - 2f, "the blow did not jolt the operator's view");

        // Backing off for 1.5 s opens a gap. Aiming 1.6 m above the zombie's feet lands the shot
        // on the collider named Head.
        Play.Hold("S", 1.5f);
        Play.Aim(zombie.transform.position + Vector3.up * 1.6f);
        Host.MouseClick();
        Assert.Equal("Head", pistol.LastHit.collider.name);
        Assert.False(zombie.IsDead);
        Play.Aim(zombie.transform.position + Vector3.up * 1.6f);
        // The 0.2 s wait is enough for a second shot; the interval test below fires on clicks
        // spaced that far apart.
        Host.Wait(0.2f);
        Host.MouseClick();
        Assert.True(zombie.IsDead);
        Assert.Equal(2, zombie.ShotsReceived);
        Assert.Equal(Sound.ZombieDeath, GameAudio.LastEvent);
        // The corpse must still exist 1 s before corpseLifetime ends and be destroyed 0.5 s after
        // it ends.
        Host.Wait(zombie.corpseLifetime - 1f);
        Assert.True(zombie, "the corpse went too soon");
        Host.Wait(1.5f);
        Assert.False(zombie);
    }

    // ---- the style switch ---------------------------------------------------------------------------------------

    [Fact]
    public void F6SwitchesTheVisualStyleButNotUnderTheSettingsMenu()
    {
        Play.StartInOperator();
        // The global shader value starts at 0, and each accepted F6 press flips it between 0 and
        // 1.
        Assert.Equal(0f, Shader.GetGlobalFloat("_MoonVisualStyle"));
        Host.Key("F6");
        Assert.Equal(1f, Shader.GetGlobalFloat("_MoonVisualStyle"));
        Host.Key("Escape");
        Assert.True(GameSettingsMenu.IsOpen);
        // While the settings menu is open, F6 leaves the value at 1.
        Host.Key("F6");
        Assert.Equal(1f, Shader.GetGlobalFloat("_MoonVisualStyle"));
        Host.Key("Escape");
        Assert.False(GameSettingsMenu.IsOpen);
        Host.Key("F6");
        Assert.Equal(0f, Shader.GetGlobalFloat("_MoonVisualStyle"));
    }

    // ---- the rules these jobs rest on ---------------------------------------------------------------------------

    [Fact]
    public void TheScheduleRunsItsFixedOrderOnceThenShufflesAndOnlyWaveTwoUnlocksTheHorde()
    {
        // Booting the scene without Play sets it up with no player input; the weather starts on
        // its first entry.
        Placements.Boot("Operator");
        Host.Frame();
        var weather = MoonWeatherSystem.Active;
        var seen = new List<WeatherKind> { weather.Current };
        // Sixty advances plus the starting entry give 61 entries. The first four are the fixed
        // order, Horde never appears, no kind follows itself, and exactly seven kinds occur.
        for (int i = 0; i < 60; i++)
        {
            weather.AdvanceSchedule(weather.Remaining);
            seen.Add(weather.Current);
        }
        Assert.Equal(new[] { WeatherKind.Sunny, WeatherKind.MoonDust, WeatherKind.Radiation, WeatherKind.MeteoriteRain }, seen.Take(4));
        Assert.DoesNotContain(WeatherKind.Horde, seen);
        for (int i = 1; i < seen.Count; i++) Assert.NotEqual(seen[i - 1], seen[i]);
        Assert.Equal(7, seen.Distinct().Count());

        // Clearing wave 1 is not enough. Clearing wave 2 unlocks the horde, switches to it at once
        // and sets Sunny as the next entry in the forecast.
        weather.RecordCosmonautsWaveCleared(1);
        Assert.False(weather.HordeUnlocked);
        weather.RecordCosmonautsWaveCleared(2);
        Assert.True(weather.HordeUnlocked);
        Assert.Equal(WeatherKind.Horde, weather.Current);
        Assert.Equal(WeatherKind.Sunny, weather.Forecast(0).kind);
        var later = new List<WeatherKind>();
        for (int i = 0; i < 60; i++)
        {
            weather.AdvanceSchedule(weather.Remaining);
            later.Add(weather.Current);
        }
        // Once unlocked, Horde must turn up at least once in 60 more changes.
        Assert.Contains(WeatherKind.Horde, later);
    }

    [Fact]
    public void TheShelterKeepsDrainGripAndMeteorsOffTheBase()
    {
        Placements.Boot("Operator");
        Host.Frame();
        var weather = MoonWeatherSystem.Active;
        // The rover's position serves as a point outside the shelter.
        Vector3 inside = weather.shelterCenter, outside = Object.FindFirstObjectByType<ScavengerRobotState>().transform.position;
        weather.SetWeather(WeatherKind.Radiation);
        Assert.Equal(1f, weather.EnergyMultiplier(inside));
        // Outside, the multipliers equal the configured toxic and cold factors to three decimals;
        // inside, both stay at 1.
        Assert.Equal(weather.toxicEnergyMultiplier, weather.EnergyMultiplier(outside), 3);
        weather.SetWeather(WeatherKind.CryogenicFront);
        Assert.Equal(1f, weather.GripMultiplier(inside));
        Assert.Equal(weather.coldGripMultiplier, weather.GripMultiplier(outside), 3);

        weather.SetWeather(WeatherKind.MeteoriteRain);
        // A strike aimed at the shelter centre is refused and returns null.
        Assert.Null(weather.ScheduleStrike(new Vector3(inside.x, 0f, inside.z), Vector3.up));
        // Each of 40 random picks must succeed. None may land within 3 of the base footprint, and
        // each must hit ground whose normal has an upward part above 0.65.
        for (int i = 0; i < 40; i++)
        {
            Assert.True(weather.TryFindStrike(out Vector3 point, out Vector3 normal));
            Assert.False(weather.IsBaseFootprint(point, 3f), "a meteor aimed at " + point);
            Assert.True(normal.y > 0.65f);
        }
    }

    [Fact]
    public void HitZonesWeighTheShotAndACorpseTakesNoMore()
    {
        Placements.Boot("Operator");
        Host.Frame();
        // The two spawns must be live, separate zombies so that the kills do not interfere.
        var first = ZombieSpawner.SpawnNearOperator();
        var second = ZombieSpawner.SpawnNearOperator();
        Assert.True(first && second && first != second);
        // A shot as the pistol lands it on a body part (aiming the mouse at each limb would take far longer).
        bool Shoot(ZombieActor zombie, string part) => zombie.transform.Find(part).GetComponent<ZombieHitZone>()
            .Hit(34f, zombie.transform.position + Vector3.up, -zombie.transform.forward, zombie.transform.forward);

        // Hit returns true while it takes the shot. At 34 damage, two head shots kill, while four
        // leg shots do not.
        Assert.True(Shoot(first, "Head"));
        Assert.False(first.IsDead);
        Assert.True(Shoot(first, "Head"));
        Assert.True(first.IsDead);

        for (int i = 0; i < 4; i++) Assert.True(Shoot(second, "Leg.L"));
        Assert.False(second.IsDead);
        // A live zombie gives way to a vehicle push by more than 0.25.
        Assert.True(second.PushByVehicle(Vector3.right, 0.3f) > 0.25f);
        Assert.True(Shoot(second, "Arm.R"));
        Assert.True(second.IsDead);
        // The fifth shot, to the arm, kills the zombie, and the count reads 5.
        Assert.Equal(5, second.ShotsReceived);

        // A corpse refuses further shots, run-overs and pushes: the count stays 5, and RunOver and
        // Hit return false.
        Assert.False(Shoot(second, "Torso"));
        Assert.Equal(5, second.ShotsReceived);
        Assert.False(second.RunOver(second.transform.position, Vector3.forward, Vector3.forward * 8f));
        Assert.Equal(0f, second.PushByVehicle(Vector3.right, 0.3f));
    }

    [Fact]
    public void ThePistolFiresOncePerIntervalClicksWhenEmptyAndReloadsOnlyWhenShort()
    {
        Play.StartInOperator();
        Host.MouseLook(900f, 0f);
        Host.Frame(2);
        var pistol = DrawPistol();
        // R on a full magazine does not start a reload.
        Host.Key("R");
        Assert.False(pistol.IsReloading);

        // Two clicks in a row without time passing fire only once.
        Host.MouseClick();
        Host.MouseClick();
        Assert.Equal(1, pistol.ShotsFired);
        for (int i = 0; i < 7; i++)
        {
            Host.Wait(0.2f);
            Host.MouseClick();
        }
        // Seven more clicks 0.2 s apart empty the magazine, and a click on an empty magazine adds
        // no shot.
        Assert.Equal("EMPTY  0 / 8", PistolStatus());
        Host.Wait(0.2f);
        Host.MouseClick();
        Assert.Equal(8, pistol.ShotsFired);

        Host.Key("R");
        // A reload from empty shows RELOADING, and clicking during it fires nothing.
        Assert.Equal("RELOADING  0 / 8", PistolStatus());
        Host.Wait(0.2f);
        Host.MouseClick();
        Assert.Equal(8, pistol.ShotsFired);
        Host.Wait(pistol.ReloadDuration);
        Assert.Equal("PISTOL  8 / 8", PistolStatus());
    }

    [Fact]
    public void TheHordeRisesOnlyInItsWeatherAwayFromTheBaseAndSinksWhenTheWeatherTurns()
    {
        Placements.Boot("Operator");
        Host.Frame(2);
        var weather = MoonWeatherSystem.Active;
        var horde = weather.GetComponent<HordeWeatherEvent>();
        // The point 6 m behind the rover is outside the shelter. In sunny weather, SpawnAt returns
        // null there.
        Vector3 behind = Object.FindFirstObjectByType<ScavengerRobotState>().transform.position + Vector3.back * 6f;
        Assert.Null(horde.SpawnAt(behind));
        weather.SetWeather(WeatherKind.Horde);
        // In horde weather, spawning at the shelter centre still returns null, while the point
        // behind the rover works.
        Assert.Null(horde.SpawnAt(new Vector3(weather.shelterCenter.x, 0f, weather.shelterCenter.z)));
        var zombie = horde.SpawnAt(behind);
        Assert.NotNull(zombie);
        Host.Wait(1.5f);
        // After 1.5 s the risen zombie's actor is enabled.
        Assert.True(zombie.Actor.enabled, "the zombie did not rise");

        // When the weather turns, the zombie retreats with its actor disabled and is destroyed
        // within 2.1 s.
        weather.SetWeather(WeatherKind.Sunny);
        Host.Frame();
        Assert.True(zombie.Retreating);
        Assert.False(zombie.Actor.enabled);
        Host.Wait(2.1f);
        Assert.False(zombie);
    }
}
