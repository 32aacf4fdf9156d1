// Stand-in for NearFutureExploration's deployable reflector, which cannot be had here: a deployable
// part, whose Extend, Retract and toggle actions it takes from the stand-in game's ModuleDeployablePart.
namespace NearFutureExploration
{
    public class ModuleDeployableReflector : ModuleDeployablePart { }
}
