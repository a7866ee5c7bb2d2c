/*
 * Plays the station PC end to end: each test logs in, or sits down and types the password, then
 * opens apps by clicking named elements. After each step it checks the screen text, app state and
 * credits. Buy sets credits to an app's price and uses PointAt to park the PC's own pointer on the
 * shop listing before scrolling. ShootDown and ClearWave fight the arcade waves with raw mouse
 * deltas, and Say waits out MoonFinder's typing. Every test ends with AssertNothingMissing over
 * the log.
 */
using System.Linq;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Weather;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace MoonThemedGame.Tests
{
    /// <summary>The station PC's jobs (13-19), played on the PC as the Operator scene holds it.</summary>
    public class PcTests
    {
        /// <summary>
        /// Mouse position that PointAt starts from, and the base of its 50-pixel calibration move.
        /// </summary>
        static readonly Vector2 ScreenCentre = new Vector2(960f, 540f);

        static PcMonitorTerminal Terminal => Object.FindAnyObjectByType<PcMonitorTerminal>();
        static T App<T>() where T : Component => Terminal.GetComponent<T>();
        static string Screen => Host.ScreenText();

        // Buys an app with just enough credits: the pointer rests on the listing, whose wheel scrolls down to the apps.
        static void Buy(PcMonitorTerminal terminal, string card, int price)
        {
            // Credits are set to exactly the price, so the purchase is just affordable and any
            // leftover balance comes only from the app's cost.
            terminal.SetCredits(price);
            Host.Wait(2f);
            // The shop is opened only when it is closed, since the caller may already be inside
            // it.
            if (!App<ShopApp>().IsOpen) Play.Click("shop");
            Assert.True(App<ShopApp>().IsOpen);
            PointAt(terminal, terminal.Root.Q("shop-listings").worldBound.center);
            Host.Scroll(-6f);
            Host.Frame(2);
            Play.Click(card);
        }

        static void AssertNothingMissing()
        {
            // Log lines count as problems if they start with Error, Exception or a Resources load
            // warning, or if they mention missing anywhere, in any letter case.
            var problems = Host.Log.Where(line => line.StartsWith("Error") || line.StartsWith("Exception") || line.StartsWith("Warning: Resources/")
                || line.IndexOf("missing", System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Assert.True(problems.Count == 0, string.Join("\n", problems));
        }

        [Fact]
        public void TerminalFocusesShowsTheDesktopAndEscBacksOutOneAppAtATime()
        {
            var terminal = Play.LogIn();
            Assert.Contains("DEPOT", Screen);
            Assert.Contains("SCAVENGER", Screen);
            Assert.Contains("MESSAGES", Screen);
            Assert.Contains("CREDITS", Screen);
            Assert.Contains(terminal.Credits.ToString(), Screen);

            Play.Click("shop");
            Assert.True(App<ShopApp>().IsOpen);
            Assert.Contains("DEPOT [PARTS & SOFTWARE]", Screen);
            // Escape closes only the open app; the terminal keeps its focus.
            Host.Key("Escape");
            Assert.False(App<ShopApp>().IsOpen);
            Assert.True(terminal.IsFocused);

            Host.Key("Escape");
            // The wait outlasts the terminal's focus transition by 0.2 seconds before focus is
            // checked.
            Host.Wait(terminal.focusDuration + 0.2f);
            Assert.False(terminal.IsFocused);
            AssertNothingMissing();
        }

        [Fact]
        public void LoginDeniesAWrongPasswordAndGrantsTheNotesOne()
        {
            Play.StartInOperator();
            var terminal = Play.SitDown();
            Assert.Contains("OPERATOR LOGIN", Screen);
            // Apple goes in the user field and 54321 is the wrong password.
            Host.Type("Apple\n");
            Host.Type("54321\n");
            Host.Wait(1.5f);
            Assert.Contains("ACCESS DENIED - INVALID USER OR PASSWORD", Screen);
            Assert.False(PcLogin.IsUnlocked(terminal));

            // Only the password is typed again, so the user name from the denied attempt must
            // still be in place.
            Host.Type("12345\n");
            Host.Wait(1.3f);
            Assert.Contains("ACCESS GRANTED - WELCOME, APPLE", Screen);
            Host.Wait(1f);
            Assert.True(PcLogin.IsUnlocked(terminal));
            Assert.DoesNotContain("OPERATOR LOGIN", Screen);
            AssertNothingMissing();
        }

        [Fact]
        public void ShopSellsUpgradesForCreditsAndInstallsTheApps()
        {
            var terminal = Play.LogIn();
            terminal.SetCredits(15);
            Host.Wait(2f);
            Play.Click("shop");
            Play.Click("shop-" + nameof(Upgrade.Capacity));
            // The upgrade costs 10, so 15 - 10 = 5, and the same 5 remains after the arm purchase
            // is refused for needing 25.
            Assert.Equal(5, terminal.Credits);
            Assert.Equal(1, RobotUpgrades.Level(Upgrade.Capacity));
            Assert.Contains("INSTALLED: BATTERY CELLS MK2  -10 CR", Screen);
            Play.Click("shop-" + nameof(Upgrade.Arm));
            Assert.Contains("NOT ENOUGH CREDITS - NEED 25 CR", Screen);
            Assert.Equal(5, terminal.Credits);

            terminal.SetCredits(200);
            Host.Wait(2f);
            Play.Click("shop-" + nameof(Upgrade.Arm));
            Play.Click("shop-" + nameof(Upgrade.Arm));
            Assert.Contains("MANIPULATOR ARM ALREADY AT MAX", Screen);
            // 200 - 25 = 175: the first arm click buys it and the second is refused at max,
            // charging nothing.
            Assert.Equal(175, terminal.Credits);

            // The app cards sit below the upgrades, out of view until the listing is scrolled.
            Assert.DoesNotContain("MoneyGetApp", Screen);
            Host.Scroll(-6f);
            Host.Frame(2);
            Assert.Contains("MoneyGetApp", Screen);
            foreach (var card in new[] { "shop-moneyget", "shop-moonfinder", "shop-lanrira" }) Play.Click(card);
            Assert.True(App<MoneyGetApp>().Purchased);
            Assert.True(App<MoonFinderApp>().Purchased);
            Assert.True(App<LanriRaApp>().Purchased);
            // MoneyGet 40, MoonFinder 40 and LanriRa 10 are the same prices Buy is given in the
            // app tests, so 175 - 90 = 85.
            Assert.Equal(175 - 40 - 40 - 10, terminal.Credits);
            Assert.Contains("LanriRa installed on your desktop.", Screen);
            Host.Key("Escape");
            Assert.Contains("MoneyGetApp", Screen);
            Assert.Contains("MoonFinder", Screen);
            Assert.Contains("LanriRa", Screen);
            AssertNothingMissing();
        }

        [Fact]
        public void MoneyGetTradesLongAndShortAndSettlesCredits()
        {
            var terminal = Play.LogIn();
            Buy(terminal, "shop-moneyget", 40);
            var money = App<MoneyGetApp>();
            Assert.True(money.Purchased);
            Host.Key("Escape");
            Play.Click("moneyget");
            Assert.True(money.IsOpen);
            Assert.Contains("REGOLITH MINING", Screen);
            var before = money.Market.Quotes[0].price;
            Host.Wait(4f);
            Assert.NotEqual(before, money.Market.Quotes[0].price);

            terminal.SetCredits(100);
            Host.Wait(2f);
            Play.Click("moneyget-plus5");
            Play.Click("moneyget-leverage-2");
            // One +5 click, leverage 2 and long must give the LONG 6 x2 position that the screen
            // reports.
            Play.Click("moneyget-long");
            Assert.Single(money.Market.Positions);
            Assert.True(terminal.Credits < 100);
            Assert.Contains("REGOLITH MINING [LONG 6 x2 OPENED]", Screen);

            Play.Click("moneyget-stock-1");
            Play.Click("moneyget-stop");
            Play.Click("moneyget-take");
            Assert.Contains("[ ] SL -20%", Screen);
            // Stock 1 is selected before short, so the second position is on the second quote,
            // PALE HORSE CO.
            Play.Click("moneyget-short");
            Assert.Contains("PALE HORSE CO. [SHORT 6 x2 OPENED]", Screen);
            Host.Wait(4f);
            // exit-1 closes the position in row 1, the short, and leaves the long open until
            // close-all.
            Play.Click("moneyget-exit-1");
            Assert.Contains("PALE HORSE CO. [CLOSED ", Screen);
            Play.Click("moneyget-close-all");
            Assert.Empty(money.Market.Positions);
            // With every position closed, the balance is the starting 100 plus all realized profit
            // or loss, whatever the prices did.
            Assert.Equal(100 + money.Market.RealizedProfit, terminal.Credits);
            Host.Key("Escape");
            Assert.False(money.IsOpen);
            AssertNothingMissing();
        }

        // Turns the arcade player to the zombie (mouse look) and fires until it falls.
        static void ShootDown(LanriRaApp game, Repair.ZombieActor zombie)
        {
            // Up to 12 shots, stopping as soon as the zombie is dead or destroyed.
            for (int shot = 0; shot < 12 && zombie && !zombie.IsDead; shot++)
            {
                var view = game.Player.view.transform;
                // The aim point is 1.3 units above the zombie's origin, measured from the camera.
                var d = zombie.transform.position + Vector3.up * 1.3f - view.position;
                // Yaw to turn is the signed angle, in -180 to 180, from the player's heading to
                // the target's horizontal direction.
                float yaw = Mathf.DeltaAngle(game.Player.transform.eulerAngles.y, Quaternion.LookRotation(new Vector3(d.x, 0f, d.z)).eulerAngles.y);
                // Pitch is negated because a positive x rotation tilts the view down in Unity; a
                // target 1 m above and 10 m ahead gives about -5.7 degrees.
                float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                // The vertical delta is current pitch minus target pitch; with the view level,
                // that example needs 5.7 / 0.11, about 52 pixels.
                Host.MouseLook(yaw / .11f, (Mathf.DeltaAngle(0f, view.localEulerAngles.x) - pitch) / .11f); // 0.11 degree a pixel
                Host.Frame();
                // An empty magazine is reloaded with R, and 2.4 seconds pass before firing.
                if (game.Player.Ammo == 0) { Host.Key("R"); Host.Wait(2.4f); }
                Host.MouseClick();
                Host.Wait(0.2f);
            }
        }

        static void ClearWave(LanriRaApp game)
        {
            // At most 400 passes, continuing while spawns are pending or any zombie is alive.
            for (int i = 0; i < 400 && (game.PendingSpawns > 0 || game.AliveCount > 0); i++)
            {
                // The live zombie nearest the player is shot first.
                var zombie = game.Enemies.Where(z => z && !z.IsDead)
                    .OrderBy(z => Vector3.Distance(z.transform.position, game.Player.transform.position)).FirstOrDefault();
                // With none alive but spawns still pending, the loop waits 0.3 seconds instead of
                // shooting.
                if (zombie) ShootDown(game, zombie);
                else Host.Wait(0.3f);
            }
            Host.Frame(2);
        }

        [Fact]
        public void LanriRaWavesPayCreditsUnlockTheHordeAndDeathLocksPlay()
        {
            var terminal = Play.LogIn();
            Buy(terminal, "shop-lanrira", 10);
            var game = App<LanriRaApp>();
            Assert.True(game.Purchased);
            Host.Key("Escape");
            Play.Click("lanrira");
            Assert.True(game.IsOpen);
            Assert.Contains("LANRIRA [PALE HORSE ARCADE]", Screen);

            Play.Click("crazy-primary");
            Assert.Equal(LanriRaState.Playing, game.State);
            Assert.Equal(1, game.Wave);
            Assert.Contains("WAVE 1   [INFECTED 3]", Screen);
            Host.Wait(1.5f);
            Assert.True(game.AliveCount > 0);

            int credits = terminal.Credits;
            ClearWave(game);
            Assert.Equal(LanriRaState.Intermission, game.State);
            Assert.Contains("WAVE CLEARED", Screen);
            // Clearing wave 1, with its three infected, pays exactly 3 credits.
            Assert.Equal(credits + 3, terminal.Credits);
            Assert.True(game.Player.ShotsFired >= 3);

            Play.Click("crazy-primary");
            Assert.Equal(2, game.Wave);
            ClearWave(game);
            Assert.Equal(LanriRaState.Intermission, game.State);
            // Clearing the second wave unlocks the horde in the weather system.
            Assert.True(MoonWeatherSystem.Active.HordeUnlocked);

            Play.Click("crazy-primary");
            // The third wave is left unfought; up to 120 seconds are allowed for the player to
            // die.
            for (int i = 0; i < 120 && game.State == LanriRaState.Playing; i++) Host.Wait(1f);
            Assert.Equal(LanriRaState.Dead, game.State);
            Assert.Equal(0, game.Health);
            Assert.Contains("SIGNAL LOST", Screen);
            // The reconnect countdown must read between 170 and 180 seconds right after death.
            Assert.InRange(game.RetryRemaining, 170, 180);
            Assert.Contains("Reconnect in 0", Screen);
            Assert.False(game.StartRun());
            AssertNothingMissing();
        }

        static void Say(MoonFinderApp app, string choice)
        {
            // Waits up to 10 seconds (100 waits of 0.1) for the contact to stop typing, both
            // before the reply is clicked and after, so the next check sees the full answer.
            for (int i = 0; i < 100 && app.IsTyping; i++) Host.Wait(0.1f);
            Play.Click("> " + choice);
            for (int i = 0; i < 100 && app.IsTyping; i++) Host.Wait(0.1f);
            Host.Wait(0.2f);
        }

        [Fact]
        public void MoonFinderChatsRomanceGivesRewardsAndTheAppleNeedsClicks()
        {
            var terminal = Play.LogIn();
            Buy(terminal, "shop-moonfinder", 40);
            var app = App<MoonFinderApp>();
            Assert.True(app.Purchased);
            Host.Key("Escape");
            Play.Click("moonfinder");
            Assert.True(app.IsOpen);
            Assert.True(Object.FindAnyObjectByType<MoonFinderWorldRewards>().garage.locked);
            Assert.Equal("luna", app.Selected);
            Assert.Contains("Typing...", Screen);
            Host.Wait(2f);
            Assert.Contains("LUNA: Hi, Operator. Another lonely shift?", Screen);

            Say(app, "I am busy fixing robots.");
            Assert.Contains("LUNA: Robots. Always robots.", Screen);
            Say(app, "Sorry. Tell me about your day.");
            Say(app, "Yes. I would love that.");
            Assert.True(app.IsRomanced("luna"));
            Assert.Contains("<3 CONNECTION ESTABLISHED", Screen);
            var rewards = Object.FindAnyObjectByType<MoonFinderWorldRewards>();
            Assert.True(rewards.HasGarageKeys);
            // The keys unlock the garage door, which now opens (slides up by its height).
            float closed = rewards.garage.transform.position.y;
            rewards.garage.Interact();
            Host.Wait(rewards.garage.duration + 0.2f);
            Assert.True(rewards.garage.IsOpen);
            // Open means risen more than 4 units above the closed height, checked after the door's
            // duration plus 0.2 seconds.
            Assert.True(rewards.garage.transform.position.y > closed + 4f);

            Play.Click("moonfinder-profile-apple");
            for (int i = 0; i < 100 && app.IsTyping; i++) Host.Wait(0.1f);
            for (int i = 0; i < 5; i++)
            {
                // Romance is checked before each click, so it must come only with the fifth.
                Assert.False(app.IsRomanced("apple"));
                Play.Click("moonfinder-apple");
                for (int j = 0; j < 100 && app.IsTyping; j++) Host.Wait(0.1f);
            }
            Assert.Equal(5, app.AppleClicks);
            Assert.True(app.IsRomanced("apple"));
            Assert.Contains("A very large apple is waiting outside. Love grows.", Screen);
            Assert.True(rewards.GiantApple);
            AssertNothingMissing();
        }

        // Moves the mouse until the PC's pointer rests on a point of the screen's panel, as the eye guides the hand.
        static void PointAt(PcMonitorTerminal terminal, Vector2 panelPoint)
        {
            Host.MoveMouse(ScreenCentre.x, ScreenCentre.y); Host.Frame();
            var start = terminal.PointerPosition;
            var mouse = ScreenCentre + new Vector2(50f, 0f);
            Host.MoveMouse(mouse.x, mouse.y); Host.Frame();
            // For example, if the 50-pixel move shifts the pointer 25 panel pixels, gain is 2
            // screen pixels per panel pixel, and that gain is used for both axes.
            float gain = 50f / (terminal.PointerPosition.x - start.x); // screen pixels per panel pixel
            // At most 10 corrections, ending once the pointer is within 1 panel pixel of the
            // target.
            for (int i = 0; i < 10 && Vector2.Distance(terminal.PointerPosition, panelPoint) > 1f; i++)
            {
                var miss = panelPoint - terminal.PointerPosition;
                mouse += new Vector2(miss.x, -miss.y) * gain; // the panel's y runs down, the screen's up
                Host.MoveMouse(mouse.x, mouse.y); Host.Frame();
            }
        }

        [Fact]
        public void RouteLinkMapSurveysZoomsAndSetsAndClearsAWaypoint()
        {
            var terminal = Play.LogIn();
            var map = App<RoutePlannerApp>();
            Host.Wait(1f);
            Assert.True(map.SurveyReady);
            // An accepted order lays its salvage pieces on the moon, each pinned on the map.
            Play.Click("messages");
            Play.Click("[ACCEPT ORDER]");
            Host.Wait(1.5f);
            Host.Key("Escape");
            var piece = SalvagePiece.All.First();
            Play.Click("route-map");
            Assert.True(map.IsOpen);
            Assert.Contains("ROUTE-LINK [TOP-DOWN SCAN]", Screen);
            Assert.Contains("NO WAYPOINT", Screen);
            Assert.Contains("PASSAGES FOUND", Screen);
            Play.Click("[+]");
            Assert.Contains("ZOOM [1.4x]", Screen);

            // The surface scan is drawn on the GPU (blank here): the click goes to the piece's pin, where the map
            // (the whole survey at 1.4x, centred) shows it.
            var canvas = terminal.Root.Q("route-map-canvas");
            var b = map.WorldBounds; var size = canvas.layout.size;
            // Metres per panel pixel: the larger of the two axis ratios fits the whole survey,
            // then the 1.4x zoom divides it. A 700 by 400 m survey on a 350 by 400 canvas gives
            // max(2, 1) / 1.4, about 1.43.
            float metres = Mathf.Max(b.size.x / size.x, b.size.z / size.y) / 1.4f;
            // The pin is offset from the canvas centre, with world z flipped because panel y runs
            // down; a piece 143 m along +x from the survey centre lands about 100 pixels right of
            // it.
            var pin = size * 0.5f + new Vector2(piece.PickupPosition.x - b.center.x, b.center.z - piece.PickupPosition.z) / metres;
            PointAt(terminal, canvas.LocalToWorld(pin));
            Host.MouseClick();
            Host.Frame(2);
            Assert.True(map.HasWaypoint);
            // The click on the pin must set the waypoint to the piece's pickup position itself.
            Assert.Equal(piece.PickupPosition, map.Waypoint);
            Assert.Contains("WAYPOINT [", Screen);
            Play.Click("route-map-clear");
            Assert.False(map.HasWaypoint);

            Host.Key("Escape");
            Assert.False(map.IsOpen);
            Assert.True(terminal.IsFocused);
            AssertNothingMissing();
        }
    }
}
