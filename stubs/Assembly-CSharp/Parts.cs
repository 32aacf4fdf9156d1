// Stand-in for the game's parts, part modules and their actions, events and fields (see KSP.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[Flags]
public enum KSPActionGroup
{
    None = 0, Stage = 1 << 0, Gear = 1 << 1, Light = 1 << 2, RCS = 1 << 3, SAS = 1 << 4, Brakes = 1 << 5,
    Abort = 1 << 6, Custom01 = 1 << 7, Custom02 = 1 << 8, Custom03 = 1 << 9, Custom04 = 1 << 10,
    Custom05 = 1 << 11, Custom06 = 1 << 12, Custom07 = 1 << 13, Custom08 = 1 << 14, Custom09 = 1 << 15,
    Custom10 = 1 << 16
}

public enum KSPActionType { Toggle, Activate, Deactivate }

public sealed class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

/// <summary>Marks a module method as an action that can be put in an action group.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class KSPAction : Attribute
{
    public string guiName;
    public KSPActionGroup actionGroup;
    public bool advancedTweakable, requireFullControl;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

/// <summary>Marks a module method as an event, a button in the part's menu.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class KSPEvent : Attribute
{
    public string guiName;
    public bool guiActiveEditor, advancedTweakable, requireFullControl;
}

/// <summary>Marks a module field that the game reads and saves by name.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute { }

public sealed class BaseAction
{
    public string name, guiName;
    public KSPActionGroup actionGroup;
    /// <summary>The groups of action sets 1, 2, … in that order.</summary>
    public KSPActionGroup[] overrideGroups;
    public bool active = true, activeEditor = true, advancedTweakable, requireFullControl;
    public BaseActionList listParent;
    readonly Action<KSPActionParam> onAction;

    public BaseAction(BaseActionList listParent, string name, string guiName, Action<KSPActionParam> onAction)
    {
        this.listParent = listParent; this.name = name; this.guiName = guiName; this.onAction = onAction;
    }

    public KSPActionGroup GetActionGroup(int set) => overrideGroups[set - 1];
    public void Invoke(KSPActionParam param) => onAction(param);
}

public sealed class BaseEvent
{
    public string name, guiName;
    public bool active = true, guiActiveEditor, advancedTweakable, requireFullControl;
    public bool EventIsDisabledByVariant;
    public BaseEventList listParent;
    readonly Action onEvent;

    public BaseEvent(BaseEventList listParent, string name, Action onEvent)
    {
        this.listParent = listParent; this.name = name; this.onEvent = onEvent;
    }

    public void Invoke() => onEvent();
}

public sealed class BaseField
{
    readonly FieldInfo field;
    public BaseField(FieldInfo field) { this.field = field; }
    public string name => field.Name;
    public object GetValue(object host) => field.GetValue(host);
}

public sealed class BaseActionList : List<BaseAction>
{
    public BaseAction this[string name] => Find(action => action.name == name);
}

public sealed class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => Find(item => item.name == name);
}

public sealed class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] => Find(field => field.name == name);
}

public sealed class PartModuleList : List<PartModule> { }

public sealed class PartResourceDefinition
{
    public bool isVisible = true;
    public float density;
}

public sealed class PartResource
{
    public string resourceName;
    public PartResourceDefinition info;
    /// <summary>Whether the resource may flow out of the part.</summary>
    public bool flowState = true;
}

public sealed class PartResourceList : List<PartResource>
{
    public PartResource this[string name] => Find(resource => resource.resourceName == name);
}

public sealed class AvailablePart
{
    public string title;
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public string partName;
    public Part parent;
    public List<Part> symmetryCounterparts = new List<Part>();
    public bool frozen;
    public BaseActionList Actions { get; } = new BaseActionList();
    public PartModuleList Modules { get; } = new PartModuleList();
    public PartResourceList Resources { get; } = new PartResourceList();

    public T AddModule<T>() where T : PartModule
    {
        var module = gameObject.AddComponent<T>();
        module.part = this;
        Modules.Add(module);
        return module;
    }

    /// <summary>
    /// Unity's transform.Find matches only a direct child by name (or a slash-separated path), so
    /// this stub finds nothing deeper in the hierarchy, unlike the game's FindModelTransform, which
    /// searches the part's whole model.
    /// </summary>
    public Transform FindModelTransform(string childName) => transform.Find(childName);
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Editor }
    public Part part;
    public bool isEnabled = true;
    public bool moduleIsEnabled = true;
    internal bool started;
    public BaseActionList Actions { get; } = new BaseActionList();
    public BaseEventList Events { get; } = new BaseEventList();
    public BaseFieldList Fields { get; } = new BaseFieldList();

    /// <summary>The lists are made from the module's own [KSPAction] and [KSPEvent] methods and [KSPField] fields.</summary>
    protected PartModule()
    {
        foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            var action = method.GetCustomAttribute<KSPAction>();
            if (action != null)
                Actions.Add(new BaseAction(Actions, method.Name, action.guiName,
                    (Action<KSPActionParam>)method.CreateDelegate(typeof(Action<KSPActionParam>), this))
                {
                    actionGroup = action.actionGroup, advancedTweakable = action.advancedTweakable,
                    requireFullControl = action.requireFullControl
                });
            var item = method.GetCustomAttribute<KSPEvent>();
            if (item != null)
                Events.Add(new BaseEvent(Events, method.Name, (Action)method.CreateDelegate(typeof(Action), this))
                {
                    guiName = item.guiName, guiActiveEditor = item.guiActiveEditor,
                    advancedTweakable = item.advancedTweakable, requireFullControl = item.requireFullControl
                });
        }
        foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (field.GetCustomAttribute<KSPField>() != null) Fields.Add(new BaseField(field));
    }

    /// <summary>Called once when the part enters the editor, after its configuration is set.</summary>
    public virtual void OnStart(StartState state) { }
}
