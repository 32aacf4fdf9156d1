/*
 * Holds what planning learned about one binding: the module whose deployment state is watched, the
 * matching compatibility rule, the chosen direction and the state read at planning time, which
 * EditorPreview later checks against live values.
 */
namespace VABActionGroups
{
	internal sealed class EditorCommand
	{
		internal EditorCommand(
			ActionBinding binding, PartModule previewModule, CompatibilityRule rule,
			PreviewDirection direction, DeploymentState initial)
		{
			Binding = binding;
			PreviewModule = previewModule;
			Rule = rule;
			Direction = direction;
			Initial = initial;
		}
		internal ActionBinding Binding { get; }
		internal PartModule PreviewModule { get; }
		internal CompatibilityRule Rule { get; }
		internal PreviewDirection Direction { get; }
		internal DeploymentState Initial { get; }
	}
}
