using System;
using System.IO;
using System.Linq;
using KSPStandIn;
using UnityEngine;
using Xunit;

// The stand-in game keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VABActionGroups.Tests
{
    /// <summary>Starts the stand-in game in a fresh folder and opens the add-on's window on a craft.</summary>
    static class Host
    {
        internal static string Root;

        internal static void Start()
        {
            Root = Path.Combine(Path.GetTempPath(), "vag-tests", Guid.NewGuid().ToString("N"));
            Game.Start(Root, typeof(EditorAddon).Assembly);
        }

        internal static ShipConstruct Open(params Part[] parts)
        {
            Start();
            var ship = new ShipConstruct();
            ship.parts.AddRange(parts);
            Game.LoadEditor(EditorFacility.VAB, ship);
            Game.Frame();
            Game.ClickToolbar();
            Game.Frame();
            return ship;
        }

        /// <summary>The window's line holding this text.</summary>
        internal static string Line(string text) => Game.WindowText().FirstOrDefault(line => line.Contains(text));

        internal static bool Shows(string text) => Game.WindowText().Any(line => line.Contains(text));

        internal static Part Part(string title, float height = 0f, Part parent = null) => Game.NewPart(title, height, parent);

        internal static T Module<T>(string title, KSPActionGroup group, string action, float height = 0f)
            where T : PartModule
        {
            var module = Part(title, height).AddModule<T>();
            module.Actions[action].actionGroup = group;
            return module;
        }

        /// <summary>Clicks a group's run button (Execute or Test); the mode bar's button comes first.</summary>
        internal static void Run(KSPActionGroup group, string mode = "Execute") =>
            Game.Click(mode, 1 + System.Array.IndexOf(EditorCraft.Groups, group));

        /// <summary>The previews that the window would describe for a group of this craft.</summary>
        internal static string[] Plan(ShipConstruct ship, KSPActionGroup group, int set = 0) =>
            EditorPreview.Plan(EditorCraft.Read(ship, set), group, new CompatibilityRules(), (address, direction) => direction)
                .Select(EditorPreview.Describe).ToArray();

        internal static Part Light(float height = 0f)
        {
            var part = Part("Spotlight", height);
            part.gameObject.AddComponent<UnityEngine.Light>();
            part.AddModule<ModuleLight>();
            return part;
        }
    }
}
