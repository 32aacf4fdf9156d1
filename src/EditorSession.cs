/*
 * Drives the action-group tool in the editor: it follows the craft being edited, the chosen set
 * and group, and any per-action direction choices, then runs plans through EditorPreview and
 * reports the results. Update is the single driver. It resets state when the craft changes, polls
 * pending outcomes every 0.1 s until none are waiting, and, while the tool is visible, refreshes
 * the blocking reason and set count. It then runs at most one posted action and rebuilds the
 * displayed counts and details when the shared dirty flag is set. Execute starts work, and Update
 * finishes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VABActionGroups {
    internal sealed class EditorSession {
        /// <summary>
        /// Seconds after a real execution before Observe is told the deadline has passed.
        /// </summary>
        const float EditorDeadline = 10f;
        ShipConstruct ship;
        CraftSnapshot pendingCraft;
        /// <summary>
        /// Non-null while an execution still has outcomes waiting; while set it keeps CanExecute
        /// false and is polled by Update.
        /// </summary>
        List<PreviewOutcome<EditorCommand>> pending;
        string pendingHeader;
        string setName;
        bool overridesDefault;
        /// <summary>
        /// All three are times in realtimeSinceStartup seconds.
        /// </summary>
        float deadline, nextObservation, nextExecution;
        /// <summary>
        /// One-slot queue: Post ignores new work while something is already queued or the session
        /// is leaving.
        /// </summary>
        Action queued;
        internal int SetCount { get; private set; } = 1;
        internal string SetLabel { get; private set; } = "Default";
        internal int SelectedGroup { get; private set; } = -1;
        /// <summary>
        /// One count per entry of EditorCraft.Groups, filled in by Refresh.
        /// </summary>
        internal int[] Counts { get; } = new int[EditorCraft.Groups.Length];
        internal List<ActionDetail> Details { get; } = new List<ActionDetail>();
        /// <summary>
        /// Null means the editor allows execution; this text stands until the first visible Update
        /// reads the real reason.
        /// </summary>
        internal string Blocked { get; private set; } = "Waiting for the editor.";
        internal EditorSession() { ReloadRules(); }
        internal int Set { get; private set; }
        internal EditorReport Report { get; private set; }
        /// <summary>
        /// The bounds check matters because SetCount can shrink after an execution, leaving lastSet
        /// pointing at a set that no longer exists.
        /// </summary>
        internal bool CanInspectReport { get { return Report != null && lastSet >= 0 && lastSet < SetCount; } }
        internal string RulesStatus { get; private set; }
        internal bool DryRun { get; private set; }
        internal bool ApplyToSymmetry { get; set; } = true;
        internal bool Verbose { get; set; }
        internal bool CanExecute { get { return Blocked == null && pending == null && UnityEngine.Time.realtimeSinceStartup >= nextExecution; } }
        internal bool Leaving { get; private set; }
        /// <summary>
        /// Direction overrides keyed by Set * Groups.Length + group, then by action address.
        /// </summary>
        Dictionary<int, Dictionary<ActionAddress, PreviewDirection>> directions = new Dictionary<int, Dictionary<ActionAddress, PreviewDirection>>();
        /// <summary>
        /// Status and reason text from the latest execution, shown in Details only while the same
        /// set and group are selected.
        /// </summary>
        Dictionary<ActionAddress, string> lastResults = new Dictionary<ActionAddress, string>();
        CompatibilityRules rules = new CompatibilityRules();
        /// <summary>
        /// Both are -1 when nothing has run since the last reset.
        /// </summary>
        int lastSet = -1, lastGroup = -1;
        bool dirty = true;

        internal void Post(Action work) { if (queued == null && !Leaving) queued = work; }
        internal void CancelQueued() { queued = null; }
        internal void MarkDirty() { dirty = true; }
        /// <summary>
        /// Waiting outcomes are closed as Unknown and the run is logged before the state is
        /// dropped, so an interrupted execution still leaves a summary.
        /// </summary>
        internal void ResetCraft() {
            CancelQueued();
            if (pending != null) {
                foreach (PreviewOutcome<EditorCommand> result in pending.Where(result => result.Status == PreviewStatus.Pending))
                    result.Finish(PreviewStatus.Unknown, "Editor craft was reset.");
                UnityEngine.Debug.Log("[VAG] " + pendingHeader + " · "
                    + PreviewExecution.Summary<EditorCommand>(pending));
            }
            pending = null; pendingCraft = null;
            directions.Clear(); lastResults.Clear(); lastSet = lastGroup = -1; Report = null; dirty = true;
        }
        internal void Exit() {
            // Leaving is set first so that Post and Update ignore anything that arrives during or
            // after teardown.
            Leaving = true; CancelQueued(); ResetCraft();
            ship = null; Details.Clear();
        }
        internal void Update(bool visible) {
            if (Leaving) return;
            ShipConstruct current = EditorCraft.Current;
            // A different ShipConstruct reference means a new craft, so the results and direction
            // overrides tied to the old one are discarded.
            if (current != ship) { ResetCraft(); ship = current; }
            if (pending != null && UnityEngine.Time.realtimeSinceStartup >= nextObservation) {
                nextObservation = UnityEngine.Time.realtimeSinceStartup + 0.1f;
                EditorPreview.Observe(pendingCraft, pending,
                    UnityEngine.Time.realtimeSinceStartup >= deadline);
                PreviewCounts settled = PublishReport(pendingHeader, pending);
                // The run is finished only when no outcome is left Pending; it is then logged once
                // and the details are rebuilt.
                if (settled[PreviewStatus.Pending] == 0) {
                    UnityEngine.Debug.Log("[VAG] " + pendingHeader + " · "
                        + settled.LogSummary);
                    pending = null; pendingCraft = null; dirty = true;
                }
            }
            // Pending outcomes are polled even while hidden, but the rest of the work needs the
            // tool to be visible.
            if (!visible) return;
            Blocked = EditorCraft.BlockingReason();
            int newCount = EditorCraft.SetCount(ship);
            // Keeps Set in range when sets disappear: with Set 2 and a new count of 2, Set becomes
            // 1.
            if (newCount != SetCount) { SetCount = newCount; Set = Math.Min(Set, newCount - 1); dirty = true; }
            // A rename or override toggle on the current non-default set changes SetLabel, so a
            // refresh is forced.
            if (Set > 0 && (EditorCraft.SetName(ship, Set) != setName || EditorCraft.OverridesDefault(ship, Set) != overridesDefault))
                dirty = true;
            // The slot is cleared before the call so the action can Post again. It runs after
            // Blocked and SetCount are current and before Refresh, so its changes show on the same
            // frame.
            Action action = queued; queued = null; action?.Invoke();
            if (dirty) Refresh();
        }
        internal void SelectSet(int set) { Set = UnityEngine.Mathf.Clamp(set, 0, SetCount - 1); dirty = true; }
        internal void SelectGroup(int group) { SelectedGroup = group; dirty = true; }
        internal void InspectReport() {
            if (CanInspectReport) { SelectSet(lastSet); SelectGroup(lastGroup); }
        }
        internal void SetDryRun(bool value) { DryRun = value; }
        /// <summary>
        /// Records a direction only for an action that is bound into the given group and whose rule
        /// allows a direction choice. Any other request returns without effect.
        /// </summary>
        internal void SetDirection(int group, ActionAddress address, PreviewDirection direction) {
            List<ActionBinding> before = EditorCraft.Read(ship, Set);
            KSPActionGroup mask = EditorCraft.Groups[group];
            ActionBinding target = before.Find(binding => binding.Address.Equals(address)
                && (binding.EffectiveMask & mask) != 0);
            if (target == null || !CanChooseDirection(target)) return;
            // One key per set and group pair: with 17 groups, set 2 and group 3 give 37.
            int selection = Set * EditorCraft.Groups.Length + group;
            Dictionary<ActionAddress, PreviewDirection> values;
            if (!directions.TryGetValue(selection, out values)) { values = new Dictionary<ActionAddress, PreviewDirection>(); directions.Add(selection, values); }
            values[address] = direction;
            // With symmetry on, matching actions on counterpart parts that are in the same group
            // and also allow a choice get the same direction.
            if (ApplyToSymmetry && target.Part.symmetryCounterparts != null) {
                // Counterparts are matched by Unity instance ID, and null entries are skipped.
                HashSet<int> siblings = new HashSet<int>(
                    target.Part.symmetryCounterparts.Where(part => part != null).Select(part => part.GetInstanceID()));
                foreach (ActionBinding candidate in before)
                    if ((candidate.EffectiveMask & mask) != 0 && SymmetrySelection.MatchesCounterpart(siblings,
                        candidate.Address.PartId, target.ModuleIndex, candidate.ModuleIndex, target.Key, candidate.Key)
                        && CanChooseDirection(candidate))
                        values[candidate.Address] = direction;
            }
            dirty = true;
        }
        /// <summary>
        /// A missing file falls back to the built-in rules. A read or parse error keeps the
        /// previous rules and only updates RulesStatus.
        /// </summary>
        internal void ReloadRules() {
            string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "VABActionGroups", "PluginData", "Compatibility.txt");
            try {
                rules = File.Exists(path) ? CompatibilityRules.Parse(File.ReadAllLines(path)) : new CompatibilityRules();
                RulesStatus = rules.OverrideCount == 0 ? "Built-in rules" : rules.OverrideCount + " local rule(s)";
                dirty = true;
            } catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException) {
                RulesStatus = "Rules unchanged. " + error.Message;
                UnityEngine.Debug.LogWarning("[VAG] Could not load Compatibility.txt. " + error.Message);
            }
        }
        internal void Execute(int group) {
            if (!CanExecute) return;
            if (ship == null) return;
            KSPActionGroup mask = EditorCraft.Groups[group];
            string header = SetLabel + " / " + EditorCraft.GroupName(group);
            // The craft snapshot is taken before anything runs, and Observe later compares against
            // it.
            var craft = new CraftSnapshot(ship);
            List<PreviewStep<EditorCommand>> plan = Plan(EditorCraft.Read(ship, Set), group);
            // Previous results are cleared and the target recorded even for a dry run, so a dry
            // run hides the last execution's outcome text.
            lastSet = Set; lastGroup = group; lastResults.Clear(); dirty = true;

            if (DryRun) {
                EditorPreview.LogPlan("Dry run " + header, plan);
                // Ready means not skipped and the target differs from the initial state, for
                // example a closed part asked to open.
                int ready = plan.Count(step => step.SkipReason == null && step.Target != step.Command.Initial);
                int alreadyTarget = plan.Count(step => step.SkipReason == null && step.Target == step.Command.Initial);
                // Whatever is neither ready nor already in target was skipped: 5 assigned, 2 ready
                // and 1 already gives 2 skipped.
                int skipped = plan.Count - ready - alreadyTarget;
                Report = new EditorReport(header, string.Format("Test · {0} assigned", plan.Count),
                    FormatCounts(Present(ready, "ready"), Present(alreadyTarget, "already in target"),
                        Present(skipped, "skipped")));
                UnityEngine.Debug.Log(string.Format("[VAG] {0} · Dry run · {1} assigned, {2} ready, {3} already in target, {4} skipped",
                    header, plan.Count, ready, alreadyTarget, skipped));
                return;
            }
            // The 0.3 s cooldown applies only to real runs; a dry run can repeat at once.
            nextExecution = UnityEngine.Time.realtimeSinceStartup + 0.3f;
            if (Verbose) EditorPreview.LogPlan(header, plan);
            List<PreviewOutcome<EditorCommand>> results = EditorPreview.Execute(craft, Set, mask, plan,
                rules);
            PreviewCounts counts = PublishReport(header, results);
            // If anything is still waiting, the results are handed to Update for polling, which
            // starts after 0.1 s and gives up waiting after EditorDeadline.
            if (counts[PreviewStatus.Pending] > 0) {
                pending = results; pendingCraft = craft; pendingHeader = header;
                nextObservation = UnityEngine.Time.realtimeSinceStartup + 0.1f;
                deadline = UnityEngine.Time.realtimeSinceStartup + EditorDeadline;
                return;
            }
            UnityEngine.Debug.Log("[VAG] " + header + " · " + counts.LogSummary);
        }
        /// <summary>
        /// Replaces Report with the current counts and stores each outcome's text by address. It
        /// returns the counts so callers can decide whether the run has settled.
        /// </summary>
        PreviewCounts PublishReport(string header, IReadOnlyList<PreviewOutcome<EditorCommand>> results) {
            PreviewCounts counts = PreviewCounts.Read<EditorCommand>(results);
            Report = new EditorReport(header,
                string.Format("{0} assigned · {1} invoked", counts.Assigned, counts.Invoked),
                FormatCounts(
                    Present(counts[PreviewStatus.Changed], "changed"),
                    Present(counts[PreviewStatus.Already], "already in target"),
                    Present(counts[PreviewStatus.Skipped], "skipped"),
                    Present(counts[PreviewStatus.Failed], "failed"),
                    Present(counts[PreviewStatus.Pending], "waiting"),
                    Present(counts[PreviewStatus.Unknown], "unknown")));
            // When two outcomes share an address, the later one overwrites the earlier.
            foreach (PreviewOutcome<EditorCommand> outcome in results)
                lastResults[outcome.Step.Command.Binding.Address] = outcome.Status + ". " + outcome.Reason;
            return counts;
        }

        /// <summary>
        /// Returns null for zero so FormatCounts leaves that metric out: Present(0, "failed") shows
        /// nothing.
        /// </summary>
        static string Present(int count, string label) { return count > 0 ? count + " " + label : null; }
        static string FormatCounts(params string[] metrics) {
            string text = string.Join("  ·  ", metrics.Where(metric => metric != null).ToArray());
            // If every metric is null, the text is "No assignments".
            return text.Length == 0 ? "No assignments" : text;
        }

        void Refresh() {
            // The flag is cleared first, and setName and overridesDefault are cached for the
            // change check in Update.
            dirty = false; setName = EditorCraft.SetName(ship, Set); overridesDefault = EditorCraft.OverridesDefault(ship, Set);
            // Set 0 gets no suffix; other sets show whether they override or inherit Default.
            SetLabel = setName + (Set > 0 ? overridesDefault ? " (overrides Default)" : " (inherits Default)" : "");
            List<ActionBinding> bindings = EditorCraft.Read(ship, Set);
            // A binding whose mask covers several groups is counted in each of them.
            for (int i = 0; i < Counts.Length; ++i) Counts[i] = bindings.Count(binding => (binding.EffectiveMask & EditorCraft.Groups[i]) != 0);
            Details.Clear();
            if (SelectedGroup < 0) return;
            // Heights are measured from the first part's position, or from the origin when there
            // is no usable first part.
            UnityEngine.Vector3 midline = ship?.parts?.Count > 0 && ship.parts[0] != null ? ship.parts[0].transform.position : UnityEngine.Vector3.zero;
            foreach (PreviewStep<EditorCommand> step in Plan(bindings, SelectedGroup)) {
                ActionBinding binding = step.Command.Binding;
                float height = binding.Part.transform.position.y - midline.y;
                string outcome = null;
                // Outcome text is shown only for the set and group that were last executed.
                if (lastSet == Set && lastGroup == SelectedGroup) lastResults.TryGetValue(binding.Address, out outcome);
                Details.Add(new ActionDetail { Address = binding.Address,
                    Part = string.Format("{0} #{1}  ·  {2:+0.00;-0.00;0.00} m", binding.PartTitle, binding.PartIndex + 1, height),
                    Action = binding.ActionTitle, Module = binding.Key.ToString(),
                    Description = EditorPreview.Describe(step), Outcome = outcome,
                    DirectionChoice = step.Command.Rule?.AllowsDirectionChoice == true,
                    Direction = step.Command.Direction });
            }
        }
        /// <summary>
        /// Uses the stored override for an address when there is one, and otherwise the plan's
        /// default direction.
        /// </summary>
        List<PreviewStep<EditorCommand>> Plan(IEnumerable<ActionBinding> bindings, int group) {
            directions.TryGetValue(Set * EditorCraft.Groups.Length + group, out Dictionary<ActionAddress, PreviewDirection> values);
            return EditorPreview.Plan(bindings, EditorCraft.Groups[group], rules,
                (address, defaultDirection) => values != null && values.TryGetValue(address, out PreviewDirection selected)
                    ? selected : defaultDirection);
        }
        /// <summary>
        /// Classify decides whether the rule for a binding allows a direction choice; a null
        /// classification means no choice.
        /// </summary>
        bool CanChooseDirection(ActionBinding binding) {
            return EditorAdapters.Classify(binding, rules, out _)?.AllowsDirectionChoice == true;
        }
    }
}
