/*
 * Turns KSC building collapses during flight into a destruction count, maps that count to a wanted
 * level of stars, and keeps a fleet of chaser objects in line with it. Each chaser is spawned
 * ahead of the active vessel and steered into it by MIBOMBOController. At six stars the vessel's
 * parts are destroyed and all state is reset. The level, the count and the chaser list are static,
 * so other code, such as the EMP module, reads and changes the same state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvoRo
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class WantedLevelManager : MonoBehaviour
    {
        /// <summary>
        /// Static fields keep their values between flight scenes, because a new manager instance
        /// does not reset them.
        /// </summary>
        public static int WantedLevel = 0;
        public static int TotalDestructions = 0;
        public static List<GameObject> ActiveChasers = new List<GameObject>();

        private void Awake()
        {
            // The handler is subscribed here and unsubscribed in OnDestroy, so each manager
            // instance listens only while it exists.
            GameEvents.OnKSCStructureCollapsing.Add(new EventData<DestructibleBuilding>.OnEvent(OnBuildingDestroyed));
        }

        private void OnDestroy()
        {
            GameEvents.OnKSCStructureCollapsing.Remove(new EventData<DestructibleBuilding>.OnEvent(OnBuildingDestroyed));
        }

        private void Update()
        {
            // Debug shortcut: force a one-star wanted level
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                if (Input.GetKeyDown(KeyCode.KeypadDivide))
                {
                    // The count is raised to at least 1 to match one star. The level is then set
                    // to 1 outright, whatever it was before.
                    if (TotalDestructions < 1) TotalDestructions = 1;
                    ScreenMessages.PostScreenMessage("FRAUD DETECTED — 1 STAR WANTED", 3f, ScreenMessageStyle.LOWER_CENTER);
                    SetWantedLevel(1);
                }
            }
        }

        private void OnBuildingDestroyed(DestructibleBuilding building)
        {
            // Collapses only count while the active vessel exists, has parts and is commandable.
            if (!IsVesselAliveAndCommandable(FlightGlobals.ActiveVessel)) return;
            RegisterDestruction("FACILITY / STRUCTURE DESTROYED");
        }

        public static void RegisterDestruction(string reason)
        {
            TotalDestructions++;
            // For example, the 5th destruction gives 2 stars. The level is only ever raised here,
            // never lowered.
            int calculatedLevel = CalculateStarsFromDestructions(TotalDestructions);
            
            ScreenMessages.PostScreenMessage(string.Format("[DESTRUCTION #{0}] {1}", TotalDestructions, reason), 2.5f, ScreenMessageStyle.LOWER_CENTER);

            if (calculatedLevel > WantedLevel)
            {
                SetWantedLevel(calculatedLevel);
            }
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest and the first match wins, so a count of 13
        /// returns 3 and a count of 0 returns 0.
        /// </summary>
        private static int CalculateStarsFromDestructions(int count)
        {
            // Star thresholds at 1, 5, 9, 14, 19 and 24 destructions
            if (count >= 24) return 6;
            if (count >= 19) return 5;
            if (count >= 14) return 4;
            if (count >= 9)  return 3;
            if (count >= 5)  return 2;
            if (count >= 1)  return 1;
            return 0;
        }

        public static bool IsVesselAliveAndCommandable(Vessel v)
        {
            // A null vessel, a missing part list or an empty part list all count as dead.
            if (v == null || v.parts == null || v.parts.Count == 0) return false;
            return v.isCommandable;
        }

        public static void SetWantedLevel(int level)
        {
            Vessel currentVessel = FlightGlobals.ActiveVessel;
            // Without a commandable vessel the whole call is ignored and the level stays
            // unchanged.
            if (!IsVesselAliveAndCommandable(currentVessel)) return;

            WantedLevel = level;

            // Any level above 6 is clamped to 6. Levels of 0 or below take the else branch, where
            // the fleet target is 0.
            if (WantedLevel >= 6)
            {
                WantedLevel = 6;
                ScreenMessages.PostScreenMessage("KRAKEN AWOKEN — TOTAL ANNIHILATION", 5f, ScreenMessageStyle.UPPER_LEFT);
                SummonKraken(currentVessel);
            }
            else
            {
                ScreenMessages.PostScreenMessage(string.Format("★ WANTED LEVEL: {0} STAR(S) ★", WantedLevel), 3f, ScreenMessageStyle.UPPER_LEFT);
                SyncChaserFleet(currentVessel);
            }
        }

        public static void SyncChaserFleet(Vessel target)
        {
            // Unity objects that have been destroyed compare equal to null, so chasers removed by
            // collisions or other code are purged before counting.
            ActiveChasers.RemoveAll(c => c == null);

            // TACTICAL ESCALATION MAPPING
            int targetPlaneCount = GetTargetPlaneCount(WantedLevel);

            int currentCount = ActiveChasers.Count;
            // The fleet only grows here, and surplus chasers are never removed. At 3 stars with 1
            // chaser alive, the target is 4, so 3 more are spawned.
            if (currentCount < targetPlaneCount) 
            {
                int toSpawn = targetPlaneCount - currentCount;
                for (int i = 0; i < toSpawn; i++) 
                {
                    SpawnMIBOMBO(target);
                }
            }
        }

        /// <summary>
        /// Any star value outside 1 to 5 maps to no chasers.
        /// </summary>
        private static int GetTargetPlaneCount(int stars)
        {
            switch (stars)
            {
                case 1: return 1; // Single interceptor
                case 2: return 2; // Double interceptor
                case 3: return 4; // Quadruple interceptor
                case 4: return 6; // Sextuple interceptor
                case 5: return 9; // Maximum interceptor
                default: return 0;
            }
        }

        private static void SpawnMIBOMBO(Vessel target)
        {
            string modelPath = "NorvoRo/Assets/MIBOMBO";
            GameObject baseModel = GameDatabase.Instance.GetModel(modelPath);

            // Normalizing a near-zero velocity yields a zero vector, which the sqrMagnitude check
            // below catches.
            Vector3 forwardDir = target.srf_velocity.normalized;
            // If the vessel isn't moving, use its physical forward vector instead
            if (forwardDir.sqrMagnitude < 0.1f) forwardDir = target.transform.forward;

            // SPAWN DIRECTLY IN FRONT: 6000 meters forward
            float spawnDist = 6000f;
            Vector3 headOnPos = target.transform.position + (forwardDir * spawnDist);

            // Align flight speed direction to dive onto target immediately
            Vector3 flightDir = (target.transform.position - headOnPos).normalized;

            Vector3 planetUp = Vector3.up;
            // Up is taken radially from the main body's centre at the spawn point, falling back to
            // world up when there is no body.
            if (FlightGlobals.currentMainBody != null)
                planetUp = (headOnPos - FlightGlobals.currentMainBody.position).normalized;

            // 180-degree horizontal flip to look directly into the eye of the vessel
            Quaternion headOnRot = Quaternion.LookRotation(flightDir, planetUp) * Quaternion.Euler(0f, 180f, 180f);

            GameObject chaser;
            // If the model lookup returns null, a scaled capsule stands in as the chaser body.
            if (baseModel != null)
            {
                chaser = UnityEngine.Object.Instantiate(baseModel, headOnPos, headOnRot);
            }
            else
            {
                chaser = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                chaser.transform.position = headOnPos;
                chaser.transform.rotation = headOnRot;
                chaser.transform.localScale = new Vector3(3f, 10f, 3f);
            }

            // An instantiated copy carries the source's active state, so it is activated
            // explicitly.
            chaser.SetActive(true);

            // The target is set now, before the controller's Start and FixedUpdate run.
            MIBOMBOController controller = chaser.AddComponent<MIBOMBOController>();
            controller.SetTarget(target);

            // Once registered here, the chaser is counted by SyncChaserFleet and can be found by
            // the EMP.
            ActiveChasers.Add(chaser);
            ScreenMessages.PostScreenMessage("POLICE INTERCEPTOR SCRAMBLED!", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        private static void SummonKraken(Vessel target)
        {
            // Chasers are cleared before the parts die.
            ClearAllChasers();
            if (target != null && target.loaded && target.parts != null)
            {
                // The loop runs over an array copy, so it does not rely on the part list staying
                // unchanged while parts die.
                foreach (Part p in target.parts.ToArray())
                {
                    if (p != null) p.Die();
                }
            }
            // This also resets the count and the level to 0. Its second ClearAllChasers works on
            // an already empty list.
            ClearWantedStatus("KRAKEN TOOK YOUR SHIP");
        }

        public static void ClearWantedStatus(string message)
        {
            WantedLevel = 0;
            TotalDestructions = 0;
            ClearAllChasers();
            // A null or empty message resets state silently.
            if (!string.IsNullOrEmpty(message)) ScreenMessages.PostScreenMessage(message, 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        public static void ClearAllChasers()
        {
            foreach (GameObject c in ActiveChasers)
            {
                if (c != null)
                {
                    UnityEngine.Object.Destroy(c);
                }
            }
            // The list is cleared after every live entry has been destroyed, so no stale
            // references remain.
            ActiveChasers.Clear();
        }
    }

    /// <summary>
    /// Flies a chaser at its target vessel by turning toward it and resetting its rigidbody
    /// velocity on every physics step. It destroys the vessel part it rams.
    /// </summary>
    public class MIBOMBOController : MonoBehaviour
    {
        private Vessel targetVessel;
        private Rigidbody rb;

        private const float BaseSpeed = 3000f;     
        private const float SpeedAdvantage = 1000f; 
        private const float TrackingTorque = 40f;   

        private void Start()
        {
            // A rigidbody already on the model is reused; otherwise one is added.
            rb = gameObject.GetComponent<Rigidbody>();
            if (rb == null) rb = gameObject.AddComponent<Rigidbody>();

            // With no gravity and no drag, the velocity written in FixedUpdate persists unchanged
            // until the next step.
            rb.useGravity = false;
            rb.isKinematic = false;
            rb.drag = 0f;
            rb.angularDrag = 0f;
            rb.mass = 1500f;

            Collider[] cols = gameObject.GetComponentsInChildren<Collider>();
            // Existing colliders are made solid so OnCollisionEnter fires. A model with no
            // colliders gets a 3 x 3 x 10 box.
            if (cols.Length > 0)
            {
                foreach (Collider c in cols) c.isTrigger = false;
            }
            else
            {
                BoxCollider bc = gameObject.AddComponent<BoxCollider>();
                bc.isTrigger = false;
                bc.size = new Vector3(3f, 3f, 10f);
            }
        }

        public void SetTarget(Vessel target) { targetVessel = target; }

        private void FixedUpdate()
        {
            // Once the target is gone, steering stops, and the body keeps coasting at its last
            // velocity, since nothing slows it.
            if (!WantedLevelManager.IsVesselAliveAndCommandable(targetVessel)) return;

            Vector3 targetPosition = targetVessel.transform.position;
            float playerSpeed = (float)targetVessel.srfSpeed;

            // Guaranteed speed advantage to match even the fastest vectors
            float currentFlightSpeed = Mathf.Max(BaseSpeed, playerSpeed + SpeedAdvantage);

            // For example, a player at 2,500 m/s gives max(3000, 3500) = 3,500 m/s, while a player
            // at 500 m/s gives 3,000 m/s.
            Vector3 toTarget = (targetPosition - transform.position).normalized;
            Vector3 surfaceUp = (transform.position - FlightGlobals.currentMainBody.position).normalized;
            Quaternion targetRot = Quaternion.LookRotation(toTarget, surfaceUp) * Quaternion.Euler(0f, 180f, 180f);
            
            // The interpolation factor is fixed step times 40. At a 0.02 s step that is 0.8, so
            // most of the turn happens in one step.
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.fixedDeltaTime * TrackingTorque);

            // Head-on nose-forward thrust vector
            rb.velocity = -transform.forward * currentFlightSpeed;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Collisions before SetTarget has been called are ignored.
            if (targetVessel == null) return;
            Part collidedPart = collision.gameObject.GetComponentInParent<Part>();
            // Only a part belonging to the target vessel triggers the ram, and contact with
            // anything else does nothing.
            if (collidedPart != null && collidedPart.vessel == targetVessel)
            {
                ScreenMessages.PostScreenMessage("RAMMED BY POLICE INTERCEPTOR!", 3f, ScreenMessageStyle.UPPER_LEFT);
                if (collision.rigidbody != null)
                {
                    // The impulse points along the chaser's direction of travel and is applied at
                    // the first contact point.
                    collision.rigidbody.AddForceAtPosition(-transform.forward * 50000000f, collision.contacts[0].point, ForceMode.Impulse);
                }
                FXMonger.Explode(collidedPart, collision.contacts[0].point, 30);
                collidedPart.Die();
            }
        }
    }
}
