// Stand-in for Kerbal Space Program's own assembly (Assembly-CSharp), which cannot be had here.
// Not the game: only the types and members the add-on calls, written from those calls. Game.cs
// beside it does the game's part of loading and driving the add-on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { EditorAny, Flight, SpaceCentre }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { MAINMENU, SPACECENTER, EDITOR, FLIGHT }
public enum EditorFacility { None, VAB, SPH }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.MAINMENU;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
}

public static class EditorDriver
{
    public static EditorFacility editorFacility;
}

public sealed class EditorLogic
{
    public static EditorLogic fetch { get; internal set; }
    public ShipConstruct ship;
    /// <summary>"st_idle" unless a tool or part placement is in progress.</summary>
    public string currentStateName = "st_idle";
    public bool textFieldFocused;
    /// <summary>
    /// Returns only the textFieldFocused field in this stub; the game's editor checks its own input
    /// fields instead.
    /// </summary>
    public bool AnyTextFieldHasFocus() => textFieldFocused;
}

public sealed class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    /// <summary>One entry per action set after Default: whether that set overrides Default.</summary>
    public bool[] OverrideDefault;
    public string[] OverrideGroupNames;
}

public static class GameSettings
{
    public static bool ADVANCED_TWEAKABLES;
    public static bool ADDITIONAL_ACTION_GROUPS;
}

public static class KSPUtil
{
    /// <summary>The game folder, which holds GameData/ and KSP.log.</summary>
    public static string ApplicationRootPath { get; internal set; } = "";
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    EDITOR_MOUSE = 1UL << 17,
    TWEAKABLES_FULLONLY = 1UL << 20
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ulong> lockStack = new Dictionary<string, ulong>();
    public static void SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = (ulong)locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
    public static bool IsLocked(ControlTypes locks) => lockStack.Values.Any(value => (value & (ulong)locks) != 0);
}

public static class PopupDialog
{
    internal static int open;
    public static bool CheckForOpenDialogs() => open > 0;
}

public sealed class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire() { foreach (var handler in handlers.ToArray()) handler(); }
}

public sealed class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (var handler in handlers.ToArray()) handler(data); }
}

public sealed class EventData<T1, T2>
{
    public delegate void OnEvent(T1 first, T2 second);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 first, T2 second) { foreach (var handler in handlers.ToArray()) handler(first, second); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventVoid onShowUI = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType> onEditorLoad =
        new EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType>();
    public static readonly EventVoid onEditorRestart = new EventVoid();
    public static readonly EventData<ShipConstruct> onEditorUndo = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onEditorRedo = new EventData<ShipConstruct>();
}

namespace KSP.UI.Screens
{
    public sealed class CraftBrowserDialog
    {
        public enum LoadType { Normal, Merge }
    }

    /// <summary>The editor toolbar: one toggle button per add-on that asked for one.</summary>
    public sealed class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, VAB = 1, SPH = 2 }
        public static bool Ready { get; internal set; }
        public static ApplicationLauncher Instance { get; internal set; }
        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Only onTrue and onFalse are kept here. The hover and enable callbacks, the scenes and
        /// the texture are ignored, so the button never calls them and is not limited to a scene,
        /// unlike the game's launcher.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse);
            buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }

    public sealed class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse;
        internal bool on;
        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse) { this.onTrue = onTrue; this.onFalse = onFalse; }

        /// <summary>The player's click: turns the button on or off and calls the matching callback.</summary>
        internal void Click()
        {
            on = !on;
            (on ? onTrue : onFalse)?.Invoke();
        }

        public void SetFalse(bool makeCall = true)
        {
            on = false;
            if (makeCall) onFalse?.Invoke();
        }
    }
}
