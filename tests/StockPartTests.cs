/*
 * Drives the action-group tool against stock part modules and checks what it shows and logs. Each
 * test builds parts through Host, assigns module or part actions to a group, opens them with
 * Host.Open, and then either clicks buttons through Game or runs a group with Host.Run.
 * Game.Frames advances time so deferred module changes such as animations and deploy states can
 * settle before state is asserted. Results are read back from displayed text (Host.Shows,
 * Host.Line, Game.WindowText), from Game.Log, and from module fields.
 */
using System;
using System.Linq;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace VABActionGroups.Tests
{
    /// <summary>
    /// Each Fact builds its own parts and opens them before any click or run, so tests share no
    /// craft.
    /// </summary>
    public class StockPartTests
    {
        [Fact]
        public void BindingsListEachActionWithItsRouteOrWhyItIsSkipped()
        {
            // Four bindings on Custom 01 cover one routed module action, one flight-only engine
            // action, one part-level action, a disabled module and an action gated by Advanced
            // Tweakables.
            var light = Host.Light(1f);
            light.Modules[0].Actions["LightOnAction"].actionGroup = KSPActionGroup.Custom01;
            var engine = Host.Module<ModuleEngines>("Engine", KSPActionGroup.Custom01, "ActivateAction", -1f);
            // Detach is added straight to the part's action list rather than a module's, so it
            // reports as Part.Detach with no editor route.
            engine.part.Actions.Add(new BaseAction(engine.part.Actions, "Detach", "Detach", param => engine.part.frozen = true)
                { actionGroup = KSPActionGroup.Custom01 });
            var panel = Host.Module<ModuleDeployableSolarPanel>("Panel", KSPActionGroup.Custom01, "ExtendAction");
            panel.isEnabled = false;
            var antenna = Host.Module<ModuleDeployableAntenna>("Antenna", KSPActionGroup.Custom01, "ExtendAction");
            antenna.Actions["ExtendAction"].advancedTweakable = true;
            Host.Open(light, engine.part, panel.part, antenna.part);
            Game.Click("Custom 01");
            // The expected strings pair each bound action with either its part label,
            // module.action name and route, or the exact reason it was skipped.
            foreach (var text in new[] { "Lights On", "Spotlight #1  ·  0.00 m", "ModuleLight.LightOnAction",
                "Local editor adapter · Target on", "Engine #2  ·  -2.00 m", "ModuleEngines.ActivateAction",
                "Skip. Flight-only propulsion, separation, parachute or resource system.", "Part.Detach",
                "Skip. No verified editor route for this action.", "Skip. Module is disabled.",
                "Skip. Action requires Advanced Tweakables." })
                Assert.True(Host.Shows(text), text);
        }

        [Fact]
        public void TestReportsThePlanAndLeavesTheCraftAlone()
        {
            // The light starts on and the panel starts extended, so the dry run must sort three
            // Light-group bindings into one ready, one already in target and one skipped.
            var light = Host.Light();
            light.GetComponent<ModuleLight>().isOn = true;
            var panel = Host.Module<ModuleDeployableSolarPanel>("Panel", KSPActionGroup.Light, "ExtendAction");
            panel.deployState = ModuleDeployablePart.DeployState.EXTENDED;
            var engine = Host.Module<ModuleEngines>("Engine", KSPActionGroup.Light, "ActivateAction");
            Host.Open(light, panel.part, engine.part);
            Game.Click("Test");
            // The extra "Test" argument selects the dry-run path, which the log tags as "Dry run".
            Host.Run(KSPActionGroup.Light, "Test");
            // Frames pass before the checks, so any deferred change a dry run wrongly started
            // would show up in the light or engine state.
            Game.Frames(30);
            Assert.True(Host.Shows("Test · 3 assigned"));
            Assert.True(Host.Shows("1 ready  ·  1 already in target  ·  1 skipped"));
            Assert.Contains(Game.Log, line => line.Contains("[VAG] Dry run Default / Light part #1"));
            Assert.Contains(Game.Log, line => line.EndsWith("Default / Light · Dry run · 3 assigned, 1 ready, 1 already in target, 1 skipped"));
            Assert.True(light.GetComponent<ModuleLight>().isOn);
            Assert.False(engine.fired);
        }

        [Fact]
        public void ExecuteDrivesEachStockFamilyAndReportsWhatChanged()
        {
            // Eight stock families are bound to Custom 01, one per part, and each must both be
            // invoked and later read as changed.
            var gear = Host.Part("Gear");
            gear.AddModule<ModuleWheelBase>();
            var wheel = gear.AddModule<ModuleWheels.ModuleWheelDeployment>();
            wheel.Actions[0].actionGroup = KSPActionGroup.Custom01;
            var light = Host.Light();
            light.Modules[0].Actions["ToggleLightAction"].actionGroup = KSPActionGroup.Custom01;
            var panel = Host.Module<ModuleDeployableSolarPanel>("Panel", KSPActionGroup.Custom01, "ExtendPanelsAction");
            var bay = Host.Module<ModuleAnimateGeneric>("Bay", KSPActionGroup.Custom01, "ToggleAction");
            var color = Host.Module<ModuleColorChanger>("Lamp", KSPActionGroup.Custom01, "ToggleAction");
            // The colour changer gets a renderer whose material has an emissive colour property,
            // and the airbrake gets a child object named "airbrake".
            color.gameObject.AddComponent<Renderer>().sharedMaterials = new[] { new Material("_EmissiveColor") };
            var brake = Host.Module<ModuleAeroSurface>("Airbrake", KSPActionGroup.Custom01, "ActionExtend");
            new GameObject("airbrake").transform.parent = brake.transform;
            var radiator = Host.Module<ModuleDeployableRadiator>("Radiator", KSPActionGroup.Custom01, "ExtendAction");
            var antenna = Host.Module<ModuleDeployableAntenna>("Antenna", KSPActionGroup.Custom01, "RetractAction");
            // The antenna starts extended so that its retract action has something to change.
            antenna.deployState = ModuleDeployablePart.DeployState.EXTENDED;
            Host.Open(gear, light, panel.part, bay.part, color.part, brake.part, radiator.part, antenna.part);
            Host.Run(KSPActionGroup.Custom01);
            // Invoked is counted at once, while "changed" only appears after frames let the
            // animations and deploy states finish.
            Assert.True(Host.Shows("8 assigned · 8 invoked"));
            // The group's row ends with the run mode after splitting on the double-space
            // separator.
            Assert.Equal("(Execute)", Host.Line("[Custom 01]").Split("  ").Last());
            Game.Frames(40);
            Assert.True(Host.Shows("8 changed"));
            Assert.Same(wheel.st_deployed, wheel.fsm.CurrentState);
            Assert.True(light.GetComponent<ModuleLight>().isOn && color.animState && brake.deploy);
            Assert.Equal(1f, bay.Progress);
            Assert.Equal(ModuleDeployablePart.DeployState.EXTENDED, panel.deployState);
            Assert.Equal(ModuleDeployablePart.DeployState.EXTENDED, radiator.deployState);
            Assert.Equal(ModuleDeployablePart.DeployState.RETRACTED, antenna.deployState);
            Game.Click("Guide");
            Game.Click("Details");
            // Each of the eight bindings gets its own last-run line in the Details view.
            Assert.Equal(8, Game.WindowText().Count(line => line.StartsWith("Last run · Changed.")));
            // The follow-group actions (gear, light, panel, colour) are now extended or on: they all go back.
            Host.Run(KSPActionGroup.Custom01);
            // After this second run only the gear, light, panel, colour changer and bay are
            // checked again, and all have flipped back.
            Game.Frames(40);
            Assert.Same(wheel.st_retracted, wheel.fsm.CurrentState);
            Assert.False(light.GetComponent<ModuleLight>().isOn || color.animState);
            Assert.Equal(ModuleDeployablePart.DeployState.RETRACTED, panel.deployState);
            Assert.Equal(0f, bay.Progress);
        }

        [Fact]
        public void OppositeTargetsOnOneModuleAreBothSkipped()
        {
            // Putting LightOn and LightOff on one module in one group gives that module two
            // opposite targets.
            var light = Host.Light();
            light.Modules[0].Actions["LightOnAction"].actionGroup = KSPActionGroup.Custom02;
            light.Modules[0].Actions["LightOffAction"].actionGroup = KSPActionGroup.Custom02;
            Host.Open(light);
            Host.Run(KSPActionGroup.Custom02);
            // Neither conflicting action is invoked, and both carry the same skip reason.
            Assert.True(Host.Shows("2 assigned · 0 invoked"));
            Assert.Equal(2, Game.WindowText().Count(line => line == "Last run · Skipped. Conflicting deployment targets for this module."));
        }

        [Fact]
        public void VerboseLogRecordsEachBindingOnExecute()
        {
            Host.Open(Host.Light());
            Host.Run(KSPActionGroup.Light);
            // Per-binding lines stay out of the log until verbose logging is turned on.
            Assert.DoesNotContain(Game.Log, line => line.Contains("[VAG] Default / Light part #1"));
            Game.Click("Options");
            Game.Click("Verbose log · Off");
            Assert.True(Host.Shows("[Verbose log · On]"));
            // Frames pass after the toggle before the group is run again.
            Game.Frames(10);
            Host.Run(KSPActionGroup.Light);
            Assert.Contains(Game.Log, line => line.Contains("[VAG] Default / Light part #1") &&
                line.Contains("ModuleLight.ToggleLightAction") && line.Contains("Local editor adapter"));
        }
    }
}
