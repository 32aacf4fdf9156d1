/*
 * Plans and runs an editor preview of deployment actions. Callers build PreviewStep objects that
 * already hold their target state, which Target can compute from a direction and the group vote
 * from ShouldActivateGroup. ResolveConflicts marks steps to skip when one module would get two
 * targets. PreviewExecution.Run then turns each step into a PreviewOutcome through the caller's
 * attempt delegate, which can use PreviewOutcome.Apply, and PreviewCounts tallies the results for
 * a log line. SkipReason is the mutable value shared across these stages: planning sets it and
 * execution honours it.
 */
using System;
using System.Collections.Generic;

namespace VABActionGroups
{
    /// <summary>One editor action already resolved to its concrete target.</summary>
    internal sealed class PreviewStep<T>
    {
        /// <summary>
        /// TargetLabel defaults to the target state's name and feeds the Already reason and the
        /// pending message.
        /// </summary>
        internal PreviewStep(T command, int targetId, DeploymentState target, string skipReason = null, string targetLabel = null)
        {
            Command = command;
            TargetId = targetId;
            Target = target;
            TargetLabel = targetLabel ?? target.ToString();
            SkipReason = skipReason;
        }

        internal T Command { get; }
        internal int TargetId { get; }
        internal DeploymentState Target { get; }
        internal string TargetLabel { get; }
        /// <summary>
        /// Settable so ResolveConflicts can mark a step skipped after it was built.
        /// </summary>
        internal string SkipReason { get; set; }
    }

    internal static class PreviewPlanning
    {
        internal static bool IsActiveGroupToggle(PreviewDirection direction, DeploymentState current) =>
            direction == PreviewDirection.FollowGroup && current == DeploymentState.Extended;

        internal static bool ShouldActivateGroup(
            IEnumerable<(PreviewDirection Direction, DeploymentState Current, string Reason)> bindings)
        {
            // Only bindings without a skip reason vote. One already-extended follow-group binding
            // makes the whole group retract instead of extend.
            foreach (var binding in bindings)
                if (binding.Reason == null && IsActiveGroupToggle(binding.Direction, binding.Current))
                    return false;
            return true;
        }

        /// <summary>
        /// FollowGroup uses the group vote and Extend and Retract are fixed. Any other direction
        /// toggles from the current state: Extended goes to Retracted, while Retracted, Moving or
        /// Unavailable all go to Extended.
        /// </summary>
        internal static DeploymentState Target(PreviewDirection direction, DeploymentState current, bool activate) =>
            direction switch
            {
                PreviewDirection.FollowGroup => activate ? DeploymentState.Extended : DeploymentState.Retracted,
                PreviewDirection.Extend => DeploymentState.Extended,
                PreviewDirection.Retract => DeploymentState.Retracted,
                _ => current == DeploymentState.Extended ? DeploymentState.Retracted : DeploymentState.Extended
            };

        internal static bool IsEndpoint(DeploymentState state) =>
            state == DeploymentState.Extended || state == DeploymentState.Retracted;

        /// <summary>Skips all steps for a module when its actions request opposite states.</summary>
        internal static void ResolveConflicts<T>(IReadOnlyList<PreviewStep<T>> steps)
        {
            // Two passes are needed because a conflict found on a later step must also skip the
            // earlier steps for the same module. For example, module 7 with Extended, Extended,
            // Retracted has all three skipped, while module 8 with Extended, Extended keeps the
            // first and skips the second.
            var firstTargets = new Dictionary<int, DeploymentState>();
            var opposed = new HashSet<int>();
            foreach (var step in steps)
            {
                // Steps that are already skipped take no part in the conflict check.
                if (step.SkipReason != null)
                    continue;
                if (firstTargets.TryGetValue(step.TargetId, out var state))
                {
                    if (state != step.Target)
                        opposed.Add(step.TargetId);
                }
                else
                    firstTargets.Add(step.TargetId, step.Target);
            }
            var assigned = new HashSet<int>();
            foreach (var step in steps)
            {
                if (step.SkipReason != null)
                    continue;
                if (opposed.Contains(step.TargetId))
                    step.SkipReason = "Conflicting deployment targets for this module.";
                else if (!assigned.Add(step.TargetId))
                    step.SkipReason = "The same module and target are already planned.";
            }
        }
    }

    /// <summary>
    /// Mutable result of one step, filled in by Run or by the caller's attempt delegate.
    /// </summary>
    internal sealed class PreviewOutcome<T>
    {
        internal PreviewOutcome(PreviewStep<T> step) => Step = step;

        internal PreviewStep<T> Step { get; }
        internal bool Invoked { get; set; }
        internal PreviewStatus Status { get; private set; }
        internal string Reason { get; private set; }

        internal void Apply(DeploymentState current, string skipReason, Action invoke)
        {
            if (skipReason != null)
            {
                Finish(PreviewStatus.Skipped, skipReason);
                return;
            }
            // A module already in its target is reported as Already and is not invoked.
            if (current == Step.Target)
            {
                Finish(PreviewStatus.Already, Step.TargetLabel);
                return;
            }
            // Invoked is set before the call, so an invoke that throws still counts as invoked
            // while Run records the outcome as Failed.
            Invoked = true;
            invoke();
            // The command has only been started, so the status is Pending with a reason such as
            // 'Waiting for extended state.'; a later Finish call can replace it.
            Finish(PreviewStatus.Pending, "Waiting for " + Step.TargetLabel.ToLowerInvariant() + " state.");
        }

        internal void Finish(PreviewStatus status, string reason = null)
        {
            Status = status;
            Reason = reason;
        }
    }

    internal sealed class PreviewCounts
    {
        /// <summary>
        /// Indexed by each status's integer value, so a status value outside 0 to 5 would throw.
        /// </summary>
        private readonly int[] counts = new int[6];
        internal int Assigned { get; private set; }
        internal int Invoked { get; private set; }
        internal int this[PreviewStatus status] => counts[(int)status];

        internal static PreviewCounts Read<T>(IEnumerable<PreviewOutcome<T>> outcomes)
        {
            var counts = new PreviewCounts();
            foreach (var outcome in outcomes)
            {
                // Assigned counts every outcome, skipped ones included.
                counts.Assigned++;
                if (outcome.Invoked)
                    counts.Invoked++;
                counts.counts[(int)outcome.Status]++;
            }
            return counts;
        }

        internal string LogSummary =>
            $"{Assigned} assigned, {Invoked} invoked, {this[PreviewStatus.Changed]} changed, " +
            $"{this[PreviewStatus.Already]} already in target, {this[PreviewStatus.Skipped]} skipped, " +
            $"{this[PreviewStatus.Failed]} failed, {this[PreviewStatus.Unknown]} unknown, " +
            $"{this[PreviewStatus.Pending]} pending";
    }

    internal static class PreviewExecution
    {
        internal static List<PreviewOutcome<T>> Run<T>(
            IReadOnlyList<PreviewStep<T>> steps,
            Func<string> blocked,
            Action<PreviewOutcome<T>> attempt,
            Action<PreviewStep<T>, Exception> log)
        {
            // One outcome per step, in step order, including skipped steps.
            var outcomes = new List<PreviewOutcome<T>>(steps.Count);
            string runtimeBlock = null;
            foreach (var step in steps)
            {
                var outcome = new PreviewOutcome<T>(step);
                outcomes.Add(outcome);
                if (step.SkipReason != null)
                {
                    outcome.Finish(PreviewStatus.Skipped, step.SkipReason);
                    continue;
                }
                try
                {
                    // The blocked check is called lazily and only until it returns a reason; from
                    // then on that reason skips every remaining step without calling it again. It
                    // runs inside try, so an exception from it is handled like a failed attempt.
                    runtimeBlock ??= blocked();
                    if (runtimeBlock != null)
                    {
                        outcome.Finish(PreviewStatus.Skipped, runtimeBlock);
                        continue;
                    }
                    attempt(outcome);
                }
                catch (Exception error)
                {
                    log(step, error);
                    outcome.Finish(PreviewStatus.Failed, error.GetType().Name + ". See KSP.log.");
                    // Type-load, missing-member and bad-image errors stop every later step from
                    // being attempted. These include the MissingMethodException thrown by
                    // CurvedSolarPanelAdapter.Invoke, which derives from MissingMemberException.
                    // Other exceptions fail only their own step.
                    if (error is TypeLoadException or MissingMemberException or BadImageFormatException)
                        runtimeBlock = "Stopped after a runtime compatibility error.";
                }
            }
            return outcomes;
        }

        internal static string Summary<T>(IReadOnlyCollection<PreviewOutcome<T>> outcomes) =>
            PreviewCounts.Read(outcomes).LogSummary;
    }
}
