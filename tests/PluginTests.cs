/*
 * The plugin's own part: an edit of the settings file is reloaded while a broken edit keeps the
 * last good settings, and a feature switched Off in the .cfg file does nothing.
 */
using System.IO;
using UnityEngine;
using UsefulRunestones.Example;
using Xunit;

namespace UsefulRunestones.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Host makes its folder the current directory, so the plugin reads and writes its files
        /// under BepInEx/config there.
        /// </summary>
        private static string ConfigFile(string name) => Path.Combine(Host.Folder, "BepInEx", "config", name);

        [Fact]
        public void EditedYamlIsReloadedAndABrokenEditIsRejected()
        {
            // Empty settings mean the test starts with no pin targets.
            Host.Start("");

            string loaded = Host.Capture(() =>
            {
                File.WriteAllText(ConfigFile("UsefulRunestones.yml"), "runestoneGlobalPins:\n  - CombatRuin01, 1\n");
                // Sixty frames give the plugin time to notice the written file and report the
                // reload.
                ExampleWorld.RunFrames(60);
            });
            string rejected = Host.Capture(() =>
            {
                // The unclosed bracket is invalid YAML. The touch that follows still uses the last
                // good settings, so the single pin is CombatRuin01.
                File.WriteAllText(ConfigFile("UsefulRunestones.yml"), "runestoneGlobalPins: [\n");
                ExampleWorld.RunFrames(60);
            });
            ExampleWorld.TouchRuneStone(-200f, -200f, "");

            Assert.Contains("Loaded UsefulRunestones YAML from file change", loaded);
            Assert.Contains("Rejected UsefulRunestones YAML from file change", rejected);
            Assert.Equal("CombatRuin01", Assert.Single(Minimap.instance.m_pins).m_name);
        }

        [Fact]
        public void FeaturesSwitchedOffInTheCfgDoNothing()
        {
            string cfg = ConfigFile("zenritor.UsefulRunestones.cfg");
            Host.Start("");
            // The .cfg switches are read when the plugin starts, so the old plugin is destroyed
            // and a fresh one is started after the edit.
            Object.Destroy(Host.Plugin);
            // Both the Pins and the Effects switch are turned from On to Off by plain text
            // replacement.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Pins = On", "Pins = Off").Replace("Effects = On", "Effects = Off"));
            Host.Plugin = ExampleWorld.StartPlugin();
            try
            {
                Host.Start("runestoneGlobalPins:\n  - StoneHenge1, 1\nvegvisirGlobalEffects:\n  - All:\n    - CorpseRun\n");

                ExampleWorld.TouchRuneStone(250f, 250f, "");
                ExampleWorld.TouchVegvisir(260f, 250f);

                Assert.Empty(Minimap.instance.m_pins);
                Assert.Empty(Player.m_localPlayer.GetSEMan().GetStatusEffects());
            }
            finally
            {
                // The plugin is restarted with the switches back on, so that the tests after this
                // one see both features working.
                Object.Destroy(Host.Plugin);
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("= Off", "= On"));
                Host.Plugin = ExampleWorld.StartPlugin();
            }
        }
    }
}
