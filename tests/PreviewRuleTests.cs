using System;
using System.Collections.Generic;
using System.Linq;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace VABActionGroups.Tests
{
    public class PreviewRuleTests
    {
        /// <summary>
        /// Each module gets a part named after its type, with its action in Custom03. configure
        /// runs before the part is listed, so each fault is in place before planning.
        /// </summary>
        static T Add<T>(List<Part> parts, string action, Action<T> configure = null) where T : PartModule
        {
            var module = Host.Module<T>(typeof(T).Name, KSPActionGroup.Custom03, action);
            configure?.Invoke(module);
            parts.Add(module.part);
            return module;
        }

        [Fact]
        public void ReadStateAndCheckRouteRefuseEachFamilyWithItsReason()
        {
            var parts = new List<Part>();
            // Each part carries one fault, and the expected reasons follow the order the parts are
            // added.
            Add<ModuleAnimateGeneric>(parts, "ToggleAction", module => module.isOneShot = true);
            Add<ModuleAnimateGeneric>(parts, "ToggleAction", module => module.allowManualControl = false);
            // Progress 0.0005 with animSwitch false is neither 0 nor 1, so no stable state can be
            // read.
            Add<ModuleAnimateGeneric>(parts, "ToggleAction", module => { module.Progress = 0.0005f; module.animSwitch = false; });
            var moving = Add<ModuleAnimateGeneric>(parts, "ToggleAction");
            var twin = Add<ModuleAnimateGeneric>(parts, "ToggleAction");
            twin.part.AddModule<ModuleAnimateGeneric>();
            Add<ModuleDeployableRadiator>(parts, "ExtendAction", module => module.useAnimation = false);
            Add<ModuleWheels.ModuleWheelDeployment>(parts, "ActionToggle");
            var linked = Add<ModuleWheels.ModuleWheelDeployment>(parts, "ActionToggle", module => module.slaveModuleIndices = new List<int> { 2 });
            linked.part.AddModule<ModuleWheelBase>();
            linked.part.AddModule<ModuleAeroSurface>();
            Add<ModuleLight>(parts, "LightOnAction", module => module.uiWriteLock = true);
            Add<ModuleColorChanger>(parts, "ToggleAction", module => module.toggleInEditor = false);
            Add<ModuleColorChanger>(parts, "ToggleAction", module => module.animRate = 0f);
            Add<ModuleColorChanger>(parts, "ToggleAction");
            Add<ModuleAeroSurface>(parts, "ActionExtend");
            // Both airbrakes are otherwise alike, yet the retracting one reports full control
            // instead of the moving-model reason. The TWEAKABLES_FULLONLY lock set after opening
            // is what withholds full control.
            Add<ModuleAeroSurface>(parts, "ActionRetract", module => module.Actions["ActionRetract"].requireFullControl = true);
            var ship = Host.Open(parts.ToArray());
            // Toggling after the craft is open leaves this bay mid-animation when the plan is
            // read.
            moving.Toggle();
            Game.SetInputLock("Remote", ControlTypes.TWEAKABLES_FULLONLY);
            Assert.Equal(new[]
            {
                "Animation uses a one-shot, crew, attachment or deployment-limit restriction.",
                "Manual animation is unavailable for this part.",
                "A stable part state is unavailable.",
                "Animation is already moving.",
                "Another module uses the same clip or is moving on the same animation layer.",
                "The part has no initialized deploy animation.",
                "The stock wheel deployment mechanism is unavailable.",
                "Wheel deployment controls an unverified linked module.",
                "The light is uninitialized or controlled by another module.",
                "The part's color control is unavailable in the editor.",
                "The part's color animation rate is invalid.",
                "The part has no initialized color target for this action.",
                "The airbrake's moving model is unavailable.",
                "Action requires full control."
            }.Select(reason => EditorPreview.SkipPrefix + reason), Host.Plan(ship, KSPActionGroup.Custom03));
        }

        [Fact]
        public void AmbiguousNamesAndActionSetMasksComeFromTheCraft()
        {
            var light = Host.Light();
            var module = light.GetComponent<ModuleLight>();
            // A second BaseAction with the same name on the same module, also in Light, makes
            // every Light binding ambiguous. Distinct collapses the repeated reason.
            module.Actions.Add(new BaseAction(module.Actions, "ToggleLightAction", "Again", param => module.isOn = true)
                { actionGroup = KSPActionGroup.Light });
            var bay = Host.Module<ModuleAnimateGeneric>("Bay", KSPActionGroup.Gear, "ToggleAction");
            bay.Actions[0].overrideGroups = new[] { KSPActionGroup.Light, KSPActionGroup.Brakes };
            var door = Host.Module<ModuleAnimateGeneric>("Door", KSPActionGroup.Gear, "ToggleAction");
            door.Actions[0].overrideGroups = new[] { KSPActionGroup.Abort };
            var ship = Host.Open(light, bay.part, door.part);
            ship.OverrideDefault = new[] { true, false };
            GameSettings.ADDITIONAL_ACTION_GROUPS = true;
            Assert.Equal(new[] { "Skip. Multiple action objects share this internal name on the same owner." },
                Host.Plan(ship, KSPActionGroup.Light).Distinct());
            KSPActionGroup Mask(int set, BaseAction action) =>
                EditorCraft.Read(ship, set).Single(binding => binding.Action == action).EffectiveMask;
            // Worked masks for the bay: set 0 gives its Gear default, and set 1 overrides with
            // only Light. Set 2 inherits, giving Gear plus Brakes. The door lists no group for set
            // 2, so it keeps only Gear.
            Assert.Equal(KSPActionGroup.Gear, Mask(0, bay.Actions[0]));
            Assert.Equal(KSPActionGroup.Light, Mask(1, bay.Actions[0]));
            Assert.Equal(KSPActionGroup.Gear | KSPActionGroup.Brakes, Mask(2, bay.Actions[0]));
            Assert.Equal(KSPActionGroup.Gear, Mask(2, door.Actions[0]));
        }

        [Fact]
        public void TargetsFollowTheDirectionAndTheGroupVote()
        {
            // Toggle from Moving targets Extended and from Extended targets Retracted. FollowGroup
            // with a false vote targets Retracted, and Extend targets Extended even when already
            // there.
            Assert.Equal(DeploymentState.Extended, PreviewPlanning.Target(PreviewDirection.Toggle, DeploymentState.Moving, false));
            Assert.Equal(DeploymentState.Retracted, PreviewPlanning.Target(PreviewDirection.Toggle, DeploymentState.Extended, true));
            Assert.Equal(DeploymentState.Retracted, PreviewPlanning.Target(PreviewDirection.FollowGroup, DeploymentState.Retracted, false));
            Assert.Equal(DeploymentState.Extended, PreviewPlanning.Target(PreviewDirection.Extend, DeploymentState.Extended, false));
            // Only follow-group bindings without a skip reason vote; one extended makes the group retract.
            Assert.True(PreviewPlanning.ShouldActivateGroup(new[]
            {
                (PreviewDirection.FollowGroup, DeploymentState.Extended, "skipped"),
                (PreviewDirection.Toggle, DeploymentState.Extended, (string)null),
                (PreviewDirection.FollowGroup, DeploymentState.Retracted, (string)null)
            }));
            Assert.False(PreviewPlanning.ShouldActivateGroup(new[] { (PreviewDirection.FollowGroup, DeploymentState.Extended, (string)null) }));
        }

        [Fact]
        public void ConflictsSkipOpposedModulesAndRepeatedTargets()
        {
            // Steps are index, module and target. Module 1 asks for both Extended and Retracted,
            // so all three of its steps conflict. Module 2's live steps both want Extended, so the
            // first is kept and the second is a repeat. Step 5 keeps its earlier reason and takes
            // no part.
            var steps = new[]
            {
                new PreviewStep<int>(0, 1, DeploymentState.Extended), new PreviewStep<int>(1, 1, DeploymentState.Extended),
                new PreviewStep<int>(2, 1, DeploymentState.Retracted), new PreviewStep<int>(3, 2, DeploymentState.Extended),
                new PreviewStep<int>(4, 2, DeploymentState.Extended), new PreviewStep<int>(5, 2, DeploymentState.Retracted, "earlier")
            };
            PreviewPlanning.ResolveConflicts(steps);
            Assert.Equal(new[]
            {
                "Conflicting deployment targets for this module.", "Conflicting deployment targets for this module.",
                "Conflicting deployment targets for this module.", null, "The same module and target are already planned.", "earlier"
            }, steps.Select(step => step.SkipReason));
        }

        [Fact]
        public void RunStopsAfterARuntimeCompatibilityErrorOnly()
        {
            // Each step's command equals its index. The first callback checks for a block and
            // returns null for none, the second applies a step, and the third receives errors.
            var steps = Enumerable.Range(0, 4).Select(index => new PreviewStep<int>(index, index, DeploymentState.Extended)).ToList();
            int blockedCalls = 0;
            // InvalidOperationException fails only its own step. MissingMethodException fails its
            // step and stops the run, so the last two steps are skipped.
            var outcomes = PreviewExecution.Run(steps, () => { blockedCalls++; return null; }, outcome =>
            {
                if (outcome.Step.Command == 0) throw new InvalidOperationException();
                if (outcome.Step.Command == 1) throw new MissingMethodException();
                outcome.Apply(DeploymentState.Retracted, null, () => { });
            }, (step, error) => { });
            Assert.Equal(new[] { PreviewStatus.Failed, PreviewStatus.Failed, PreviewStatus.Skipped, PreviewStatus.Skipped },
                outcomes.Select(outcome => outcome.Status));
            Assert.Equal("MissingMethodException. See KSP.log.", outcomes[1].Reason);
            Assert.Equal("Stopped after a runtime compatibility error.", outcomes[3].Reason);
            // The block check runs once per attempted step, two here, and not for the steps
            // skipped after the stop.
            Assert.Equal(2, blockedCalls);
        }
    }
}
