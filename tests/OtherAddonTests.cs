using System;
using FNPlugin.Wasteheat;
using KERBALISM;
using KSPStandIn;
using NearFutureExploration;
using NearFutureSolar;
using StagedAnimation;
using Xunit;

namespace VABActionGroups.Tests
{
    public class OtherAddonTests
    {
        static void Executes(PartModule module, string action, string route, Func<bool> changed)
        {
            module.Actions[action].actionGroup = KSPActionGroup.Custom04;
            Host.Open(module.part);
            Game.Click("Custom 04");
            // The route text doubles as the failure message, so a wrong route is named in the test
            // output.
            Assert.True(Host.Shows(route), route);
            Host.Run(KSPActionGroup.Custom04);
            Game.Frames(40);
            Assert.True(Host.Shows("1 changed"));
            Assert.True(changed());
        }

        [Fact]
        public void CurvedPanelDeploys()
        {
            var panel = Host.Part("Curved Panel").AddModule<ModuleCurvedSolarPanel>();
            Executes(panel, "TogglePanelsAction", "Local editor adapter · Target extended", () => panel.SavedState == "EXTENDED");
        }

        [Fact]
        public void ReflectorExtends()
        {
            var reflector = Host.Part("Reflector").AddModule<ModuleDeployableReflector>();
            Executes(reflector, "ExtendPanelsAction", "Local editor adapter · Target extended",
                () => reflector.deployState == ModuleDeployablePart.DeployState.EXTENDED);
        }

        [Fact]
        public void FlatRadiatorDrivesThePartsStockRadiator()
        {
            var part = Host.Part("Flat Radiator");
            var radiator = part.AddModule<FlatFNRadiator>();
            // The Interstellar radiator's action goes through the stock ModuleDeployableRadiator
            // on the same part, so success is read from the stock module.
            var stock = part.AddModule<ModuleDeployableRadiator>();
            Executes(radiator, "DeployRadiatorAction", "Stock radiator deployment · Target extended",
                () => stock.deployState == ModuleDeployablePart.DeployState.EXTENDED);
        }

        [Fact]
        public void FissionProcessRuns()
        {
            var process = Host.Part("Reactor").AddModule<ProcessControllerSystemHeat>();
            Executes(process, "Action", "Editor-compatible action · Target running",
                () => process.running && process.part.Resources["_Nukereactor"].flowState);
        }

        [Fact]
        public void StagedAnimationPlaysToItsEnd()
        {
            var animation = Host.Part("Staged Bay").AddModule<ModuleAnimateGenericExtra>();
            Executes(animation, "ToggleAction", "Editor-compatible action · Target animation end", () => animation.Progress == 1f);
        }

        [Fact]
        public void UnusableModulesAreSkippedWithTheirReason()
        {
            var fixedPart = Host.Part("Fixed");
            var fixedRadiator = fixedPart.AddModule<FlatFNRadiator>();
            fixedRadiator.isDeployable = false;
            fixedPart.AddModule<ModuleDeployableRadiator>();
            var animated = Host.Part("Animated");
            animated.AddModule<FlatFNRadiator>().animName = "unfold";
            animated.AddModule<ModuleDeployableRadiator>();
            var lone = Host.Part("Lone").AddModule<FlatFNRadiator>();
            var other = Host.Part("Other").AddModule<ProcessController>();
            other.resource = "_Fusion";
            var broken = Host.Part("Broken").AddModule<ProcessController>();
            broken.broken = true;
            var panel = Host.Part("Fixed Panel").AddModule<ModuleCurvedSolarPanel>();
            panel.Deployable = false;
            // animated.Modules[0] is its FlatFNRadiator. Each module's first action goes into
            // Custom 05, so Plan returns one skip per part in this order.
            var modules = new PartModule[] { fixedRadiator, animated.Modules[0], lone, other, broken, panel };
            foreach (var module in modules) module.Actions[0].actionGroup = KSPActionGroup.Custom05;
            var ship = Host.Open(Array.ConvertAll(modules, module => module.part));
            // In order, the reasons cover a fixed radiator, one with a named animation, a radiator
            // with no stock module on its part, a process on another resource, a broken process,
            // and a non-deployable panel.
            Assert.Equal(new[]
            {
                "Skip. This Interstellar radiator is configured as fixed.",
                "Skip. This Interstellar radiator has an unverified deployment animation.",
                "Skip. No stock radiator deployment module is present on this part.",
                "Skip. No verified editor route for this action.",
                "Skip. The fission process is broken or unavailable.",
                "Skip. A stable part state is unavailable."
            }, Host.Plan(ship, KSPActionGroup.Custom05));
        }
    }
}
