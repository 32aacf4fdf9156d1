/*
 * Records the editor craft's part list and each part's parent at construction. IsCurrent can then
 * tell whether the same craft is still loaded, with the same parts in the same order and the same
 * parents.
 */
using System.Linq;

namespace VABActionGroups
{
	internal sealed class CraftSnapshot
	{
		private readonly Part[] parts;
		private readonly Part[] parents;
		internal CraftSnapshot(ShipConstruct ship)
		{
			Ship = ship;
			parts = ship.parts.ToArray();
			// Parents are copied so that a reattached part is detected even when the list order is
			// unchanged.
			parents = parts.Select(part => part != null ? part.parent : null).ToArray();
		}
		internal ShipConstruct Ship { get; }
		internal bool IsCurrent()
		{
			if (EditorCraft.Current != Ship || Ship.parts == null || Ship.parts.Count != parts.Length)
				return false;
			for (var i = 0; i < parts.Length; i++)
			{
				var part = parts[i];
				if (part == null || part != Ship.parts[i] || part.parent != parents[i])
					return false;
			}
			return true;
		}
	}
}
