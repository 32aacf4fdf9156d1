/*
 * Plans, runs and checks a preview of one action group. Plan screens each binding in the group
 * through EditorAdapters (rule, preview module, current state, direction), asks PreviewPlanning
 * whether the group as a whole should activate, turns each entry into a PreviewStep with a target
 * and skip reason, then resolves conflicts between steps. Execute hands the steps to
 * PreviewExecution with a guard that rechecks the snapshot and editor state, and TryInvoke
 * re-validates each binding before invoking. Observe later settles pending outcomes by comparing
 * each module's state with its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VABActionGroups
{
	internal static class EditorPreview
	{
		internal const string SkipPrefix = "Skip. ";
		internal static List<PreviewStep<EditorCommand>> Plan(
			IEnumerable<ActionBinding> bindings, KSPActionGroup group, CompatibilityRules rules,
			Func<ActionAddress, PreviewDirection, PreviewDirection> directionFor)
		{
			var screened = new List<(EditorCommand Command, string Reason)>();
			foreach (var binding in bindings)
			{
				// Bindings outside this group get no step at all.
				if ((binding.EffectiveMask & group) == 0)
					continue;
				CompatibilityRule rule = null;
				PartModule module = null;
				var direction = PreviewDirection.Toggle;
				var state = DeploymentState.Unavailable;
				string reason;
				try
				{
					rule = EditorAdapters.Classify(binding, rules, out reason);
					if (rule != null)
					{
						module = EditorAdapters.ResolvePreviewModule(binding, out reason);
						state = EditorAdapters.ReadState(module);
						direction = rule.AllowsDirectionChoice
							? directionFor(binding.Address, rule.Direction) : rule.Direction;
						// An active-group toggle is checked here against a Retracted target,
						// before the group-wide activation choice is known; PlanStep skips the
						// route check for the same case.
						if (reason == null && PreviewPlanning.IsActiveGroupToggle(direction, state))
							reason = EditorAdapters.CheckRoute(
								binding, module, rule, state, DeploymentState.Retracted, out _);
					}
				}
				catch (Exception error)
				{
					// An exception marks only this binding with a reason, and planning continues
					// with the others.
					LogError("inspect", binding, error);
					reason = "Could not inspect this action. See KSP.log.";
				}
				// Failed or unclassified bindings still get a command, keeping Toggle and
				// Unavailable, so they appear as skipped steps.
				screened.Add((new EditorCommand(
					binding, module, rule, direction, state), reason));
			}
			var activate = PreviewPlanning.ShouldActivateGroup(
				screened.Select(entry => (entry.Command.Direction, entry.Command.Initial, entry.Reason)));
			var steps = new List<PreviewStep<EditorCommand>>(screened.Count);
			foreach (var entry in screened)
				steps.Add(PlanStep(entry.Command, entry.Reason, activate));
			PreviewPlanning.ResolveConflicts(steps);
			return steps;
		}
		private static PreviewStep<EditorCommand> PlanStep(
			EditorCommand command, string reason, bool activate)
		{
			var binding = command.Binding;
			var target = DeploymentState.Unavailable;
			if (reason == null)
			{
				// A target is computed only for unskipped entries, so a skipped step keeps
				// Unavailable.
				target = PreviewPlanning.Target(command.Direction, command.Initial, activate);
				if (!PreviewPlanning.IsActiveGroupToggle(command.Direction, command.Initial))
				try
				{
					reason = EditorAdapters.CheckRoute(
						binding, command.PreviewModule, command.Rule,
						command.Initial, target, out _);
				}
				catch (Exception error)
				{
					LogError("inspect", binding, error);
					reason = "Could not inspect this action. See KSP.log.";
				}
			}
			var module = command.PreviewModule;
			string alternateTargetLabel = null;
			// Lights, colour changers, the reactor adapter's module and the extra animation type
			// get custom endpoint labels; other modules get none.
			if (PreviewPlanning.IsEndpoint(target))
			{
				var extended = target == DeploymentState.Extended;
				if (module is ModuleLight || module is ModuleColorChanger)
					alternateTargetLabel = extended ? "On" : "Off";
				else if (KerbalismReactorAdapter.IsModule(module?.GetType()))
					alternateTargetLabel = extended ? "Running" : "Stopped";
				else if (module?.GetType().FullName == CompatibilityRules.AnimateGenericExtraType)
					alternateTargetLabel = extended ? "Animation end" : "Animation start";
			}
			// Steps on the same module share a conflict key for ResolveConflicts, and without a
			// module the action's owner ID is used.
			var conflictKey = module != null ? module.GetInstanceID() : binding.Address.OwnerId;
			return new PreviewStep<EditorCommand>(
				command, conflictKey, target, reason, alternateTargetLabel);
		}
		internal static List<PreviewOutcome<EditorCommand>> Execute(
			CraftSnapshot snapshot, int set, KSPActionGroup group,
			IReadOnlyList<PreviewStep<EditorCommand>> steps, CompatibilityRules rules)
		{
			return PreviewExecution.Run(steps,
				() => snapshot.IsCurrent() ? EditorCraft.BlockingReason() : "Stopped because the craft changed.",
				outcome => TryInvoke(outcome, snapshot, set, group, rules),
				(step, error) => LogError("execute", step.Command.Binding, error));
		}
		private static void TryInvoke(
			PreviewOutcome<EditorCommand> outcome, CraftSnapshot snapshot, int set,
			KSPActionGroup group, CompatibilityRules rules)
		{
			var step = outcome.Step;
			var binding = step.Command.Binding;
			// Everything the plan assumed is re-read (liveness, assignment, rule and preview
			// module), and any mismatch skips the step instead of invoking it.
			if (!binding.IsLive() || !binding.IsAssigned(snapshot.Ship, set, group))
			{
				outcome.Finish(PreviewStatus.Skipped, "The live assignment changed.");
				return;
			}
			var rule = EditorAdapters.Classify(binding, rules, out var reason);
			if (rule == null)
			{
				outcome.Finish(PreviewStatus.Skipped, reason);
				return;
			}
			var module = EditorAdapters.ResolvePreviewModule(binding, out reason);
			if (reason != null || module != step.Command.PreviewModule)
			{
				outcome.Finish(
					PreviewStatus.Skipped, reason ?? "The preview module changed.");
				return;
			}
			// The route is checked against the state read now rather than the planned initial
			// state, and the editor event it selects is passed to Invoke.
			var before = EditorAdapters.ReadState(module);
			reason = EditorAdapters.CheckRoute(
				binding, module, rule, before, step.Target, out var editorEvent);
			outcome.Apply(before, reason,
				() => EditorAdapters.Invoke(binding, module, rule, editorEvent, step.Target, group));
		}
		internal static void Observe(
			CraftSnapshot snapshot, IEnumerable<PreviewOutcome<EditorCommand>> outcomes, bool expired)
		{
			var current = snapshot.IsCurrent();
			var targeted = outcomes.Where(outcome => outcome.Status == PreviewStatus.Pending);
			foreach (var outcome in targeted)
			{
				var command = outcome.Step.Command;
				var binding = command.Binding;
				try
				{
					// Checks run in order: craft and binding liveness, then module identity, then
					// the state match. An outcome whose state has not reached the target stays
					// pending until expired is true.
					if (!current || !binding.IsLive())
						outcome.Finish(PreviewStatus.Unknown,
							"The craft changed before the result could be verified.");
					else if (EditorAdapters.ResolvePreviewModule(
							binding, out _) != command.PreviewModule)
						outcome.Finish(PreviewStatus.Unknown,
							"The preview module changed before the result could be verified.");
					else if (EditorAdapters.ReadState(command.PreviewModule) == outcome.Step.Target)
						outcome.Finish(PreviewStatus.Changed, outcome.Step.TargetLabel);
					else if (expired)
						outcome.Finish(PreviewStatus.Unknown,
							"The requested endpoint was not observed within 10 seconds.");
				}
				catch (Exception error)
				{
					LogError("observe", binding, error);
					outcome.Finish(PreviewStatus.Unknown,
						"Could not read deployment state. See KSP.log.");
				}
			}
		}
		internal static string Describe(PreviewStep<EditorCommand> step)
		{
			// A skipped step shows only the prefix and reason, because its command may have no
			// rule.
			if (step.SkipReason != null)
				return SkipPrefix + step.SkipReason;
			var route = step.Command.Rule.Route == PreviewRoute.EditorEvent
				? "Editor event " + step.Command.Rule.EventName
				: step.Command.Rule.Route == PreviewRoute.Direct
				? "Editor-compatible action"
				: step.Command.PreviewModule is ModuleDeployableRadiator
				? "Stock radiator deployment" : "Local editor adapter";
			var target = step.TargetLabel;
			// When the planned initial state already equals the target, the text reads "Already"
			// plus the lowercased label; otherwise it reads "Target".
			return route + (step.Command.Initial == step.Target
				? " · Already " + target.ToLowerInvariant()
				: " · Target " + target.ToLowerInvariant());
		}
		internal static void LogPlan(string header, IEnumerable<PreviewStep<EditorCommand>> steps)
		{
			foreach (var step in steps)
			{
				var binding = step.Command.Binding;
				var action = binding.Action;
				// Masks are logged in hexadecimal beside the action's active flags and the step
				// description.
				Debug.Log(
					$"[VAG] {header} {binding.LogIdentity}, " +
						$"default=0x{(int)binding.DefaultMask:X}, " +
						$"set=0x{(int)binding.SetMask:X}, effective=0x{(int)binding.EffectiveMask:X}, " +
						$"active={action.active}, activeEditor={action.activeEditor}, {Describe(step)}");
			}
		}
		private static void LogError(string phase, ActionBinding binding, Exception error) =>
			Debug.LogError($"[VAG] Could not {phase} {binding.LogIdentity}\n{error}");
	}
}
