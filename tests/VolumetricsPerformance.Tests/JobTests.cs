/*
 * Drives the example through command scripts, one fact for each behaviour of the add-on. The tests
 * check log lines, drawn window text, the per-layer states and the saved settings file. Each test
 * uses a fresh Game, so no settings carry over between facts. The States rows are indexed as the
 * output lists them: Kerbin layers first, then Duna, the lightning count at 4 and the button icon
 * at 5.
 */
using System.IO;

using Xunit;

namespace VolumetricsPerformance.Tests
{
    // One test a job of the add-on, each through the example as the game runs it.
    public class JobTests
    {
        [Fact]
        public void GameStartLoadsSettingsAndLooksUpEve()
        {
            Game game = new Game();
            string output = game.Run("");
            Assert.Contains("settings: loaded keepHidden=False key=LeftAlt + Equals source=default", output);
            Assert.Contains("eve: toggle available", output);

            // The second run on the same Game reads this file and is started with --no-eve. It
            // must report source=file and the disabled toggle instead of the defaults.
            game.WriteSettings("VOLUMETRICS_PERFORMANCE\n{\n\ttoggleKey = F8\n\ttoggleModifier = None\n\tkeepHidden = True\n}\n");
            output = game.Run("", eve: false);
            Assert.Contains("settings: loaded keepHidden=True key=F8 source=file", output);
            Assert.Contains("eve: toggle DISABLED (missing: CloudsPQS)", output);
        }

        [Fact]
        public void EachSceneControllerAddsItsButtonAndRemovesItOnSceneChange()
        {
            string output = new Game().Run("scene SPACECENTER; scene TRACKSTATION; scene FLIGHT; scene MAINMENU");
            // The FLIGHT button is expected to go only after the MAINMENU command is read. With
            // three buttons added, MAINMENU itself adds none.
            Game.InOrder(output,
                "scene: SPACECENTER start", "button: added scene=SPACECENTER", "button: removed scene=SPACECENTER",
                "scene: TRACKSTATION start", "button: added scene=TRACKSTATION", "button: removed scene=TRACKSTATION",
                "scene: FLIGHT start", "button: added scene=FLIGHT", "> scene MAINMENU", "button: removed scene=FLIGHT");
            Assert.Equal(3, Game.Count(output, "button: added"));
        }

        [Fact]
        public void KeyHidesAndShowsTheBodyInViewSkippingThePrefab()
        {
            string output = new Game().Run("scene SPACECENTER; key Equals LeftAlt; state; key Equals LeftAlt");
            // The state taken while Kerbin is hidden must still show its prefab layer enabled.
            Game.InOrder(output, "[MSG] Clouds hidden: Kerbin (2 layers)", "layer Kerbin (prefab) enabled=True", "[MSG] Clouds shown: Kerbin");
        }

        [Fact]
        public void LeftClickHidesAndShowRestoresEachLayerExactly()
        {
            var states = Game.States(new Game().Run("scene SPACECENTER; state; button left; state; button left; state"));
            string hidden = "layer Kerbin enabled=False layer2D=False density=0 coverage=0";
            // After the left click, the first two layers (both Kerbin) are zeroed while Duna keeps
            // density 0.9 and coverage 0.4.
            Assert.Equal(new[] { hidden, hidden }, states[1][..2]);
            Assert.Equal("layer Duna enabled=True layer2D=True density=0.9 coverage=0.4", states[1][2]);
            // The second click must bring the first four lines back equal to the starting state,
            // for example Kerbin density 0.8 and coverage 0.6.
            Assert.Equal(states[0][..4], states[2][..4]);
            Assert.Equal("layer Kerbin enabled=True layer2D=True density=0.8 coverage=0.6", states[2][0]);
        }

        [Fact]
        public void RightClickOpensTheWindowToChangeAndResetTheKey()
        {
            string output = new Game().Run("scene SPACECENTER; button right; screen; click Change key; key F8 LeftControl; " +
                "click Default (LeftAlt + Equals); click x; screen");
            // The window first shows the body and key, and then the key changes to LeftControl +
            // F8. Default resets it to LeftAlt + Equals, and after x the last screen shows nothing
            // drawn.
            Game.InOrder(output, "window: open", "label \"Body in view: Kerbin, clouds shown.\"", "label \"Toggle key: LeftAlt + Equals\"",
                "settings: waiting for a new key", "[MSG] Cloud toggle key: LeftControl + F8",
                "[MSG] Cloud toggle key: LeftAlt + Equals", "window: closed reason=x", "nothing drawn");
        }

        [Fact]
        public void KeepHidesWithoutAKeyLeavesAHandShowAndOffShowsAKeepHide()
        {
            string output = new Game().Run("scene SPACECENTER; button right; click Keep clouds hidden; frame; " +
                "key Equals LeftAlt; frame 3; click Keep clouds hidden; click Keep clouds hidden; frame; click Keep clouds hidden");
            // Turning keep on hides Kerbin with reason=keep and no hidden message. The key press
            // then shows it by hand, and three frames do not hide it again. Off and on hides it a
            // second time, and the final off shows it with reason option off.
            Game.InOrder(output, "keep: option on", "hide body=Kerbin layers=2 map=False scene=SPACECENTER reason=keep",
                "[MSG] Clouds shown: Kerbin", "keep: shown by hand body=Kerbin", "> frame 3", "keep: option off", "keep: option on",
                "reason=keep", "keep: option off", "toggle: show body=Kerbin layers=2 reason=option off");
            // Two keep hides and no "[MSG] Clouds hidden" message prove the keep path never posts
            // the key's message.
            Assert.Equal(2, Game.Count(output, "reason=keep"));
            Assert.Equal(0, Game.Count(output, "[MSG] Clouds hidden"));
        }

        [Fact]
        public void RescansKeepTheBodyHiddenUntilTheViewOrSceneChanges()
        {
            string output = new Game().Run("scene FLIGHT; key Equals LeftAlt; apply; enable Kerbin; state; frame 2; state; " +
                "map on; target Mun; state; frame 2; state; target Kerbin; key Equals LeftAlt; scene SPACECENTER");
            // In FLIGHT, the apply rescan finds 3 layers on 2 bodies and hides Kerbin's 2 new
            // ones. Enabling Kerbin is undone by a reassert, and targeting Mun in map view shows
            // Kerbin again.
            Game.InOrder(output, "rescan: reason=onApply layers=3 bodies=2 hidden=Kerbin newlyHidden=2",
                "reassert: body=Kerbin reenabled=2", "toggle: show body=Kerbin layers=2 reason=body change",
                "[MSG] Clouds hidden: Kerbin", "toggle: show body=Kerbin layers=2 reason=scene change");
            var states = Game.States(output);
            Assert.Equal("layer Kerbin enabled=False layer2D=False density=0 coverage=0", states[0][0]);
            // While Kerbin is hidden, two frames raise the lightning refreshes from 3 to 5. After
            // the body change, two frames leave the count unchanged.
            Assert.Equal("lightning refreshes=3", states[0][4]);
            Assert.Equal("lightning refreshes=5", states[1][4]);
            Assert.Equal(states[2][4], states[3][4]);
        }

        [Fact]
        public void ButtonIconFollowsTheStateAndHoverShowsTheTooltip()
        {
            string output = new Game().Run("scene SPACECENTER; state; key Equals LeftAlt; state; button right; click Keep clouds hidden; " +
                "frame; state; key Equals LeftAlt; state; click x; mouse 1500 40; hover on; screen");
            string grey = "fill=RGBA(0.92, 0.92, 0.92, 1.00)", brown = "fill=RGBA(0.45, 0.32, 0.18, 1.00)";
            string dark = "border=RGBA(0.20, 0.20, 0.20, 1.00)", orange = "border=RGBA(1.00, 0.60, 0.00, 1.00)";
            var states = Game.States(output);
            // Fill tracks hidden and border tracks the keep option. Shown with keep off is grey
            // and dark, key-hidden is brown and dark, keep on is brown and orange, and shown by
            // key with keep still on is grey and orange.
            Assert.Equal("button: icon=38x38 " + grey + " " + dark, states[0][5]);
            Assert.Equal("button: icon=38x38 " + brown + " " + dark, states[1][5]);
            Assert.Equal("button: icon=38x38 " + brown + " " + orange, states[2][5]);
            Assert.Equal("button: icon=38x38 " + grey + " " + orange, states[3][5]);
            // GUI.Quote writes newlines as a backslash and n, hence the escaped \n in the expected
            // box text.
            Game.InOrder(output, "button: tooltip shown scene=SPACECENTER", "box \"<color=#ffd24a><b>Volumetrics Performance</b></color>\\nLeft-click");
        }

        [Fact]
        public void KeyKeepAndWindowPositionAreSavedAndReadBack()
        {
            Game game = new Game();
            game.Run("scene SPACECENTER; button right; click Change key; key F8 LeftControl; click Keep clouds hidden; drag 40 -30; click x");
            string saved = File.ReadAllText(game.SettingsFile);
            // The saved window position already includes the drag of 40 and -30. The second run
            // must load the file and open the window there, 330 wide.
            Assert.Equal("VOLUMETRICS_PERFORMANCE\n{\n\ttoggleKey = F8\n\ttoggleModifier = LeftControl\n\tkeepHidden = True\n" +
                "\twindowX = 835\n\twindowY = 240\n}\n", saved);
            string output = game.Run("scene SPACECENTER; button right; screen");
            Game.InOrder(output, "settings: loaded keepHidden=True key=LeftControl + F8 source=file",
                "window \"Volumetrics Performance\" rect=(835, 240, 330,");
        }

        [Fact]
        public void LogPrefixesEveryLineAndReportsAnErrorSiteOncePerScene()
        {
            Game game = new Game();
            Directory.CreateDirectory(Path.GetDirectoryName(game.PluginData));
            // A file placed where the PluginData folder should be makes every save fail.
            File.WriteAllText(game.PluginData, "not a folder");
            string output = game.Run("scene SPACECENTER; button right; click Keep clouds hidden; click Keep clouds hidden; " +
                "scene FLIGHT; button right; click Keep clouds hidden");
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith("[LOG]") || line.StartsWith("[WRN]") || line.StartsWith("[ERR]"))
                {
                    // Skips the five-character tag and its space.
                    Assert.StartsWith("[VolumetricsPerformance] ", line.Substring(6));
                }
            }
            Game.InOrder(output, "keep: option on", "keep: option off", "> scene FLIGHT", "[ERR] [VolumetricsPerformance] ERROR Settings.Save");
            // Saving fails once per click (three clicks in all), yet the error is reported once
            // per scene. Two keep clicks in SPACECENTER log one error, and the click in FLIGHT
            // logs the second.
            Assert.Equal(2, Game.Count(output, "ERROR Settings.Save"));
        }
    }
}
