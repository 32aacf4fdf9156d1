using System.IO;
using System.Linq;
using KSPStandIn;
using Xunit;

namespace VABActionGroups.Tests
{
    public class CraftChoiceTests
    {
        /// <summary>
        /// Progress 1 with animSwitch false reads as fully extended, so a Toggle plan shows "Target
        /// retracted" and an Extend plan shows "Already extended".
        /// </summary>
        static ModuleAnimateGeneric Extended(string title, KSPActionGroup group)
        {
            var bay = Host.Module<ModuleAnimateGeneric>(title, group, "ToggleAction");
            bay.Progress = 1f;
            bay.animSwitch = false;
            return bay;
        }

        /// <summary>
        /// Rewrites the local rules file under Host.Root and reloads it from the Options panel, so
        /// rules change without reloading the editor.
        /// </summary>
        static void Reload(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Host.Root, "GameData", "VABActionGroups", "PluginData", "Compatibility.txt"), lines);
            Game.Click("Options");
            Game.Click("Reload compatibility rules");
        }

        [Fact]
        public void ReloadedRulesSkipActionsAndSetDirections()
        {
            Host.Start();
            // Walks up from the working directory to the first folder holding GameData, where the
            // shipped rules file is, and copies it into the test game root.
            var shipped = Directory.GetCurrentDirectory();
            while (!Directory.Exists(Path.Combine(shipped, "GameData"))) shipped = Path.GetDirectoryName(shipped);
            var plugin = Path.Combine(Host.Root, "GameData", "VABActionGroups", "PluginData");
            Directory.CreateDirectory(plugin);
            File.Copy(Path.Combine(shipped, "GameData", "VABActionGroups", "PluginData", "Compatibility.txt"),
                Path.Combine(plugin, "Compatibility.txt"));
            var bay = Extended("Bay", KSPActionGroup.Custom06);
            var light = Host.Light();
            light.Modules[0].Actions["LightOnAction"].actionGroup = KSPActionGroup.Custom06;
            Game.LoadEditor(EditorFacility.VAB, new ShipConstruct { parts = { bay.part, light } });
            Game.Frame();
            Game.ClickToolbar();
            Game.Click("Options");
            Assert.True(Host.Shows("Built-in rules"));
            // The trailing # comment is accepted after a rule, and both lines count as local
            // rules.
            Reload("ModuleLight LightOnAction Skip", "ModuleAnimateGeneric ToggleAction EditorEvent Toggle Extend # default");
            Assert.True(Host.Shows("2 local rule(s)"));
            Game.Click("Custom 06");
            Assert.True(Host.Shows("Skip. Disabled in Compatibility.txt."));
            Assert.True(Host.Shows("Editor event Toggle · Already extended"));
            Reload("", "ModuleLight LightOnAction");
            Assert.True(Host.Shows("Rules unchanged. Line 2. Expected a module type, action and route."));
            Assert.Contains(Game.Log, line => line == "[WRN] [VAG] Could not load Compatibility.txt. Line 2. Expected a module type, action and route.");
            Game.Click("Custom 06");
            Assert.True(Host.Shows("Skip. Disabled in Compatibility.txt."));
        }

        [Fact]
        public void ActionSetsChangeCountsAndRuns()
        {
            var light = Host.Light();
            // overrideGroups holds one group per non-default set: Gear for set 1 and Brakes for
            // set 2.
            light.Modules[0].Actions["ToggleLightAction"].overrideGroups = new[] { KSPActionGroup.Gear, KSPActionGroup.Brakes };
            var ship = Host.Open(light);
            // Set 1 replaces the default groups and is named Landing. Set 2 inherits them, and its
            // blank name falls back to "Action Set 2".
            ship.OverrideDefault = new[] { true, false };
            ship.OverrideGroupNames = new[] { "Landing", " " };
            GameSettings.ADDITIONAL_ACTION_GROUPS = true;
            Game.Frame();
            Assert.StartsWith("[Gear]  0", Host.Line("[Gear]"));
            // ">" moves to the next set. In Landing the light action counts only under Gear. In
            // set 2 it counts under Light again, and Brakes also runs it.
            Game.Click(">");
            Assert.True(Host.Shows("Landing (overrides Default)"));
            Assert.StartsWith("[Gear]  1", Host.Line("[Gear]"));
            Assert.StartsWith("[Light]  0", Host.Line("[Light]"));
            Game.Click(">");
            Assert.True(Host.Shows("Action Set 2 (inherits Default)"));
            Assert.StartsWith("[Light]  1", Host.Line("[Light]"));
            Host.Run(KSPActionGroup.Brakes);
            Assert.True(light.GetComponent<ModuleLight>().isOn);
        }

        [Fact]
        public void DirectionChoiceReachesAssignedSymmetryCounterpartsWhenOn()
        {
            var left = Extended("Bay", KSPActionGroup.Custom07);
            var right = Extended("Bay", KSPActionGroup.Custom07);
            left.part.symmetryCounterparts.Add(right.part);
            right.part.symmetryCounterparts.Add(left.part);
            Host.Open(left.part, right.part);
            Game.Click("Custom 07");
            Assert.Equal(2, Game.WindowText().Count(line => line == "Editor event Toggle · Target retracted"));
            // Symmetry application starts on, so choosing Extend changes both bays. Clicking the
            // "· On" toggle turns it off, so the next Toggle changes only the first bay.
            Game.Click("Extend");
            Assert.Equal(2, Game.WindowText().Count(line => line == "Editor event Toggle · Already extended"));
            Game.Click("Apply to assigned symmetry · On");
            Game.Click("Toggle");
            Assert.Equal(new[] { "Editor event Toggle · Target retracted", "Editor event Toggle · Already extended" },
                Game.WindowText().Where(line => line.StartsWith("Editor event")));
            // After 40 frames the left bay has retracted to 0, and the right bay, set to Extend,
            // stays at 1.
            Host.Run(KSPActionGroup.Custom07);
            Game.Frames(40);
            Assert.Equal(0f, left.Progress);
            Assert.Equal(1f, right.Progress);
            Game.Undo();
            Game.Frame();
            Assert.True(Host.Shows("Editor event Toggle · Target retracted"));
        }

        [Fact]
        public void EditorEventsRefreshCountsAndClearResults()
        {
            var panel = Host.Module<ModuleDeployableSolarPanel>("Panel", KSPActionGroup.Custom08, "ExtendAction");
            var antenna = Host.Module<ModuleDeployableAntenna>("Antenna", KSPActionGroup.Custom09, "ExtendAction");
            Host.Open(panel.part, antenna.part);
            // The Custom08 run is still unverified when a light is added. After three frames the
            // counts refresh and the run's result becomes unknown.
            Host.Run(KSPActionGroup.Custom08);
            Game.ModifyCraft(craft => craft.parts.Add(Host.Light()));
            Game.Frames(3);
            Assert.StartsWith("[Light]  1", Host.Line("[Light]"));
            Assert.True(Host.Shows("1 unknown"));
            Game.Click("Custom 08");
            Assert.True(Host.Shows("Last run · Unknown. The craft changed before the result could be verified."));
            Game.Frames(3);
            // Undoing right after the Custom09 run clears the shown result. The log still records
            // that run with one unknown outcome.
            Host.Run(KSPActionGroup.Custom09);
            Game.Undo();
            Game.Frame();
            Assert.True(Host.Shows("No group run yet"));
            Assert.Contains(Game.Log, line => line.EndsWith(
                "Default / Custom 09 · 1 assigned, 1 invoked, 0 changed, 0 already in target, 0 skipped, 0 failed, 1 unknown, 0 pending"));
            Game.Frames(30);
            Assert.False(Host.Shows("Last run"));
        }
    }
}
