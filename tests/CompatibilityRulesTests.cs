/*
 * Checks CompatibilityRules.Parse and Resolve on in-memory lines, with no game running. The theory
 * feeds bad rule files and expects an InvalidDataException whose message names the 1-based line,
 * and comment and blank lines are counted. The fact parses two good rules, then walks Resolve
 * through each refusal reason in priority order and ends at a rule that returns a direction.
 */
using System.IO;
using Xunit;

namespace VABActionGroups.Tests
{
    public class CompatibilityRulesTests
    {
        /// <summary>
        /// Each case is the expected message followed by the file lines. ModuleEngines accepts only
        /// a bare Skip, so a trailing token or the Direct route is refused. ModuleLight and
        /// ModuleAnimateGeneric refuse extra tokens, Direct, an EditorEvent whose event is not
        /// Toggle, and a direction other than Toggle, Extend or Retract.
        /// </summary>
        [Theory]
        [InlineData("Line 3. Expected a module type, action and route.", "# comment", "", "ModuleLight ToggleLightAction")]
        [InlineData("Line 2. Duplicate rule for ModuleLight.LightOnAction.", "ModuleLight LightOnAction Skip", "ModuleLight LightOnAction Adapter")]
        [InlineData("Line 1. Only a verified route or Skip is allowed.", "ModuleEngines ActivateAction Skip now")]
        [InlineData("Line 1. Only a verified route or Skip is allowed.", "ModuleEngines ActivateAction Direct")]
        [InlineData("Line 1. Expected the verified route and event, with Toggle, Extend or Retract.", "ModuleLight LightOnAction Skip now")]
        [InlineData("Line 1. Expected the verified route and event, with Toggle, Extend or Retract.", "ModuleLight ToggleLightAction Direct")]
        [InlineData("Line 1. Expected the verified route and event, with Toggle, Extend or Retract.", "ModuleAnimateGeneric ToggleAction EditorEvent Play Extend")]
        [InlineData("Line 1. Expected the verified route and event, with Toggle, Extend or Retract.", "ModuleAnimateGeneric ToggleAction EditorEvent Toggle FollowGroup")]
        public void BadLinesAreRefusedWithTheirNumber(string message, params string[] lines)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => CompatibilityRules.Parse(lines)).Message);
        }

        [Fact]
        public void ResolveChecksInOrderAndADenialWinsOverSkip()
        {
            // The second line separates its fields with a tab instead of a space.
            var rules = CompatibilityRules.Parse(new[] { "ModuleLight LightOnAction Skip", "ModuleLight ToggleLightAction\tAdapter" });
            Assert.Equal(2, rules.OverrideCount);
            var skipped = new ActionKey("ModuleLight", "LightOnAction");
            // The fifth argument of Resolve is true in every call, so each call varies only the
            // conditions under test.
            CompatibilityRule Resolve(ActionKey key, bool verified, string denied, bool active, bool enabled, bool advanced,
                bool ambiguous, out string reason) =>
                rules.Resolve(key, verified, denied, active, true, enabled, advanced, ambiguous, out reason);
            // Every refusal is set at once here, yet only the caller's denial text comes back. The
            // calls that follow clear one condition at a time: ambiguity, disabled module,
            // inactive action, Advanced Tweakables, and finally the Skip rule, which is reported
            // even though verified is false.
            Assert.Null(Resolve(skipped, true, "Denied.", true, true, true, true, out var reason));
            Assert.Equal("Denied.", reason);
            Resolve(skipped, true, null, false, false, false, true, out reason);
            Assert.Equal("Multiple action objects share this internal name on the same owner.", reason);
            Resolve(skipped, true, null, false, false, false, false, out reason);
            Assert.Equal("Module is disabled.", reason);
            Resolve(skipped, true, null, false, true, false, false, out reason);
            Assert.Equal("Action is inactive or unavailable in the editor.", reason);
            Resolve(skipped, true, null, true, true, false, false, out reason);
            Assert.Equal("Action requires Advanced Tweakables.", reason);
            Resolve(skipped, false, null, true, true, true, false, out reason);
            Assert.Equal("Disabled in Compatibility.txt.", reason);
            // Without a verified route the Adapter rule yields null and NoVerifiedRoute. Once
            // verified, it returns a rule whose direction, not given in the file, is FollowGroup.
            var restated = Resolve(new ActionKey("ModuleLight", "ToggleLightAction"), false, null, true, true, true, false, out reason);
            Assert.Null(restated);
            Assert.Equal(CompatibilityRules.NoVerifiedRoute, reason);
            restated = Resolve(new ActionKey("ModuleLight", "ToggleLightAction"), true, null, true, true, true, false, out reason);
            Assert.Equal(PreviewDirection.FollowGroup, restated.Direction);
        }
    }
}
