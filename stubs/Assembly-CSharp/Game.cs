// The stand-in game's part (see KSP.cs): it loads the editor scene with a craft, starts the
// add-ons marked [KSPAddon] for that scene, runs frames (Update, then OnGUI), and does what the
// player does: clicks the toolbar and the window, moves the mouse, hides the UI, opens a dialog,
// locks input and changes the craft. The example and the tests drive the add-on through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace KSPStandIn
{
    public static class Game
    {
        /// <summary>The time one frame advances.</summary>
        public const float FrameSeconds = 0.05f;
        static readonly List<Assembly> plugins = new List<Assembly>();
        static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
        static bool clicking;

        /// <summary>Starts the game in its folder (which holds GameData/ and KSP.log) with these plug-in assemblies loaded.</summary>
        public static void Start(string root, params Assembly[] assemblies)
        {
            if (HighLogic.LoadedSceneIsEditor) LoadScene(GameScenes.SPACECENTER);
            Directory.CreateDirectory(root);
            KSPUtil.ApplicationRootPath = root;
            UnityEngine.Debug.LogFile = Path.Combine(root, "KSP.log");
            File.Delete(UnityEngine.Debug.LogFile);
            UnityEngine.Debug.Logged.Clear();
            plugins.Clear();
            plugins.AddRange(assemblies);
            InputLockManager.lockStack.Clear();
            PopupDialog.open = 0;
            Time.realtimeSinceStartup = 0f;
            GameSettings.ADVANCED_TWEAKABLES = GameSettings.ADDITIONAL_ACTION_GROUPS = false;
        }

        public static IReadOnlyList<string> Log => UnityEngine.Debug.Logged;

        /// <summary>A part for a craft, at this height, attached to its parent.</summary>
        public static Part NewPart(string title, float height = 0f, Part parent = null)
        {
            var part = new GameObject(title).AddComponent<Part>();
            part.partInfo = new AvailablePart { title = title };
            part.partName = title.Replace(' ', '.');
            part.transform.position = new Vector3(0f, height, 0f);
            part.parent = parent;
            return part;
        }

        /// <summary>Enters the VAB or SPH with this craft and starts the editor add-ons.</summary>
        public static void LoadEditor(EditorFacility facility, ShipConstruct ship)
        {
            HighLogic.LoadedScene = GameScenes.EDITOR;
            EditorDriver.editorFacility = facility;
            EditorLogic.fetch = new EditorLogic { ship = ship };
            StartParts(ship);
            foreach (var type in plugins.SelectMany(assembly => assembly.GetTypes()))
                if (typeof(MonoBehaviour).IsAssignableFrom(type) &&
                    type.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.EditorAny)
                {
                    var addon = (MonoBehaviour)new GameObject(type.Name).AddComponent(type);
                    addons.Add(addon);
                    Send(addon, "Awake");
                }
            ApplicationLauncher.Instance = new ApplicationLauncher();
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>Leaves the editor for another scene: the add-ons and the toolbar go.</summary>
        public static void LoadScene(GameScenes scene)
        {
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            foreach (var addon in addons)
            {
                Send(addon, "OnDisable");
                Send(addon, "OnDestroy");
                UnityEngine.Object.Destroy(addon.gameObject);
            }
            addons.Clear();
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(scene);
            ApplicationLauncher.Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            ApplicationLauncher.Instance = null;
            foreach (var part in EditorLogic.fetch.ship.parts) UnityEngine.Object.Destroy(part.gameObject);
            EditorLogic.fetch = null;
            HighLogic.LoadedScene = scene;
        }

        /// <summary>One frame: time advances, then every live behaviour gets Update and then OnGUI.</summary>
        public static void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (var behaviour in LiveBehaviours()) Send(behaviour, "Update");
            GUI.Drawn.Clear();
            Event.current = new Event
            {
                type = clicking ? EventType.MouseDown : EventType.Repaint,
                screenPosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)
            };
            foreach (var behaviour in LiveBehaviours()) Send(behaviour, "OnGUI");
            Event.current = null;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>What the last frame drew, top to bottom; a row's texts are joined, buttons in brackets.</summary>
        public static List<string> WindowText() =>
            GUI.Drawn.Where(drawn => drawn.Text.Length > 0)
                .OrderBy(drawn => drawn.Rect.y).ThenBy(drawn => drawn.Rect.x)
                .GroupBy(drawn => Mathf.Ceil(drawn.Rect.y))
                .Select(row => string.Join("  ", row.Select(drawn =>
                    !drawn.Button ? drawn.Text : drawn.Enabled ? "[" + drawn.Text + "]" : "(" + drawn.Text + ")")))
                .ToList();

        /// <summary>
        /// Moves the mouse to the nth control with this caption that the last frame drew, presses the
        /// left button for a frame, and releases it for the next.
        /// </summary>
        public static void Click(string caption, int nth = 0)
        {
            var control = GUI.Drawn.Where(drawn => drawn.Button && drawn.Text == caption).ElementAtOrDefault(nth) ??
                throw new InvalidOperationException("No control \"" + caption + "\" #" + nth + " on screen.");
            MoveMouse(control.Rect.x + control.Rect.width / 2f, control.Rect.y + control.Rect.height / 2f);
            clicking = Input.primaryDown = true;
            Frame();
            clicking = Input.primaryDown = false;
            Frame();
        }

        /// <summary>Moves the mouse to a point in GUI space (y down from the top of the screen).</summary>
        public static void MoveMouse(float x, float y) { Input.mousePosition = new Vector3(x, Screen.height - y, 0f); }

        public static int ToolbarButtons => ApplicationLauncher.Instance?.buttons.Count ?? 0;

        /// <summary>Clicks the add-on's toolbar button, then runs a frame.</summary>
        public static void ClickToolbar()
        {
            ApplicationLauncher.Instance.buttons.Single().Click();
            Frame();
        }

        public static void HideUI() => GameEvents.onHideUI.Fire();
        public static void ShowUI() => GameEvents.onShowUI.Fire();
        public static void OpenDialog() => PopupDialog.open++;
        public static void CloseDialog() => PopupDialog.open--;
        public static void SetInputLock(string id, ControlTypes controls) => InputLockManager.SetControlLock(controls, id);

        /// <summary>Changes the editor craft (its parts or its actions' groups) and tells the editor.</summary>
        public static void ModifyCraft(Action<ShipConstruct> change)
        {
            var ship = EditorLogic.fetch.ship;
            change(ship);
            StartParts(ship);
            GameEvents.onEditorShipModified.Fire(ship);
        }

        /// <summary>Opens a saved craft in the editor in place of the current one.</summary>
        public static void LoadCraft(ShipConstruct ship)
        {
            EditorLogic.fetch.ship = ship;
            StartParts(ship);
            GameEvents.onEditorLoad.Fire(ship, CraftBrowserDialog.LoadType.Normal);
        }

        public static void NewCraft()
        {
            EditorLogic.fetch.ship = new ShipConstruct();
            GameEvents.onEditorRestart.Fire();
        }

        public static void Undo() => GameEvents.onEditorUndo.Fire(EditorLogic.fetch.ship);
        public static void Redo() => GameEvents.onEditorRedo.Fire(EditorLogic.fetch.ship);

        static void StartParts(ShipConstruct ship)
        {
            foreach (var module in ship.parts.SelectMany(part => part.Modules).Where(module => !module.started))
            {
                module.started = true;
                module.OnStart(PartModule.StartState.Editor);
            }
        }

        static IEnumerable<MonoBehaviour> LiveBehaviours() =>
            GameObject.Live.ToArray().Where(item => item.activeInHierarchy)
                .SelectMany(item => item.GetComponents<MonoBehaviour>()).Where(behaviour => behaviour.enabled);

        /// <summary>Calls the behaviour's message method of this name, as Unity finds it; an exception is logged.</summary>
        static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException error) { UnityEngine.Debug.LogError(error.InnerException); }
                return;
            }
        }
    }
}
