/*
 * Reads and drives the deployment of one specific curved solar panel module through reflection.
 * IsModule gates everything by full type name and assembly name. ReadState turns the module's
 * fields and private animation states into a DeploymentState. HasCommand and Invoke share
 * GetCommand, which finds a parameterless public Deploy or Retract method for an endpoint target,
 * so callers can test HasCommand before Invoke, which throws when no command exists.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace VABActionGroups
{
    /// <summary>The curved panel's verified, per-installation local commands.</summary>
    internal static class CurvedSolarPanelAdapter
    {
        /// <summary>
        /// Matching the assembly name as well keeps a same-named type from another assembly from
        /// being treated as this module.
        /// </summary>
        internal static bool IsModule(Type type) =>
            type?.FullName == CompatibilityRules.CurvedSolarPanelType &&
            type.Assembly.GetName().Name == "NearFutureSolar";

        // The module's state field and both serialized end states are documented; an
        // active animation is motion even if an external command has changed the fields.
        internal static DeploymentState ReadState(PartModule module)
        {
            var deployable = module.Fields["Deployable"]?.GetValue(module);
            // A missing field, a non-bool value or false all count as not deployable.
            if (!(deployable is bool enabled) || !enabled)
                return DeploymentState.Unavailable;
            var saved = module.Fields["SavedState"]?.GetValue(module) as string;
            var state = saved switch
            {
                "EXTENDED" => DeploymentState.Extended,
                "RETRACTED" => DeploymentState.Retracted,
                "EXTENDING" or "RETRACTING" => DeploymentState.Moving,
                _ => DeploymentState.Unavailable
            };
            // Only the two end states are checked against the animations; in-motion and
            // unrecognised saved states return directly.
            if (state == DeploymentState.Moving || state == DeploymentState.Unavailable)
                return state;
            // DeclaredOnly looks for the private field on the module's own type only, not on a
            // base class.
            var states = module.GetType()
                .GetField("deployStates", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                ?.GetValue(module) as UnityEngine.AnimationState[];
            if (states == null || states.Length == 0)
                return DeploymentState.Unavailable;
            var normalized = state == DeploymentState.Extended ? 1f : 0f;
            foreach (var animation in states)
            {
                if (animation == null || !animation.enabled)
                    return DeploymentState.Unavailable;
                // Every animation must sit within 0.001 of the end its saved state claims, so a
                // saved EXTENDED with normalizedTime 0.4 reports Moving. The negated <= also makes
                // a NaN time count as Moving.
                if (!(Mathf.Abs(animation.normalizedTime - normalized) <= 0.001f))
                    return DeploymentState.Moving;
            }
            return state;
        }

        internal static bool HasCommand(PartModule module, DeploymentState target) => GetCommand(module, target) != null;

        internal static void Invoke(PartModule module, DeploymentState target)
        {
            // GetCommand returns null for any other type or a non-endpoint target, which becomes a
            // MissingMethodException here. Otherwise the method runs as a delegate bound to this
            // module.
            var method = GetCommand(module, target) ??
                throw new MissingMethodException("The curved panel's local deployment command is unavailable.");
            ((Action)Delegate.CreateDelegate(typeof(Action), module, method)).Invoke();
        }

        private static MethodInfo GetCommand(PartModule module, DeploymentState target)
        {
            var type = module.GetType();
            if (!IsModule(type) || !PreviewPlanning.IsEndpoint(target))
                return null;
            var name = target == DeploymentState.Extended ? "Deploy" : "Retract";
            var method = type.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            // Only a void, non-generic, parameterless public method declared on the type itself
            // qualifies.
            return method != null && method.ReturnType == typeof(void) && !method.IsGenericMethod ? method : null;
        }
    }
}
