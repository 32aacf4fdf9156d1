/*
 * Reads the current VAB or SPH craft for the action-group preview. Current yields the editor ship
 * only in the editor scene. BlockingReason returns a user-facing message while the editor is busy,
 * input-locked, showing a dialog or editing a text field, and returns null when preparation may
 * proceed. SetCount, SetName and OverridesDefault describe the action sets. Read walks each
 * distinct part and its modules and builds an ActionBinding for every action whose effective mask,
 * for the chosen set, touches a group in Groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VABActionGroups
{
	internal static class EditorCraft
	{
		internal const string WindowLock = "VABActionGroups.Window";
		internal const ControlTypes WindowControls = (ControlTypes)57040923788288UL;
		internal static readonly KSPActionGroup[] Groups =
		{
			KSPActionGroup.Stage, KSPActionGroup.Gear, KSPActionGroup.Light,
			KSPActionGroup.RCS, KSPActionGroup.SAS, KSPActionGroup.Brakes, KSPActionGroup.Abort,
			KSPActionGroup.Custom01, KSPActionGroup.Custom02, KSPActionGroup.Custom03,
			KSPActionGroup.Custom04, KSPActionGroup.Custom05, KSPActionGroup.Custom06,
			KSPActionGroup.Custom07, KSPActionGroup.Custom08, KSPActionGroup.Custom09,
			KSPActionGroup.Custom10
		};
		/// <summary>
		/// GroupMask is the union of all seventeen groups, and Read drops actions whose effective
		/// mask has none of these bits.
		/// </summary>
		private static readonly KSPActionGroup GroupMask =
			Groups.Aggregate(KSPActionGroup.None, (mask, group) => mask | group);
		private const ControlTypes ExecutionLocks = (ControlTypes)6919781033613328384UL;
		internal static string GroupName(int index)
		{
			// For example, Groups[7] is Custom01, which becomes "Custom 01", while names such as
			// "Gear" pass unchanged.
			var group = Groups[index].ToString();
			return group.StartsWith("Custom", StringComparison.Ordinal)
				? group.Insert("Custom".Length, " ") : group;
		}
		internal static ShipConstruct Current =>
			HighLogic.LoadedScene == GameScenes.EDITOR && HighLogic.LoadedSceneIsEditor &&
				EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
		// States and focus are read live, so an open window never vetoes preparation.
		internal static string BlockingReason()
		{
			var ship = Current;
			if (ship?.parts == null || ship.parts.Count == 0 || ship.parts[0] == null)
				return "Add a craft in the VAB or SPH.";
			if (EditorLogic.fetch.currentStateName != "st_idle")
				return "Finish the current editor tool or part placement.";
			// Only bits inside ExecutionLocks count. The window's own lock is ignored, and two
			// named editor locks each have one further bit cleared before the test.
			foreach (var lockEntry in InputLockManager.lockStack)
			{
				if (lockEntry.Key == WindowLock)
					continue;
				var controls = (ControlTypes)(lockEntry.Value & (ulong)ExecutionLocks);
				if (lockEntry.Key == "Editor_outOfPartMode")
					controls &= ~(ControlTypes)137438953472UL;
				if (lockEntry.Key == "EditorActionGroups_CameraLock")
					controls &= ~(ControlTypes)2251799813685248UL;
				if (controls != ControlTypes.None)
					return "The editor is input-locked (" + lockEntry.Key + ").";
			}
			if (PopupDialog.CheckForOpenDialogs())
				return "Close the active editor dialog.";
			// Focus in Unity UI input fields is checked alongside the editor's own text-field
			// focus.
			var selected = EventSystem.current != null ?
				EventSystem.current.currentSelectedGameObject : null;
			if (EditorLogic.fetch.AnyTextFieldHasFocus() ||
				(selected != null && selected.GetComponent<InputField>()?.isFocused == true))
				return "Finish editing the focused text field.";
			return null;
		}
		/// <summary>
		/// Without additional action groups only the default set exists; otherwise each
		/// OverrideDefault entry adds a set, so two entries give 3 sets.
		/// </summary>
		internal static int SetCount(ShipConstruct ship) =>
			GameSettings.ADDITIONAL_ACTION_GROUPS ? 1 + (ship?.OverrideDefault?.Length ?? 0) : 1;
		internal static string SetName(ShipConstruct ship, int set)
		{
			if (set == 0)
				return "Default";
			// Set n reads name n-1, and a missing or blank name yields "Action Set n"; for
			// example, set 2 with only one name gives "Action Set 2".
			var name = ship.OverrideGroupNames?.ElementAtOrDefault(set - 1);
			return !string.IsNullOrWhiteSpace(name) ? name : "Action Set " + set;
		}
		/// <summary>
		/// Set 0 never overrides, and higher sets index OverrideDefault at set-1, so set must stay
		/// below SetCount.
		/// </summary>
		internal static bool OverridesDefault(ShipConstruct ship, int set) =>
			set > 0 && ship.OverrideDefault[set - 1];
		internal static List<ActionBinding> Read(ShipConstruct ship, int set)
		{
			var bindings = new List<ActionBinding>();
			if (ship?.parts == null)
				return bindings;
			var overrideDefault = OverridesDefault(ship, set);
			// A part listed twice is skipped, but partIndex still counts every slot, so indices
			// match ship.parts.
			var seenParts = new HashSet<Part>();
			for (var partIndex = 0; partIndex < ship.parts.Count; partIndex++)
			{
				var part = ship.parts[partIndex];
				if (part == null || !seenParts.Add(part))
					continue;
				// Part-level actions are read with module index -1, which ActionBinding.IsLive
				// treats as a part action.
				ReadActions(part.Actions, part, partIndex, null, -1, set, overrideDefault, bindings);
				for (var moduleIndex = 0; moduleIndex < part.Modules.Count; moduleIndex++)
				{
					var module = part.Modules[moduleIndex];
					if (module != null)
						ReadActions(
							module.Actions, part, partIndex, module, moduleIndex,
							set, overrideDefault, bindings);
				}
			}
			return bindings;
		}
		private static void ReadActions(
			BaseActionList actions, Part part, int partIndex, PartModule module,
			int moduleIndex, int set, bool overrideDefault, List<ActionBinding> bindings)
		{
			if (actions == null)
				return;
			// The first pass collects distinct named actions and records names carried by more
			// than one action object in this list. The second pass emits bindings in list order,
			// and removing each action from seenActions lets every object produce at most one
			// binding. A duplicated name sets Ambiguous.
			var seenActions = new HashSet<BaseAction>();
			var actionEntries = new Dictionary<string, BaseAction>(StringComparer.Ordinal);
			var duplicateNames = new HashSet<string>(StringComparer.Ordinal);
			foreach (var action in actions)
			{
				if (action == null || string.IsNullOrEmpty(action.name) || !seenActions.Add(action))
					continue;
				if (actionEntries.ContainsKey(action.name))
					duplicateNames.Add(action.name);
				else
					actionEntries.Add(action.name, action);
			}
			foreach (var action in actions)
			{
				if (!seenActions.Remove(action))
					continue;
				// This uses the same set-mask rule as ActionBinding.IsAssigned, so planning and
				// execution agree.
				var setMask = set > 0 && set <= (action.overrideGroups?.Length ?? 0) ?
					action.GetActionGroup(set) : KSPActionGroup.None;
				var effective = ActionSelection.EffectiveMask(
					(int)action.actionGroup, (int)setMask, set, overrideDefault);
				if ((effective & (int)GroupMask) != 0)
					bindings.Add(new ActionBinding(
						part, partIndex, module, moduleIndex, action,
						setMask, (KSPActionGroup)effective,
						duplicateNames.Contains(action.name)));
			}
		}
	}
}
