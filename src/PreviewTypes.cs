/*
 * Enumerations naming deployment states, preview directions, execution routes and per-binding
 * preview outcome statuses.
 */
namespace VABActionGroups {
internal enum DeploymentState{Unavailable,Retracted,Extended,Moving}
internal enum PreviewDirection{Toggle,Extend,Retract,FollowGroup}
internal enum PreviewRoute{EditorEvent,Adapter,Direct}
internal enum PreviewStatus{Pending,Changed,Already,Skipped,Failed,Unknown}
}
