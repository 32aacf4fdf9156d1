/*
 * Decides whether an assigned action-group binding can be previewed in the editor, reads the
 * current deployment state of its module, checks that a route to the target state is usable, and
 * then performs the change. Classify turns the module's type, flags and the rules object into a
 * CompatibilityRule, and ResolvePreviewModule picks the module to operate on. ReadState maps
 * several stock and adapter-handled module types onto DeploymentState. CheckRoute rejects unusable
 * cases with a reason and finds the matching editor event, and Invoke applies the change along the
 * rule's route. Reason strings are null on success and user-facing text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VABActionGroups
{
    internal static class EditorAdapters
    {
        /// <summary>
        /// DenialReason returns this for engine, RCS, decoupler, docking, parachute, jettison,
        /// converter, harvester and generator modules, and the text is passed into rules.Resolve.
        /// </summary>
        internal const string FlightOnlyReason = "Flight-only propulsion, separation, parachute or resource system.";

        /// <summary>
        /// Returns the rule to preview the binding with, or null. The type check, denial reason,
        /// action flags, enabled state and ambiguity are all handed to rules.Resolve, which sets
        /// reason.
        /// </summary>
        internal static CompatibilityRule Classify(ActionBinding binding, CompatibilityRules rules,
            out string reason)
        {
            var type = binding.Module == null
                ? null
                : binding.Module.GetType();
            // A type is verified when it comes from PartModule's assembly or is recognised by one
            // of the three adapters. The two named types count only when loaded from the named
            // assembly, because && binds tighter than ||, so a same-named class from elsewhere is
            // not verified.
            bool verifiedType = type != null &&
                (type.Assembly == typeof(PartModule).Assembly ||
                 CurvedSolarPanelAdapter.IsModule(type) ||
                 InterstellarRadiatorAdapter.IsModule(type) ||
                 KerbalismReactorAdapter.IsModule(type) ||
                 type.FullName == CompatibilityRules.DeployableReflectorType &&
                     type.Assembly.GetName().Name == "NearFutureExploration" ||
                 type.FullName == CompatibilityRules.AnimateGenericExtraType &&
                     type.Assembly.GetName().Name == "StagedAnimation");
            // A negative ModuleIndex skips the enabled check and is treated as enabled.
            bool moduleEnabled = binding.ModuleIndex < 0 || IsEnabled(binding.Module);
            var action = binding.Action;
            // The last flag is true when the action is not advanced or advanced tweakables are
            // switched on.
            var rule = rules.Resolve(binding.Key, verifiedType, DenialReason(binding.Module), action.active,
                action.activeEditor, moduleEnabled, !action.advancedTweakable ||
                GameSettings.ADVANCED_TWEAKABLES, binding.Ambiguous, out reason);
            // This is checked after Resolve so that a granted rule is still withdrawn while the
            // full-control-only tweakable lock is set. When Resolve already returned null, its own
            // reason is kept.
            if (rule != null && action.requireFullControl &&
                InputLockManager.IsLocked(ControlTypes.TWEAKABLES_FULLONLY))
            {
                reason = "Action requires full control.";
                return null;
            }
            return rule;
        }

        /// <summary>
        /// Null counts as disabled. Unity's isActiveAndEnabled and both module flags must all be
        /// true.
        /// </summary>
        private static bool IsEnabled(PartModule module)
        {
            return module != null && module.isActiveAndEnabled && module.isEnabled && module.moduleIsEnabled;
        }

        /// <summary>
        /// For the radiator adapter, the deployment module is looked up from the bound module. For
        /// the reactor adapter, the module is returned only if CheckProcess gives no reason. Any
        /// other module, including null, comes back unchanged with reason null.
        /// </summary>
        internal static PartModule ResolvePreviewModule(ActionBinding binding, out string reason)
        {
            var module = binding.Module;
            var type = module == null ? null : module.GetType();
            if (InterstellarRadiatorAdapter.IsModule(type))
                return InterstellarRadiatorAdapter.FindDeploymentModule(module, out reason);
            reason = KerbalismReactorAdapter.IsModule(type)
                ? KerbalismReactorAdapter.CheckProcess(module)
                : null;
            return reason == null ? module : null;
        }

        /// <summary>
        /// The is tests also match subclasses of these stock types.
        /// </summary>
        private static string DenialReason(PartModule module)
        {
            return module is ModuleEngines || module is ModuleRCS || module is ModuleDecouple ||
                module is ModuleAnchoredDecoupler || module is ModuleDockingNode ||
                module is ModuleParachute || module is ModuleJettison ||
                module is ModuleResourceConverter || module is ModuleResourceHarvester ||
                module is ModuleGenerator ? FlightOnlyReason : null;
        }

        /// <summary>
        /// Maps a module to a DeploymentState. Any case not matched below falls through to
        /// Unavailable, for example a ModuleDeployablePart in a state other than the four listed,
        /// or a wheel whose position is not at its state's endpoint.
        /// </summary>
        internal static DeploymentState ReadState(PartModule module)
        {
            var animation = module as ModuleAnimateGeneric;
            if (animation != null)
            {
                if (animation.GetAnimation() == null || animation.GetState() == null)
                    return DeploymentState.Unavailable;
                if (animation.aniState == ModuleAnimateGeneric.animationStates.MOVING ||
                    animation.IsMoving())
                    return DeploymentState.Moving;
                // Progress within 0.001 of 0 with animSwitch set reads as retracted, and within
                // 0.001 of 1 with animSwitch clear reads as extended. A stopped animation at
                // Progress 0.5 matches neither and ends as Unavailable.
                if (Mathf.Abs(animation.Progress) <= 0.001f && animation.animSwitch)
                    return DeploymentState.Retracted;
                if (Mathf.Abs(animation.Progress - 1f) <= 0.001f && !animation.animSwitch)
                    return DeploymentState.Extended;
            }
            else
            {
                var deployable = module as ModuleDeployablePart;
                if (deployable != null)
                {
                    if (deployable.deployState == ModuleDeployablePart.DeployState.RETRACTED)
                        return DeploymentState.Retracted;
                    if (deployable.deployState == ModuleDeployablePart.DeployState.EXTENDED)
                        return DeploymentState.Extended;
                    if (deployable.deployState == ModuleDeployablePart.DeployState.EXTENDING ||
                        deployable.deployState == ModuleDeployablePart.DeployState.RETRACTING)
                        return DeploymentState.Moving;
                }
                else
                {
                    var wheel = module as ModuleWheels.ModuleWheelDeployment;
                    if (wheel != null)
                    {
                        // The wheel's state machine must have started before its current state can
                        // be compared with the module's state objects.
                        if (wheel.fsm == null || !wheel.fsm.Started)
                            return DeploymentState.Unavailable;
                        var state = wheel.fsm.CurrentState;
                        if (state == null)
                            return DeploymentState.Unavailable;
                        if (state == wheel.st_deploying || state == wheel.st_retracting)
                            return DeploymentState.Moving;
                        if (state == wheel.st_deployed &&
                            Mathf.Approximately(wheel.position, wheel.deployedPosition))
                            return DeploymentState.Extended;
                        if (state == wheel.st_retracted &&
                            Mathf.Approximately(wheel.position, wheel.retractedPosition))
                            return DeploymentState.Retracted;
                    }
                    else
                    {
                        var light = module as ModuleLight;
                        if (light != null)
                            return light.isOn ? DeploymentState.Extended : DeploymentState.Retracted;
                        var color = module as ModuleColorChanger;
                        if (color != null)
                        {
                            // CurrentRateState is compared with 1 when animState is on and with 0
                            // when it is off. For example, animState on with a rate of 0.4 reads
                            // as Moving.
                            float animatedState = color.animState ? 1f : 0f;
                            if (!Mathf.Approximately(color.CurrentRateState, animatedState))
                                return DeploymentState.Moving;
                            return color.animState ? DeploymentState.Extended : DeploymentState.Retracted;
                        }
                        var aero = module as ModuleAeroSurface;
                        if (aero != null)
                            return aero.deploy ? DeploymentState.Extended : DeploymentState.Retracted;
                        if (module != null &&
                            CurvedSolarPanelAdapter.IsModule(module.GetType()))
                            return CurvedSolarPanelAdapter.ReadState(module);
                        if (module != null && KerbalismReactorAdapter.IsModule(module.GetType()))
                            return KerbalismReactorAdapter.ReadState(module);
                    }
                }
            }
            return DeploymentState.Unavailable;
        }

        /// <summary>
        /// Returns null when the module can be moved from current to target, otherwise a
        /// user-facing reason. On success editorEvent holds the event to fire, except on the direct
        /// airbrake path, where it stays null. The generic checks run first: the binding is live,
        /// the part is not moving, and it is at a stable endpoint.
        /// </summary>
        internal static string CheckRoute(ActionBinding binding, PartModule module,
            CompatibilityRule rule, DeploymentState current, DeploymentState target, out BaseEvent editorEvent)
        {
            editorEvent = null;
            if (!binding.IsLive()) return "Assigned action no longer belongs to the live part.";
            if (current == DeploymentState.Moving) return "Animation is already moving.";
            if (!PreviewPlanning.IsEndpoint(current)) return "A stable part state is unavailable.";

            var animation = module as ModuleAnimateGeneric;
            if (animation != null)
            {
                if (!animation.allowManualControl || !animation.actionAvailable ||
                    !animation.eventAvailableEditor || animation.animationIsDisabled ||
                    animation.AnimationIsDisabledByVariant)
                    return "Manual animation is unavailable for this part.";
                // Any one of these restrictions rejects the route, even when the event itself is
                // available.
                if (animation.isOneShot || animation.disableAfterPlaying || animation.CrewCapacity > 0 ||
                    animation.allowDeployLimit || !string.IsNullOrEmpty(animation.restrictedNode))
                    return "Animation uses a one-shot, crew, attachment or deployment-limit restriction.";
                if (SharesAnimation(animation))
                    return "Another module uses the same clip or is moving on the same animation layer.";
                // The event must be active here, whereas the deployable and curved-panel paths
                // below relax that when the part already sits at the target.
                editorEvent = FindAvailableEvent(animation, rule.EventName, true);
            }
            else
            {
                var deployable = module as ModuleDeployablePart;
                if (deployable != null)
                {
                    if (!IsEnabled(deployable))
                        return "The deployment module is disabled.";
                    if (!deployable.useAnimation || deployable.OnMoving == null || deployable.OnStop == null)
                        return "The part has no initialized deploy animation.";
                    // The event name follows the target. When current already equals target the
                    // event need not be active, and the route is accepted as long as the event
                    // exists and passes the other checks.
                    string eventName = target == DeploymentState.Extended ? "Extend" : "Retract";
                    editorEvent = FindAvailableEvent(deployable, eventName, current != target);
                }
                else if (module != null && CurvedSolarPanelAdapter.IsModule(module.GetType()))
                {
                    if (!CurvedSolarPanelAdapter.HasCommand(module, target))
                        return "The curved panel's local deployment command is unavailable.";
                    string eventName = target == DeploymentState.Extended
                        ? "DeployPanels"
                        : "RetractPanels";
                    editorEvent = FindAvailableEvent(module, eventName, current != target);
                }
                else
                {
                    var wheel = module as ModuleWheels.ModuleWheelDeployment;
                    if (wheel != null)
                    {
                        if (!HasStockWheelBase(wheel) || wheel.on_deploy == null ||
                            wheel.on_retract == null)
                            return "The stock wheel deployment mechanism is unavailable.";
                        // Checked after the base module, so a wheel with a valid base is still
                        // rejected if any linked module is not a plain ModuleLight.
                        if (!HasVerifiedWheelLinks(wheel))
                            return "Wheel deployment controls an unverified linked module.";
                        editorEvent = FindAvailableEvent(wheel, rule.EventName, true);
                    }
                    else
                    {
                        var light = module as ModuleLight;
                        if (light != null)
                        {
                            // A set uiWriteLock rejects the route even though the light's event
                            // may still be visible.
                            if (light.lights == null || light.uiWriteLock)
                                return "The light is uninitialized or controlled by another module.";
                            editorEvent = FindAvailableEvent(light, rule.EventName, true);
                        }
                        else
                        {
                            var colorChanger = module as ModuleColorChanger;
                            if (colorChanger != null)
                            {
                                if (!colorChanger.toggleInEditor || colorChanger.part.frozen)
                                    return "The part's color control is unavailable in the editor.";
                                // When useRate is set, animRate must be positive and finite. NaN
                                // fails both comparisons and is rejected as well.
                                if (colorChanger.useRate && !(colorChanger.animRate > 0f &&
                                    colorChanger.animRate < float.PositiveInfinity))
                                    return "The part's color animation rate is invalid.";
                                if (!HasActiveColorTarget(colorChanger))
                                    return "The part has no initialized color target for this action.";
                                editorEvent = FindAvailableEvent(colorChanger, rule.EventName, true);
                            }
                            else if (module != null &&
                                KerbalismReactorAdapter.IsModule(module.GetType()))
                            {
                                editorEvent = FindAvailableEvent(module, rule.EventName, true);
                            }
                            else
                            {
                                var airbrake = module as ModuleAeroSurface;
                                // An airbrake on any route other than Direct falls through to the
                                // final check with editorEvent null, so it is rejected there.
                                if (airbrake != null && rule.Route == PreviewRoute.Direct)
                                {
                                    if (string.IsNullOrEmpty(airbrake.transformName) ||
                                        airbrake.part.FindModelTransform(airbrake.transformName) == null)
                                        return "The airbrake's moving model is unavailable.";
                                    return null;
                                }
                            }
                        }
                    }
                }
            }
            // This is also reached for any module type not handled above, including null.
            return editorEvent == null ? "The corresponding editor event is inactive, hidden or ambiguous." : null;
        }

        /// <summary>
        /// Applies a change that CheckRoute approved. The EditorEvent route needs the non-null
        /// event found there. The Direct route invokes the bound action itself with the group.
        /// Other routes call module-specific methods.
        /// </summary>
        internal static void Invoke(ActionBinding binding, PartModule module, CompatibilityRule rule,
            BaseEvent editorEvent, DeploymentState target, KSPActionGroup group)
        {
            if (rule.Route == PreviewRoute.EditorEvent)
            {
                editorEvent.Invoke();
                return;
            }
            bool extend = target == DeploymentState.Extended;
            var activation = extend ? KSPActionType.Activate : KSPActionType.Deactivate;
            if (rule.Route == PreviewRoute.Direct)
            {
                // A Toggle direction sends Toggle. Otherwise Activate is sent for Extended and
                // Deactivate for any other target.
                var type = rule.Direction == PreviewDirection.Toggle
                    ? KSPActionType.Toggle : activation;
                binding.Action.Invoke(new KSPActionParam(group, type));
            }
            else if (module is ModuleDeployablePart)
            {
                ((ModuleDeployablePart)module).ControlPanelsWithoutUsingSymmetry(activation);
            }
            else if (module != null && CurvedSolarPanelAdapter.IsModule(module.GetType()))
            {
                CurvedSolarPanelAdapter.Invoke(module, target);
            }
            else if (module is ModuleWheels.ModuleWheelDeployment)
            {
                ((ModuleWheels.ModuleWheelDeployment)module).ActionToggle(activation);
            }
            else if (module is ModuleLight)
            {
                ((ModuleLight)module).SetLightState(extend, false);
            }
            else
            {
                // Reached, for example, by a ModuleAnimateGeneric, colour changer or reactor
                // module on a route other than EditorEvent or Direct.
                throw new InvalidOperationException("Missing editor adapter for " + binding.Key);
            }
        }

        /// <summary>
        /// A baseModuleIndex of -1 means the ModuleWheelBase is looked up on the same GameObject.
        /// Otherwise the index must fall inside the part's module list. The exact type must be
        /// ModuleWheelBase, not a subclass.
        /// </summary>
        private static bool HasStockWheelBase(ModuleWheels.ModuleWheelDeployment wheel)
        {
            int index = wheel.baseModuleIndex;
            var baseModule = index == -1 ? (PartModule)wheel.GetComponent<ModuleWheelBase>() :
                index >= 0 && index < wheel.part.Modules.Count ? wheel.part.Modules[index] : null;
            return baseModule != null && baseModule.GetType() == typeof(ModuleWheelBase);
        }

        /// <summary>
        /// With no index list, the wheel has no linked modules to verify. Each listed index must be
        /// in range and point at a module whose exact type is ModuleLight, and a single bad entry
        /// rejects the wheel.
        /// </summary>
        private static bool HasVerifiedWheelLinks(ModuleWheels.ModuleWheelDeployment wheel)
        {
            if (wheel.slaveModuleIndices == null) return true;
            foreach (int index in wheel.slaveModuleIndices)
            {
                if (index < 0 || index >= wheel.part.Modules.Count) return false;
                var module = wheel.part.Modules[index];
                if (module == null || module.GetType() != typeof(ModuleLight)) return false;
            }
            return true;
        }

        /// <summary>
        /// Only other ModuleAnimateGeneric modules returning the same Animation component are
        /// compared. A conflict is the same clip name, or the same layer while ReadState reports
        /// the other module as Moving.
        /// </summary>
        private static bool SharesAnimation(ModuleAnimateGeneric animation)
        {
            var clip = animation.GetAnimation();
            foreach (PartModule module in animation.part.Modules)
            {
                var other = module as ModuleAnimateGeneric;
                if (other == null || other == animation || other.GetAnimation() != clip) continue;
                if (other.animationName == animation.animationName ||
                    other.layer == animation.layer && ReadState(other) == DeploymentState.Moving)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The renderer list is read by reflection. A missing field or a value that is not a
        /// List&lt;Renderer&gt; means no target. Otherwise it succeeds on the first enabled, active
        /// renderer with a shared material that has the shader property.
        /// </summary>
        private static bool HasActiveColorTarget(ModuleColorChanger colorChanger)
        {
            if (string.IsNullOrEmpty(colorChanger.shaderProperty) ||
                !(ColorChangerRenderers?.GetValue(colorChanger) is List<Renderer> renderers))
                return false;
            foreach (var renderer in renderers)
            {
                if (renderer == null || !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy) continue;
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null &&
                        material.HasProperty(colorChanger.shaderPropertyInt))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no event has this name or when two or more do, so duplicates never
        /// pick one arbitrarily. The single match must belong to this module's event list, be shown
        /// in the editor, be active if mustBeActive, not be disabled by a variant, and pass the
        /// advanced-tweakable and full-control lock checks.
        /// </summary>
        private static BaseEvent FindAvailableEvent(PartModule module, string name, bool mustBeActive)
        {
            BaseEvent result = null;
            foreach (BaseEvent candidate in module.Events)
            {
                if (candidate == null || candidate.name != name) continue;
                if (result != null) return null;
                result = candidate;
            }
            return result != null && result.listParent == module.Events && result.guiActiveEditor &&
                (!mustBeActive || result.active) && !result.EventIsDisabledByVariant &&
                (!result.advancedTweakable || GameSettings.ADVANCED_TWEAKABLES) &&
                (!result.requireFullControl ||
                 !InputLockManager.IsLocked(ControlTypes.TWEAKABLES_FULLONLY)) ? result : null;
        }

        /// <summary>
        /// This is null if the field is not found, and HasActiveColorTarget's ?. then returns
        /// false.
        /// </summary>
        private static readonly FieldInfo ColorChangerRenderers =
            typeof(ModuleColorChanger).GetField("renderers",
                BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
