/*
 * ActionDetail is a mutable record of one action's display text, outcome and direction choice,
 * identified by its address. EditorReport is an immutable set of title, totals and outcomes text.
 */
using System;

namespace VABActionGroups
{
	internal sealed class ActionDetail
	{
		internal ActionAddress Address;
		internal string Part;
		internal string Action;
		internal string Module;
		internal string Description;
		internal string Outcome;
		internal bool DirectionChoice;
		internal PreviewDirection Direction;
	}
	internal sealed class EditorReport
	{
		internal EditorReport(string title, string totals, string outcomes)
		{
			Title = title;
			Totals = totals;
			Outcomes = outcomes;
		}
		internal string Title { get; }
		internal string Totals { get; }
		internal string Outcomes { get; }
	}
}
