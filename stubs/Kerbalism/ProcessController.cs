// Stand-in for Kerbalism's process controllers, which cannot be had here: a small working
// replacement. A process keeps a hidden, massless resource on its part whose flow follows the
// process: running lets it flow, stopped holds it.
namespace KERBALISM
{
    public class ProcessController : PartModule
    {
        [KSPField] public string resource = "_Nukereactor";
        [KSPField] public bool toggle = true;
        [KSPField] public bool broken;
        [KSPField] public bool running;

        public override void OnStart(StartState state)
        {
            if (part.Resources[resource] == null)
                part.Resources.Add(new PartResource
                {
                    resourceName = resource,
                    info = new PartResourceDefinition { isVisible = false, density = 0f }
                });
            part.Resources[resource].flowState = running;
        }

        [KSPEvent(guiName = "Toggle", guiActiveEditor = true)]
        public void Toggle() => SetRunning(!running);

        [KSPAction("Start/Stop")]
        public void Action(KSPActionParam param) =>
            SetRunning(param.type == KSPActionType.Toggle ? !running : param.type == KSPActionType.Activate);

        void SetRunning(bool value)
        {
            if (broken || !toggle) return;
            running = value;
            part.Resources[resource].flowState = value;
        }
    }

    public class ProcessControllerSystemHeat : ProcessController { }
}
