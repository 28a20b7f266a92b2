/*
 * Places one chunk's building models on a celestial body's surface, lets a hard collision wreck
 * them and records that in a JSON file so the wreck persists. SpawnBuildingInstance must run for
 * each building before InitializeChunk, since the load-time water check and ruin restore act only
 * on instances already spawned. At runtime each building's NovaBuildingRelay passes collisions to
 * NotifyCollision. A hard enough impact sets chunkData.isDestroyed, saves it to chunkFile and
 * swaps the buildings for debris.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SolraTro
{
    // Per-chunk state and behavior container
    public class NovaChunkController : MonoBehaviour
    {
        /// <summary>
        /// Shared state that is serialized to chunkFile; its isDestroyed flag decides on load
        /// whether ruins replace the buildings.
        /// </summary>
        public ChunkData chunkData;
        public string chunkFile;
        /// <summary>
        /// Joined to model names with no separator added, so it must end with its own path
        /// separator.
        /// </summary>
        public string modelDirectory;
        public CelestialBody kerbin;
        
        private List<GameObject> buildingInstances = new List<GameObject>();
        /// <summary>
        /// Once set, the chunk stays hidden and ignores collisions.
        /// </summary>
        private bool inWater = false;

        public void SpawnBuildingInstance(BuildingData bd)
        {
            string assetPath = modelDirectory + bd.modelName;
            GameObject modelPrefab = GameDatabase.Instance.GetModel(assetPath);
            if (modelPrefab == null) return;

            GameObject bldg = Instantiate(modelPrefab, this.transform);
            bldg.SetActive(true);

            foreach (Transform t in bldg.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = 15;
            }

            if (kerbin != null && kerbin.pqsController != null)
            {
                // Terrain height measured from the body's centre minus the radius gives altitude
                // above the radius, e.g. 600,050 − 600,000 = 50.
                double relativeHeight = kerbin.pqsController.GetSurfaceHeight(kerbin.GetRelSurfaceNVector(bd.lat, bd.lon)) - kerbin.Radius;
                bldg.transform.position = kerbin.GetWorldSurfacePosition(bd.lat, bd.lon, relativeHeight);
                
                Vector3d surfaceNormal = kerbin.GetRelSurfaceNVector(bd.lat, bd.lon);
                Quaternion alignRot = Quaternion.FromToRotation(Vector3.up, surfaceNormal);
                Quaternion spinRot = Quaternion.Euler(0f, KerbinCitySpawns.globalModelRotationY, 0f);
                // The spin is applied first, about the model's own up axis, and then that up axis
                // is tilted onto the surface normal.
                bldg.transform.rotation = alignRot * spinRot;
            }

            // Only the root object is checked; colliders on child objects do not count.
            if (bldg.GetComponent<Collider>() == null)
            {
                bldg.AddComponent<BoxCollider>();
            }

            Rigidbody rb = bldg.GetComponent<Rigidbody>();
            if (rb == null) rb = bldg.AddComponent<Rigidbody>();
            // Kinematic so the building stays on its site when bumped, while its relay still gets
            // the collisions.
            rb.isKinematic = true;
            rb.mass = 5000f;

            // Relay for collision handling
            NovaBuildingRelay relay = bldg.AddComponent<NovaBuildingRelay>();
            relay.chunkController = this;

            buildingInstances.Add(bldg);
        }

        public void InitializeChunk()
        {
            if (kerbin != null && buildingInstances.Count > 0)
            {
                // The first building's site stands for the whole chunk.
                BuildingData firstBld = chunkData.buildings[0];
                double relativeHeight = kerbin.pqsController.GetSurfaceHeight(kerbin.GetRelSurfaceNVector(firstBld.lat, firstBld.lon)) - kerbin.Radius;
                // A site at or below 2 above the radius, e.g. 1.5, counts as water. Returning here
                // also skips the ruin restore, so a destroyed chunk in water stays hidden.
                if (relativeHeight <= 2.0)
                {
                    inWater = true;
                    SetChunkVisible(false);
                    return;
                }
            }

            if (chunkData.isDestroyed)
            {
                SpawnChunkRuins();
            }
        }

        // Interface for collision relay
        public void NotifyCollision(Collision collision)
        {
            if (chunkData.isDestroyed || inWater) return;

            // Only destroy if vehicle slams into the building very hard (high speed impact)
            if (collision.relativeVelocity.magnitude > 4.0f)
            {
                DestroyChunk();
            }
        }

        private void DestroyChunk()
        {
            // The flag is set before saving so the file records the destruction, and later
            // collisions return early.
            chunkData.isDestroyed = true;
            SaveChunkState();
            SpawnChunkRuins();
        }

        private void SpawnChunkRuins()
        {
            // Null entries, such as buildings Unity has already destroyed, are skipped.
            foreach (GameObject bldg in buildingInstances)
            {
                if (bldg == null) continue;

                // Hide main building components
                foreach (Renderer rend in bldg.GetComponentsInChildren<Renderer>(true))
                {
                    rend.enabled = false;
                }
                foreach (Collider col in bldg.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = false;
                }
                foreach (Rigidbody rb in bldg.GetComponentsInChildren<Rigidbody>(true))
                {
                    Destroy(rb);
                }

                // Debris is spawned after the renderers are hidden, so the debris renderers stay
                // visible.
                SpawnDebris(bldg, "chunk1");
                SpawnDebris(bldg, "chunk2");
            }
        }

        private void SpawnDebris(GameObject parentBldg, string chunkName)
        {
            string assetPath = modelDirectory + chunkName;
            GameObject modelPrefab = GameDatabase.Instance.GetModel(assetPath);
            if (modelPrefab == null) return;

            GameObject ch = Instantiate(modelPrefab, parentBldg.transform);
            ch.SetActive(true);

            foreach (Transform t in ch.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = 15;
            }

            // Each piece lands at a random point within 2 units of the building's origin, in the
            // building's local space.
            ch.transform.localPosition = UnityEngine.Random.insideUnitSphere * 2.0f;
            ch.transform.localRotation = Quaternion.identity;

            // Debris is visual only: strip its rigidbodies and colliders
            foreach (Rigidbody rb in ch.GetComponentsInChildren<Rigidbody>(true))
            {
                Destroy(rb);
            }
            foreach (Collider col in ch.GetComponentsInChildren<Collider>(true))
            {
                Destroy(col);
            }
        }

        /// <summary>
        /// Only renderers and colliders are toggled; rigidbodies and relays stay attached.
        /// </summary>
        private void SetChunkVisible(bool visible)
        {
            foreach (GameObject bldg in buildingInstances)
            {
                if (bldg == null) continue;
                foreach (Renderer rend in bldg.GetComponentsInChildren<Renderer>(true))
                {
                    rend.enabled = visible;
                }
                foreach (Collider col in bldg.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = visible;
                }
            }
        }

        private void SaveChunkState()
        {
            try
            {
                // The whole file is overwritten with pretty-printed JSON. On failure the error is
                // only logged, so the chunk stays destroyed in memory but not on disk.
                string json = JsonUtility.ToJson(chunkData, true);
                File.WriteAllText(chunkFile, json);
            }
            catch (Exception e)
            {
                Debug.LogError("[KerbinCitySpawns] Error saving chunk state: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Sits on each building and forwards its collisions to the owning controller. A relay with no
    /// controller ignores them.
    /// </summary>
    public class NovaBuildingRelay : MonoBehaviour
    {
        public NovaChunkController chunkController;
        private void OnCollisionEnter(Collision collision)
        {
            if (chunkController != null)
            {
                chunkController.NotifyCollision(collision);
            }
        }
    }
}
