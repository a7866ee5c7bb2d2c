/*
 * Plays the rover's jobs end to end through the Host test driver and checks both component state
 * and the rendered screen text. Each test logs in or connects the rover through Play helpers, then
 * feeds keys, clicks and waits. Phases such as Connecting, Live, Terminating and Off are asserted
 * only after their configured durations, plus a small margin. The shared helpers poll a condition
 * in quarter-second steps, flip top-left IMGUI points into mouse space, and work out where the
 * tuner panel's jacks and lock button fall for the current screen size.
 */
using System.Linq;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using UnityEngine;
using Xunit;

namespace MoonThemedGame.Tests
{
    /// <summary>The rover's jobs (25-29), driven from the PC's scavenger icon as the Operator scene holds it.</summary>
    public class RoverTests
    {
        /// <summary>
        /// Calls Host.ScreenText on every access, so each assertion made after a wait reads the
        /// text as it is now.
        /// </summary>
        static string Screen => Host.ScreenText();

        static void WaitFor(System.Func<bool> condition, float seconds, string what)
        {
            // Polls in 0.25 s steps until the condition holds or the time runs out. For example, 5
            // seconds gives at most 20 waits.
            for (float t = 0f; t < seconds && !condition(); t += 0.25f) Host.Wait(0.25f);
            // Evaluates the condition once more after the loop, so a timeout fails with the given
            // message.
            Assert.True(condition(), what);
        }

        // Clicks a point of the IMGUI screen (origin top-left, as the panel lays itself out).
        static void ClickGui(Vector2 point)
        {
            // GUI y grows downward while mouse y grows upward, so y is flipped against the screen
            // height. On a 1080-pixel-high screen, a GUI point at y 100 becomes 980.
            Host.MoveMouse(point.x, UnityEngine.Screen.height - point.y);
            Host.MouseClick();
        }

        // Patches a channel (none: the one plugged in stays) into the carrier tuner and presses [ TAKE OVER BOT ],
        // at the spots where RfPatchPanel draws its jacks and button.
        static void PatchAndLock(int channel, int count)
        {
            // The panel height is the smaller of 70% of the screen height and 42% of its width,
            // and the width is 1.5 times that. At 1920×1080: height = min(756, 806.4) = 756 and
            // width = 1134.
            float height = Mathf.Min(UnityEngine.Screen.height * 0.7f, UnityEngine.Screen.width * 0.42f), width = height * 1.5f;
            // One text line is a eighteenth of the height (42 at 756). The panel is centred, so
            // left = (1920 − 1134) / 2 = 393 and top = (1080 − 756) / 2 = 162.
            float line = height / 18f, left = (UnityEngine.Screen.width - width) * 0.5f, top = (UnityEngine.Screen.height - height) * 0.5f;
            // A negative channel skips both patch clicks, so the plugged-in channel stays and only
            // the lock button is pressed.
            if (channel >= 0)
            {
                // Jacks are spread evenly from 20% to 80% of the width, 11.2 lines down. With 4
                // channels, channel 2 sits at 0.2 + 0.6 × 2 / 3 = 0.6 of the width.
                ClickGui(new Vector2(left + width * (0.2f + 0.6f * channel / (count - 1)), top + line * 11.2f));
                // The second click, at the horizontal centre 14.4 lines down, lands on the tuner
                // the channel is patched into.
                ClickGui(new Vector2(left + width * 0.5f, top + line * 14.4f));
            }
            // The lock button sits at 0.81 of the width, 16.8 lines down.
            ClickGui(new Vector2(left + width * (0.96f - 0.15f), top + line * 16.8f));
        }

        // ---- the jobs -------------------------------------------------------------------------------------------

        [Fact]
        public void ScavengerIconConnectsTheFeedWasdDrivesAndEscReturnsToThePc()
        {
            // The ScavengerLink is read from the same object as the logged-in terminal.
            var terminal = Play.LogIn();
            var link = terminal.GetComponent<ScavengerLink>();
            Assert.True(Host.Click("scavenger"));
            Host.Wait(0.5f);
            // Half a second after the click the handshake is still running; only after a further
            // handshakeDuration does the link turn Live.
            Assert.Equal(LinkPhase.Connecting, link.Phase);
            Assert.Contains("ESTABLISHING CONNECTION", Screen);
            Host.Wait(link.handshakeDuration);
            Assert.Equal(LinkPhase.Live, link.Phase);
            Assert.True(link.robotCamera.enabled);
            Assert.Contains("CHARGE 100%", Screen);
            Assert.Contains("[H] TUNER   [ESC] BACK TO PC", Screen);

            // Forward progress is measured as the dot product with Drive.Forward, so sideways
            // drift does not count toward the 1 m.
            var start = link.robot.position;
            Play.Hold("W", 1f);
            Assert.True(Vector3.Dot(link.robot.position - start, link.Drive.Forward) > 1f, "W did not drive the rover forward");
            // D is held through the W burst. DeltaAngle copes with the 360° wrap, so a turn from
            // 355° to 10° counts as +15°.
            float yaw = link.robot.eulerAngles.y;
            Host.Press("D");
            Play.Hold("W", 0.8f);
            Host.Release("D");
            Assert.True(Mathf.DeltaAngle(yaw, link.robot.eulerAngles.y) > 10f, "D did not steer right");

            // Escape moves the link to Terminating at once. It reaches Off only after
            // terminateDuration, and the terminal regains focus after focusDuration more.
            Host.Key("Escape");
            Assert.Equal(LinkPhase.Terminating, link.Phase);
            Assert.Contains("CONNECTION TERMINATED", Screen);
            Host.Wait(link.terminateDuration + 0.2f);
            Assert.Equal(LinkPhase.Off, link.Phase);
            Assert.False(link.robotCamera.enabled);
            Host.Wait(terminal.focusDuration + 0.2f);
            Assert.True(terminal.IsFocused);
        }

        [Fact]
        public void BatteryDrainsFailsGoesOfflineAndAFreeEvacuationBringsItHome()
        {
            var terminal = Play.LogIn();
            // With no credits, the evacuation offered must be a free one, and the balance is
            // checked to still be 0 at the end.
            terminal.SetCredits(0);
            var link = Play.ConnectRover(terminal);
            var home = link.robot.position;
            // Reversing away from home lets the evacuation's return be proven by distance.
            Play.Hold("S", 0.8f);
            Assert.True(Vector3.Distance(link.robot.position, home) > 0.5f);

            // Allows up to 130 s for the battery to drain into the Failing countdown.
            WaitFor(() => link.state.Status == RobotStatus.Failing, 130f, "the battery never ran down");
            Assert.Contains("SIGNAL LOSS IN", Screen);
            Play.Hold("S", 0.5f);
            // Once Failing, the robot is given up to 12 s to reach Offline.
            WaitFor(() => link.state.Status == RobotStatus.Offline, 12f, "the failing robot never went offline");
            Assert.Contains("ROBOT OFFLINE", Screen);
            Assert.Contains("[E] FREE EVACUATION [2 LEFT]", Screen);

            // E switches the status to Evacuating immediately; after evacuationTime the robot is
            // back Online, fully charged and at home.
            Host.Key("E");
            Assert.Equal(RobotStatus.Evacuating, link.state.Status);
            Assert.Contains("EVACUATION EN ROUTE", Screen);
            Host.Wait(link.state.evacuationTime + 0.2f);
            Assert.Equal(RobotStatus.Online, link.state.Status);
            // Precision 0 compares the charge to capacity rounded to whole units.
            Assert.Equal(link.state.capacity, link.state.Charge, 0);
            Assert.True(Vector3.Distance(link.robot.position, home) < 0.5f, "the evacuated robot is not back home");
            // Two frames pass before the headlight check, so the light's state is read after the
            // recharge has had frames to apply.
            Host.Frame(2);
            Assert.True(link.robot.GetComponentInChildren<Light>().enabled, "the recharged robot's headlights stay dark");
            Assert.Equal(0, terminal.Credits);
        }

        [Fact]
        public void PartOfTheOrderIsPickedUpWithEAndUnloadedAtTheChargeBuilding()
        {
            var terminal = Play.LogIn();
            // The order is accepted in the messages app before connecting, so the salvage field
            // has order parts to mark.
            Assert.True(Host.Click("messages"));
            Host.Frame(2);
            Assert.True(Host.Click("[ACCEPT ORDER]"));
            Host.Wait(1.5f);
            var link = Play.ConnectRover(terminal);
            // The feed marks the parts the order needs, and the route line leads to one of them.
            var trail = terminal.GetComponent<RoverRouteTrail>();
            WaitFor(() => trail.HasRoute, 5f, "no route line to a part");
            var piece = trail.Target;
            Assert.True(link.Salvage.IsOrderTarget(piece));
            // The distance readout rounds up to whole metres, so 12.3 m shows as "13 m".
            Assert.Contains(Mathf.CeilToInt(Vector3.Distance(link.robot.position, piece.transform.position)) + " m", Screen);

            // The drive out to the part and back to the base is too long to script: the rover is set down beside
            // the part, facing it, and later inside the charge building.
            var toPart = piece.transform.position - link.robot.position;
            // Flattening the direction keeps LookRotation level rather than tilted toward the
            // part.
            toPart.y = 0f;
            // Sets the rover 1.6 m short of the part along the flat direction, 0.35 m up, facing
            // it.
            link.Drive.PlaceAt(piece.transform.position - toPart.normalized * 1.6f + Vector3.up * 0.35f, Quaternion.LookRotation(toPart));
            Host.Wait(0.5f);
            string part = SalvageField.PartName(piece.prefab);
            Assert.Contains("[E] PICK UP " + part, Screen);
            Host.Key("E");
            // The cargo limit reads 2 here; with the Cargo upgrade another test expects 3.
            Assert.Contains(part + " LOADED  CARGO 1/2", Screen);
            Assert.Equal(1, link.state.Cargo);
            Host.Wait(0.6f);
            // A destroyed Unity object compares false, so this proves the picked part is gone
            // after 0.6 s.
            Assert.False(piece);

            var building = link.chargeBuilding.bounds.center;
            // Uses the building's bounds centre in x and z, at the same 0.35 m height used for
            // placing the rover.
            link.Drive.PlaceAt(new Vector3(building.x, 0.35f, building.z), Quaternion.identity);
            Host.Wait(0.5f);
            Assert.Contains("UNLOADED 1 PARTS TO THE REPAIR BAY", Screen);
            Assert.Equal(0, link.state.Cargo);
        }

        [Fact]
        public void WithTheArmBoughtTheRoverPullsTheLeverAndPressesTheButtonTheGateOpensAndTheBridgeLowers()
        {
            var terminal = Play.LogIn();
            // The arm is bought through the shop UI, whose card identifiers are "shop-" plus the
            // enum name, e.g. "shop-Arm".
            terminal.SetCredits(25);
            Host.Wait(2f);
            Assert.True(Host.Click("shop"));
            Host.Frame(2);
            Assert.True(Host.Click("shop-" + nameof(Upgrade.Arm)));
            Host.Frame(2);
            Assert.True(RobotUpgrades.HasArm);
            Host.Key("Escape");
            var link = Play.ConnectRover(terminal);
            var lever = Object.FindAnyObjectByType<RobotLever>();
            var gate = Object.FindAnyObjectByType<LocationGate>();
            // Right after connecting the lever is already the nearest one, but out of the arm's
            // reach.
            Assert.Equal(lever, link.NearLever);
            Assert.Contains("LEVER - DRIVE CLOSER, ARM CAN'T REACH", Screen);

            // Short bursts of throttle, each held back with the handbrake, until the arm reaches the grip.
            for (int i = 0; i < 12 && !link.ArmCanReach(lever); i++)
            {
                // Each step is a 0.15 s throttle burst followed by 0.6 s of handbrake, repeated at
                // most 12 times, until ArmCanReach holds.
                Play.Hold("W", 0.15f);
                Play.Hold("Space", 0.6f);
            }
            Assert.Contains("[E] PULL LEVER  (OFF)", Screen);
            Host.Key("E");
            Assert.Contains("ARM ENGAGED...", Screen);
            Host.Wait(1f);
            Assert.True(lever.on);
            WaitFor(() => gate.IsOpen, 3f, "the gate did not open");
            // An open gate has risen above y = 4.
            Assert.True(gate.transform.position.y > 4f);

            // The bridge's push button stands 33 m south: the rover is set down two metres before it, facing it.
            var button = GameObject.Find("Bridge Button").GetComponent<RobotLever>();
            var bridge = Object.FindAnyObjectByType<LocationBridge>();
            // The offset is 2.2 m along +z with a 180° yaw, so the rover stands before the button
            // facing −z toward it.
            link.Drive.PlaceAt(button.transform.position + new Vector3(-1.2f, -0.35f, 2.2f), Quaternion.Euler(0f, 180f, 0f));
            Host.Wait(0.5f);
            Assert.Equal(button, link.NearLever);
            for (int i = 0; i < 12 && !link.ArmCanReach(button); i++)
            {
                Play.Hold("W", 0.15f);
                Play.Hold("Space", 0.6f);
            }
            Assert.Contains("[E] PRESS BUTTON - BRIDGE", Screen);
            // The bridge starts raised 80° from identity and ends at 0°, each checked to within
            // 1°.
            Assert.Equal(80f, Quaternion.Angle(bridge.transform.rotation, Quaternion.identity), 1);
            Host.Key("E");
            WaitFor(() => bridge.IsLowered, 4f, "the bridge did not lower");
            Assert.Equal(0f, Quaternion.Angle(bridge.transform.rotation, Quaternion.identity), 1);
        }

        [Fact]
        public void RivalJamsTheCarrierAndAFreeChannelPatchedInTheTunerRepelsIt()
        {
            var link = Play.ConnectRover();
            var network = link.Network;
            // Allows up to 100 s for the rival's attack to begin.
            WaitFor(() => network.Rival == RivalPhase.Incoming, 100f, "the rival never attacked");
            Assert.Contains("HACK", Screen);
            Host.Key("H");
            Assert.Contains("RCVR-2 [CARRIER TUNER]", Screen);
            Assert.Contains("ALERT  CERBERUS IS JAMMING THE CARRIER", Screen);
            // Picks the lowest channel index the rival is not jamming.
            int free = Enumerable.Range(0, network.channels.Length).First(i => !network.IsJammed(i));
            // Channels are shown 1-based with two decimals in invariant culture. For example,
            // index 1 at 2.4 is shown as "CH2 2.40 GHz".
            Assert.Contains("CH" + (free + 1) + " " + network.channels[free].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GHz", Screen);

            PatchAndLock(free, network.channels.Length);
            Assert.Equal(RivalPhase.None, network.Rival);
            Assert.Equal(free, network.CarrierChannel);
            Assert.Contains("CARRIER LOCKED CH" + (free + 1) + " - CERBERUS LOST THE SIGNAL", Screen);
            // The tuner panel closes on its own within 1.6 s of a successful lock.
            Host.Wait(1.6f);
            Assert.DoesNotContain("RCVR-2 [CARRIER TUNER]", Screen);
        }

        // ---- the rules these jobs rest on ----------------------------------------------------------------------

        [Fact]
        public void AnOverturnedRoverOffersRightTheRobotAndRSetsItUpright()
        {
            var link = Play.ConnectRover();
            // Rolling the rover over is too long to script: it is dropped onto its roof and rests on its back.
            link.Drive.PlaceAt(link.robot.position + Vector3.up * 0.5f, Quaternion.Euler(0f, 0f, 180f));
            Host.Wait(0.3f);
            // The prompt is absent at 0.3 s but present by 0.8 s, so the overturn is reported only
            // after the rover has lain still a while.
            Assert.DoesNotContain("RIGHT THE ROBOT", Screen);
            Host.Wait(0.5f);
            Assert.True(link.Drive.IsOverturned);
            Assert.Contains("[R] RIGHT THE ROBOT", Screen);
            var back = link.robot.position;
            Host.Wait(0.5f);
            // Exact position equality shows the overturned rover is held still until R is pressed.
            Assert.Equal(back, link.robot.position);
            Host.Key("R");
            Host.Wait(0.5f);
            Assert.False(link.Drive.IsOverturned);
            Assert.DoesNotContain("RIGHT THE ROBOT", Screen);
        }

        [Fact]
        public void EvacuationIsFreeTwiceThenCostsFifteenCredits()
        {
            var terminal = Play.LogIn();
            // 20 credits covers one paid evacuation: two free ones, then 15 credits, leaving 5.
            terminal.SetCredits(20);
            var link = Play.ConnectRover(terminal);
            // A meteor strike empties the cells at once, as MoonWeatherSystem's impacts do.
            void Strike()
            {
                // Damage equal to capacity empties the cells in one call.
                link.state.ApplyEnergyDamage(link.state.capacity);
                WaitFor(() => link.state.Status == RobotStatus.Offline, 12f, "the emptied robot did not go offline");
            }
            // left counts 2 then 1, matching the prompt's "LEFT" counter.
            for (int left = 2; left > 0; left--)
            {
                Strike();
                Assert.Contains("[E] FREE EVACUATION [" + left + " LEFT]", Screen);
                Host.Key("E");
                Host.Wait(link.state.evacuationTime + 0.2f);
                Assert.Equal(RobotStatus.Online, link.state.Status);
            }
            Strike();
            var at = link.robot.position;
            Play.Hold("W", 0.8f);
            // Moving less than 5 cm under a 0.8 s throttle shows that driving is blocked while
            // offline.
            Assert.True(Vector3.Distance(at, link.robot.position) < 0.05f, "an offline rover still drives");
            Assert.Contains("[E] ORDER EVACUATION - 15 CR   BALANCE 20 CR", Screen);
            Host.Key("E");
            Assert.Equal(RobotStatus.Evacuating, link.state.Status);
            Assert.Equal(5, terminal.Credits);
            Assert.Contains("EVACUATION ORDERED  -15 CR", Screen);
        }

        [Fact]
        public void BoughtUpgradesChangeTheRoverAndItChargesInsideTheChargeBuilding()
        {
            var terminal = Play.LogIn();
            terminal.SetCredits(100);
            // The shop's cards buy through RobotUpgrades.TryBuy (the shop itself is played in PcTests).
            foreach (var upgrade in new[] { Upgrade.Capacity, Upgrade.Drain, Upgrade.Speed, Upgrade.Headlights, Upgrade.Cargo })
                Assert.True(RobotUpgrades.TryBuy(upgrade, terminal));
            var link = Play.ConnectRover(terminal);
            Assert.Contains("CARGO 0/3", Screen);
            // The expected values are capacity 140, drain 0.8 per second, and speed 1.2 times a
            // 4.2 base.
            Assert.Equal(140f, link.state.capacity, 3);
            Assert.Equal(0.8f, link.state.drainPerSecond, 3);
            Assert.Equal(4.2f * 1.2f, link.Drive.maxSpeed, 3);
            var beam = link.robot.GetComponentInChildren<Light>();
            Assert.Equal(3f, beam.intensity, 3);
            Assert.Equal(8f / 0.35f, beam.range, 3);

            Host.Wait(10f);
            float drained = link.state.Charge;
            // Charge starts at 100 here even though capacity is 140. At 0.8 per second over
            // 9.5–10.5 s, the range is 90.6 to 92.4.
            Assert.InRange(drained, 100f - 0.8f * 10.5f - 1f, 100f - 0.8f * 9.5f);
            Host.Press("W");
            // Holding W from spawn reaches the charge building within 4 s.
            WaitFor(() => link.InChargeBuilding, 4f, "the rover never drove into the charge building");
            Host.Release("W");
            // A short reverse and settle checks the rover is still inside afterwards, and
            // charging.
            Play.Hold("S", 0.4f);
            Host.Wait(0.5f);
            Assert.True(link.InChargeBuilding);
            Assert.True(link.state.Charging);
            Host.Wait(2f);
            // More than 10 units gained in 2 s.
            Assert.True(link.state.Charge > drained + 10f, "the rover did not charge in the charge building");
        }

        [Fact]
        public void WithoutTheArmTheLeverStaysAsItIs()
        {
            var link = Play.ConnectRover();
            var lever = Object.FindAnyObjectByType<RobotLever>();
            // Without the arm the prompt points to the shop, even though the rover can still drive
            // within reach.
            Assert.Contains("LEVER - MANIPULATOR ARM REQUIRED (SHOP)", Screen);
            for (int i = 0; i < 12 && !link.ArmCanReach(lever); i++)
            {
                Play.Hold("W", 0.15f);
                Play.Hold("Space", 0.6f);
            }
            Assert.True(link.ArmCanReach(lever));
            // E in reach does nothing without the arm: the lever stays off, the arm is idle and
            // the gate stays shut.
            Host.Key("E");
            Host.Wait(1.5f);
            Assert.False(lever.on);
            Assert.False(link.ArmBusy);
            Assert.False(Object.FindAnyObjectByType<LocationGate>().IsOpen);
        }

        [Fact]
        public void AJammedLockFeedsTheRivalAHijackCostsCreditsAndChargeAndTheTrucePacifiesIt()
        {
            var terminal = Play.LogIn();
            // The hijack takes 5 of these 20 credits, leaving 15.
            terminal.SetCredits(20);
            var link = Play.ConnectRover(terminal);
            var network = link.Network;
            WaitFor(() => network.Rival == RivalPhase.Incoming, 100f, "the rival never attacked");
            Host.Key("H");
            // The tuner opens on the current carrier, which the rival jams.
            int jammed = network.CarrierChannel;
            Assert.True(network.IsJammed(jammed));
            float progress = network.RivalProgress;
            // A negative channel presses the lock without patching, so the jammed carrier is
            // tried.
            PatchAndLock(-1, network.channels.Length);
            Assert.Contains("ERR NO LOCK - CH" + (jammed + 1) + " IS JAMMED  +15% TO RIVAL", Screen);
            // The range allows up to 0.05 of progress beyond the 15% penalty.
            Assert.InRange(network.RivalProgress, progress + 0.15f, progress + 0.2f);
            // Escape closes only the tuner; the link stays Live.
            Host.Key("Escape");
            Assert.DoesNotContain("RCVR-2 [CARRIER TUNER]", Screen);
            Assert.Equal(LinkPhase.Live, link.Phase);

            float charge = link.state.Charge;
            WaitFor(() => network.Rival == RivalPhase.None, 20f, "the intercept never completed");
            Assert.Equal(15, terminal.Credits);
            // The hijack leaves at most 75% of the charge, with up to 20 units of extra allowance
            // for drain during the wait of up to 20 s.
            Assert.InRange(link.state.Charge, charge * 0.75f - 20f, charge * 0.75f);
            Assert.Contains("SIGNAL HIJACKED BY CERBERUS  DATA STOLEN -5 CR", Screen);

            // The MoonFinder truce (CERBERUS's reward, played in its own tests) calls the rival off for good.
            network.PacifyRival();
            // After pacifying, 125 s pass with no new attack and the credits unchanged.
            Host.Wait(125f);
            Assert.Equal(RivalPhase.None, network.Rival);
            Assert.Equal(15, terminal.Credits);
        }
    }
}
