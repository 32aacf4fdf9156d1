/*
 * Checks modules from two other mods, matching each by full type name and by assembly name. For an
 * Interstellar radiator it finds the one stock deployable-radiator module on the same part that
 * can act for it. When it refuses, it explains why through an out reason. For a Kerbalism process
 * it confirms that the process toggles the reactor resource on its own and reads its running state
 * as a deployment state.
 */
using System;
using System.Reflection;

namespace VABActionGroups {
    internal static class InterstellarRadiatorAdapter {
        internal static bool IsModule(Type type) {
            return type?.FullName == CompatibilityRules.InterstellarRadiatorType
                && type.Assembly.GetName().Name == "Interstellar";
        }

        /// <summary>
        /// Returns null with a reason unless the radiator is deployable and exactly one exact-type
        /// ModuleDeployableRadiator sits on the same part.
        /// </summary>
        internal static ModuleDeployableRadiator FindDeploymentModule(PartModule module,
            out string reason) {
            // A missing field, or a value that is not a bool, counts as not deployable.
            object deployable = module.Fields["isDeployable"]?.GetValue(module);
            if (!(deployable is bool) || !(bool)deployable) {
                reason = "This Interstellar radiator is configured as fixed.";
                return null;
            }
            string animation = module.Fields["animName"]?.GetValue(module) as string;
            if (animation == null || animation.Length != 0) {
                reason = "This Interstellar radiator has an unverified deployment animation.";
                return null;
            }
            ModuleDeployableRadiator result = null;
            foreach (PartModule candidate in module.part.Modules) {
                var radiator = candidate as ModuleDeployableRadiator;
                if (radiator == null) continue;
                // Refuses a second match, a subclass of the stock type, or a module belonging to
                // another part.
                if (result != null || radiator.GetType() != typeof(ModuleDeployableRadiator)
                    || radiator.part != module.part) {
                    reason = "The Interstellar binding needs one unambiguous stock deployment module.";
                    return null;
                }
                result = radiator;
            }
            reason = result == null ? "No stock radiator deployment module is present on this part." : null;
            return result;
        }
    }

    internal static class KerbalismReactorAdapter {
        const string ReactorResource = "_Nukereactor";
        internal static bool IsModule(Type type) {
            return (type?.FullName == CompatibilityRules.KerbalismProcessType
                || type?.FullName == CompatibilityRules.KerbalismSystemHeatProcessType)
                && type.Assembly.GetName().Name == "Kerbalism";
        }

        /// <summary>
        /// Returns null when the process is usable, or otherwise a message for the refusal.
        /// </summary>
        internal static string CheckProcess(PartModule module) {
            if (!UsesReactorResource(module)) return CompatibilityRules.NoVerifiedRoute;
            object toggle = module.Fields["toggle"]?.GetValue(module);
            // The process must read as toggleable, and it must read as not broken; a value that is
            // not a bool fails either check.
            if (!(toggle is bool) || !(bool)toggle) return "The fission process cannot be toggled.";
            object broken = module.Fields["broken"]?.GetValue(module);
            if (!(broken is bool) || (bool)broken) return "The fission process is broken or unavailable.";

            PartResource resource = module.part.Resources[ReactorResource];
            // The reactor resource must exist with its info, be hidden, and have zero density.
            if (resource?.info == null || resource.info.isVisible || resource.info.density != 0.0)
                return "Kerbalism’s fission process setting is unavailable.";
            // Any other Kerbalism process module on the part using the same resource makes the
            // route ambiguous, so it is refused.
            foreach (PartModule sibling in module.part.Modules) {
                if (sibling != null && sibling != module && IsModule(sibling.GetType())
                    && UsesReactorResource(sibling))
                    return "Multiple Kerbalism controllers share the same fission process on this part.";
            }
            return null;
        }

        internal static DeploymentState ReadState(PartModule module) {
            PartResource resource = module.part.Resources[ReactorResource];
            object running = module.Fields["running"]?.GetValue(module);
            // Unavailable when the resource is missing, the running value is not a bool, or the
            // resource's flowState disagrees with it.
            if (resource == null || !(running is bool) || resource.flowState != (bool)running)
                return DeploymentState.Unavailable;
            return (bool)running ? DeploymentState.Extended : DeploymentState.Retracted;
        }

        static bool UsesReactorResource(PartModule module) {
            // A value that is not a string gives null and so never matches.
            return module.Fields["resource"]?.GetValue(module) as string == ReactorResource;
        }
    }
}
