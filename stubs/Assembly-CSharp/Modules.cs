// Stand-in for the game's stock part modules (see KSP.cs): the state they keep, the actions and
// events that change it, and, for the moving ones, the motion that Update plays over time.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ModuleAnimateGeneric : PartModule
{
    public enum animationStates { LOCKED, MOVING }
    [KSPField] public string animationName = "deploy";
    public int layer;
    public float deploySeconds = 1f;
    /// <summary>0 retracted, 1 extended.</summary>
    public float Progress;
    /// <summary>True while the next play runs forward (towards extended).</summary>
    public bool animSwitch = true;
    public animationStates aniState = animationStates.LOCKED;
    public bool allowManualControl = true, actionAvailable = true, eventAvailableEditor = true;
    public bool animationIsDisabled, AnimationIsDisabledByVariant, isOneShot, disableAfterPlaying, allowDeployLimit;
    public int CrewCapacity;
    public string restrictedNode = "";
    Animation animation;

    public override void OnStart(StartState state)
    {
        animation = part.GetComponent<Animation>() ?? part.gameObject.AddComponent<Animation>();
        GetState().normalizedTime = Progress;
    }

    public Animation GetAnimation() => animation;
    public AnimationState GetState() => animation?[animationName];
    public bool IsMoving() => aniState == animationStates.MOVING;

    [KSPEvent(guiName = "Toggle", guiActiveEditor = true)]
    public void Toggle()
    {
        animSwitch = !animSwitch;
        aniState = animationStates.MOVING;
    }

    [KSPAction("Toggle")]
    public void ToggleAction(KSPActionParam param)
    {
        if (param.type == KSPActionType.Toggle || (param.type == KSPActionType.Activate) == animSwitch) Toggle();
    }

    protected void Update()
    {
        if (aniState != animationStates.MOVING) return;
        float target = animSwitch ? 0f : 1f;
        Progress = Mathf.MoveTowards(Progress, target, Time.deltaTime / deploySeconds);
        GetState().normalizedTime = Progress;
        if (Progress == target) aniState = animationStates.LOCKED;
    }
}

public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, RETRACTING, EXTENDED, EXTENDING, BROKEN }
    public DeployState deployState = DeployState.RETRACTED;
    public bool useAnimation = true;
    public float deploySeconds = 1f;
    float position;
    public EventData<float, float> OnMoving;
    public EventData<float> OnStop;

    public override void OnStart(StartState state)
    {
        OnMoving = new EventData<float, float>();
        OnStop = new EventData<float>();
        position = deployState == DeployState.EXTENDED ? 1f : 0f;
        UpdateEvents();
    }

    [KSPEvent(guiName = "Extend", guiActiveEditor = true)]
    public void Extend() => Move(DeployState.RETRACTED, DeployState.EXTENDING);

    [KSPEvent(guiName = "Retract", guiActiveEditor = true)]
    public void Retract() => Move(DeployState.EXTENDED, DeployState.RETRACTING);

    [KSPAction("Extend")]
    public void ExtendAction(KSPActionParam param) => Extend();

    [KSPAction("Retract")]
    public void RetractAction(KSPActionParam param) => Retract();

    [KSPAction("Toggle")]
    public void ExtendPanelsAction(KSPActionParam param) => ControlPanelsWithoutUsingSymmetry(param.type);

    /// <summary>Moves this part alone, whatever its symmetry counterparts do.</summary>
    public void ControlPanelsWithoutUsingSymmetry(KSPActionType type)
    {
        if (type == KSPActionType.Activate || type == KSPActionType.Toggle && deployState == DeployState.RETRACTED)
            Extend();
        else
            Retract();
    }

    void Move(DeployState from, DeployState to)
    {
        if (deployState != from) return;
        deployState = to;
        UpdateEvents();
    }

    void UpdateEvents()
    {
        Events["Extend"].active = deployState == DeployState.RETRACTED;
        Events["Retract"].active = deployState == DeployState.EXTENDED;
    }

    protected void Update()
    {
        if (deployState != DeployState.EXTENDING && deployState != DeployState.RETRACTING) return;
        float target = deployState == DeployState.EXTENDING ? 1f : 0f;
        position = Mathf.MoveTowards(position, target, Time.deltaTime / deploySeconds);
        OnMoving.Fire(position, target);
        if (position != target) return;
        deployState = target == 1f ? DeployState.EXTENDED : DeployState.RETRACTED;
        OnStop.Fire(position);
        UpdateEvents();
    }
}

public class ModuleDeployableSolarPanel : ModuleDeployablePart { }
public class ModuleDeployableRadiator : ModuleDeployablePart { }
public class ModuleDeployableAntenna : ModuleDeployablePart { }

/// <summary>
/// This stub's body is empty, with no wheel settings or behaviour, whereas the game's
/// ModuleWheelBase drives the wheel.
/// </summary>
public class ModuleWheelBase : PartModule { }

/// <summary>A state machine of named states that events move between.</summary>
public sealed class KerbalFSM
{
    public bool Started { get; private set; }
    public KFSMState CurrentState { get; private set; }
    public void StartFSM(KFSMState state) { CurrentState = state; Started = true; }
    /// <summary>
    /// In this stub any event moves to its target from whatever state is current. The game's
    /// KerbalFSM runs an event only if it was added to the current state.
    /// </summary>
    public void RunEvent(KFSMEvent evt) { if (Started) CurrentState = evt.GoToStateOnEvent; }
}

public sealed class KFSMState
{
    public readonly string name;
    public KFSMState(string name) { this.name = name; }
}

public sealed class KFSMEvent
{
    public readonly string name;
    public KFSMState GoToStateOnEvent;
    public KFSMEvent(string name) { this.name = name; }
}

namespace ModuleWheels
{
    public class ModuleWheelDeployment : PartModule
    {
        public KerbalFSM fsm;
        public KFSMState st_retracted, st_deploying, st_deployed, st_retracting;
        public KFSMEvent on_deploy, on_retract;
        KFSMEvent on_deployed, on_retracted;
        public float position, retractedPosition = 0f, deployedPosition = 1f;
        public float deploySeconds = 1f;
        /// <summary>The part's ModuleWheelBase: -1 finds it as a component, else its index in part.Modules.</summary>
        public int baseModuleIndex = -1;
        /// <summary>Indices in part.Modules of the modules that follow the deployment, such as a light.</summary>
        public List<int> slaveModuleIndices;

        public override void OnStart(StartState state)
        {
            st_retracted = new KFSMState("Retracted");
            st_deploying = new KFSMState("Deploying");
            st_deployed = new KFSMState("Deployed");
            st_retracting = new KFSMState("Retracting");
            on_deploy = new KFSMEvent("Deploy") { GoToStateOnEvent = st_deploying };
            on_retract = new KFSMEvent("Retract") { GoToStateOnEvent = st_retracting };
            on_deployed = new KFSMEvent("Deployed") { GoToStateOnEvent = st_deployed };
            on_retracted = new KFSMEvent("Retracted") { GoToStateOnEvent = st_retracted };
            fsm = new KerbalFSM();
            fsm.StartFSM(position == deployedPosition ? st_deployed : st_retracted);
        }

        [KSPEvent(guiName = "Toggle", guiActiveEditor = true)]
        public void EventToggle() => ActionToggle(KSPActionType.Toggle);

        [KSPAction("Toggle", actionGroup = KSPActionGroup.Gear)]
        public void ActionToggle(KSPActionParam param) => ActionToggle(param.type);

        public void ActionToggle(KSPActionType type)
        {
            bool deployed = fsm.CurrentState == st_deployed || fsm.CurrentState == st_deploying;
            bool deploy = type == KSPActionType.Toggle ? !deployed : type == KSPActionType.Activate;
            if (deploy != deployed) fsm.RunEvent(deploy ? on_deploy : on_retract);
        }

        protected void Update()
        {
            if (fsm == null || fsm.CurrentState != st_deploying && fsm.CurrentState != st_retracting) return;
            bool deploying = fsm.CurrentState == st_deploying;
            float target = deploying ? deployedPosition : retractedPosition;
            position = Mathf.MoveTowards(position, target, Time.deltaTime / deploySeconds);
            if (position != target) return;
            fsm.RunEvent(deploying ? on_deployed : on_retracted);
            foreach (int index in slaveModuleIndices ?? new List<int>())
                (part.Modules[index] as ModuleLight)?.SetLightState(deploying, false);
        }
    }
}

public class ModuleLight : PartModule
{
    [KSPField] public bool isOn;
    public List<Light> lights;
    /// <summary>Set while another module drives the light.</summary>
    public bool uiWriteLock;

    public override void OnStart(StartState state)
    {
        lights = part.gameObject.GetComponents<Light>().ToList();
        SetLightState(isOn, false);
    }

    [KSPEvent(guiName = "Toggle Light", guiActiveEditor = true)]
    public void ToggleLights() => SetLightState(!isOn, true);

    [KSPAction("Toggle Light", actionGroup = KSPActionGroup.Light)]
    public void ToggleLightAction(KSPActionParam param) =>
        SetLightState(param.type == KSPActionType.Toggle ? !isOn : param.type == KSPActionType.Activate, false);

    [KSPAction("Lights On")]
    public void LightOnAction(KSPActionParam param) => SetLightState(true, false);

    [KSPAction("Lights Off")]
    public void LightOffAction(KSPActionParam param) => SetLightState(false, false);

    /// <summary>Switches the lights, and with symmetry the counterparts' lights too.</summary>
    public void SetLightState(bool state, bool symmetry)
    {
        isOn = state;
        foreach (var light in lights ?? new List<Light>()) light.enabled = state;
        if (!symmetry) return;
        foreach (var counterpart in part.symmetryCounterparts)
            counterpart.GetComponent<ModuleLight>()?.SetLightState(state, false);
    }
}

public class ModuleColorChanger : PartModule
{
    [KSPField] public string shaderProperty = "_EmissiveColor";
    public int shaderPropertyInt;
    public bool toggleInEditor = true, useRate = true;
    public float animRate = 1f;
    public bool animState;
    /// <summary>Follows animState at animRate per second.</summary>
    public float CurrentRateState;
    List<Renderer> renderers;

    public override void OnStart(StartState state)
    {
        shaderPropertyInt = Shader.PropertyToID(shaderProperty);
        renderers = part.gameObject.GetComponents<Renderer>().ToList();
        CurrentRateState = animState ? 1f : 0f;
    }

    [KSPEvent(guiName = "Toggle", guiActiveEditor = true)]
    public void ToggleEvent() { animState = !animState; }

    [KSPAction("Toggle")]
    public void ToggleAction(KSPActionParam param)
    {
        animState = param.type == KSPActionType.Toggle ? !animState : param.type == KSPActionType.Activate;
    }

    protected void Update()
    {
        float target = animState ? 1f : 0f;
        CurrentRateState = useRate ? Mathf.MoveTowards(CurrentRateState, target, animRate * Time.deltaTime) : target;
        foreach (var renderer in renderers ?? new List<Renderer>())
            foreach (var material in renderer.sharedMaterials) material.SetFloat(shaderPropertyInt, CurrentRateState);
    }
}

public class ModuleAeroSurface : PartModule
{
    [KSPField] public string transformName = "airbrake";
    public bool deploy;

    [KSPAction("Toggle Brakes", actionGroup = KSPActionGroup.Brakes)]
    public void ActionToggleBrakes(KSPActionParam param)
    {
        deploy = param.type == KSPActionType.Toggle ? !deploy : param.type == KSPActionType.Activate;
    }

    [KSPAction("Extend")]
    public void ActionExtend(KSPActionParam param) { deploy = true; }

    [KSPAction("Retract")]
    public void ActionRetract(KSPActionParam param) { deploy = false; }
}

/// <summary>The flight-only modules: their actions work only in flight, where they fire.</summary>
public abstract class FlightOnlyModule : PartModule
{
    public bool fired;

    [KSPAction("Activate")]
    public void ActivateAction(KSPActionParam param) { fired = true; }
}

public class ModuleEngines : FlightOnlyModule { }
public class ModuleRCS : FlightOnlyModule { }
public class ModuleDecouple : FlightOnlyModule { }
public class ModuleAnchoredDecoupler : FlightOnlyModule { }
public class ModuleDockingNode : FlightOnlyModule { }
public class ModuleParachute : FlightOnlyModule { }
public class ModuleJettison : FlightOnlyModule { }
public class ModuleResourceConverter : FlightOnlyModule { }
public class ModuleResourceHarvester : FlightOnlyModule { }
public class ModuleGenerator : FlightOnlyModule { }
