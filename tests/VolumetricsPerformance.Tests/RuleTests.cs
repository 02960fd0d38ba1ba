/*
 * Runs xUnit facts against a Game harness: a fact may write a settings cfg, then runs a
 * semicolon-separated script of scene, target, key, button and click commands, and asserts on the
 * returned log text or on the settings file. Each fact builds its own Game, so no state passes
 * between facts.
 */
using System.IO;

using Xunit;

namespace VolumetricsPerformance.Tests
{
    // The settings rules that loading and the binding rest on.
    public class SettingsRuleTests
    {
        [Fact]
        public void BadCfgValuesWarnAndKeepTheirDefaults()
        {
            Game game = new Game();
            // One cfg holds a bad key, a bad modifier and a bad windowX, so one run shows that
            // each falls back on its own. The script opens the window and clicks an option before
            // the file is read back.
            game.WriteSettings("VOLUMETRICS_PERFORMANCE\n{\n\ttoggleKey = Nope\n\ttoggleModifier = AltGr\n\twindowX = left\n}\n");
            string output = game.Run("scene SPACECENTER; button right; click Keep clouds hidden");
            Assert.Contains("[WRN] [VolumetricsPerformance] settings: bad value 'Nope' for toggleKey, using Equals", output);
            Assert.Contains("[WRN] [VolumetricsPerformance] settings: bad value 'AltGr' for toggleModifier, using LeftAlt", output);
            // The saved file is expected to hold -1 where the cfg had 'left'.
            Assert.Contains("\twindowX = -1\n", File.ReadAllText(game.SettingsFile));

            // LeftShift is a real key name, yet it is rejected as the toggle key, so a modifier
            // key alone falls back to Equals.
            game.WriteSettings("VOLUMETRICS_PERFORMANCE\n{\n\ttoggleKey = LeftShift\n}\n");
            Assert.Contains("settings: bad value 'LeftShift' for toggleKey, using Equals", game.Run(""));
        }

        [Fact]
        public void CfgWithoutTheNodeUsesDefaults()
        {
            Game game = new Game();
            // A toggleKey under another node is ignored, so the log reports the default LeftAlt +
            // Equals.
            game.WriteSettings("OTHER_MOD\n{\n\ttoggleKey = F8 // not ours\n}\n");
            Assert.Contains("settings: loaded keepHidden=False key=LeftAlt + Equals source=file without VOLUMETRICS_PERFORMANCE node, defaults used",
                game.Run(""));
        }

        [Fact]
        public void BareKeyDoesNotFireWithAModifierHeld()
        {
            Game game = new Game();
            // With the modifier None, F8 alone is the binding. The press made while LeftShift is
            // held must not toggle, so the Count check expects exactly one hide.
            game.WriteSettings("VOLUMETRICS_PERFORMANCE\n{\n\ttoggleKey = F8\n\ttoggleModifier = None\n}\n");
            string output = game.Run("scene SPACECENTER; key F8 LeftShift; key F8");
            Game.InOrder(output, "> key F8 LeftShift", "> key F8", "[MSG] Clouds hidden: Kerbin (2 layers)");
            Assert.Equal(1, Game.Count(output, "Clouds hidden"));
        }

        [Fact]
        public void EscCancelsAKeyChangeButWithAModifierBecomesTheKey()
        {
            // Escape alone cancels the key change, while Escape with LeftShift held becomes the
            // new binding.
            string output = new Game().Run("scene SPACECENTER; button right; click Change key; key Escape; " +
                "click Change key; key Escape LeftShift");
            Game.InOrder(output, "> key Escape", "settings: key change cancelled", "> key Escape LeftShift",
                "settings: key set to LeftShift + Escape");
        }
    }

    // The toggle's paths when there is nothing to hide or EVE is not as expected.
    public class ToggleRuleTests
    {
        [Fact]
        public void ToggleWithNoBodyInViewOnlyPostsAMessage()
        {
            // With no target set there is no body to hide, so only the message is posted.
            string output = new Game().Run("target none; scene TRACKSTATION; key Equals LeftAlt");
            Assert.Contains("[MSG] No body in view", output);
            Assert.DoesNotContain("toggle: hide", output);
        }

        [Fact]
        public void ToggleWithEveMissingPostsThatItIsDisabled()
        {
            // The run has EVE absent, and pressing the left button reports the toggle as disabled.
            string output = new Game().Run("scene SPACECENTER; button left", eve: false);
            Assert.Contains("[MSG] Volumetrics Performance: EVE changed, toggle disabled (see KSP.log)", output);
        }

        [Fact]
        public void LayerNamedOnlyByItsBodyStringIsFound()
        {
            string output = new Game().Run("scene TRACKSTATION; target Duna; key Equals LeftAlt; state");
            Assert.Contains("[MSG] Clouds hidden: Duna (1 layers)", output);
            // The first state dump's third entry shows the Duna layer fully off, with zero density
            // and coverage.
            Assert.Equal("layer Duna enabled=False layer2D=False density=0 coverage=0", Game.States(output)[0][2]);
        }
    }

    public class WindowRuleTests
    {
        [Fact]
        public void SavedPositionOffScreenFallsBackToTheCentre()
        {
            Game game = new Game();
            // windowX 1900 is expected to count as off screen, so the window opens at the centre
            // position asserted below.
            game.WriteSettings("VOLUMETRICS_PERFORMANCE\n{\n\twindowX = 1900\n\twindowY = 100\n}\n");
            Assert.Contains("window \"Volumetrics Performance\" rect=(795, 270, 330,", game.Run("scene SPACECENTER; button right; screen"));
        }
    }
}
