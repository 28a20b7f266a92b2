/*
 * Fills Kerbin's surface around the active vessel with building models, in a grid of square chunks
 * 0.76 degrees on a side, and lets craft knock them down. While the vessel is on Kerbin below 5000
 * m, KerbinCitySpawns finds its chunk each frame and, when that changes, keeps the 3x3 block
 * around it loaded. Each chunk's buildings are read from a per-save JSON file, or generated and
 * written there the first time. Every spawned building gets a kinematic body, a Vessel entry in
 * FlightGlobals.Vessels and a NovaBuildingController, which pins it to its latitude, longitude and
 * terrain height. A hard enough impact marks the building destroyed in its chunk file and swaps
 * the model for thrown debris, so the ruin persists across reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SolraTro
{
    /// <summary>
    /// Because the second argument is false, a new instance is created on every flight scene load,
    /// and its OnDestroy clears whatever that instance spawned.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KerbinCitySpawns : MonoBehaviour
    {
        /// <summary>
        /// Chunk the vessel was last seen in. The index math never yields -999, since its results
        /// start at 0, so resetting to this value forces a reload on the next qualifying frame.
        /// </summary>
        private Vector2Int currentChunk = new Vector2Int(-999, -999);
        /// <summary>
        /// Maps a chunk index to the building objects spawned for it. A chunk with no entry counts
        /// as unloaded, and that includes a chunk whose file failed to load.
        /// </summary>
        private Dictionary<Vector2Int, List<GameObject>> loadedChunks = new Dictionary<Vector2Int, List<GameObject>>();
        /// <summary>
        /// Side of a chunk in degrees of both latitude and longitude, used by the index math and by
        /// placement in GenerateChunk. Changing it remaps which area every saved chunk file name
        /// refers to.
        /// </summary>
        private const float chunkSizeDegrees = 0.76f;
        /// <summary>
        /// Per-save folder of chunk files, set in Start. SpawnBuilding hands each controller a file
        /// path under it.
        /// </summary>
        private string chunkPath;
        /// <summary>
        /// Y spin shared by every building model; read by the chunk controller of the other city version.
        /// </summary>
        public static float globalModelRotationY = 0f;

        // Hardcoded paths with the NorvoRo prefix
        private string modelDirectory = "NorvoRo/Plugins/Building/";

        private void Start()
        {
            // Chunk layouts are kept per save folder, with DefaultSave used when no save folder
            // name is set.
            string currentSave = !string.IsNullOrEmpty(HighLogic.SaveFolder) ? HighLogic.SaveFolder : "DefaultSave";
            chunkPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/NorvoRo/Plugins/Building/SaveData/" + currentSave + "/Chunks/");

            // A failure here is only logged; the later reads and writes in LoadChunk then fail and
            // are logged there.
            try
            {
                if (!Directory.Exists(chunkPath))
                    Directory.CreateDirectory(chunkPath);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[KerbinCitySpawns] Failed to create chunk directory: {ex.Message}");
            }
        }

        private void Update()
        {
            if (FlightGlobals.ActiveVessel == null) return;
            // Buildings are managed only while an active vessel has Kerbin as its main body;
            // otherwise the loaded set is left untouched.
            if (FlightGlobals.ActiveVessel.mainBody == null || FlightGlobals.ActiveVessel.mainBody.name != "Kerbin") return;

            // Unload chunks entirely if above 5km
            if (FlightGlobals.ActiveVessel.altitude > 5000)
            {
                if (loadedChunks.Count > 0) ClearAllChunks();
                // Resetting to the sentinel means that descending back into the same chunk still
                // triggers a reload.
                currentChunk = new Vector2Int(-999, -999);
                return;
            }

            double lat = FlightGlobals.ActiveVessel.latitude;
            double lon = FlightGlobals.ActiveVessel.longitude;

            // Worked example: longitude -74.5577 gives 105.4423 / 0.76 = 138.7, so chunkX is 138;
            // latitude -0.0972 gives 89.9028 / 0.76 = 118.3, so chunkY is 118.
            int chunkX = Mathf.FloorToInt((float)(lon + 180.0) / chunkSizeDegrees);
            int chunkY = Mathf.FloorToInt((float)(lat + 90.0) / chunkSizeDegrees);

            Vector2Int newChunk = new Vector2Int(chunkX, chunkY);
            // The 3x3 block is recomputed only when the vessel crosses a chunk boundary, not every
            // frame.
            if (newChunk != currentChunk)
            {
                currentChunk = newChunk;
                Update3x3Chunks(currentChunk);
            }
        }

        // The buildings hang on the planet, which outlives the flight scene, so they and their
        // vessel entries go with the spawner.
        private void OnDestroy()
        {
            ClearAllChunks();
        }

        private void ClearAllChunks()
        {
            // Each building's Vessel is removed from FlightGlobals.Vessels before the object is
            // destroyed, so the global list holds no entries for destroyed objects. The null check
            // skips objects already destroyed elsewhere.
            foreach (var kvp in loadedChunks)
            {
                foreach (var b in kvp.Value)
                {
                    if (b != null) 
                    {
                        Vessel bVessel = b.GetComponent<Vessel>();
                        if (bVessel != null && FlightGlobals.Vessels != null) FlightGlobals.Vessels.Remove(bVessel);
                        Destroy(b);
                    }
                }
            }
            loadedChunks.Clear();
        }

        /// <summary>
        /// Diffs the wanted 3x3 block against loadedChunks: chunks outside it are torn down, then
        /// each wanted chunk with no entry is loaded.
        /// </summary>
        private void Update3x3Chunks(Vector2Int center)
        {
            List<Vector2Int> requiredChunks = new List<Vector2Int>();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    requiredChunks.Add(new Vector2Int(center.x + dx, center.y + dy));
                }
            }

            List<Vector2Int> toUnload = new List<Vector2Int>();
            foreach (var kvp in loadedChunks)
            {
                if (!requiredChunks.Contains(kvp.Key))
                {
                    foreach (var b in kvp.Value)
                    {
                        if (b != null) 
                        {
                            Vessel bVessel = b.GetComponent<Vessel>();
                            if (bVessel != null && FlightGlobals.Vessels != null) FlightGlobals.Vessels.Remove(bVessel);
                            Destroy(b);
                        }
                    }
                    toUnload.Add(kvp.Key);
                }
            }

            // Keys are removed after the loop because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var uc in toUnload) loadedChunks.Remove(uc);

            foreach (var chunk in requiredChunks)
            {
                if (!loadedChunks.ContainsKey(chunk))
                {
                    LoadChunk(chunk);
                }
            }
        }
        /// <summary>
        /// Reads the chunk's JSON file, or generates and saves a layout when none exists, then
        /// spawns each building in it. On any read, parse or write error the chunk gets no entry,
        /// so it is tried again the next time a boundary crossing lists it as required.
        /// </summary>
        private void LoadChunk(Vector2Int chunkPos)
        {
            string fileName = Path.Combine(chunkPath, $"Chunk_{chunkPos.x}_{chunkPos.y}.json");
            ChunkData chunkData;

            try
            {
                if (File.Exists(fileName))
                {
                    chunkData = JsonUtility.FromJson<ChunkData>(File.ReadAllText(fileName));
                }
                else
                {
                    chunkData = GenerateChunk(chunkPos);
                    // The file is written on first visit, so the layout stays fixed for this save,
                    // even when it has no buildings, and later destruction flags have a file to
                    // update.
                    File.WriteAllText(fileName, JsonUtility.ToJson(chunkData, true));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[KerbinCitySpawns] Error loading/generating chunk file: {ex.Message}");
                return;
            }

            List<GameObject> spawned = new List<GameObject>();
            foreach (var bd in chunkData.buildings)
            {
                GameObject obj = SpawnBuilding(bd, chunkPos);
                // A building whose model is missing is left out of the spawned list but stays in
                // the file.
                if (obj != null) spawned.Add(obj);
            }
            // The entry is recorded even when the list is empty, so the chunk counts as loaded and
            // is not read again while it stays in view.
            loadedChunks[chunkPos] = spawned;
        }

        /// <summary>
        /// Builds a chunk's layout from a seed of chunkPos.x * 10000 + chunkPos.y. For example,
        /// chunk (138, 118) seeds 1380118 and always yields the same positions and models.
        /// </summary>
        private ChunkData GenerateChunk(Vector2Int chunkPos)
        {
            ChunkData data = new ChunkData();
            data.chunkX = chunkPos.x;
            data.chunkY = chunkPos.y;
            System.Random rand = new System.Random(chunkPos.x * 10000 + chunkPos.y);

            // These are the chunk indexes of the fixed point (-74.5577, -0.0972), using the same
            // formula as Update, which gives chunk (138, 118).
            int kscX = Mathf.FloorToInt((-74.5577f + 180.0f) / chunkSizeDegrees);
            int kscY = Mathf.FloorToInt((-0.0972f + 90.0f) / chunkSizeDegrees);

            // The nine chunks within one step of that chunk on both axes get no buildings; every
            // other chunk gets 50.
            int count = 0;
            // 3x3 area = chunks from kscX-1 to kscX+1
            if (Math.Abs(chunkPos.x - kscX) > 1 || Math.Abs(chunkPos.y - kscY) > 1)
            {
                count = 50;
            }

            string[] availableModels = { "buding1", "buding2", "buding3" };

            for (int i = 0; i < count; i++)
            {
                // This is the chunk's south-west corner. Adding a random fraction of a chunk side
                // on each axis keeps every building inside the chunk's bounds.
                double baseLat = (chunkPos.y * chunkSizeDegrees) - 90.0;
                double baseLon = (chunkPos.x * chunkSizeDegrees) - 180.0;

                double lat = baseLat + (rand.NextDouble() * chunkSizeDegrees);
                double lon = baseLon + (rand.NextDouble() * chunkSizeDegrees);
                // Each of the three model names is equally likely.
                string chosenModel = availableModels[rand.Next(availableModels.Length)];

                data.buildings.Add(new BuildingData { modelName = chosenModel, lat = lat, lon = lon, isDestroyed = false });
            }

            return data;
        }

        /// <summary>
        /// Instantiates the model, parents it to Kerbin and makes it a registered vessel that craft
        /// can hit; NovaBuildingController does the actual positioning.
        /// </summary>
        private GameObject SpawnBuilding(BuildingData bd, Vector2Int chunkPos)
        {
            string fullModelPath = modelDirectory + bd.modelName;
            // GetModel is tried first, with GetModelPrefab as a fallback lookup for the same path.
            GameObject template = GameDatabase.Instance.GetModel(fullModelPath);

            if (template == null) template = GameDatabase.Instance.GetModelPrefab(fullModelPath);
            if (template == null)
            {
                Debug.LogError($"[KerbinCitySpawns] Model not found in GameDatabase: {fullModelPath}");
                return null;
            }

            GameObject obj = Instantiate(template);
            obj.SetActive(true);

            // Physics layers (15 = Parts)
            foreach (Transform child in obj.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = 15;
            }

            CelestialBody kerbin = FlightGlobals.GetBodyByName("Kerbin");
            // If no body named Kerbin is found, the building stays unparented.
            if (kerbin != null) obj.transform.SetParent(kerbin.transform);

            // PRE-INITIALIZE VESSEL
            if (obj.GetComponent<Collider>() == null) obj.AddComponent<BoxCollider>();
            
            Rigidbody rb = obj.GetComponent<Rigidbody>();
            if (rb == null) rb = obj.AddComponent<Rigidbody>();
            // Kinematic, so gravity and impacts never move the building, while its collider still
            // reports collisions to the controller's OnCollisionEnter.
            rb.isKinematic = true;

            Vessel vObj = obj.GetComponent<Vessel>();
            if (vObj == null) vObj = obj.AddComponent<Vessel>();
            // Each spawn gets a fresh Guid, so a reloaded building is a different vessel every
            // time.
            vObj.id = Guid.NewGuid();
            vObj.vesselName = bd.modelName;
            vObj.vesselType = VesselType.Probe;

            // Now it's safe to add it to the loaded list
            if (FlightGlobals.Vessels != null && !FlightGlobals.Vessels.Contains(vObj)) FlightGlobals.Vessels.Add(vObj);

            // ADD CONTROLLER
            NovaBuildingController controller = obj.AddComponent<NovaBuildingController>();
            // These fields are filled before the controller's Start runs, because Unity defers
            // Start to before the next frame update, and Start depends on data and
            // structureVessel.
            controller.data = bd;
            // This is the same path LoadChunk read or wrote, so SaveChunkState rewrites the file
            // this building came from.
            controller.chunkFile = Path.Combine(chunkPath, $"Chunk_{chunkPos.x}_{chunkPos.y}.json");
            controller.modelDirectory = modelDirectory;
            controller.structureVessel = vObj;

            return obj;
        }
    }

    /// <summary>
    /// Per-building component: keeps the model on the surface, hides buildings whose site is at 2 m
    /// or lower, and turns a hard impact into a persisted ruin with debris.
    /// </summary>
    public class NovaBuildingController : MonoBehaviour
    {
        /// <summary>
        /// The entry from the chunk's loaded layout; its lat and lon also identify the building in
        /// SaveChunkState.
        /// </summary>
        public BuildingData data;
        public string chunkFile;
        public string modelDirectory;
        public Vessel structureVessel;
        private CelestialBody kerbin;
        private bool inWater = false;
        /// <summary>
        /// Height above Kerbin's radius at the building's site, sampled once in Start and reused
        /// for every placement.
        /// </summary>
        private double terrainHeight;
        /// <summary>
        /// Pieces spawned by SpawnDebris. They are not parented to the building, so OnDestroy
        /// removes them by hand.
        /// </summary>
        private List<GameObject> debris = new List<GameObject>();

        private void Start()
        {
            kerbin = FlightGlobals.GetBodyByName("Kerbin");
            if (kerbin != null)
            {
                // Check Terrain Height BEFORE placing
                terrainHeight = GetTerrainHeight();

                // A site at 2 m or lower is treated as water. For example, a height of -150 m
                // hides the model for good, and LateUpdate and OnCollisionEnter both skip it from
                // then on.
                if (terrainHeight <= 2.0)
                {
                    inWater = true;
                    
                    // Turn off renderers and colliders to prevent them rendering in the ocean
                    foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
                    
                    // Remove from the game's vessel list so contracts or tracking don't see it
                    if (structureVessel != null && FlightGlobals.Vessels != null)
                        FlightGlobals.Vessels.Remove(structureVessel);
                }
                else
                {
                    // Placement comes before SpawnRuins because debris is scattered around
                    // transform.position.
                    UpdatePosition();
                    // Buildings saved as destroyed respawn as debris rather than intact models,
                    // once placed on their site.
                    if (data.isDestroyed) SpawnRuins();
                }
            }
        }

        private void LateUpdate()
        {
            // Placement is redone every frame from latitude, longitude and height, because the
            // world position depends on the body's position.
            if (kerbin != null && !inWater) UpdatePosition();
        }

        // Debris goes with its building when the chunk unloads, so reloads do not pile it up.
        private void OnDestroy()
        {
            foreach (GameObject piece in debris) if (piece != null) Destroy(piece);
        }

        private void UpdatePosition()
        {
            // Without a PQS controller there is no terrain to sit on, so placement is skipped.
            if (kerbin == null || kerbin.pqsController == null) return;

            Vector3d worldPos = kerbin.GetWorldSurfacePosition(data.lat, data.lon, terrainHeight);
            transform.position = worldPos;

            // The direction from the planet's centre through the site, so the model stands upright
            // on the sphere.
            Vector3d normal = (worldPos - kerbin.position).normalized;
            transform.up = normal;
        }

        /// <summary>
        /// PQS gives the distance from the planet's centre to the terrain along the site's radial
        /// vector, and subtracting the radius turns it into height above sea level. With no PQS
        /// this returns 0, which Start treats as water.
        /// </summary>
        private double GetTerrainHeight()
        {
            if (kerbin == null || kerbin.pqsController == null) return 0;

            Vector3d radialVector = kerbin.GetRelSurfaceNVector(data.lat, data.lon);
            double height = kerbin.pqsController.GetSurfaceHeight(radialVector);
            return height - kerbin.Radius;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (data.isDestroyed || inWater) return;

            // Only an impact above 4 m/s relative speed destroys the building, and the isDestroyed
            // check above makes destruction happen only once.
            if (collision.relativeVelocity.magnitude > 4f)
            {
                DestroyBuilding();
            }
        }

        private void DestroyBuilding()
        {
            // The flag is set first so that any further collision returns early.
            data.isDestroyed = true;
            SaveChunkState();

            if (structureVessel != null && FlightGlobals.Vessels != null)
                FlightGlobals.Vessels.Remove(structureVessel);

            SpawnRuins();
        }

        /// <summary>
        /// Public, and used both for fresh destruction and for buildings loaded already destroyed.
        /// It hides the model and disables its colliders so that only debris remains.
        /// </summary>
        public void SpawnRuins()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;

            SpawnDebris("chunk1");
            SpawnDebris("chunk2");
        }

        /// <summary>
        /// Debris models are looked up only through GetModel, and a missing one is skipped without
        /// logging.
        /// </summary>
        private void SpawnDebris(string chunkName)
        {
            GameObject template = GameDatabase.Instance.GetModel(modelDirectory + chunkName);
            if (template == null) return;

            GameObject chunkObj = Instantiate(template);
            chunkObj.SetActive(true);
            debris.Add(chunkObj);

            foreach (Transform child in chunkObj.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = 15;
            }

            chunkObj.transform.position = transform.position + (UnityEngine.Random.insideUnitSphere * 5f);
            chunkObj.transform.localScale = Vector3.one * 100f;

            Collider col = chunkObj.GetComponentInChildren<Collider>();
            if (col == null) col = chunkObj.AddComponent<BoxCollider>();
            col.enabled = true;

            Rigidbody rb = chunkObj.GetComponent<Rigidbody>();
            if (rb == null) rb = chunkObj.AddComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.mass = 500f;

            // VelocityChange ignores the 500 mass, so each piece gets a 20 to 60 m/s kick in a
            // random direction. Its y part is then forced to between 15 and 75 m/s, so world-y
            // velocity is always upward.
            Vector3 explosionForce = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(20f, 60f);
            explosionForce.y = Mathf.Abs(explosionForce.y) + 15f;

            rb.AddForce(explosionForce, ForceMode.VelocityChange);
            // Adds a random spin change of under 10 rad/s.
            rb.AddTorque(UnityEngine.Random.insideUnitSphere * 10f, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Re-reads the chunk file, flags the matching entry and writes the whole file back. The
        /// entry is found by lat and lon within 0.0001 degrees, since BuildingData has no
        /// identifier, and the first match wins. If the file is missing or no entry matches,
        /// nothing is written.
        /// </summary>
        private void SaveChunkState()
        {
            try
            {
                if (File.Exists(chunkFile))
                {
                    ChunkData chunkData = JsonUtility.FromJson<ChunkData>(File.ReadAllText(chunkFile));
                    BuildingData savedBd = chunkData.buildings.Find(b => Math.Abs(b.lat - data.lat) < 0.0001 && Math.Abs(b.lon - data.lon) < 0.0001);
                    if (savedBd != null)
                    {
                        savedBd.isDestroyed = true;
                        File.WriteAllText(chunkFile, JsonUtility.ToJson(chunkData, true));
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[KerbinCitySpawns] Error saving chunk state: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Serialized with JsonUtility, which writes public fields. The buildings list starts empty so
    /// GenerateChunk can add to it.
    /// </summary>
    [Serializable]
    public class ChunkData
    {
        public int chunkX;
        public int chunkY;
        public bool isDestroyed;
        public List<BuildingData> buildings = new List<BuildingData>();
    }

    /// <summary>
    /// One building in a chunk file: a model name under modelDirectory, its site in degrees, and
    /// whether it has been knocked down.
    /// </summary>
    [Serializable]
    public class BuildingData
    {
        public string modelName;
        public double lat;
        public double lon;
        public bool isDestroyed;
    }
}
