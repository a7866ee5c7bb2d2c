using System.Linq;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Scavenger;
using UnityEngine;
using Xunit;

// Jobs 20-23 in the Operator scene: repair orders, the repair bay, the toolbox belt and body, the AURINKO finale.
public class RepairTests
{
    /// <summary>
    /// Looked up on every use, so it sees the dropper of the scene currently loaded.
    /// </summary>
    static RepairRobotDropper Dropper => Object.FindFirstObjectByType<RepairRobotDropper>();
    static string Screen => Host.ScreenText();

    // Sits at the PC, logs in with the note's credentials and opens the messages app.
    static PcMonitorTerminal OpenMessages()
    {
        var terminal = Play.SitDown();
        Play.EnterPassword(terminal);
        Play.Click("messages");
        return terminal;
    }

    // Walks (W) to a spot on the floor, turning toward it as it goes.
    static void WalkTo(float x, float z)
    {
        Host.Press("W");
        for (int i = 0; i < 300; i++)
        {
            // Only the horizontal distance counts. The walk stops within 0.2 m, or after 300 aims
            // of two frames each.
            var flat = new Vector3(x, 0f, z) - Play.Player.transform.position;
            flat.y = 0f;
            if (flat.magnitude < 0.2f) break;
            // Aims at eye height so the view stays level while walking.
            Play.Aim(new Vector3(x, Camera.main.transform.position.y, z));
        }
        Host.Release("W");
        Host.Wait(0.3f);
    }

    static Bounds BoundsOf(GameObject item)
    {
        // Includes inactive children. At least one MeshRenderer must exist.
        var renderers = item.GetComponentsInChildren<MeshRenderer>(true);
        // Starting from the first renderer's box keeps the world origin out of the result, which a
        // default Bounds would add.
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        return bounds;
    }

    static Vector3 Centre(GameObject item) => BoundsOf(item).center;

    // A part leaving the scrap tube lands on the bay floor and lies there; the operator aims at it.
    static RepairPartProp PartLandedFromTube()
    {
        RepairPartProp part = null;
        // Waits up to 600 frames for the part to spawn.
        for (int i = 0; i < 600 && !part; i++)
        {
            Host.Frame(1);
            part = Object.FindFirstObjectByType<RepairPartProp>();
        }
        Assert.NotNull(part);
        // Samples the position twice, 2 s apart: equal positions show it is at rest, not falling
        // through.
        Host.Wait(2f);
        var lying = part.transform.position;
        Host.Wait(2f);
        Assert.Equal(lying, part.transform.position);
        // Its lowest point is within 1 cm of y = 0, the bay floor.
        Assert.InRange(part.RendererBounds().min.y, -0.01f, 0.01f);
        Play.Aim(part.RendererBounds().center);
        return part;
    }

    // Holds the toolbox key, moves the mouse by that many belt holders and lets go.
    static void Belt(int holders)
    {
        Host.Press("Tab");
        Host.Frame(2);
        // 90 px per holder. A negative count moves the other way. Belt(0) opens and closes on the
        // current holder, which takes or hangs back its tool.
        Host.MouseLook(holders * 90f, 0f);
        Host.Frame(2);
        Host.Release("Tab");
        Host.Frame(2);
    }

    // Works a fastener with the tool in hand: ratchet strokes to the right (tighten) or left for a nut,
    // circles clockwise (tighten) or counter-clockwise for a screw, until it is tight or loose; RMB leaves it.
    static void Turn(RepairBolt bolt, bool tighten)
    {
        Play.Aim(bolt.transform.position);
        // At most 60 strokes. Loosening stops at a progress of 0.0001 or less rather than exactly
        // zero.
        for (int stroke = 0; stroke < 60 && (tighten ? !bolt.Tight : bolt.Progress > 0.0001f); stroke++)
        {
            Host.Press("LMB");
            Host.Frame(1);
            float angle = 0f;
            // A nut gets 8 frames × 12 px = 96 px per stroke. A screw gets 40 steps of 15° = 600°,
            // under two full circles.
            for (int f = 0; f < (bolt.Kind == Fastener.Nut ? 8 : 40); f++)
            {
                if (bolt.Kind == Fastener.Nut) Host.MouseLook(tighten ? 12f : -12f, 0f);
                else
                {
                    // The angle falls when tightening and rises when loosening, giving the two
                    // directions of the circle named above.
                    angle += tighten ? -15f : 15f;
                    Host.MouseLook(12f * Mathf.Cos(angle * Mathf.Deg2Rad), 12f * Mathf.Sin(angle * Mathf.Deg2Rad));
                }
                Host.Frame(1);
            }
            Host.Release("LMB");
            Host.Wait(0.2f);
        }
        Host.Key("RMB");
        Host.Wait(0.5f);
    }

    [Fact]
    public void AcceptedOrderDropsTheRobotAndItsRepairPaysAndOpensTheNextOrder()
    {
        Play.StartInOperator();
        var terminal = OpenMessages();
        Assert.Contains("WHEEL ×2  /  BATTERY ×1", Screen);
        Assert.Contains("REWARD  +15 CR", Screen);
        Play.Click("[ACCEPT ORDER]");
        Assert.Contains("[IN PROGRESS]", Screen);
        var robot = Dropper.CurrentRobot;
        Assert.Equal("Repair robot / SCAV_BOT", robot.name);
        Assert.False(robot.IsSettled);
        Host.Wait(2f);
        Assert.True(robot.IsSettled);
        Assert.InRange(robot.GetComponentsInChildren<MeshRenderer>().Min(r => r.bounds.min.y), 0f, 0.1f);

        // Fitting the parts by hand is the bay's test: the console's repair finishes this robot.
        Play.Console("repair");
        // 35 is the balance after this order's +15 CR reward.
        Assert.Equal(35, terminal.Credits);
        // Up to 10 s. A destroyed robot compares equal to null, which ends the loop.
        for (int i = 0; i < 100 && robot; i++) Host.Wait(0.1f);
        Assert.True(robot == null, "the crane did not collect the repaired robot");
        Host.Wait(0.5f);
        Assert.Contains("HEADLIGHTS ×1  /  WINDOW ×1", Screen);
        Assert.Contains("[ACCEPT ORDER]", Screen);
    }

    [Fact]
    public void BayPartComesThroughTheTubeIsFittedHammeredAndBoltedAndTheCraneCollects()
    {
        Play.StartInOperator();
        Play.Console("order 1");
        var robot = Dropper.CurrentRobot;
        WalkTo(9.5f, 0.8f);
        Play.Console("deliver wheel");
        var part = PartLandedFromTube();
        Assert.Contains("[E] Take WHEEL", Screen);
        Host.Key("E");
        Assert.True(part.IsCarried);

        // The first missing wheel is the order's special step; the other is fitted as it comes.
        var slot = robot.transform.Find("Wheel.001").gameObject;
        // The special step belongs to the other wheel, so this slot is fitted the ordinary way.
        Assert.NotSame(slot, robot.SpecialStep.Part);
        WalkTo(9.1f, 3.4f);
        Play.Aim(Centre(slot));
        Assert.Contains("[LMB] fit WHEEL", Screen);
        Host.MouseClick();
        Host.Wait(1f);
        Assert.True(part == null && slot.activeSelf);
        Assert.Contains("Knock in with the hammer: 1 parts", Screen);
        Assert.Contains("Bolts to tighten with the wrench: 4", Screen);

        // Two holders along from the wrench is the hammer, as the belt test shows.
        Belt(2);
        Assert.IsType<RepairTool>(RepairCarryable.Current);
        Play.Aim(Centre(slot));
        // Three blows 0.4 s apart use up the slot's hits.
        for (int hit = 0; hit < 3; hit++)
        {
            Host.MouseClick();
            Host.Wait(0.4f);
        }
        Assert.Equal(0, robot.HitsLeft(slot));

        // Moves back two holders to the wrench.
        Belt(-2);
        Assert.IsType<RepairWrench>(RepairCarryable.Current);
        var nut = slot.GetComponentsInChildren<RepairBolt>()[0];
        Play.Aim(nut.transform.position);
        // The nut's prompt reads 0% before the first stroke.
        Assert.Contains("CATCH THE THREAD  0%", Screen);
        Turn(nut, true);
        Assert.Contains("TIGHT  100%", Screen);

        // The other nuts, the battery's screws and the special wheel take the same strokes: the console finishes them.
        Assert.Contains("Robot fully repaired", Play.Console("repair"));
        Play.Aim(Centre(robot.gameObject));
        Host.Wait(1f);
        Assert.Contains("SYSTEM CHECK [LIGHTS]", Screen);
        Host.Wait(3f);
        Assert.Contains("[OK] ROBOT READY", Screen);
        for (int i = 0; i < 40 && robot; i++) Host.Wait(0.1f);
        Assert.True(robot == null, "the crane did not collect the repaired robot");
    }

    [Fact]
    public void TabOpensTheBeltToTakeAndStowToolsAndTheConsoleGrantsThePistol()
    {
        Play.StartInOperator();
        Assert.Contains(Play.Player.GetComponentsInChildren<Transform>(), part => part.name == "Cosmonaut / player skin");
        Host.Press("Tab");
        Host.Frame(2);
        Assert.Contains("TOOL BELT", Screen);
        Assert.Contains("> WRENCH   ON BELT", Screen);
        Host.MouseLook(180f, 0f);
        Host.Frame(2);
        Assert.Contains("> HAMMER   ON BELT", Screen);
        Assert.Contains("[TAB] Release: take", Screen);
        Host.Release("Tab");
        Host.Frame(2);
        Assert.IsType<RepairTool>(RepairCarryable.Current);

        Host.Press("Tab");
        Host.Frame(2);
        Assert.Contains("> HAMMER   IN HAND", Screen);
        Host.Release("Tab");
        Host.Frame(2);
        Assert.Null(RepairCarryable.Current);

        Assert.Contains("Pistol available in toolbox", Play.Console("pistol"));
        Belt(3);
        Assert.IsType<PlayerPistol>(RepairCarryable.Current);
    }

    [Fact]
    public void AurinkoIsDismantledThenThanksTheCraneTakesItAndTheCreditsOpenEndless()
    {
        Play.StartInOperator();
        Play.Console("end");
        var robot = Dropper.CurrentRobot;
        Assert.NotNull(robot.GetComponent<AurinkoDismantling>());
        Host.Wait(2f);
        var modules = robot.GetComponentsInChildren<AurinkoModule>();
        Assert.Equal(8, modules.Length);

        // Every module comes off by hand: the front ones from before the robot, the rear ones from behind it (round
        // its west side). Aimed at, its fasteners come loose with the wrench (nuts) or the screwdriver (screws), then
        // E takes it in hand (the tool goes back on the belt) and G tosses it away.
        int removed = 0, holder = 0; // the belt's chosen holder: 0 the wrench, 1 the screwdriver
        float middle = Centre(robot.gameObject).z;
        // Side 1 holds the modules in front of the robot's middle (higher z), side -1 those behind
        // it.
        foreach (float side in new[] { 1f, -1f })
        {
            // The two waypoints take the operator round the west side before stepping in behind
            // the robot.
            if (side < 0f) { WalkTo(6.6f, 4.2f); WalkTo(6.6f, 1.8f); }
            WalkTo(8f, side > 0f ? 4.2f : 1.8f);
            Host.Press("LeftCtrl"); // crouched, the low fasteners are within the wrench's reach
            Host.Wait(0.5f);
            // ToList fixes which modules belong to this side before any of them is taken off and
            // tossed.
            foreach (var module in modules.Where(m => (Centre(m.gameObject).z - middle) * side > 0f).ToList())
            {
                var face = Centre(module.gameObject); // the middle of its face turned to the operator
                // Uses the near face: the largest z in front, the smallest behind.
                face.z = side > 0f ? BoundsOf(module.gameObject).max.z : BoundsOf(module.gameObject).min.z;
                Play.Aim(face);
                Assert.Contains("Fasteners to loosen", Screen);
                var bolts = module.GetComponentsInChildren<RepairBolt>();
                // The tool follows the first fastener, so all of a module's fasteners are taken to
                // be of one kind.
                int tool = bolts[0].Kind == Fastener.Nut ? 0 : 1;
                // Moves by the difference from the holder last used. When it is 0, the belt just
                // re-takes the tool that E hung back.
                Belt(tool - holder);
                holder = tool;
                foreach (var bolt in bolts) Turn(bolt, false);
                Play.Aim(face);
                Assert.Contains("[E] Remove module", Screen);
                Host.Key("E");
                Assert.True(module.Removed, module.name + " did not come off");
                Assert.IsType<RepairPartProp>(RepairCarryable.Current);
                // Only the first seven removals are checked against the n/8 status. The eighth is
                // checked through Complete.
                if (++removed < 8) Assert.Contains(removed + "/8", robot.GetComponent<AurinkoDismantling>().Status);
                Host.Key("G");
                Host.Wait(0.5f);
            }
            Host.Release("LeftCtrl");
        }
        Assert.True(robot.GetComponent<AurinkoDismantling>().Complete);
        Host.Wait(1f);
        Assert.Contains("Thank you", Screen);

        WalkTo(6.5f, 0.2f);
        Play.Aim(GameObject.Find("Button").transform.position);
        Assert.Contains("[E] Call crane", Screen);
        Host.Key("E");
        Host.Wait(2f);
        Assert.True(robot == null, "the crane did not take AURINKO");
        Assert.True(StationStoryFlow.Active.CreditsVisible);
        Assert.True(StationRun.EndlessUnlocked);
        Host.Wait(1.5f);
        Assert.Contains("THANK YOU FOR PLAYING PALE HORSE", Screen);
        Assert.Contains("ENDLESS MODE OPENED", Screen);
        Host.Wait(5f);
        Play.Click("[CONTINUE / ENDLESS]");
        Assert.False(StationStoryFlow.Active.CreditsVisible);
        Assert.Equal(StationGameMode.Endless, StationRun.Mode);
        // Leaving the credits must leave the game running at normal speed.
        Assert.Equal(1f, Time.timeScale);
    }

    // A part still proud of its seat: its nuts refuse the wrench, and the final check names it and the missing parts.
    [Fact]
    public void UnseatedPartRefusesTheWrenchAndFailsTheFinalCheck()
    {
        Play.StartInOperator();
        Play.Console("order 1");
        var robot = Dropper.CurrentRobot;
        WalkTo(9.5f, 0.8f);
        Play.Console("deliver wheel");
        PartLandedFromTube();
        Host.Key("E");
        var slot = robot.transform.Find("Wheel.001").gameObject;
        WalkTo(9.1f, 3.4f);
        Play.Aim(Centre(slot));
        Host.MouseClick();
        Host.Wait(1f);

        // The belt opens on the wrench (holder 0) and takes it.
        Belt(0);
        var nut = slot.GetComponentsInChildren<RepairBolt>()[0];
        Play.Aim(nut.transform.position);
        Assert.Contains("Wait for fitting / seat the part with the hammer", Screen);
        Turn(nut, true);
        // A part that is not seated gives the nut no progress at all.
        Assert.Equal(0f, nut.Progress);

        Belt(0); // hangs the wrench back: hands free for the robot
        Play.Aim(Centre(robot.gameObject));
        Host.Key("E");
        Assert.Contains("SYSTEM CHECK [POWER]", Screen);
        Host.Wait(3.6f);
        Assert.Contains("[!] CHECK FAILED", Screen);
        Assert.Contains("WHEEL: MISSING", Screen);
        Assert.Contains("WHEEL: SEAT WITH HAMMER", Screen);
        Assert.Contains("BATTERY: MISSING", Screen);
        Assert.False(robot.GetComponent<RepairRobotFinalTest>().Passed);
        Host.Wait(2f);
        Assert.False(robot.IsBeingCollected);
    }

    // A part set down where no collider lies below it is stood on the floor height it was given and stays there.
    [Fact]
    public void PartSettledOverNoColliderRestsOnItsFloor()
    {
        Placements.Boot("Operator");
        // Placed at x 400, where nothing lies below it. The part must still come to rest with its
        // bottom within 1 cm of 0.
        var part = RepairPartProp.Create(Resources.Load<GameObject>("Prefabs/Parts/Battery"), new Vector3(400f, 0f, 0f), 0f);
        Host.Wait(1f);
        Assert.InRange(part.RendererBounds().min.y, -0.01f, 0.01f);
    }

    // Endless mode (unlocked by an earlier finale): the contract can be rerolled, and a repaired one pays
    // two credits a part and is replaced by a new contract.
    [Fact]
    public void EndlessContractsRerollAndPayForEachMissingPart()
    {
        Placements.Boot("MENU");
        StationRun.UnlockEndless();
        Host.Frame(5);
        Play.Click("wake");
        Host.Wait(1.5f);
        Play.Click("wake");
        Play.Click("endless");
        Host.Wait(8f);
        Assert.Equal(StationGameMode.Endless, StationRun.Mode);
        var terminal = OpenMessages();
        Assert.Contains("CONTRACT STREAM", Screen);
        Assert.Contains("RANDOM ORDER", Screen);
        // Throws if no line starts with MISSING PARTS.
        string First() => Screen.Split('\n').First(line => line.StartsWith("MISSING PARTS"));
        string rolled = First();
        Play.Click("[REROLL]");
        // A reroll has to change the line, so one that lands on the same text fails here.
        Assert.NotEqual(rolled, First());
        // "WHEEL ×2  /  BATTERY ×1" splits into "WHEEL ", "2  /  BATTERY " and "1". The counts 2
        // and 1 sum to 3 parts, a reward of 6 CR.
        int parts = First().Split('×').Skip(1).Sum(count => int.Parse(count.Split(' ')[0]));
        Assert.Contains($"REWARD  +{parts * 2} CR", Screen);
        int credits = terminal.Credits;
        string contract = First();

        Play.Click("[ACCEPT ORDER]");
        var robot = Dropper.CurrentRobot;
        Host.Wait(2f);
        Play.Console("repair");
        Assert.Equal(credits + parts * 2, terminal.Credits);
        for (int i = 0; i < 100 && robot; i++) Host.Wait(0.1f);
        Assert.True(robot == null, "the crane did not collect the repaired robot");
        Host.Frame(); // the frame after the one that destroyed it
        Assert.Contains("[ACCEPT ORDER]", Screen);
        // The collected contract is replaced by a new one.
        Assert.NotEqual(contract, First());
    }
}
