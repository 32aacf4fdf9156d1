// Stand-in for StagedAnimation's module, which cannot be had here: an animate-generic module whose
// ToggleAction plays its animation, as the stand-in game's ModuleAnimateGeneric does.
namespace StagedAnimation
{
    public class ModuleAnimateGenericExtra : ModuleAnimateGeneric { }
}
