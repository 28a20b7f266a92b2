/*
 * Turns a part into a one-shot missile. A launch from the Alt+3 or Alt+Numpad Plus shortcut, the
 * part menu or an action group decouples the part, points it along the vessel's reference
 * direction and pushes it with fixed thrust in FixedUpdate until the burn time runs out. A missile
 * that climbs past the top of the atmosphere is removed quietly, while a collision or the part's
 * death calls Detonate. Detonate records each blast in a static list shared by all missiles, so
 * blasts less than 0.3 s apart add their power at each point, and parts and buildings whose summed
 * power passes a threshold are destroyed. Visual explosions and camera shake run as coroutines on
 * HighLogic.fetch, apart from the part's own lifetime.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace WELDERA
{
    public class NovaMissileModule : PartModule
    {
        // ==========================================
        // INSPECTOR TUNING SLIDERS (PERSISTENT & EDITABLE)
        // ==========================================
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Blast Radius (m)")]
        public float explosionradius = 400f;

        /// <summary>
        /// Payload weight is the blast power at the epicenter, and it also sets the visual scale,
        /// the number of secondary explosions and the strength of the camera shake.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Payload Weight (lbs)")]
        public float lbsvalue = 2500f;

        /// <summary>
        /// Applied unchanged every physics step through AddForce with ForceMode.Force.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Thrust Force (kN)")]
        [UI_FloatRange(minValue = 10f, maxValue = 1000f, stepIncrement = 10f)]
        public float thrustForce = 250f;

        /// <summary>
        /// Copied into remainingBurnTime when the missile launches.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Burn Duration (s)")]
        [UI_FloatRange(minValue = 5f, maxValue = 120f, stepIncrement = 5f)]
        public float burnDuration = 30f;

        // ==========================================
        // CLUSTER-SUPPRESSION ENGINE 
        // ==========================================
        private static int lastLaunchFrame = -1;

        /// <summary>
        /// Set once at launch and never cleared, so it also marks the missile as spent for
        /// GetFirstUnlaunchedMissile.
        /// </summary>
        private bool isLaunched = false;
        /// <summary>
        /// Set by both Detonate and VanishInSpace, so a missile that has ended in either way is
        /// never detonated a second time.
        /// </summary>
        private bool isDetonated = false;
        private bool isVanished = false;
        /// <summary>
        /// Cleared while DisableCollidersTemporarily holds the colliders off; OnCollisionEnter
        /// ignores contacts until it is set again.
        /// </summary>
        private bool collidersActive = true;
        /// <summary>
        /// A world-space direction fixed at launch; FixedUpdate keeps pushing and turning the part
        /// along it, so the flight path never bends.
        /// </summary>
        private Vector3 launchDirection = Vector3.forward;
        private float remainingBurnTime = 0f;

        // Recent blast sites, used to sum up the blast power reaching a point
        private struct ExplosionData
        {
            public Vector3 position;
            public float radius;
            /// <summary>
            /// The payload weight at detonation, which is the power at zero distance.
            /// </summary>
            public float effectivePower;
            /// <summary>
            /// Time.time of the detonation; entries older than 0.3 s are pruned on the next
            /// detonation.
            /// </summary>
            public float time;
        }

        /// <summary>
        /// Static, so detonations from every missile in the scene share one list and can add up at
        /// a point.
        /// </summary>
        private static List<ExplosionData> activeExplosions = new List<ExplosionData>();

        /// <summary>
        /// Only in flight does it subscribe to part deaths, stop any audio and particle effects so
        /// the part looks idle before launch, and show the key hint on the active vessel. Errors
        /// are logged rather than rethrown.
        /// </summary>
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight) return;
            try
            {
                GameEvents.onPartWillDie.Add(OnPartWillDieHandler);
                SetEngineEffectsState(false);

                if (FlightGlobals.ready && part.vessel == FlightGlobals.ActiveVessel)
                {
                    ScreenMessages.PostScreenMessage("<color=#FF9900><b>WELDERA Controls:</b> Alt + 3 = Launch 1 Missile</color>", 6f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("[WELDERA] Error in OnStart: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // Removed whatever scene is loaded by now: a scene change may leave flight before the
            // part is destroyed, and the handler must not outlive it.
            GameEvents.onPartWillDie.Remove(OnPartWillDieHandler);
        }

        /// <summary>
        /// Every missile on the active vessel runs this each frame, but only the one
        /// GetFirstUnlaunchedMissile returns reacts, so one key press launches one missile.
        /// </summary>
        private void Update()
        {
            // SELECTIVE SINGLE-LAUNCH INTERCEPTOR: Alt + 3 or Numpad Plus
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && part.vessel == FlightGlobals.ActiveVessel)
            {
                // Ensure we only execute the single-launch query ONCE per single key press
                if (lastLaunchFrame == Time.frameCount) return;

                // Check both Alt keys
                bool isAltModifier = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

                if (isAltModifier)
                {
                    // Check for Key '3' OR Numpad '+' triggers
                    bool isKeyTriggered = Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.KeypadPlus);

                    if (isKeyTriggered)
                    {
                        // Interlock: Find the first missile in the vessel that has not been launched yet
                        NovaMissileModule nextMissile = GetFirstUnlaunchedMissile();

                        // The other missiles get a different result and do nothing. Once this
                        // launch sets isLaunched, the next missile in part order becomes the first
                        // unlaunched one.
                        if (nextMissile == this)
                        {
                            // The field is static, so marking the frame here stops a later Update
                            // in the same frame from firing the next missile off the same key
                            // press.
                            lastLaunchFrame = Time.frameCount; // Mark frame as fired to prevent duplicate registration calls
                            
                            LaunchMissile();
                            ScreenMessages.PostScreenMessage("<color=#FF9900>Single Missile Launched!</color>", 2f, ScreenMessageStyle.UPPER_CENTER);
                        }
                    }
                }
            }
        }

        // ==========================================
        // VESSEL INTERROGATION: FIRST UNLAUNCHED MISSILE SCANNER
        // ==========================================
        private NovaMissileModule GetFirstUnlaunchedMissile()
        {
            if (part.vessel == null) return null;

            // The vessel's part list order decides which missile fires next; null is returned when
            // none is left.
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;

                // Check if this slot contains a missile module that has not been launched
                NovaMissileModule m = p.GetComponent<NovaMissileModule>();
                if (m != null && !m.isLaunched)
                {
                    return m;
                }
            }
            return null;
        }

        [KSPEvent(guiActive = true, guiName = "Launch Missile", category = "Payload")]
        public void LaunchMissileEvent()
        {
            LaunchMissile();
        }

        [KSPAction("Launch Missile")]
        public void LaunchMissileAction(KSPActionParam param)
        {
            LaunchMissile();
        }

        public void LaunchMissile()
        {
            // Any later request, from any route, is ignored once the missile has launched or
            // ended.
            if (isLaunched || isDetonated) return;
            isLaunched = true;
            remainingBurnTime = burnDuration;

            if (part.vessel != null)
            {
                // The direction is read before decoupling, while the part still belongs to the
                // vessel, falling back to the vessel transform when there is no reference
                // transform.
                Transform refTransform = part.vessel.ReferenceTransform != null ? part.vessel.ReferenceTransform : part.vessel.transform;
                launchDirection = refTransform.up; 
            }
            else
            {
                launchDirection = part.transform.forward;
            }

            // LookRotation is skipped for a zero vector.
            if (launchDirection != Vector3.zero)
            {
                part.transform.rotation = Quaternion.LookRotation(launchDirection);
            }

            if (part.parent != null)
            {
                part.decouple(0f);
            }

            SetEngineEffectsState(true);
            // For 1.5 s the colliders are off and contacts are ignored, so the missile cannot
            // detonate on touching the vessel it just left.
            StartCoroutine(DisableCollidersTemporarily(1.5f));
        }

        /// <summary>
        /// Matches components by type name and calls Play or Stop on them through reflection, for
        /// every AudioSource and ParticleSystem under the part, inactive ones included.
        /// </summary>
        private void SetEngineEffectsState(bool active)
        {
            Component[] attachedEffects = part.GetComponentsInChildren<Component>(true);
            foreach (Component effect in attachedEffects)
            {
                if (effect == null) continue;
                Type type = effect.GetType();
                
                if (type.Name == "AudioSource")
                {
                    MethodInfo mPlay = type.GetMethod("Play", Type.EmptyTypes);
                    MethodInfo mStop = type.GetMethod("Stop", Type.EmptyTypes);
                    if (active && mPlay != null) mPlay.Invoke(effect, null);
                    else if (!active && mStop != null) mStop.Invoke(effect, null);
                }
                else if (type.Name == "ParticleSystem")
                {
                    MethodInfo mPlay = type.GetMethod("Play", Type.EmptyTypes);
                    // The Stop overload that takes a bool is called with true, which stops child
                    // particle systems too.
                    MethodInfo mStop = type.GetMethod("Stop", new Type[] { typeof(bool) });
                    if (active && mPlay != null) mPlay.Invoke(effect, null);
                    else if (!active && mStop != null) mStop.Invoke(effect, new object[] { true });
                }
            }
        }

        /// <summary>
        /// Disables the part's colliders, waits the given number of seconds, then re-enables the
        /// same array.
        /// </summary>
        private IEnumerator DisableCollidersTemporarily(float delay)
        {
            collidersActive = false;
            Collider[] colliders = part.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null) colliders[i].enabled = false;
            }

            yield return new WaitForSeconds(delay);

            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null) colliders[i].enabled = true;
            }
            collidersActive = true;
        }

        private void FixedUpdate()
        {
            // Only a launched missile that has not ended is driven.
            if (!isLaunched || isDetonated || isVanished || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;

            if (remainingBurnTime > 0f && part.rb != null)
            {
                // The force is the same every step. With a fixed step of 0.02 s, the default 30 s
                // burn lasts about 1500 steps.
                part.rb.AddForce(launchDirection * thrustForce, ForceMode.Force);
                
                if (launchDirection != Vector3.zero)
                {
                    // The rotation is set every step, so any torque is overridden.
                    part.rb.MoveRotation(Quaternion.LookRotation(launchDirection));
                }

                // The effects are stopped once; after that remainingBurnTime is not positive and
                // this block is skipped.
                remainingBurnTime -= Time.fixedDeltaTime;
                if (remainingBurnTime <= 0f)
                {
                    SetEngineEffectsState(false);
                }
            }

            if (part.vessel != null)
            {
                CelestialBody localBody = part.vessel.mainBody != null ? part.vessel.mainBody : FlightGlobals.currentMainBody;
                // The body's atmosphere depth is the cutoff; when there is no body or the body has
                // no atmosphere, 70000 m is used.
                double karmanAltitude = (localBody != null && localBody.atmosphere) ? localBody.atmosphereDepth : 70000.0;

                // This check runs after the burn too, so a coasting missile that climbs past the
                // cutoff still vanishes.
                if (part.vessel.altitude >= karmanAltitude)
                {
                    VanishInSpace();
                }
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only a launched missile detonates on contact, and not while its colliders are held
            // off.
            if (isLaunched && !isDetonated && !isVanished && collidersActive && FlightGlobals.ready)
            {
                Detonate();
            }
        }

        /// <summary>
        /// Fires for every dying part, so it filters to this one. It does not require a launch, so
        /// an unlaunched missile that is destroyed also detonates.
        /// </summary>
        private void OnPartWillDieHandler(Part p)
        {
            if (p == part && !isDetonated && !isVanished && HighLogic.LoadedSceneIsFlight && FlightGlobals.ready)
            {
                Detonate();
            }
        }

        private void VanishInSpace()
        {
            if (isVanished || isDetonated) return;
            isVanished = true;
            // Setting isDetonated as well makes the death handler and Detonate ignore the part.Die
            // call below, so vanishing never causes a blast.
            isDetonated = true;
            SetEngineEffectsState(false);

            if (FlightGlobals.ready)
            {
                ScreenMessages.PostScreenMessage("<color=#99CCFF>Missile passed the Kármán line and vanished into deep space.</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            }
            if (part != null)
            {
                part.Die();
            }
        }

        // ==========================================
        // CLEAN EXPLOSION DEFINITION
        // ==========================================
        public void Detonate()
        {
            if (isDetonated || isVanished || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            isDetonated = true;
            SetEngineEffectsState(false);

            // The new entry is added before pruning and measuring, so it always counts. A blast
            // 0.2 s earlier also counts, but one 0.4 s earlier is dropped.
            Vector3 epicenter = part.transform.position;

            // Log this explosion so that blasts close in time add up
            activeExplosions.Add(new ExplosionData
            {
                position = epicenter,
                radius = explosionradius,
                effectivePower = lbsvalue,
                time = Time.time
            });

            // Clean expired explosions
            activeExplosions.RemoveAll(e => Time.time - e.time > 0.3f);

            // Visual scale based on square root of the payload, clamped
            float baseScale = Mathf.Clamp(Mathf.Sqrt(lbsvalue) * 1.2f, 15f, 180f);

            // The base scale is the square root of the payload times 1.2, clamped to 15 to 180:
            // 2500 lbs gives 50 × 1.2 = 60. The coroutines run on HighLogic.fetch, so they keep
            // going after the explode call at the end.
            if (HighLogic.fetch != null)
            {
                HighLogic.fetch.StartCoroutine(TriggerCameraShake(epicenter, lbsvalue));
                HighLogic.fetch.StartCoroutine(SpawnLayeredExplosions(epicenter, baseScale, lbsvalue));
            }

            // Pass 1: Collect all loaded parts whose received blast power exceeds their threshold
            List<Part> vaporizedParts = new List<Part>();
            // Power is measured for every part of every loaded vessel before anything explodes, so
            // no explode call runs inside these loops.
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || !v.loaded) continue;
                foreach (Part targetPart in v.parts)
                {
                    // The missile's own part is skipped here and exploded last.
                    if (targetPart == null || targetPart == part) continue;

                    float incomingBlastPower = GetCombinedBlastPowerAtPosition(targetPart.transform.position);
                    
                    // For example, crashTolerance 8 needs 200 power. With 2500 lbs and a 400 m
                    // radius, one blast reaches that within 368 m, since 2500 × (1 − 368/400) =
                    // 200.
                    float targetCrashTolerance = targetPart.crashTolerance * 25f;

                    if (incomingBlastPower >= targetCrashTolerance) 
                    {
                        vaporizedParts.Add(targetPart);
                    }
                }
            }

            // Pass 2: Explode the collected parts
            foreach (Part target in vaporizedParts)
            {
                if (target != null)
                {
                    target.explode(); 
                }
            }

            // --- GROUND BUILDINGS ---
            DestructibleBuilding[] allBuildings = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            foreach (DestructibleBuilding b in allBuildings)
            {
                if (b == null) continue;
                float buildingForce = GetCombinedBlastPowerAtPosition(b.transform.position);
                // Buildings use a fixed threshold: with 2500 lbs and a 400 m radius, a single
                // blast demolishes within 160 m, since 2500 × 0.6 = 1500.
                if (buildingForce >= 1500f) b.Demolish();
            }

            // Explode the missile itself last
            if (part != null)
            {
                // If the death handler fires for this part, isDetonated is already set, so it does
                // not detonate again.
                part.explode();
            }
        }

        // ==========================================
        // BLAST POWER AGGREGATION
        // ==========================================
        private float GetCombinedBlastPowerAtPosition(Vector3 targetPos)
        {
            // Power falls off linearly and is summed over every recent blast. A point 100 m from a
            // 400 m, 2500 lbs blast gets 2500 × 0.75 = 1875, and an identical blast 300 m away
            // adds 625, for 2500 in total.
            float combinedPower = 0f;
            
            foreach (ExplosionData exp in activeExplosions)
            {
                float distance = Vector3.Distance(targetPos, exp.position);
                if (distance <= exp.radius)
                {
                    // Calculate impact scale (1.0 at epicenter, 0.0 at outer blast edge)
                    float falloffMultiplier = Mathf.Clamp01(1.0f - (distance / exp.radius));
                    // Sum up the power contributions of all active blasts reaching this specific point
                    combinedPower += (exp.effectivePower * falloffMultiplier);
                }
            }
            
            return combinedPower;
        }

        /// <summary>
        /// The coroutines can call this after the missile has exploded; the effect then goes
        /// through another part but still appears at the given position.
        /// </summary>
        private void SpawnSingleExplosion(Vector3 pos, float scale)
        {
            // Use our own part if it still exists, otherwise fall back to another loaded part.
            Part hostPart = (part != null && part.gameObject != null) ? part : GetValidHostPart();

            if (hostPart == null) return;

            FXMonger.Explode(hostPart, pos, scale);
        }

        /// <summary>
        /// Tries the active vessel's root part first, then the root of the first loaded vessel. It
        /// returns null when nothing qualifies, and no effect is spawned.
        /// </summary>
        private Part GetValidHostPart()
        {
            // Priority 1: The actively controlled vessel
            if (FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.rootPart != null)
            {
                return FlightGlobals.ActiveVessel.rootPart;
            }
            
            // Priority 2: Any currently loaded flight vessel in the scene
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v != null && v.loaded && v.rootPart != null)
                {
                    return v.rootPart;
                }
            }
            return null;
        }

        private IEnumerator SpawnLayeredExplosions(Vector3 epicenter, float baseFxScale, float weightLbs)
        {
            SpawnSingleExplosion(epicenter, baseFxScale);

            // For example, 2500 / 150 = 16.67, which truncates to 16; the count stays between 4
            // and 34.
            int secondaryCount = Mathf.Clamp((int)(weightLbs / 150f), 4, 34);

            for (int i = 0; i < secondaryCount; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (explosionradius * 0.45f);
                // Horizontal offsets reach 0.45 of the radius (180 m for 400 m). The vertical part
                // is made non-negative and quartered, so no secondary is more than 45 m above the
                // epicenter.
                offset.y = Mathf.Abs(offset.y) * 0.25f; 

                // Each secondary is 40 to 80 percent of the base scale.
                float subScale = baseFxScale * UnityEngine.Random.Range(0.4f, 0.8f);
                SpawnSingleExplosion(epicenter + offset, subScale);

                // The pause comes after each even index, so after the first, secondaries appear
                // two per pause.
                if (i % 2 == 0) yield return new WaitForSeconds(0.015f);
            }
        }

        // ==========================================
        // CAMERA SHAKE COROUTINE
        // ==========================================
        private IEnumerator TriggerCameraShake(Vector3 explosionPos, float weightLbs)
        {
            Camera mainCam = Camera.main;
            if (mainCam == null) yield break;

            float distance = Vector3.Distance(mainCam.transform.position, explosionPos);
            // For example, a 400 m radius gives a 1400 m range. A camera 700 m away gets a factor
            // of 0.5, an intensity of 2500/2000 × 0.5 = 0.625 and a duration of 50 × 0.06 × 0.5 =
            // 1.5 s.
            float maxShakeRange = explosionradius * 3.5f; // No shake beyond 3.5x blast radius

            if (distance > maxShakeRange) yield break;

            float distanceFactor = 1.0f - (distance / maxShakeRange);
            float intensity = Mathf.Clamp((weightLbs / 2000f) * distanceFactor, 0.08f, 1.8f);
            float duration = Mathf.Clamp(Mathf.Sqrt(weightLbs) * 0.06f * distanceFactor, 0.4f, 3.0f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Wait until the end of the rendering frame so camera is fully updated
                yield return new WaitForEndOfFrame();

                // Stop if the camera no longer exists
                if (mainCam == null) yield break;

                // The shake fades linearly from full intensity to zero over the duration.
                float currentShakePower = Mathf.Lerp(intensity, 0f, elapsed / duration);

                Vector3 shakeOffset = UnityEngine.Random.insideUnitSphere * currentShakePower;
                mainCam.transform.position += shakeOffset;

                elapsed += Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// Adds nothing of its own; it behaves exactly like NovaMissileModule.
    /// </summary>
    public class NovaBombModule : NovaMissileModule { }
}
