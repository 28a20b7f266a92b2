// Stand-in for the game's parts, part modules and crew, written for this project's tests and
// example from what the add-ons call. Not the game: StandIn.GameHost builds parts from PART configs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;

public class BaseField
{
    public readonly string name;
    public readonly string guiName;
    public readonly bool guiActive;
    public UI_Control uiControlFlight;
    internal readonly FieldInfo info;
    internal readonly object host;

    internal BaseField(FieldInfo info, object host, KSPField attr)
    {
        this.info = info;
        this.host = host;
        name = info.Name;
        guiName = string.IsNullOrEmpty(attr.guiName) ? info.Name : attr.guiName;
        guiActive = attr.guiActive;
        uiControlFlight = info.GetCustomAttributes(typeof(UI_Control), true).OfType<UI_Control>().FirstOrDefault();
    }

    public object GetValue() { return info.GetValue(host); }

    /// <summary>Sets the field from a value or its text, as the config and the part's window do.</summary>
    public void SetValue(object value)
    {
        info.SetValue(host, value is string s && info.FieldType != typeof(string)
            ? Convert.ChangeType(s, info.FieldType, CultureInfo.InvariantCulture)
            : Convert.ChangeType(value, info.FieldType, CultureInfo.InvariantCulture));
    }

    /// <summary>What the player does with a tweakable: set the value, then the control's callback.</summary>
    public void SetFromUI(string value)
    {
        var old = GetValue();
        SetValue(value);
        uiControlFlight?.onFieldChanged?.Invoke(this, old);
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    private readonly List<BaseField> fields = new List<BaseField>();
    internal BaseFieldList(object host)
    {
        foreach (var f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attr = f.GetCustomAttributes(typeof(KSPField), true).OfType<KSPField>().FirstOrDefault();
            if (attr != null) fields.Add(new BaseField(f, host, attr));
        }
    }
    public BaseField this[string name] { get { return fields.FirstOrDefault(f => f.name == name); } }
    public IEnumerator<BaseField> GetEnumerator() { return fields.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool guiActive;
    public bool active;
    private readonly Action invoke;
    internal BaseEvent(string name, KSPEvent attr, Action invoke)
    {
        this.name = name;
        guiName = string.IsNullOrEmpty(attr.guiName) ? name : attr.guiName;
        guiActive = attr.guiActive;
        active = attr.active;
        this.invoke = invoke;
    }
    public void Invoke() { invoke(); }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    private readonly List<BaseEvent> events = new List<BaseEvent>();
    internal BaseEventList(object host)
    {
        foreach (var m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var attr = m.GetCustomAttributes(typeof(KSPEvent), true).OfType<KSPEvent>().FirstOrDefault();
            var method = m;
            if (attr != null) events.Add(new BaseEvent(m.Name, attr, () => method.Invoke(host, null)));
        }
    }
    public BaseEvent this[string name] { get { return events.FirstOrDefault(e => e.name == name); } }
    public IEnumerator<BaseEvent> GetEnumerator() { return events.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class BaseAction
{
    public readonly string name, guiName;
    private readonly MethodInfo method;
    private readonly object host;
    internal BaseAction(MethodInfo method, object host, KSPAction attr) { this.method = method; this.host = host; name = method.Name; guiName = attr.guiName; }
    public void Invoke(KSPActionParam param) { method.Invoke(host, new object[] { param }); }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public BaseFieldList Fields { get; }
    public BaseEventList Events { get; }
    public List<BaseAction> Actions { get; }

    public PartModule()
    {
        Fields = new BaseFieldList(this);
        Events = new BaseEventList(this);
        Actions = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(m => new { m, a = m.GetCustomAttributes(typeof(KSPAction), true).OfType<KSPAction>().FirstOrDefault() })
            .Where(x => x.a != null).Select(x => new BaseAction(x.m, this, x.a)).ToList();
    }

    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
}

public class ProtoCrewMember
{
    public string name;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class KerbalRoster
{
    private readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public IEnumerable<ProtoCrewMember> Crew { get { return crew; } }
    public ProtoCrewMember this[string name] { get { return crew.FirstOrDefault(c => c.name == name); } }
    /// <summary>The roster's member of that name, added when it is new.</summary>
    public ProtoCrewMember GetOrAdd(string name)
    {
        var c = this[name];
        if (c == null) crew.Add(c = new ProtoCrewMember(name));
        return c;
    }
}

/// <summary>A kerbal's body aboard a vessel in flight.</summary>
public class Kerbal : MonoBehaviour
{
    public ProtoCrewMember protoCrewMember;
}

/// <summary>The module of a kerbal's part while on EVA.</summary>
public class KerbalEVA : PartModule { }

public class Part : MonoBehaviour
{
    private static uint nextFlightId = 1;
    public Vessel vessel;
    public Part parent;
    public Rigidbody rb;
    public uint flightID = nextFlightId++;
    public float crashTolerance = 9f;
    public double maxTemp = 2000, skinMaxTemp = 2000, temperature, skinTemperature;
    public float breakingForce = 50, breakingTorque = 50;
    public double emissiveConstant = 0.4;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public readonly List<PartResource> Resources = new List<PartResource>();
    /// <summary>
    /// A new list built from the game object's modules on each read, so adding to or removing from
    /// it changes nothing on the part, unlike the game's PartModuleList, which the part keeps and
    /// which can also be indexed by module name.
    /// </summary>
    public List<PartModule> Modules { get { return GetComponents<PartModule>().ToList(); } }
    internal bool dead;
    /// <summary>Where the part sits in its vessel as spawned, in the vessel's frame.</summary>
    internal Vector3 offset;

    public Transform FindModelTransform(string childName)
    {
        var model = transform.Find("model");
        if (model == null) return null;
        if (childName == "model") return model;
        return model.gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == childName);
    }

    /// <summary>Draws up to the amount from the vessel's parts and returns what it actually got.</summary>
    public double RequestResource(string resourceName, double demand)
    {
        double got = 0;
        // Draws from the matching containers in the order of the vessel's parts, with no regard to
        // flow mode, crossfeed or priority, which the game all applies; a part with no vessel uses
        // only its own containers.
        var parts = vessel != null ? vessel.parts : new List<Part> { this };
        foreach (var r in parts.SelectMany(p => p.Resources).Where(r => r.resourceName == resourceName))
        {
            // A negative demand stores that much, each container up to its maxAmount.
            double take = demand >= 0 ? Math.Min(r.amount, demand - got) : Math.Max(r.amount - r.maxAmount, demand - got);
            r.amount -= take;
            got += take;
            if (demand >= 0 ? got >= demand : got <= demand) break;
        }
        return got;
    }

    public double RequestResource(int resourceID, double demand)
    {
        var all = (vessel != null ? vessel.parts : new List<Part> { this }).SelectMany(p => p.Resources);
        var res = all.FirstOrDefault(r => PartResourceLibrary.Instance.GetDefinition(r.resourceName).id == resourceID);
        return res == null ? 0 : RequestResource(res.resourceName, demand);
    }

    /// <summary>The part and the parts below it leave the vessel and become a vessel of their own.</summary>
    public void decouple(float breakForce = 0f)
    {
        // breakForce is ignored here, while the game uses it to push the two parts apart; only the
        // parent link is cut and the split into a new vessel is left to GameHost.SplitOff.
        if (vessel == null || parent == null) return;
        var old = vessel;
        parent = null;
        GameHost.SplitOff(this, old);
        Engine.Print("[HOST] " + name + " decoupled from " + old.vesselName);
    }

    public void explode()
    {
        if (dead) return;
        FXMonger.Explode(this, transform.position, 1);
        Die();
    }

    /// <summary>onPartWillDie fires first; then the part leaves its vessel and is destroyed.</summary>
    public void Die()
    {
        if (dead) return;
        dead = true;
        GameEvents.onPartWillDie.Fire(this);
        Engine.Print("[HOST] part " + name + " of " + (vessel != null ? vessel.vesselName : "no vessel") + " destroyed");
        GameHost.RemovePart(this);
        Destroy(gameObject);
    }

    private void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || dead) return;
        foreach (var m in Modules)
        {
            try { m.OnUpdate(); }
            catch (Exception e) { Engine.Print("[EXC] " + e.GetType().Name + ": " + e.Message + " in " + m.GetType().Name + ".OnUpdate"); }
        }
    }
}
