// Stand-in for the game itself, the host that loads this plug-in: the game folder, scenes and the
// add-ons and scenarios they create, saves, parts built from PART configs, vessels on the bodies,
// the space centre's facilities, crew bodies, and the game's own physics pass (gravity, terrain).
// Not the game: a plain model of the behaviour that the add-ons rely on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class GameHost
    {
        internal static readonly HashSet<string> demolished = new HashSet<string>();
        private static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        private static readonly Dictionary<string, ScenarioModule> liveScenarios = new Dictionary<string, ScenarioModule>();
        private static readonly Dictionary<string, ConfigNode> partDefs = new Dictionary<string, ConfigNode>();
        private static List<Type> pluginTypes = new List<Type>();
        private static Texture2D stockSuit;

        /// <summary>The standard facilities: id, metres east and north of the space centre, size.</summary>
        private static readonly (string id, float east, float north, Vector3 size)[] facilities =
        {
            ("SpaceCenter/VehicleAssemblyBuilding", -300, 200, new Vector3(80, 110, 60)),
            ("SpaceCenter/SpaceplaneHangar", -600, -300, new Vector3(90, 40, 70)),
            ("SpaceCenter/LaunchPad", 300, 0, new Vector3(40, 10, 40)),
            ("SpaceCenter/Runway", -1200, 0, new Vector3(2000, 2, 70)),
            ("SpaceCenter/TrackingStation", -200, 800, new Vector3(60, 40, 60)),
            ("SpaceCenter/ResearchAndDevelopment", -500, -700, new Vector3(70, 30, 70)),
            ("SpaceCenter/AstronautComplex", -450, 250, new Vector3(50, 25, 40)),
            ("SpaceCenter/Administration", -350, -150, new Vector3(50, 35, 40)),
            ("SpaceCenter/MissionControl", -150, -350, new Vector3(50, 30, 50)),
        };

        /// <summary>The game's own parts that sessions and tests build vessels from; kerbalEVA is a kerbal on EVA.</summary>
        private const string StockParts = @"
PART
{
    name = mk1pod
    mass = 0.8
    crashTolerance = 14
    CrewCapacity = 1
    RESOURCE
    {
        name = ElectricCharge
        amount = 50
    }
}
PART
{
    name = fuelTank
    mass = 2.25
    crashTolerance = 6
}
PART
{
    name = batteryBank
    mass = 0.05
    crashTolerance = 8
    RESOURCE
    {
        name = ElectricCharge
        amount = 1000
    }
}
PART
{
    name = kerbalEVA
    mass = 0.09
    crashTolerance = 12
    CrewCapacity = 1
    MODULE
    {
        name = KerbalEVA
    }
}";

        public const double KscLatitude = -0.0972, KscLongitude = -74.5577;

        /// <summary>A new run of the game in the folder: the plug-in's types are read, PART configs under GameData
        /// are loaded, the "default" save is opened, and the LOADING scene starts.</summary>
        public static void Start(string gameFolder, params Assembly[] plugins)
        {
            Engine.Reset();
            Physics.Reset();
            GameEvents.Reset();
            ScreenMessages.Posted.Clear();
            GameDatabase.Instance.Clear();
            demolished.Clear();
            createdOnce.Clear();
            liveScenarios.Clear();
            Planetarium.ut = 0;
            KSPUtil.ApplicationRootPath = Path.GetFullPath(gameFolder).TrimEnd('/', '\\') + "/";
            FlightGlobals.Vessels = new List<Vessel>();
            FlightGlobals.Bodies = new List<CelestialBody>();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            ApplicationLauncher.Ready = false;
            ApplicationLauncher.Instance = null;
            pluginTypes = plugins.SelectMany(a => a.GetTypes()).ToList();
            Engine.AfterPhysicsStep += PhysicsPass;

            partDefs.Clear();
            // Only four stock parts are known here, and a GameData config of the same name
            // replaces one; the game ships many more.
            foreach (var stock in ConfigNode.Parse(StockParts).GetNodes("PART")) partDefs[stock.GetValue("name")] = stock;
            string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            if (Directory.Exists(gameData))
                foreach (var cfg in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    foreach (var part in ConfigNode.Load(cfg)?.GetNodes("PART") ?? new ConfigNode[0])
                        partDefs[part.GetValue("name")] = part;

            var fetch = new GameObject("HighLogic");
            Object.DontDestroyOnLoad(fetch);
            HighLogic.fetch = fetch.AddComponent<HighLogic>();
            stockSuit = new Texture2D(1024, 1024) { name = "orangeSuite_diffuse" };
            LoadGame("default", false);
            LoadScene(GameScenes.LOADING);
        }

        // ---------------- scenes ----------------

        public static void LoadScene(GameScenes scene)
        {
            if (ApplicationLauncher.Ready)
            {
                ApplicationLauncher.Ready = false;
                GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            }
            KeepScenarios();
            liveScenarios.Clear();
            Engine.ClearScene();
            FlightGlobals.Vessels = new List<Vessel>();
            FlightGlobals.Bodies = new List<CelestialBody>();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            // Apart from the toolbar's two events, no game event marks the change. The game also
            // fires onGameSceneLoadRequested before a scene load and onLevelWasLoaded after it.
            HighLogic.LoadedScene = scene;
            Engine.Print("[HOST] scene " + scene + " loaded");

            if (scene != GameScenes.LOADING && scene != GameScenes.MAINMENU) CreateBodies();
            if (scene == GameScenes.SPACECENTER || scene == GameScenes.FLIGHT)
            {
                CreateFacilities();
                new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            }
            FlightGlobals.ready = scene == GameScenes.FLIGHT;

            foreach (var type in pluginTypes.Where(t => typeof(ScenarioModule).IsAssignableFrom(t)))
            {
                var attr = type.GetCustomAttributes(typeof(KSPScenario), false).OfType<KSPScenario>().FirstOrDefault();
                // A scenario starts in every scene its KSPScenario attribute lists, whatever
                // creation options it gives. The game also checks those options against the kind
                // of game, such as career or sandbox.
                if (attr == null || !attr.tgtScenes.Contains(scene)) continue;
                var module = (ScenarioModule)new GameObject(type.Name).AddComponent(type);
                liveScenarios[type.Name] = module;
                module.OnAwake();
                HighLogic.CurrentGame.scenarios.TryGetValue(type.Name, out var node);
                module.OnLoad(node ?? new ConfigNode("SCENARIO"));
                Engine.Print("[HOST] scenario " + type.Name + " loaded" + (node == null ? " (new)" : " from the save"));
            }

            foreach (var type in pluginTypes.Where(t => typeof(MonoBehaviour).IsAssignableFrom(t)))
            {
                var attr = type.GetCustomAttributes(typeof(KSPAddon), false).OfType<KSPAddon>().FirstOrDefault();
                if (attr == null || !StartsIn(attr.startup, scene)) continue;
                if (attr.once && !createdOnce.Add(type)) continue;
                new GameObject(type.Name).AddComponent(type);
            }

            // The toolbar exists only at the space centre and in flight; the game also shows it in
            // the editors and the tracking station.
            if (scene == GameScenes.SPACECENTER || scene == GameScenes.FLIGHT)
            {
                ApplicationLauncher.Instance = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
                ApplicationLauncher.Ready = true;
                GameEvents.onGUIApplicationLauncherReady.Fire();
            }
        }

        private static bool StartsIn(KSPAddon.Startup startup, GameScenes scene)
        {
            switch (startup)
            {
                case KSPAddon.Startup.Instantly: return scene == GameScenes.LOADING;
                case KSPAddon.Startup.EveryScene: return true;
                case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
                case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
                // Other values, such as FlightAndKSC or FlightEditorAndKSC, never start an add-on
                // here, while the game starts them in the scenes they name.
                default: return false;
            }
        }

        /// <summary>
        /// Only Kerbin, the Mun and Jool are made, each with a set size, gravity, atmosphere and
        /// terrain; the game builds its whole system, the Sun and Minmus among them.
        /// </summary>
        private static void CreateBodies()
        {
            AddBody("Kerbin", 1, 600000, 1.0, 70000, new Vector3d(0, -600065, 0), 65, 500);
            AddBody("Mun", 2, 200000, 0.166, 0, new Vector3d(12000000, -600065, 0), 1500, 800);
            AddBody("Jool", 8, 6000000, 0.8, 200000, new Vector3d(68773560320, -600065, 0), 0, 0);
        }

        private static void AddBody(string name, int index, double radius, double gee, double atmosphereDepth, Vector3d position, double terrainBase, double amplitude)
        {
            var go = new GameObject(name);
            var body = go.AddComponent<CelestialBody>();
            body.bodyName = name;
            body.flightGlobalsIndex = index;
            body.Radius = radius;
            body.GeeASL = gee;
            body.atmosphere = atmosphereDepth > 0;
            body.atmosphereDepth = atmosphereDepth;
            body.position = position;
            body.terrainBase = terrainBase;
            body.terrainAmplitude = amplitude;
            body.terrainAnchorLon = KscLongitude;
            go.transform.position = position;
            body.pqsController = go.AddComponent<PQS>();
            body.pqsController.body = body;
            FlightGlobals.Bodies.Add(body);
        }

        private static void CreateFacilities()
        {
            var kerbin = FlightGlobals.GetBodyByName("Kerbin");
            foreach (var f in facilities)
            {
                double lat = KscLatitude + f.north / kerbin.Radius * 180 / Math.PI;
                double lon = KscLongitude + f.east / (kerbin.Radius * Math.Cos(KscLatitude * Math.PI / 180)) * 180 / Math.PI;
                var go = new GameObject(f.id.Substring(f.id.LastIndexOf('/') + 1));
                go.transform.position = kerbin.GetWorldSurfacePosition(lat, lon, kerbin.TerrainHeight(lat, lon) + f.size.y / 2);
                go.transform.up = kerbin.GetRelSurfaceNVector(lat, lon);
                go.AddComponent<BoxCollider>().size = f.size;
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("KSP/Diffuse")) };
                var building = go.AddComponent<DestructibleBuilding>();
                building.id = f.id;
                if (demolished.Contains(f.id)) building.StandAsRuins();
            }
        }

        public static DestructibleBuilding FindFacility(string idPart)
        {
            return Object.FindObjectsOfType<DestructibleBuilding>().FirstOrDefault(b => b.id.IndexOf(idPart, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---------------- saves ----------------

        private static void KeepScenarios()
        {
            foreach (var kv in liveScenarios)
            {
                if (kv.Value == null) continue;
                var node = new ConfigNode("SCENARIO");
                node.AddValue("name", kv.Key);
                kv.Value.OnSave(node);
                HighLogic.CurrentGame.scenarios[kv.Key] = node;
            }
        }

        private static string SavePath(string folder) { return Path.Combine(KSPUtil.ApplicationRootPath, "saves", folder, "persistent.sfs"); }

        /// <summary>Writes saves/FOLDER/persistent.sfs: each scenario's node, each proto-vessel, the roster.</summary>
        public static string SaveGame()
        {
            // The save holds only the title, the scenarios, the vessels, the crew's names and the
            // ruins. The game's save also keeps the universal time and much else, and LoadGame
            // here leaves Planetarium.ut as it was.
            KeepScenarios();
            var game = HighLogic.CurrentGame;
            var root = new ConfigNode("root");
            var node = root.AddNode("GAME");
            node.AddValue("Title", game.Title);
            foreach (var s in game.scenarios.Values) node.AddNode(s);
            var flight = node.AddNode("FLIGHTSTATE");
            foreach (var pv in game.flightState.protoVessels) flight.AddNode(pv.node);
            var roster = node.AddNode("ROSTER");
            foreach (var c in game.CrewRoster.Crew) roster.AddNode("KERBAL").AddValue("name", c.name);
            var ruins = node.AddNode("DESTRUCTIBLES");
            foreach (var id in demolished) ruins.AddValue("demolished", id);
            string path = SavePath(HighLogic.SaveFolder);
            root.Save(path);
            Engine.Print("[HOST] game saved to saves/" + HighLogic.SaveFolder + "/persistent.sfs");
            return path;
        }

        /// <summary>Opens a save (a new game when the folder has none); the game then shows the space centre.</summary>
        public static void LoadGame(string folder, bool toSpaceCentre = true)
        {
            var game = new Game { Title = folder };
            var node = ConfigNode.Load(SavePath(folder))?.GetNode("GAME");
            if (node != null)
            {
                foreach (var s in node.GetNodes("SCENARIO")) game.scenarios[s.GetValue("name")] = s;
                foreach (var v in node.GetNode("FLIGHTSTATE")?.GetNodes("VESSEL") ?? new ConfigNode[0]) game.flightState.protoVessels.Add(new ProtoVessel(v, game));
                foreach (var k in node.GetNode("ROSTER")?.GetNodes("KERBAL") ?? new ConfigNode[0]) game.CrewRoster.GetOrAdd(k.GetValue("name"));
            }
            // The facilities stand as the save left them: a new game has them all intact.
            demolished.Clear();
            demolished.UnionWith(node?.GetNode("DESTRUCTIBLES")?.GetValues("demolished") ?? new string[0]);
            liveScenarios.Clear();
            HighLogic.CurrentGame = game;
            HighLogic.SaveFolder = folder;
            Engine.Print("[HOST] save " + folder + (node != null ? " loaded" : " started as a new game"));
            if (toSpaceCentre) LoadScene(GameScenes.SPACECENTER);
        }

        // ---------------- parts and vessels ----------------

        private static Part BuildPart(string partName)
        {
            if (!partDefs.TryGetValue(partName, out var def))
                throw new ArgumentException("no PART config named " + partName + " under GameData");
            var go = new GameObject(partName);
            var part = go.AddComponent<Part>();
            string url = def.GetNode("MODEL")?.GetValue("model");
            var model = url != null ? GameDatabase.Instance.GetModel(url) : null;
            if (model == null)
            {
                model = new GameObject("model");
                model.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("KSP/Diffuse")) };
                model.AddComponent<BoxCollider>().size = Vector3.one * 1.25f;
            }
            model.name = "model";
            model.transform.SetParent(go.transform, false);
            model.SetActive(true);
            part.rb = go.AddComponent<Rigidbody>();
            part.rb.useGravity = false;
            part.rb.mass = Value(def, "mass", 1f);
            part.crashTolerance = Value(def, "crashTolerance", 9f);
            part.CrewCapacity = (int)Value(def, "CrewCapacity", 0);
            foreach (var r in def.GetNodes("RESOURCE"))
                part.Resources.Add(new PartResource { resourceName = r.GetValue("name"), amount = Value(r, "amount", 0), maxAmount = Value(r, "maxAmount", Value(r, "amount", 0)) });
            foreach (var m in def.GetNodes("MODULE"))
            {
                string typeName = m.GetValue("name");
                var type = pluginTypes.Concat(typeof(Part).Assembly.GetTypes()).FirstOrDefault(t => t.Name == typeName && typeof(PartModule).IsAssignableFrom(t));
                if (type == null) { Debug.LogWarning("[HOST] no part module named " + typeName); continue; }
                var module = (PartModule)go.AddComponent(type);
                module.part = part;
                // Only values that match a field are set. The game also gives the whole MODULE
                // node to the module's OnLoad, which is not called here.
                foreach (var v in m.values.Where(v => v.name != "name")) module.Fields[v.name]?.SetValue(v.value);
            }
            return part;
        }

        private static float Value(ConfigNode node, string key, float fallback)
        {
            return node != null && float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        private static Vessel.Situations Situate(CelestialBody body, double lat, double lon, double alt)
        {
            // The situation follows from altitude alone: ORBITING at the top of the atmosphere (or
            // 70000 m on an airless body) whatever the speed, LANDED within 5 m of the terrain,
            // else FLYING. The game works it out from orbit and speed and also uses SPLASHED,
            // SUB_ORBITAL and ESCAPING.
            double top = body.atmosphere ? body.atmosphereDepth : 70000;
            if (alt >= top) return Vessel.Situations.ORBITING;
            return alt <= body.TerrainHeight(lat, lon) + 5 ? Vessel.Situations.LANDED : Vessel.Situations.FLYING;
        }

        /// <summary>A vessel of the named parts, stacked upward from the root, at a place on a body. The altitude is
        /// above sea level and no lower than the terrain; the situation is worked out when none is given.</summary>
        public static Vessel SpawnVessel(string name, IList<string> partNames, string bodyName, double lat, double lon, double alt,
            Vessel.Situations? situation = null, IList<string> crew = null, VesselType type = VesselType.Ship)
        {
            var body = FlightGlobals.GetBodyByName(bodyName) ?? throw new ArgumentException("no body named " + bodyName);
            var vessel = new GameObject(name).AddComponent<Vessel>();
            vessel.vesselName = name;
            vessel.vesselType = type;
            vessel.mainBody = body;
            Part previous = null;
            foreach (var entry in partNames)
            {
                // NAME@N hangs the part beside part N; otherwise it stacks on the part before.
                var at = entry.Split('@');
                var part = BuildPart(at[0]);
                part.parent = at.Length > 1 ? vessel.parts[int.Parse(at[1])] : previous;
                part.offset = at.Length > 1
                    ? part.parent.offset + new Vector3(2f * (1 + vessel.parts.Count(p => p.parent == part.parent && p.offset.y == part.parent.offset.y)), 0, 0)
                    : new Vector3(0, previous == null ? 0 : 2f + vessel.parts.Max(p => p.offset.y), 0);
                part.vessel = vessel;
                vessel.parts.Add(part);
                if (at.Length == 1) previous = part;
            }
            vessel.rootPart = vessel.parts.FirstOrDefault();
            foreach (var kerbal in crew ?? new string[0])
            {
                var seat = vessel.parts.FirstOrDefault(p => p.protoModuleCrew.Count < p.CrewCapacity)
                           ?? throw new ArgumentException("no seat left for " + kerbal + " in " + name);
                seat.protoModuleCrew.Add(HighLogic.CurrentGame.CrewRoster.GetOrAdd(kerbal));
            }
            FlightGlobals.Vessels.Add(vessel);
            if (FlightGlobals.ActiveVessel == null) FlightGlobals.ActiveVessel = vessel;
            Place(vessel, body, lat, lon, alt, situation);
            foreach (var p in vessel.parts)
                foreach (var c in p.protoModuleCrew) CreateBody(c, p, false);
            Engine.Print("[HOST] vessel " + name + " spawned on " + bodyName + " (" + vessel.situation + ", " + vessel.altitude.ToString("0") + " m"
                         + (crew != null && crew.Count > 0 ? ", crew " + string.Join(", ", crew) : "") + ")");
            var state = vessel.situation == Vessel.Situations.ORBITING ? PartModule.StartState.Orbital
                : vessel.situation == Vessel.Situations.FLYING ? PartModule.StartState.Flying : PartModule.StartState.Landed;
            foreach (var m in vessel.parts.SelectMany(p => p.Modules)) m.OnStart(state);
            return vessel;
        }

        /// <summary>Puts the vessel at a place on a body, upright on the surface normal, and sets its situation.</summary>
        public static void Place(Vessel vessel, CelestialBody body, double lat, double lon, double alt, Vessel.Situations? situation = null)
        {
            vessel.mainBody = body;
            alt = Math.Max(alt, body.TerrainHeight(lat, lon) + 1);
            var rotation = Quaternion.FromToRotation(Vector3.up, body.GetRelSurfaceNVector(lat, lon));
            Vector3 basePos = body.GetWorldSurfacePosition(lat, lon, alt);
            foreach (var p in vessel.parts)
            {
                p.transform.position = basePos + rotation * (p.offset - vessel.rootPart.offset);
                p.transform.rotation = rotation;
            }
            vessel.transform.position = basePos;
            vessel.transform.rotation = rotation;
            vessel.situation = situation ?? Situate(body, lat, lon, alt);
            bool rails = vessel.situation != Vessel.Situations.FLYING && vessel.situation != Vessel.Situations.SUB_ORBITAL;
            foreach (var p in vessel.parts.Where(p => p.rb != null))
            {
                p.rb.isKinematic = rails;
                p.rb.velocity = Vector3.zero;
            }
        }

        /// <summary>Sets the velocity of every part; a vessel at rest leaves the ground and flies.</summary>
        public static void SetVelocity(Vessel vessel, Vector3 velocity)
        {
            foreach (var p in vessel.parts.Where(p => p != null && p.rb != null))
            {
                p.rb.isKinematic = false;
                p.rb.velocity = velocity;
            }
            vessel.lastVelocity = velocity;
            if (vessel.situation != Vessel.Situations.ORBITING) vessel.situation = Vessel.Situations.FLYING;
        }

        public static Vessel FindVessel(string name)
        {
            return FlightGlobals.Vessels.FirstOrDefault(v => v != null && v.vesselName == name) ?? throw new ArgumentException("no vessel named " + name);
        }

        public static void SetActiveVessel(Vessel vessel) { FlightGlobals.ActiveVessel = vessel; }

        /// <summary>The kerbal leaves its seat and stands beside the vessel as an EVA vessel, which becomes active.</summary>
        public static Vessel Eva(string kerbalName)
        {
            var seat = FlightGlobals.Vessels.Where(v => v != null).SelectMany(v => v.parts)
                .FirstOrDefault(p => p != null && p.protoModuleCrew.Any(c => c.name == kerbalName))
                ?? throw new ArgumentException(kerbalName + " is aboard no vessel");
            var member = seat.protoModuleCrew.First(c => c.name == kerbalName);
            seat.protoModuleCrew.Remove(member);
            foreach (var k in seat.GetComponentsInChildren<Kerbal>(true).Where(k => k.protoCrewMember == member)) Engine.DestroyNow(k.gameObject);

            var eva = new GameObject(kerbalName).AddComponent<Vessel>();
            eva.vesselName = kerbalName;
            eva.vesselType = VesselType.EVA;
            var part = BuildPart("kerbalEVA");
            part.vessel = eva;
            part.protoModuleCrew.Add(member);
            eva.parts.Add(part);
            eva.rootPart = part;
            FlightGlobals.Vessels.Add(eva);
            var source = seat.vessel;
            var body = source.mainBody;
            Vector3d beside = (Vector3d)seat.transform.position + (Vector3d)(seat.transform.right * 3f);
            Place(eva, body, body.GetLatitude(beside), body.GetLongitude(beside), source.altitude, source.situation);
            CreateBody(member, part, true);
            FlightGlobals.ActiveVessel = eva;
            Engine.Print("[HOST] " + kerbalName + " went on EVA from " + source.vesselName);
            foreach (var m in part.Modules) m.OnStart(PartModule.StartState.Landed);
            return eva;
        }

        /// <summary>A kerbal's body: a suit renderer showing the stock suit texture, and a helmet.</summary>
        private static void CreateBody(ProtoCrewMember member, Part part, bool eva)
        {
            var body = new GameObject("kerbal " + member.name);
            body.transform.SetParent(part.transform, false);
            if (!eva) body.AddComponent<Kerbal>().protoCrewMember = member;
            var suit = new GameObject("body01");
            suit.transform.SetParent(body.transform, false);
            suit.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("KSP/Bumped Specular")) { name = "kerbalSuit", mainTexture = stockSuit } };
            var helmet = new GameObject("helmet");
            helmet.transform.SetParent(body.transform, false);
            helmet.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("KSP/Specular")) { name = "helmet", mainTexture = new Texture2D(256, 256) { name = "kerbalHelmetGrey" } } };
        }

        /// <summary>The part and the parts hanging below it become a vessel of their own, in flight.</summary>
        internal static void SplitOff(Part part, Vessel old)
        {
            var moved = old.parts.Where(p => p != null && Below(p, part)).ToList();
            var vessel = new GameObject(old.vesselName + " Debris").AddComponent<Vessel>();
            vessel.vesselName = old.vesselName + " Debris";
            vessel.vesselType = VesselType.Debris;
            vessel.mainBody = old.mainBody;
            vessel.situation = old.situation == Vessel.Situations.ORBITING ? old.situation : Vessel.Situations.FLYING;
            foreach (var p in moved)
            {
                old.parts.Remove(p);
                vessel.parts.Add(p);
                p.vessel = vessel;
                if (p.rb != null && vessel.situation == Vessel.Situations.FLYING) p.rb.isKinematic = false;
            }
            vessel.rootPart = part;
            vessel.transform.position = part.transform.position;
            vessel.transform.rotation = part.transform.rotation;
            if (old.rootPart == part) old.rootPart = old.parts.FirstOrDefault();
            FlightGlobals.Vessels.Add(vessel);
        }

        private static bool Below(Part p, Part top)
        {
            for (var q = p; q != null; q = q.parent) if (q == top) return true;
            return false;
        }

        /// <summary>A dying part leaves its vessel; a vessel left with no parts is dead and goes.</summary>
        internal static void RemovePart(Part part)
        {
            var vessel = part.vessel;
            if (vessel == null) return;
            vessel.parts.Remove(part);
            // The parts that hung from the lost part stay in this vessel with no parent; the game
            // splits them off as vessels of their own.
            foreach (var child in vessel.parts.Where(p => p != null && p.parent == part)) child.parent = null;
            if (vessel.rootPart == part) vessel.rootPart = vessel.parts.FirstOrDefault(p => p != null);
            if (vessel.parts.Count > 0) return;
            vessel.state = Vessel.State.DEAD;
            FlightGlobals.Vessels.Remove(vessel);
            Engine.Print("[HOST] vessel " + vessel.vesselName + " destroyed");
            Object.Destroy(vessel.gameObject);
        }

        /// <summary>The game's physics pass after each fixed step: gravity on flying parts, ground impacts, vessel frames.</summary>
        private static void PhysicsPass()
        {
            Planetarium.ut += Time.fixedDeltaTime;
            if (!HighLogic.LoadedSceneIsFlight) return;
            foreach (var vessel in FlightGlobals.Vessels.ToArray())
            {
                if (vessel == null || !vessel.loaded || vessel.mainBody == null) continue;
                var body = vessel.mainBody;
                foreach (var p in vessel.parts.ToArray())
                {
                    // Kinematic parts, those of landed and orbiting vessels, are skipped, so an
                    // orbiting vessel stays where it was put; the game moves vessels on rails
                    // along their orbits.
                    if (p == null || p.dead || p.rb == null || p.rb.isKinematic) continue;
                    // Gravity is the only force applied here; the game adds drag and lift in an
                    // atmosphere.
                    p.rb.velocity += (Vector3)body.GravityAt(p.transform.position) * Time.fixedDeltaTime;
                    Vector3d pos = p.transform.position;
                    double ground = body.TerrainHeight(body.GetLatitude(pos), body.GetLongitude(pos));
                    if (body.GetAltitude(pos) > ground || !p.GetComponentsInChildren<Collider>().Any(c => c.enabled)) continue;
                    Impact(vessel, p, body, ground);
                }
                if (vessel.rootPart != null && !vessel.rootPart.dead)
                {
                    vessel.transform.position = vessel.rootPart.transform.position;
                    vessel.transform.rotation = vessel.rootPart.transform.rotation;
                    Vector3 v = vessel.srf_velocity;
                    vessel.acceleration = (v - vessel.lastVelocity) / Time.fixedDeltaTime;
                    vessel.lastVelocity = v;
                }
            }
        }

        /// <summary>A part meets the ground: it gets the collision, breaks when faster than its crash tolerance,
        /// and otherwise its vessel comes to rest there.</summary>
        private static void Impact(Vessel vessel, Part part, CelestialBody body, double ground)
        {
            float speed = part.rb.velocity.magnitude;
            var collision = new Collision
            {
                relativeVelocity = -part.rb.velocity,
                gameObject = body.gameObject,
                contacts = new[] { new ContactPoint { point = part.transform.position } }
            };
            Engine.Print("[HOST] " + part.name + " of " + vessel.vesselName + " hit the ground at " + speed.ToString("0.0", CultureInfo.InvariantCulture) + " m/s");
            foreach (var b in part.GetComponents<Behaviour>()) Engine.Send(b, "OnCollisionEnter", collision);
            if (part.dead) return;
            if (speed > part.crashTolerance) { part.explode(); return; }
            Vector3d pos = part.transform.position;
            // A part that touches down gently sets its whole vessel LANDED at once, turned upright
            // on the surface normal; in the game, colliders bring the vessel to rest as it lands.
            Place(vessel, body, body.GetLatitude(pos), body.GetLongitude(pos), ground + 1, Vessel.Situations.LANDED);
        }

        // ---------------- what the player does ----------------

        public static Part FindPart(Vessel vessel, string partNameOrIndex)
        {
            var live = vessel.parts.Where(p => p != null).ToList();
            return int.TryParse(partNameOrIndex, out int i) ? live[i] : live.FirstOrDefault(p => p.name == partNameOrIndex)
                   ?? throw new ArgumentException("no part " + partNameOrIndex + " in " + vessel.vesselName);
        }

        /// <summary>Presses the part's button (a KSPEvent) by its text; a hidden button can't be pressed.</summary>
        public static bool PressButton(Part part, string guiName)
        {
            var e = part.Modules.SelectMany(m => m.Events).FirstOrDefault(x => x.guiName.StartsWith(guiName, StringComparison.Ordinal) && x.active && x.guiActive);
            if (e == null) { Engine.Print("[HOST] no button \"" + guiName + "\" shown on " + part.name); return false; }
            e.Invoke();
            return true;
        }

        public static void FireAction(Part part, string guiName)
        {
            var a = part.Modules.SelectMany(m => m.Actions).FirstOrDefault(x => x.guiName.StartsWith(guiName, StringComparison.Ordinal))
                    ?? throw new ArgumentException("no action " + guiName + " on " + part.name);
            a.Invoke(new KSPActionParam());
        }

        /// <summary>Sets a tweakable by field name or shown name, then runs its control's callback.</summary>
        public static void SetField(Part part, string field, string value)
        {
            var f = part.Modules.SelectMany(m => m.Fields).FirstOrDefault(x => x.name == field || x.guiName == field)
                    ?? throw new ArgumentException("no field " + field + " on " + part.name);
            f.SetFromUI(value);
        }

        /// <summary>The part's right-click window: the shown fields and the buttons that are active.</summary>
        public static List<string> PartWindow(Part part)
        {
            var lines = new List<string> { "== " + part.name + " (" + (part.vessel != null ? part.vessel.vesselName : "") + ") ==" };
            foreach (var m in part.Modules)
            {
                foreach (var f in m.Fields.Where(f => f.guiActive))
                {
                    var range = f.uiControlFlight as UI_FloatRange;
                    lines.Add("  " + f.guiName + ": " + Convert.ToString(f.GetValue(), CultureInfo.InvariantCulture) + (range != null ? " [" + range.minValue + ".." + range.maxValue + "]" : ""));
                }
                foreach (var e in m.Events.Where(e => e.active && e.guiActive)) lines.Add("  [" + e.guiName + "]");
            }
            return lines;
        }

        public static void ClickToolbar(int index = 0)
        {
            var buttons = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.buttons : new List<ApplicationLauncherButton>();
            if (index >= buttons.Count) { Engine.Print("[HOST] no toolbar button " + index); return; }
            buttons[index].Click();
        }

        public static void AstronautComplex(bool open)
        {
            (open ? GameEvents.onGUIAstronautComplexSpawn : GameEvents.onGUIAstronautComplexDespawn).Fire();
        }

        /// <summary>The screen: what the last OnGUI pass drew, and the toolbar's buttons.</summary>
        public static List<string> PrintScreen()
        {
            var lines = new List<string>(ImmediateGui.Screen);
            // Cameras that fill the screen with a colour, and the video each one shows.
            foreach (var cam in Object.FindObjectsOfType<Camera>().Where(c => c.enabled && c.clearFlags == CameraClearFlags.SolidColor))
            {
                var video = Object.FindObjectsOfType<UnityEngine.Video.VideoPlayer>().FirstOrDefault(v => v.isPlaying && v.targetCamera == cam);
                var col = cam.backgroundColor;
                lines.Add("camera " + cam.name + " (depth " + cam.depth.ToString(CultureInfo.InvariantCulture) + ") fills the screen with RGB(" + col.r + "," + col.g + "," + col.b + ")" +
                          (video != null ? ", showing video " + Path.GetFileName(video.url) : ""));
            }
            if (ApplicationLauncher.Instance != null)
                lines.Add("toolbar: " + ApplicationLauncher.Instance.buttons.Count + " button(s)" +
                          string.Concat(ApplicationLauncher.Instance.buttons.Select(b => b.on ? " [on]" : " [off]")));
            if (HighLogic.LoadedSceneIsFlight)
            {
                lines.Add("vessels: " + Counted(FlightGlobals.Vessels.Where(v => v != null).Select(v => v.vesselName)));
                lines.Add("drawn: " + Counted(Engine.FindAll<Renderer>().Where(r => r.enabled).Select(Owner).Distinct().Select(o => o.name.Replace("(Clone)", ""))));
            }
            return lines;
        }

        /// <summary>What a renderer is drawn for: its part, vessel or facility, else its own object.</summary>
        private static GameObject Owner(Renderer r)
        {
            var owner = (Component)r.GetComponentInParent<Part>() ?? (Component)r.GetComponentInParent<Vessel>() ?? r.GetComponentInParent<DestructibleBuilding>();
            return owner != null ? owner.gameObject : r.gameObject;
        }

        private static string Counted(IEnumerable<string> names)
        {
            return string.Join(", ", names.GroupBy(n => n).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key));
        }
    }
}
