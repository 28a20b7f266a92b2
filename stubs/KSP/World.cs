// Stand-in for the game's world: vessels, bodies and terrain, the space centre's facilities,
// models, the current game and its scenarios, and the app launcher. Written for this project's
// tests and example from what the add-ons call; StandIn.GameHost creates and drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64 }

public class ActionGroupList
{
    private KSPActionGroup on;
    public bool this[KSPActionGroup group]
    {
        get { return (on & group) != 0; }
        set { on = value ? on | group : on & ~group; }
    }
}

public class FlightCtrlState
{
    public float pitchTrim, yawTrim, rollTrim;
}

public interface ITargetable
{
    Vessel GetVessel();
}

public class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum State { INACTIVE, ACTIVE, DEAD }

    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public Guid id = Guid.NewGuid();
    public Situations situation = Situations.LANDED;
    public State state = State.ACTIVE;
    public bool loaded = true;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public ActionGroupList ActionGroups = new ActionGroupList();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public ITargetable targetObject;
    public Vector3d acceleration;
    private Transform referenceTransform;
    internal Vector3 lastVelocity;
    internal Vector3d unloadedPosition;

    public Vessel GetVessel() { return this; }

    public Transform ReferenceTransform
    {
        get { return referenceTransform != null ? referenceTransform : (rootPart != null ? rootPart.transform : transform); }
    }
    public void SetReferenceTransform(Part p, bool updateTarget = true) { referenceTransform = p.transform; }

    /// <summary>
    /// Gives the root part's rigidbody velocity in world space, or zero while that rigidbody is
    /// kinematic or missing. The game's surface velocity is measured against the body's rotating
    /// surface instead.
    /// </summary>
    public Vector3d srf_velocity
    {
        get { return rootPart != null && rootPart.rb != null && !rootPart.rb.isKinematic ? rootPart.rb.velocity : Vector3.zero; }
    }
    public double srfSpeed { get { return srf_velocity.magnitude; } }
    public Vector3 GetSrfVelocity() { return srf_velocity; }

    /// <summary>Commandable while it has parts and one of them can hold crew.</summary>
    public bool isCommandable { get { return state != State.DEAD && parts.Any(p => p != null && p.CrewCapacity > 0); } }

    public List<ProtoCrewMember> GetVesselCrew() { return parts.Where(p => p != null).SelectMany(p => p.protoModuleCrew).ToList(); }

    public Vector3d GetWorldPos3D() { return loaded ? (Vector3d)transform.position : unloadedPosition; }

    /// <summary>
    /// Takes the plain mean of the live parts' positions, so parts at x = 0 and x = 4 give x = 2
    /// whatever their masses; the game instead weights each part by its mass. With no live parts,
    /// it falls back to the vessel's position.
    /// </summary>
    public Vector3d CoM
    {
        get
        {
            var live = parts.Where(p => p != null).ToList();
            if (live.Count == 0) return GetWorldPos3D();
            Vector3 sum = Vector3.zero;
            foreach (var p in live) sum += p.transform.position;
            return sum / live.Count;
        }
    }

    public double latitude { get { return mainBody != null ? mainBody.GetLatitude(GetWorldPos3D()) : 0; } }
    public double longitude { get { return mainBody != null ? mainBody.GetLongitude(GetWorldPos3D()) : 0; } }
    public double altitude { get { return mainBody != null ? mainBody.GetAltitude(GetWorldPos3D()) : 0; } }

    /// <summary>Moves every part so that the root part stands at the position.</summary>
    public void SetPosition(Vector3d position)
    {
        Vector3 offset = (Vector3)position - transform.position;
        foreach (var p in parts.Where(p => p != null)) p.transform.position += offset;
        transform.position = position;
    }

    /// <summary>Leaves the rails: the parts are moved by physics from now on.</summary>
    public void GoOffRails()
    {
        foreach (var p in parts.Where(p => p != null && p.rb != null)) p.rb.isKinematic = false;
        if (situation == Situations.LANDED || situation == Situations.PRELAUNCH) situation = Situations.FLYING;
    }
}

public class ProtoVessel
{
    public string vesselName;
    public VesselType vesselType;
    public readonly ConfigNode node;

    public ProtoVessel(ConfigNode node, Game game)
    {
        this.node = node;
        vesselName = node.GetValue("name");
        Enum.TryParse(node.GetValue("type") ?? "Ship", out vesselType);
    }
}

/// <summary>Terrain: a plain, deterministic height field with both sea and land.</summary>
public class PQS : MonoBehaviour
{
    internal CelestialBody body;
    public double GetSurfaceHeight(Vector3d radialVector)
    {
        double lat = body.GetLatitude(body.position + radialVector), lon = body.GetLongitude(body.position + radialVector);
        return body.Radius + body.TerrainHeight(lat, lon);
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    /// <summary>Surface gravity in g.</summary>
    public double GeeASL;
    public bool atmosphere;
    public double atmosphereDepth;
    public int flightGlobalsIndex;
    public PQS pqsController;
    public Vector3d position;
    internal double terrainBase, terrainAmplitude, terrainAnchorLon;

    // The body's frame: the space centre's surface normal (latitude -0.0972, longitude -74.5577)
    // points along world up, so the space centre sits at the world origin on Kerbin.
    private static readonly Vector3d anchor = Unit(-0.0972, -74.5577);

    private static Vector3d Unit(double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
    }

    // Rotation taking the anchor to up, about the axis anchor x up (Rodrigues' formula).
    private static Vector3d Rotate(Vector3d v, bool inverse)
    {
        var up = new Vector3d(0, 1, 0);
        var axis = new Vector3d(anchor.y * up.z - anchor.z * up.y, anchor.z * up.x - anchor.x * up.z, anchor.x * up.y - anchor.y * up.x);
        double sin = axis.magnitude, cos = Vector3d.Dot(anchor, up);
        if (sin < 1e-12) return v;
        var k = axis / sin;
        if (inverse) sin = -sin;
        var kxv = new Vector3d(k.y * v.z - k.z * v.y, k.z * v.x - k.x * v.z, k.x * v.y - k.y * v.x);
        return v * cos + kxv * sin + k * (Vector3d.Dot(k, v) * (1 - cos));
    }

    public Vector3d GetRelSurfaceNVector(double lat, double lon) { return Rotate(Unit(lat, lon), false); }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) { return position + GetRelSurfaceNVector(lat, lon) * (Radius + alt); }

    public double GetLatitude(Vector3d world)
    {
        var n = Rotate((world - position).normalized, true);
        return Math.Asin(Math.Max(-1, Math.Min(1, n.y))) * 180 / Math.PI;
    }
    public double GetLongitude(Vector3d world)
    {
        var n = Rotate((world - position).normalized, true);
        return Math.Atan2(n.z, n.x) * 180 / Math.PI;
    }
    public double GetAltitude(Vector3d world) { return (world - position).magnitude - Radius; }

    /// <summary>Terrain height above the radius: waves in longitude and latitude around a base.</summary>
    internal double TerrainHeight(double lat, double lon)
    {
        double dlon = (lon - terrainAnchorLon) * Math.PI / 180, la = lat * Math.PI / 180;
        return terrainBase + terrainAmplitude * Math.Sin(20 * dlon) * Math.Cos(10 * la);
    }

    /// <summary>Gravity pulling toward the centre, falling with the square of the distance.</summary>
    internal Vector3d GravityAt(Vector3d world)
    {
        var r = world - position;
        double d = Math.Max(r.magnitude, Radius * 0.5);
        return -r.normalized * (GeeASL * 9.81 * Radius * Radius / (d * d));
    }
}

public static class FlightGlobals
{
    public static List<Vessel> Vessels { get; internal set; } = new List<Vessel>();
    public static Vessel ActiveVessel { get; internal set; }
    public static bool ready { get; internal set; }
    public static List<CelestialBody> Bodies { get; internal set; } = new List<CelestialBody>();
    public static CelestialBody currentMainBody
    {
        get { return ActiveVessel != null && ActiveVessel.mainBody != null ? ActiveVessel.mainBody : GetBodyByName("Kerbin"); }
    }
    public static CelestialBody GetBodyByName(string name) { return Bodies.FirstOrDefault(b => b != null && b.bodyName == name); }
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        var body = currentMainBody;
        return body == null ? Vector3d.zero : body.GravityAt(pos);
    }
}

/// <summary>One of the space centre's facilities.</summary>
public class DestructibleBuilding : MonoBehaviour
{
    public string id;
    public float impactMomentumThreshold = 5000f;
    internal float damage;
    private bool destroyedState;
    public bool IsIntact { get { return !destroyedState; } }
    public bool IsDestroyed { get { return destroyedState; } }

    public void AddDamage(float amount) { damage += amount; }

    /// <summary>Fires OnKSCStructureCollapsing, then the facility stands as ruins.</summary>
    public void Demolish()
    {
        if (destroyedState) return;
        StandAsRuins();
        GameEvents.OnKSCStructureCollapsing.Fire(this);
        Engine.Print("[HOST] facility " + id + " demolished");
    }

    /// <summary>The ruins of a facility demolished earlier in the save.</summary>
    internal void StandAsRuins()
    {
        destroyedState = true;
        GameHost.demolished.Add(id);
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    /// <summary>A copy of the model at GameData/url.mu, inactive; null when there is none.</summary>
    public GameObject GetModel(string url)
    {
        var prefab = GetModelPrefab(url);
        return prefab == null ? null : Object.Instantiate(prefab);
    }

    /// <summary>The model itself. The file's content is not read: the model is a 2 m box with a renderer and a collider.</summary>
    public GameObject GetModelPrefab(string url)
    {
        if (prefabs.TryGetValue(url, out var found) && found != null) return found;
        if (!File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + ".mu"))) return null;
        var go = new GameObject(url.Substring(url.LastIndexOf('/') + 1));
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        go.transform.localScale = Vector3.one * 2f;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("KSP/Diffuse")) { name = go.name } };
        go.AddComponent<BoxCollider>();
        prefabs[url] = go;
        return go;
    }

    internal void Clear() { prefabs.Clear(); }
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
}

public class Game
{
    public string Title = "default";
    public KerbalRoster CrewRoster = new KerbalRoster();
    public FlightState flightState = new FlightState();
    /// <summary>Each scenario's node as last loaded or saved, by module name.</summary>
    internal readonly Dictionary<string, ConfigNode> scenarios = new Dictionary<string, ConfigNode>();
}

public class HighLogic : MonoBehaviour
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static Game CurrentGame { get; internal set; }
    public static string SaveFolder { get; internal set; } = "";
    public static GUISkin Skin { get; internal set; } = new GUISkin();
    /// <summary>The game's own object, kept through scene loads; add-ons run coroutines on it.</summary>
    public static HighLogic fetch { get; internal set; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        internal Texture texture;
        internal bool on;
        /// <summary>A click on the button: on calls onTrue, off calls onFalse.</summary>
        public void Click()
        {
            on = !on;
            (on ? onTrue : onFalse)?.Invoke();
        }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }

        public static bool Ready { get; internal set; }
        public static ApplicationLauncher Instance { get; internal set; }
        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Keeps only the texture and the onTrue and onFalse callbacks. The hover, enable and
        /// disable callbacks are never called and visibleInScenes is ignored, whereas the game
        /// shows the button only in the listed scenes.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }
}
