// Stand-in for Interstellar's flat radiator module, which cannot be had here: a small working
// replacement whose actions drive the part's stock radiator deployment when it is deployable.
using System.Linq;

namespace FNPlugin.Wasteheat
{
    public class FlatFNRadiator : PartModule
    {
        [KSPField] public bool isDeployable = true;
        /// <summary>Empty when the stock radiator module plays the deployment.</summary>
        [KSPField] public string animName = "";

        ModuleDeployableRadiator Deployment => isDeployable ? part.Modules.OfType<ModuleDeployableRadiator>().FirstOrDefault() : null;

        [KSPAction("Deploy Radiator")]
        public void DeployRadiatorAction(KSPActionParam param) => Deployment?.Extend();

        [KSPAction("Retract Radiator")]
        public void RetractRadiatorAction(KSPActionParam param) => Deployment?.Retract();

        [KSPAction("Toggle Radiator")]
        public void ToggleRadiatorAction(KSPActionParam param) =>
            Deployment?.ControlPanelsWithoutUsingSymmetry(KSPActionType.Toggle);
    }
}
