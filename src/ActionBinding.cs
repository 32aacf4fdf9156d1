/*
 * Captures one action found on an editor part, together with the part and module positions it was
 * read from, its default, set and effective group masks, an address and a key. IsLive later checks
 * that the same part, module slot and action object still belong together. IsAssigned re-reads the
 * action's live masks for a set, so execution can confirm the assignment the plan was built on.
 */
namespace VABActionGroups
{
	internal sealed class ActionBinding
	{
		internal ActionBinding(
			Part part, int partIndex, PartModule module, int moduleIndex, BaseAction action,
			KSPActionGroup setMask, KSPActionGroup effective, bool ambiguous)
		{
			Part = part;
			PartIndex = partIndex;
			Module = module;
			ModuleIndex = moduleIndex;
			Action = action;
			// DefaultMask is read from the action here, while SetMask and EffectiveMask come from
			// the caller.
			DefaultMask = action.actionGroup;
			SetMask = setMask;
			EffectiveMask = effective;
			Ambiguous = ambiguous;
			// Part-level actions have no module, so the owner ID repeats the part's instance ID
			// and the key uses the type name "Part".
			var partId = part.GetInstanceID();
			Address = new ActionAddress(
				partId,
				module != null ? module.GetInstanceID() : partId,
				action.name);
			Key = new ActionKey(module != null ? module.GetType().FullName : "Part", action.name);
		}
		internal Part Part { get; }
		internal int PartIndex { get; }
		internal PartModule Module { get; }
		internal int ModuleIndex { get; }
		internal BaseAction Action { get; }
		internal ActionAddress Address { get; }
		internal ActionKey Key { get; }
		internal KSPActionGroup DefaultMask { get; }
		internal KSPActionGroup SetMask { get; }
		internal KSPActionGroup EffectiveMask { get; }
		internal bool Ambiguous { get; }
		internal string PartTitle => Part.partInfo?.title ?? Part.partName;
		internal string ActionTitle =>
			string.IsNullOrEmpty(Action.guiName) ? Key.Name : Action.guiName;
		internal string LogIdentity =>
			$"part #{PartIndex + 1} ({Address.PartId}), module #{ModuleIndex + 1}, {Key}";
		internal bool IsLive()
		{
			if (Part == null)
				return false;
			// A negative ModuleIndex marks a part-level action (EditorCraft.Read passes -1), which
			// is live only while it is still in the part's own action list.
			if (ModuleIndex < 0)
				return Action.listParent == Part.Actions && Part.Actions.Contains(Action);
			// A module action must still sit at the same index, belong to this part, and be listed
			// by that module.
			return Module != null && ModuleIndex < Part.Modules.Count &&
				Part.Modules[ModuleIndex] == Module && Module.part == Part &&
				Action.listParent == Module.Actions && Module.Actions.Contains(Action);
		}
		// Requires the live set count and live default-editor flag to match the plan.
		internal bool IsAssigned(ShipConstruct ship, int set, KSPActionGroup group)
		{
			if (set >= EditorCraft.SetCount(ship))
				return false;
			// Set 0, or a set beyond the action's overrideGroups array, contributes no set mask.
			var setMask = set > 0 && set <= (Action.overrideGroups?.Length ?? 0) ?
				Action.GetActionGroup(set) : KSPActionGroup.None;
			return (ActionSelection.EffectiveMask(
				(int)Action.actionGroup, (int)setMask,
				set, EditorCraft.OverridesDefault(ship, set)) & (int)group) != 0;
		}
	}
}
