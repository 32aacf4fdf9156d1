// Stand-in for NearFutureSolar's curved solar panel module, which cannot be had here: a small
// working replacement with the members the add-on reads and calls. Its deploy animation plays
// over time; SavedState tells where it stands.
using UnityEngine;

namespace NearFutureSolar
{
    public class ModuleCurvedSolarPanel : PartModule
    {
        [KSPField] public bool Deployable = true;
        /// <summary>RETRACTED or EXTENDED, and EXTENDING or RETRACTING while the animation plays.</summary>
        [KSPField] public string SavedState = "RETRACTED";
        [KSPField] public string DeployAnimation = "deploy";
        public float deploySeconds = 1f;
        private AnimationState[] deployStates;

        public override void OnStart(StartState state)
        {
            var animation = part.GetComponent<Animation>() ?? part.gameObject.AddComponent<Animation>();
            deployStates = new[] { animation[DeployAnimation] };
            foreach (var animationState in deployStates) animationState.normalizedTime = SavedState == "EXTENDED" ? 1f : 0f;
            UpdateEvents();
        }

        public void Deploy() => Move("RETRACTED", "EXTENDING");
        public void Retract() => Move("EXTENDED", "RETRACTING");

        [KSPEvent(guiName = "Deploy Panel", guiActiveEditor = true)]
        public void DeployPanels() => Deploy();

        [KSPEvent(guiName = "Retract Panel", guiActiveEditor = true)]
        public void RetractPanels() => Retract();

        [KSPAction("Deploy Panel")]
        public void DeployPanelsAction(KSPActionParam param) => Deploy();

        [KSPAction("Retract Panel")]
        public void RetractPanelsAction(KSPActionParam param) => Retract();

        [KSPAction("Toggle Panel")]
        public void TogglePanelsAction(KSPActionParam param)
        {
            if (SavedState == "EXTENDED") Retract();
            else Deploy();
        }

        void Move(string from, string to)
        {
            if (!Deployable || SavedState != from) return;
            SavedState = to;
            UpdateEvents();
        }

        void UpdateEvents()
        {
            Events["DeployPanels"].active = Deployable && SavedState == "RETRACTED";
            Events["RetractPanels"].active = Deployable && SavedState == "EXTENDED";
        }

        void Update()
        {
            if (SavedState != "EXTENDING" && SavedState != "RETRACTING") return;
            float target = SavedState == "EXTENDING" ? 1f : 0f;
            foreach (var animationState in deployStates)
                animationState.normalizedTime = Mathf.MoveTowards(animationState.normalizedTime, target, Time.deltaTime / deploySeconds);
            if (deployStates[0].normalizedTime != target) return;
            SavedState = target == 1f ? "EXTENDED" : "RETRACTED";
            UpdateEvents();
        }
    }
}
