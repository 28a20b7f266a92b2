// Stand-in for the game's API (attributes, events, messages, config nodes and small services),
// written for this project's tests and example from what the add-ons call. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;

/// <summary>
/// Imitates the game's add-on attributes, argument-carrying events, screen messages, key settings,
/// clock, resource lookup, a double-precision vector and the ConfigNode text format. Events keep
/// plain handler lists that are copied before firing, and ConfigNode parses and writes nested
/// name-and-value blocks.
/// </summary>
public delegate void Callback();
public delegate void Callback<T>(T arg);
public delegate void Callback<T, U>(T arg1, U arg2);

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum ScenarioCreationOptions { None = 0, AddToNewGames = 1, AddToExistingGames = 2, AddToAllGames = 3 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, active = true;
    public string guiName = "", category = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public class KSPActionParam { }

public abstract class UI_Control : Attribute
{
    public Callback<BaseField, object> onFieldChanged;
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_FloatRange : UI_Control
{
    public float minValue, maxValue = 1f, stepIncrement = 1f;
}

/// <summary>A game event with no argument.</summary>
public class EventVoid
{
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

/// <summary>A game event with one argument; handlers that compare equal are removed by Remove.</summary>
public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static EventVoid onGUIAstronautComplexSpawn = new EventVoid();
    public static EventVoid onGUIAstronautComplexDespawn = new EventVoid();
    public static EventData<Part> onPartWillDie = new EventData<Part>();
    public static EventData<DestructibleBuilding> OnKSCStructureCollapsing = new EventData<DestructibleBuilding>();

    internal static void Reset()
    {
        onGUIApplicationLauncherReady = new EventVoid();
        onGUIApplicationLauncherDestroyed = new EventVoid();
        onGUIAstronautComplexSpawn = new EventVoid();
        onGUIAstronautComplexDespawn = new EventVoid();
        onPartWillDie = new EventData<Part>();
        OnKSCStructureCollapsing = new EventData<DestructibleBuilding>();
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

/// <summary>Screen messages are printed as they are posted, and kept for the host.</summary>
public static class ScreenMessages
{
    public static readonly List<string> Posted = new List<string>();
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Posted.Add(message);
        Engine.Print("[MSG] " + message);
    }
}

public static class FXMonger
{
    /// <summary>An explosion effect; the stand-in prints where and how big.</summary>
    public static void Explode(Part part, Vector3d position, double power)
    {
        Engine.Print("[FX] explosion at " + ((Vector3)position) + " power " + power.ToString("0.##", CultureInfo.InvariantCulture));
    }
}

public class KeyBinding
{
    public KeyCode primary;
    public KeyBinding(KeyCode primary) { this.primary = primary; }
    public bool GetKey() { return Input.GetKey(primary); }
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding(KeyCode.LeftAlt);
}

public static class KSPUtil
{
    /// <summary>The game folder, which holds GameData/ and saves/.</summary>
    public static string ApplicationRootPath { get; internal set; } = "";
}

public static class Planetarium
{
    internal static double ut;
    /// <summary>
    /// Returns whatever the host has stored in ut, which stays 0 until it is set, whereas the game
    /// advances universal time with its own simulation clock.
    /// </summary>
    public static double GetUniversalTime() { return ut; }
}

public static class TimeWarp
{
    public static float fixedDeltaTime { get { return Time.fixedDeltaTime; } }
}

public class PartResourceDefinition
{
    public string name;
    public int id;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; } = new PartResourceLibrary();
    /// <summary>
    /// Every name, known or not, gets a newly built definition here, so this never gives null; the
    /// game looks the name up among the resources it has loaded and gives null for one it does not
    /// have.
    /// </summary>
    public PartResourceDefinition GetDefinition(string name) { return new PartResourceDefinition { name = name, id = name.GetHashCode() }; }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : zero; } }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator +(Vector3d a, Vector3 b) { return a + (Vector3d)b; }
    public static Vector3d operator -(Vector3d a, Vector3 b) { return a - (Vector3d)b; }
    public static Vector3d operator +(Vector3 a, Vector3d b) { return (Vector3d)a + b; }
    public static Vector3d operator -(Vector3 a, Vector3d b) { return (Vector3d)a - b; }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return a * d; }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public override string ToString() { return ((Vector3)this).ToString(); }
}

/// <summary>The game's text format for saves, crafts and configs: NAME { key = value ... }.</summary>
public class ConfigNode
{
    public class Value
    {
        public string name, value;
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string key, object value)
    {
        values.Add(new Value { name = key, value = Convert.ToString(value, CultureInfo.InvariantCulture) });
    }
    public void SetValue(string key, object value, bool createIfNotFound = true)
    {
        var v = values.FirstOrDefault(x => x.name == key);
        if (v != null) v.value = Convert.ToString(value, CultureInfo.InvariantCulture);
        else if (createIfNotFound) AddValue(key, value);
    }
    public string GetValue(string key) { return values.FirstOrDefault(v => v.name == key)?.value; }
    public string[] GetValues(string key) { return values.Where(v => v.name == key).Select(v => v.value).ToArray(); }
    public bool HasValue(string key) { return values.Any(v => v.name == key); }
    public ConfigNode AddNode(string nodeName) { var n = new ConfigNode(nodeName); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode GetNode(string nodeName) { return nodes.FirstOrDefault(n => n.name == nodeName); }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.Where(n => n.name == nodeName).ToArray(); }

    /// <summary>Reads a file into a root node; null when the file can't be read.</summary>
    public static ConfigNode Load(string path)
    {
        try { return Parse(File.ReadAllText(path)); }
        catch (Exception) { return null; }
    }

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        var line = new StringBuilder();
        Action flush = () =>
        {
            string s = line.ToString();
            int comment = s.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) s = s.Substring(0, comment);
            s = s.Trim();
            line.Clear();
            if (s.Length == 0) return;
            int eq = s.IndexOf('=');
            if (eq >= 0) { stack.Peek().AddValue(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()); pendingName = null; }
            else pendingName = s;
        };
        foreach (char c in text)
        {
            if (c == '{')
            {
                flush();
                var node = new ConfigNode(pendingName ?? "");
                stack.Peek().nodes.Add(node);
                stack.Push(node);
                pendingName = null;
            }
            else if (c == '}')
            {
                flush();
                if (stack.Count > 1) stack.Pop();
                pendingName = null;
            }
            else if (c == '\n') flush();
            else if (c != '\r') line.Append(c);
        }
        flush();
        return root;
    }

    /// <summary>Writes this node's values and nodes, as the game writes a file.</summary>
    public bool Save(string path)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    private void WriteBody(StringBuilder sb, int depth)
    {
        string tabs = new string('\t', depth);
        foreach (var v in values) sb.Append(tabs).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes)
        {
            sb.Append(tabs).Append(n.name).Append('\n').Append(tabs).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(tabs).Append("}\n");
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(name).Append("\n{\n");
        WriteBody(sb, 1);
        return sb.Append("}\n").ToString();
    }
}
