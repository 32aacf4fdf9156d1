/*
 * Decides which preview route and direction the editor may use for each action key. It combines a
 * fixed built-in table with optional per-line overrides read from a text file. Parse checks each
 * override line against the built-in table and builds a CompatibilityRules holding those
 * overrides. Resolve then checks the caller's availability flags in priority order, honours a Skip
 * override, and otherwise falls back to the built-in rule. A key with no override uses its
 * built-in rule, so verified actions are on by default and only a Skip line turns one off. Resolve
 * reports every refusal as null plus a reason string.
 */
using System;
using System.Collections.Generic;

namespace VABActionGroups
{
    /// <summary>One action's public, documented adapter behavior.</summary>
    internal sealed class CompatibilityRule
    {
        internal CompatibilityRule(PreviewRoute route, PreviewDirection direction, string eventName = null)
        {
            Route = route;
            Direction = direction;
            EventName = eventName;
        }

        internal PreviewRoute Route { get; }
        internal PreviewDirection Direction { get; }
        internal string EventName { get; }
        /// <summary>
        /// Only the editor-event route lets an override pick the direction. Parse enforces the same
        /// rule by accepting a direction token only for keys whose built-in route is EditorEvent.
        /// </summary>
        internal bool AllowsDirectionChoice => Route == PreviewRoute.EditorEvent;
    }

    /// <summary>Default-on verified behavior, with an explicit DATA-file opt-out.</summary>
    internal sealed class CompatibilityRules
    {
        internal const string NoVerifiedRoute = "No verified editor route for this action.";
        internal const string CurvedSolarPanelType = "NearFutureSolar.ModuleCurvedSolarPanel";
        internal const string DeployableReflectorType = "NearFutureExploration.ModuleDeployableReflector";
        internal const string InterstellarRadiatorType = "FNPlugin.Wasteheat.FlatFNRadiator";
        internal const string AnimateGenericExtraType = "StagedAnimation.ModuleAnimateGenericExtra";
        internal const string KerbalismProcessType = "KERBALISM.ProcessController";
        internal const string KerbalismSystemHeatProcessType = "KERBALISM.ProcessControllerSystemHeat";
        /// <summary>
        /// Built once by CreateBuiltIns and shared by every instance. Parse also reads it to check
        /// that an override names a known action.
        /// </summary>
        private static readonly Dictionary<ActionKey, CompatibilityRule> BuiltIns = CreateBuiltIns();
        /// <summary>
        /// Maps a key to its override rule, or to null for a Skip line. A key absent here falls
        /// back to BuiltIns.
        /// </summary>
        private readonly Dictionary<ActionKey, CompatibilityRule> overrides;

        private static Dictionary<ActionKey, CompatibilityRule> CreateBuiltIns()
        {
            var builtIns = new Dictionary<ActionKey, CompatibilityRule>
            {
                { new ActionKey("ModuleAnimateGeneric", "ToggleAction"),
                    new CompatibilityRule(PreviewRoute.EditorEvent, PreviewDirection.Toggle, "Toggle") },
                { new ActionKey(AnimateGenericExtraType, "ToggleAction"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Toggle, "Toggle") },
                { new ActionKey(KerbalismProcessType, "Action"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Toggle, "Toggle") },
                { new ActionKey(KerbalismSystemHeatProcessType, "Action"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Toggle, "Toggle") },
                { new ActionKey(InterstellarRadiatorType, "DeployRadiatorAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Extend) },
                { new ActionKey(InterstellarRadiatorType, "RetractRadiatorAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Retract) },
                { new ActionKey(InterstellarRadiatorType, "ToggleRadiatorAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.FollowGroup) },
                { new ActionKey(CurvedSolarPanelType, "DeployPanelsAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Extend) },
                { new ActionKey(CurvedSolarPanelType, "RetractPanelsAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Retract) },
                { new ActionKey(CurvedSolarPanelType, "TogglePanelsAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Toggle) },
                { new ActionKey("ModuleWheels.ModuleWheelDeployment", "ActionToggle"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.FollowGroup, "EventToggle") },
                { new ActionKey("ModuleLight", "ToggleLightAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.FollowGroup, "ToggleLights") },
                { new ActionKey("ModuleLight", "LightOnAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Extend, "ToggleLights") },
                { new ActionKey("ModuleLight", "LightOffAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Retract, "ToggleLights") },
                { new ActionKey("ModuleColorChanger", "ToggleAction"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.FollowGroup, "ToggleEvent") },
                { new ActionKey("ModuleAeroSurface", "ActionToggleBrakes"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Toggle) },
                { new ActionKey("ModuleAeroSurface", "ActionExtend"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Extend) },
                { new ActionKey("ModuleAeroSurface", "ActionRetract"),
                    new CompatibilityRule(PreviewRoute.Direct, PreviewDirection.Retract) }
            };
            // Each of these five types gets the same three entries, adding fifteen keys.
            // Dictionary.Add throws on a key that is already present, so a type listed here cannot
            // also appear in the initializer above with one of these action names.
            foreach (var type in new[]
            {
                "ModuleDeployableSolarPanel",
                "ModuleDeployableRadiator",
                "ModuleDeployableAntenna",
                "ModuleDeployablePart",
                DeployableReflectorType
            })
            {
                builtIns.Add(new ActionKey(type, "ExtendAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Extend));
                builtIns.Add(new ActionKey(type, "RetractAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.Retract));
                // ExtendPanelsAction follows the group's vote rather than always extending.
                builtIns.Add(new ActionKey(type, "ExtendPanelsAction"),
                    new CompatibilityRule(PreviewRoute.Adapter, PreviewDirection.FollowGroup));
            }
            return builtIns;
        }

        /// <summary>
        /// The parameterless form has no overrides, so Resolve answers from BuiltIns alone.
        /// </summary>
        internal CompatibilityRules() : this(new Dictionary<ActionKey, CompatibilityRule>()) { }

        private CompatibilityRules(Dictionary<ActionKey, CompatibilityRule> overrides) => this.overrides = overrides;
        internal int OverrideCount => overrides.Count;

        internal CompatibilityRule Resolve(
            ActionKey key,
            bool verifiedType,
            string deniedReason,
            bool active,
            bool activeEditor,
            bool moduleEnabled,
            bool advancedVisible,
            bool ambiguous,
            out string reason)
        {
            // A denial supplied by the caller wins over every later check and is returned
            // unchanged.
            reason = deniedReason;
            if (reason != null)
                return null;
            // Only the first failing check, in this order, is reported. For example, a disabled
            // module whose action is also inactive reports that the module is disabled.
            if (ambiguous)
                reason = "Multiple action objects share this internal name on the same owner.";
            else if (!moduleEnabled)
                reason = "Module is disabled.";
            else if (!active || !activeEditor)
                reason = "Action is inactive or unavailable in the editor.";
            else if (!advancedVisible)
                reason = "Action requires Advanced Tweakables.";
            if (reason != null)
                return null;
            // TryGetValue leaves rule null when the key is absent, so a null rule after a hit can
            // only mean a Skip line. Skip is checked before verifiedType, so it is reported even
            // for an unverified module type.
            if (overrides.TryGetValue(key, out var rule) && rule == null)
            {
                reason = "Disabled in Compatibility.txt.";
                return null;
            }
            // An override that holds a rule is used as is; otherwise the built-in table supplies
            // the rule. An unverified type is refused even when a rule exists.
            if (!verifiedType || (rule == null && !BuiltIns.TryGetValue(key, out rule)))
            {
                reason = NoVerifiedRoute;
                return null;
            }
            return rule;
        }

        /// <summary>
        /// Each non-blank line reads as module type, action, route and, for editor events only, an
        /// event and a direction, with '#' starting a comment. Any bad line throws
        /// InvalidDataException naming its line, so a file either loads fully or not at all.
        /// </summary>
        internal static CompatibilityRules Parse(IEnumerable<string> lines)
        {
            var overrides = new Dictionary<ActionKey, CompatibilityRule>();
            // Counts every raw line, blank or comment-only lines included, so reported numbers
            // match the file.
            var number = 0;
            foreach (var raw in lines)
            {
                number++;
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                // A null separator array splits on any whitespace, and RemoveEmptyEntries folds
                // runs of spaces or tabs into one break.
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                    throw Invalid(number, "Expected a module type, action and route.");
                var key = new ActionKey(parts[0], parts[1]);
                // A second rule for the same key is an error even if it agrees with the first.
                if (overrides.ContainsKey(key))
                    throw Invalid(number, $"Duplicate rule for {key}.");
                // Skip with exactly three tokens disables any key, even one with no built-in rule.
                // Skip followed by more tokens falls through and fails the checks below.
                if (parts[2] == "Skip" && parts.Length == 3)
                {
                    overrides.Add(key, null);
                    continue;
                }
                if (!BuiltIns.TryGetValue(key, out var builtIn))
                    throw Invalid(number, "Only a verified route or Skip is allowed.");
                // Restating a non-editor-event built-in route, such as 'ModuleLight LightOnAction
                // Adapter', stores the built-in rule itself, so Resolve behaves as if the line
                // were absent.
                if (parts.Length == 3 && builtIn.Route != PreviewRoute.EditorEvent &&
                    parts[2] == builtIn.Route.ToString())
                {
                    overrides.Add(key, builtIn);
                    continue;
                }
                // Any other line must be a five-token EditorEvent rule whose event matches the
                // built-in one. For example, 'ModuleAnimateGeneric ToggleAction EditorEvent Toggle
                // Extend' keeps the route and event and sets the direction to Extend. FollowGroup
                // cannot be chosen here, and an EditorEvent key written with only three tokens is
                // rejected.
                if (parts[2] != "EditorEvent" || parts.Length != 5 || builtIn.Route != PreviewRoute.EditorEvent ||
                    parts[3] != builtIn.EventName || !TryParseDirection(parts[4], out var direction))
                    throw Invalid(number, "Expected the verified route and event, with Toggle, Extend or Retract.");
                overrides.Add(key, new CompatibilityRule(builtIn.Route, direction, builtIn.EventName));
            }
            return new CompatibilityRules(overrides);
        }

        private static bool TryParseDirection(string token, out PreviewDirection direction)
        {
            switch (token)
            {
                case "Toggle":
                    direction = PreviewDirection.Toggle;
                    return true;
                case "Extend":
                    direction = PreviewDirection.Extend;
                    return true;
                case "Retract":
                    direction = PreviewDirection.Retract;
                    return true;
                default:
                    // The language requires the out value to be set, but callers ignore it when
                    // false is returned.
                    direction = PreviewDirection.Toggle;
                    return false;
            }
        }

        private static System.IO.InvalidDataException Invalid(int line, string message) =>
            new System.IO.InvalidDataException($"Line {line}. {message}");
    }
}
