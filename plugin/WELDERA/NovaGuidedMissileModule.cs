/*
 * Turns a part into a player-launched guided missile. Three sliders pick one target from lists of
 * intact buildings, station or probe vessels, and space-object or unknown vessels. Launch detaches
 * the part and turns off its colliders, and FixedUpdate then steers and pushes its rigidbody
 * through the flight phases. Slow, near targets get a cruise and then a terminal dive that turns
 * the colliders back on, so contact detonates. Fast or distant targets get a 3 km charge, after
 * which the part is moved onto the target and detonated. Detonation explodes loaded parts and
 * demolishes buildings within explosionradius, and runs effect and camera-shake coroutines on
 * HighLogic.fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WELDERA
{
    public class NovaGuidedMissileModule : PartModule
    {
        /// <summary>
        /// Slider value 0 means no pick and N picks entry N-1 of the matching list. SetSliderRange
        /// sets the maximum to the list size, and the change handlers keep at most one of the three
        /// sliders above zero.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiName = "KSC Facility Target")]
        [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 1f)]
        public float kscSlider = 0f;

        [KSPField(isPersistant = true, guiActive = true, guiName = "Probe/Station Target")]
        [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 1f)]
        public float probeSlider = 0f;

        [KSPField(isPersistant = true, guiActive = true, guiName = "Meteor/Comet Target")]
        [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 1f)]
        public float meteorSlider = 0f;

        /// <summary>
        /// Distance in metres from the blast point within which parts and buildings are destroyed.
        /// It also sets how far secondary bursts spread and how far away the camera still shakes.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Blast Radius (m)")]
        public float explosionradius = 3000f;

        /// <summary>
        /// Drives the blast effect scale, the number of secondary bursts, and camera-shake
        /// intensity and duration. It is stored as effectivePower in each ExplosionData.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Payload Weight (lbs)")]
        public float lbsvalue = 25000f;

        /// <summary>
        /// Applied every physics step with ForceMode.Force along currentSteerDirection, so it adds
        /// velocity until the speed cap in FixedUpdate clips it.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiName = "Thrust Force (kN)")]
        [UI_FloatRange(minValue = 100f, maxValue = 10000f, stepIncrement = 100f)]
        public float thrustForce = 3500f;

        /// <summary>
        /// Not persisted, because EvaluateSelectedTarget rebuilds it from the slider values.
        /// </summary>
        [KSPField(isPersistant = false, guiActive = true, guiName = "Active Target")]
        public string activeTargetDisplay = "None Selected";

        /// <summary>
        /// ScanAndPopulateTargets fills exactly one of building or vessel. GetTargetWorldPosition
        /// checks building first.
        /// </summary>
        private struct TargetItem
        {
            public string displayName;
            public DestructibleBuilding building;
            public Vessel vessel;
        }

        /// <summary>
        /// One record per detonation. Each time a record is added, entries older than 0.4 s are
        /// dropped.
        /// </summary>
        private struct ExplosionData
        {
            public Vector3 position;
            public float radius;
            public float effectivePower;
            public float time;
        }

        /// <summary>
        /// Static, so every missile module sees it. When several missiles on one vessel see the
        /// same Shift+3 press in one frame, only one of them launches.
        /// </summary>
        private static int lastLaunchFrame = -1;
        private static List<ExplosionData> activeExplosions = new List<ExplosionData>();

        /// <summary>
        /// Rebuilt on each scan, and the slider indices point into these lists. After a rescan the
        /// same slider value can name a different entry.
        /// </summary>
        private List<TargetItem> kscTargets = new List<TargetItem>();
        private List<TargetItem> probeTargets = new List<TargetItem>();
        private List<TargetItem> meteorTargets = new List<TargetItem>();
        /// <summary>
        /// Meaningful only while hasTarget is true, because clearing the selection leaves the old
        /// value here.
        /// </summary>
        private TargetItem currentTarget;
        private bool hasTarget = false;

        /// <summary>
        /// Phases run from VerticalClimb5k to Mach2Flight and then TerminalDive, or from
        /// VerticalClimb5k to QuantumTunnelingCharge and then the teleport strike. Idle holds only
        /// before launch.
        /// </summary>
        private enum FlightPhase
        {
            Idle,
            VerticalClimb5k,
            Mach2Flight,
            QuantumTunnelingCharge,
            TerminalDive
        }
        private FlightPhase currentPhase = FlightPhase.Idle;

        /// <summary>
        /// isLaunched is set once by LaunchMissile and never cleared. isDetonated blocks
        /// FixedUpdate, collision handling and further detonation once it is set.
        /// </summary>
        private bool isLaunched = false;
        private bool isDetonated = false;
        private bool collidersActive = false;
        private bool isArmed = false;

        /// <summary>
        /// Decided at launch when the target lies more than 20 km away. It sends the missile to the
        /// charge phase, which is measured from quantumTunnelStartPos.
        /// </summary>
        private bool isLongRangeMission = false;
        private Vector3 quantumTunnelStartPos = Vector3.zero;
        private Vector3 currentSteerDirection = Vector3.up;

        /// <summary>
        /// Altitude at launch. The climb phase ends 5000 m above it.
        /// </summary>
        private float launchAltitude = 0f;
        /// <summary>
        /// True when the target vessel's surface speed exceeded 340 m/s at launch. It selects the
        /// charge phase and raises the speed cap from 680 to 800.
        /// </summary>
        private bool isMach1PlusInterceptor = false;

        /// <summary>
        /// Does its setup only in the flight scene. Any exception is logged and skips the steps
        /// after the one that failed, such as the slider hooks or the first scan.
        /// </summary>
        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            if (!HighLogic.LoadedSceneIsFlight)
                return;

            try
            {
                // Subscribes to a global event that fires for every dying part. OnDestroy removes
                // the subscription and the handler filters for this part.
                GameEvents.onPartWillDie.Add(OnPartWillDieHandler);

                // Stops any child audio and particles so that engine effects stay off until
                // launch.
                SetEngineEffectsState(false);

                // The handlers are attached to the flight controls only, so slider changes in the
                // editor do not trigger target evaluation.
                this.Fields["kscSlider"].uiControlFlight.onFieldChanged = OnKscSliderChanged;
                this.Fields["probeSlider"].uiControlFlight.onFieldChanged = OnProbeSliderChanged;
                this.Fields["meteorSlider"].uiControlFlight.onFieldChanged = OnMeteorSliderChanged;

                ScanAndPopulateTargets();

                // The hotkey hint is shown only when this part belongs to the vessel the player is
                // flying.
                if (FlightGlobals.ready && part.vessel == FlightGlobals.ActiveVessel)
                {
                    ScreenMessages.PostScreenMessage(
                        "<size=22><color=#FF9900><b>INTERCONTINENTAL TELEPORTATION MISSILE:</b> " +
                        "Shift + 3 = Launch</color></size>",
                        6.0f,
                        ScreenMessageStyle.UPPER_LEFT);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[WELDERA] Error in OnStart: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            // Removed whatever scene is loaded by now: a scene change may leave flight before the
            // part is destroyed, and the handler must not outlive it.
            GameEvents.onPartWillDie.Remove(OnPartWillDieHandler);
        }

        [KSPEvent(guiActive = true, guiName = "Refresh Targets List", category = "Targeting")]
        public void RefreshTargetsEvent()
        {
            // Rescanning also resets the slider maximums and re-evaluates the selection against
            // the new lists.
            ScanAndPopulateTargets();
        }

        /// <summary>
        /// Uses b.id when it is set and the GameObject name otherwise, keeping only the text after
        /// the last '/'. Known substrings are checked in order and the first match wins. Anything
        /// else has its prefixes and suffixes stripped and its underscores turned into spaces; for
        /// example, "KSC_Crawlerway_v2" becomes "Crawlerway".
        /// </summary>
        private string CleanBuildingName(DestructibleBuilding b)
        {
            if (b == null) return "Unknown Facility";
            string rawId = b.gameObject.name;
            if (!string.IsNullOrEmpty(b.id)) rawId = b.id;
            if (rawId.Contains("/"))
            {
                string[] parts = rawId.Split('/');
                rawId = parts[parts.Length - 1];
            }

            // "SPH" and "VAB" are plain substring tests, so any id containing those letters maps
            // to these names.
            if (rawId.Contains("VehicleAssemblyBuilding") || rawId.Contains("VAB")) return "Vehicle Assembly Building";
            if (rawId.Contains("SpaceplaneHangar") || rawId.Contains("SPH")) return "Spaceplane Hangar";
            if (rawId.Contains("LaunchPad")) return "Launch Pad";
            if (rawId.Contains("Runway")) return "Runway";
            if (rawId.Contains("TrackingStation")) return "Tracking Station";
            if (rawId.Contains("ResearchAndDevelopment") || rawId.Contains("RnD")) return "R&D Center";
            if (rawId.Contains("AstronautComplex")) return "Astronaut Complex";
            if (rawId.Contains("Administration")) return "Administration Building";
            if (rawId.Contains("MissionControl")) return "Mission Control";

            rawId = rawId.Replace("KSC_", "").Replace("SpaceCenter_", "").Replace("_v2", "").Replace("(Clone)", "").Replace("_", " ");
            return rawId.Trim();
        }

        /// <summary>
        /// Clears all three lists and refills them. Intact buildings go to the KSC list. Other
        /// vessels are sorted by type: stations and probes to one list, space objects and unknown
        /// types to the other, and every other type is left out.
        /// </summary>
        private void ScanAndPopulateTargets()
        {
            kscTargets.Clear();
            probeTargets.Clear();
            meteorTargets.Clear();

            DestructibleBuilding[] allBuildings = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            foreach (DestructibleBuilding b in allBuildings)
            {
                // Buildings that are already destroyed are skipped, so a demolished facility drops
                // out of the list on the next scan.
                if (b == null || !b.IsIntact) continue;
                kscTargets.Add(new TargetItem
                {
                    displayName = CleanBuildingName(b),
                    building = b,
                    vessel = null
                });
            }

            foreach (Vessel v in FlightGlobals.Vessels)
            {
                // Skips the missile's own vessel so that it cannot target itself.
                if (v == null || v == part.vessel) continue;
                
                if (v.vesselType == VesselType.Station || v.vesselType == VesselType.Probe)
                {
                    probeTargets.Add(new TargetItem
                    {
                        displayName = v.vesselName + " (" + v.vesselType + ")",
                        building = null,
                        vessel = v
                    });
                }
                else if (v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.Unknown)
                {
                    meteorTargets.Add(new TargetItem
                    {
                        displayName = v.vesselName,
                        building = null,
                        vessel = v
                    });
                }
            }

            // With zero entries a slider's maximum becomes 0, leaving "none" as its only value.
            SetSliderRange("kscSlider", kscTargets.Count);
            SetSliderRange("probeSlider", probeTargets.Count);
            SetSliderRange("meteorSlider", meteorTargets.Count);

            EvaluateSelectedTarget();
        }

        private void SetSliderRange(string fieldName, int count)
        {
            // The flight slider's maximum becomes the list count, so value N can pick entry N.
            UI_FloatRange range = this.Fields[fieldName].uiControlFlight as UI_FloatRange;
            // If the control is not a UI_FloatRange, the maximum stays as it was.
            if (range != null) range.maxValue = count;
        }

        /// <summary>
        /// Moving this slider above zero zeroes the other two and repaints the window so they show
        /// 0. Moving it back to 0 leaves the others alone, and the selection is then re-evaluated.
        /// </summary>
        private void OnKscSliderChanged(BaseField field, object oldValue)
        {
            if (kscSlider > 0)
            {
                probeSlider = 0;
                meteorSlider = 0;
                RefreshPAWUI();
            }
            EvaluateSelectedTarget();
        }

        private void OnProbeSliderChanged(BaseField field, object oldValue)
        {
            if (probeSlider > 0)
            {
                kscSlider = 0;
                meteorSlider = 0;
                RefreshPAWUI();
            }
            EvaluateSelectedTarget();
        }

        private void OnMeteorSliderChanged(BaseField field, object oldValue)
        {
            if (meteorSlider > 0)
            {
                kscSlider = 0;
                probeSlider = 0;
                RefreshPAWUI();
            }
            EvaluateSelectedTarget();
        }

        /// <summary>
        /// Reaches UIPartActionController.Instance by reflection, fetches this part's action window
        /// and calls its display method. If any type, member or instance is missing, or any call
        /// throws, the window simply is not repainted.
        /// </summary>
        private void RefreshPAWUI()
        {
            try
            {
                Type uiControllerType = Type.GetType("KSP.UI.Screens.UIPartActionController, Assembly-CSharp");
                if (uiControllerType != null)
                {
                    var instanceProp = uiControllerType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (instanceProp != null)
                    {
                        object instance = instanceProp.GetValue(null, null);
                        if (instance != null)
                        {
                            var getItemWindowMethod = uiControllerType.GetMethod("GetItemWindow", new Type[] { typeof(Part) });
                            if (getItemWindowMethod != null)
                            {
                                object window = getItemWindowMethod.Invoke(instance, new object[] { this.part });
                                if (window != null)
                                {
                                    var displayMethod = window.GetType().GetMethod("display", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (displayMethod != null)
                                    {
                                        displayMethod.Invoke(window, null);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks KSC first, then probe, then meteor, and the first slider whose rounded value
        /// falls inside its list wins. For example, kscSlider 2 with three buildings selects
        /// kscTargets[1]. An index past the end of a list that shrank after a rescan falls through
        /// to the next category.
        /// </summary>
        private void EvaluateSelectedTarget()
        {
            int kscIdx = Mathf.RoundToInt(kscSlider);
            int probeIdx = Mathf.RoundToInt(probeSlider);
            int meteorIdx = Mathf.RoundToInt(meteorSlider);

            if (kscIdx > 0 && kscIdx <= kscTargets.Count)
            {
                currentTarget = kscTargets[kscIdx - 1];
                activeTargetDisplay = "[KSC] " + currentTarget.displayName;
                hasTarget = true;
            }
            else if (probeIdx > 0 && probeIdx <= probeTargets.Count)
            {
                currentTarget = probeTargets[probeIdx - 1];
                activeTargetDisplay = "[Vessel] " + currentTarget.displayName;
                hasTarget = true;
            }
            else if (meteorIdx > 0 && meteorIdx <= meteorTargets.Count)
            {
                currentTarget = meteorTargets[meteorIdx - 1];
                activeTargetDisplay = "[Meteor] " + currentTarget.displayName;
                hasTarget = true;
            }
            else
            {
                // currentTarget keeps its old value, so every caller has to check hasTarget first.
                hasTarget = false;
                activeTargetDisplay = "None Selected";
            }
        }

        /// <summary>
        /// Callers treat Vector3.zero as "no known position". Loaded vessels give their centre of
        /// mass. Unloaded vessels use the double-precision world offset between the two vessels,
        /// added to this part's position.
        /// </summary>
        private Vector3 GetTargetWorldPosition()
        {
            if (!hasTarget) return Vector3.zero;

            if (currentTarget.building != null)
            {
                return currentTarget.building.transform.position;
            }
            else if (currentTarget.vessel != null)
            {
                if (currentTarget.vessel.loaded)
                {
                    return currentTarget.vessel.CoM;
                }
                else
                {
                    // When this part has no vessel, its own transform stands in as the origin of
                    // the offset.
                    Vector3d deltaPosition = currentTarget.vessel.GetWorldPos3D() - (part.vessel != null ? part.vessel.GetWorldPos3D() : (Vector3d)part.transform.position);
                    return part.transform.position + (Vector3)deltaPosition;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Polls the Shift+3 hotkey, with either Shift key and either the main-row or keypad 3.
        /// Only modules on the vessel the player is flying respond.
        /// </summary>
        private void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || 
                part.vessel == null || part.vessel != FlightGlobals.ActiveVessel)
                return;

            // Another missile has already launched during this frame.
            if (lastLaunchFrame == Time.frameCount)
                return;

            bool modifierHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool threeKeyDown = Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3);

            if (modifierHeld && threeKeyDown)
            {
                NovaGuidedMissileModule firstMissile = GetFirstUnlaunchedMissile();
                // Every missile module on the vessel sees the same key press, but only the one
                // that finds itself first in the part order launches.
                if (firstMissile == this)
                {
                    lastLaunchFrame = Time.frameCount;
                    LaunchMissile();
                }
            }
        }

        /// <summary>
        /// Returns the first module in part.vessel.parts order whose isLaunched is false, or null
        /// when none is left.
        /// </summary>
        private NovaGuidedMissileModule GetFirstUnlaunchedMissile()
        {
            if (part.vessel == null) return null;
            foreach (Part p in part.vessel.parts)
            {
                if (p == null) continue;
                NovaGuidedMissileModule m = p.GetComponent<NovaGuidedMissileModule>();
                if (m != null && !m.isLaunched)
                {
                    return m;
                }
            }
            return null;
        }

        [KSPEvent(guiActive = true, guiName = "Launch Teleportation Missile", category = "Payload")]
        public void LaunchMissileEvent()
        {
            // The guard in LaunchMissile makes repeated presses of the button or action group do
            // nothing after the first launch.
            LaunchMissile();
        }

        [KSPAction("Launch Teleportation Missile")]
        public void LaunchMissileAction(KSPActionParam param)
        {
            LaunchMissile();
        }

        /// <summary>
        /// Re-reads the sliders and picks the flight mode. Interceptor mode applies when the target
        /// vessel moves faster than 340 m/s, and long-range mode applies when the target is more
        /// than 20 km away. For example, a probe 25 km away at 100 m/s is long-range, not
        /// interceptor.
        /// </summary>
        public void LaunchMissile()
        {
            if (isLaunched || isDetonated) return;

            EvaluateSelectedTarget();

            isLaunched = true;
            isArmed = false;
            currentPhase = FlightPhase.VerticalClimb5k;
            // Read before decoupling, while part.vessel is still the carrier vessel.
            launchAltitude = (float)part.vessel.altitude;
            currentSteerDirection = part.transform.forward;

            isMach1PlusInterceptor = false;
            if (hasTarget && currentTarget.vessel != null && (float)currentTarget.vessel.srfSpeed > 340f)
            {
                isMach1PlusInterceptor = true;
            }

            isLongRangeMission = false;
            if (hasTarget)
            {
                Vector3 tPos = GetTargetWorldPosition();
                // An unknown position, returned as zero, never counts as long range.
                if (tPos != Vector3.zero && Vector3.Distance(part.transform.position, tPos) > 20000f)
                {
                    isLongRangeMission = true;
                }
            }

            // A small burst at the launch point.
            SpawnSingleExplosion(part.transform.position, 15f);

            if (part.parent != null)
            {
                // A root part has no parent, so nothing is decoupled and the missile flies its
                // current vessel.
                part.decouple(0f);
            }

            // The coroutine waits one physics step, so it renames the vessel that the decouple
            // created rather than the carrier.
            StartCoroutine(ConfigureVesselRoutine());
            SetEngineEffectsState(true);
            // Colliders stay off until TerminalDive turns them back on. The charge path never
            // re-enables them.
            SetCollidersState(false);
            MakeIndestructible(true);
            
            // When both modes apply, the message names interceptor mode first.
            string modeText = "Mach 2 Cruise Mode";
            if (isMach1PlusInterceptor) modeText = "Mach 1+ Interceptor Mode";
            else if (isLongRangeMission) modeText = "Quantum Tunneling Mode";

            ScreenMessages.PostScreenMessage(
                "<size=22><color=#FF9900><b>MISSILE LAUNCHED!</b>\n" +
                "Target: <b>" + activeTargetDisplay + "</b> | " + modeText + "</color></size>",
                5.0f,
                ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Waits one FixedUpdate so that part.vessel points at the vessel that split off. It then
        /// names the vessel, marks it as a probe and takes it off rails.
        /// </summary>
        private IEnumerator ConfigureVesselRoutine()
        {
            yield return new WaitForFixedUpdate();

            if (part != null && part.vessel != null)
            {
                part.vessel.vesselName = "NOVA Intercontinental Teleportation Missile";
                part.vessel.vesselType = VesselType.Probe;
                part.vessel.GoOffRails();
            }
        }

        /// <summary>
        /// Passing true raises the crash, heat and breaking limits to float.MaxValue and sets
        /// emissive to 0. Passing false sets the fixed values shown instead. Both temperatures are
        /// reset to 0 either way.
        /// </summary>
        private void MakeIndestructible(bool state)
        {
            if (part != null)
            {
                part.crashTolerance = state ? float.MaxValue : 20f;
                part.maxTemp = state ? float.MaxValue : 2000f;
                part.skinMaxTemp = state ? float.MaxValue : 2000f;
                part.breakingForce = state ? float.MaxValue : 200f;
                part.breakingTorque = state ? float.MaxValue : 200f;
                part.emissiveConstant = state ? 0.0f : 0.85f;

                part.temperature = 0.0;
                part.skinTemperature = 0.0;
            }
        }

        /// <summary>
        /// Records the state in collidersActive and applies it to every child collider.
        /// </summary>
        private void SetCollidersState(bool enabledState)
        {
            collidersActive = enabledState;
            Collider[] colliders = part.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = enabledState;
                }
            }
        }

        /// <summary>
        /// Includes inactive children because of the true argument. It finds AudioSource and
        /// ParticleSystem components by type name and calls Play or Stop through reflection.
        /// Particle systems are stopped with Stop(true), which also stops their child systems.
        /// </summary>
        private void SetEngineEffectsState(bool active)
        {
            Component[] comps = part.GetComponentsInChildren<Component>(true);
            foreach (Component c in comps)
            {
                if (c == null) continue;

                Type t = c.GetType();
                if (t.Name == "AudioSource")
                {
                    var playMethod = t.GetMethod("Play", Type.EmptyTypes);
                    var stopMethod = t.GetMethod("Stop", Type.EmptyTypes);
                    
                    if (active && playMethod != null) playMethod.Invoke(c, null);
                    else if (!active && stopMethod != null) stopMethod.Invoke(c, null);
                }
                else if (t.Name == "ParticleSystem")
                {
                    var playMethod = t.GetMethod("Play", Type.EmptyTypes);
                    var stopMethod = t.GetMethod("Stop", new Type[] { typeof(bool) });

                    if (active && playMethod != null) playMethod.Invoke(c, null);
                    else if (!active && stopMethod != null) stopMethod.Invoke(c, new object[] { true });
                }
            }
        }

        /// <summary>
        /// Runs the flight-phase state machine every physics step after launch, then applies
        /// thrust, the speed cap and the heading.
        /// </summary>
        private void FixedUpdate()
        {
            if (!isLaunched || isDetonated || part.vessel == null ||
                !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
                return;

            var mainBody = FlightGlobals.currentMainBody;
            Vector3 upVector = Vector3.up;
            if (mainBody != null)
            {
                // Local up is the direction from the main body's centre to the part. Vector3.up is
                // the fallback when no body is known.
                upVector = ((Vector3d)part.transform.position - mainBody.position).normalized;
            }

            if (part.rb != null)
            {
                float currentAltitude = (float)part.vessel.altitude;
                Vector3 targetPos = GetTargetWorldPosition();
                // float.MaxValue stands for "no target position", so TerminalDive can never start.
                float distToTarget = float.MaxValue;
                if (targetPos != Vector3.zero)
                {
                    distToTarget = Vector3.Distance(part.transform.position, targetPos);
                }

                if (currentPhase == FlightPhase.VerticalClimb5k)
                {
                    // Each step turns a fraction of the remaining angle toward up. With a 0.02 s
                    // step that fraction is 0.08.
                    currentSteerDirection = Vector3.Slerp(currentSteerDirection, upVector, Time.fixedDeltaTime * 4.0f);
                    
                    if (currentAltitude >= launchAltitude + 5000f)
                    {
                        // Fast or distant targets go to the charge flight, and all others go to
                        // the cruise.
                        if (isMach1PlusInterceptor || isLongRangeMission)
                        {
                            currentPhase = FlightPhase.QuantumTunnelingCharge;
                            quantumTunnelStartPos = part.transform.position;
                            ScreenMessages.PostScreenMessage("<size=22><color=#00FFFF><b>5KM REACHED:</b> Initiating Quantum Tunneling / Charge Flight (3km)...</color></size>", 4.0f, ScreenMessageStyle.UPPER_LEFT);
                        }
                        else
                        {
                            currentPhase = FlightPhase.Mach2Flight;
                            ScreenMessages.PostScreenMessage("<size=22><color=#00FF00><b>5KM REACHED:</b> Mach 2 Cruise Engaged!</color></size>", 4.0f, ScreenMessageStyle.UPPER_LEFT);
                        }
                    }
                }
                else if (currentPhase == FlightPhase.QuantumTunnelingCharge)
                {
                    // Without a known target position the missile stays in this phase, thrusting
                    // along its last heading.
                    if (targetPos != Vector3.zero)
                    {
                        Vector3 targetDir = (targetPos - part.transform.position).normalized;
                        currentSteerDirection = Vector3.Slerp(currentSteerDirection, targetDir, Time.fixedDeltaTime * 6.0f);
                        
                        // The 3000 m is a straight-line distance from where the charge began, not
                        // the length of the flight path.
                        if (Vector3.Distance(quantumTunnelStartPos, part.transform.position) >= 3000f)
                        {
                            // Set before part.explode so that the part-death handler and Detonate
                            // find the missile already detonated and return.
                            isDetonated = true;
                            SetEngineEffectsState(false);
                            SpawnTeleportSmokeEffect(part.transform.position);
                            // Both the vessel and the rigidbody are moved, so physics resumes from
                            // the target position.
                            part.vessel.SetPosition(targetPos);
                            part.rb.position = targetPos;
                            SpawnTeleportSmokeEffect(targetPos);
                            SpawnSingleExplosion(targetPos, 35f);
                            
                            if (HighLogic.fetch != null)
                            {
                                // These use a fixed effect scale of 150. ExecuteDetonationDamage
                                // below starts its own layered explosions and camera shake, so two
                                // sets run together.
                                HighLogic.fetch.StartCoroutine(SpawnLayeredExplosions(targetPos, 150f, lbsvalue));
                                HighLogic.fetch.StartCoroutine(TriggerCameraShake(targetPos, lbsvalue));
                            }
                            
                            ExecuteDetonationDamage(targetPos);
                            ScreenMessages.PostScreenMessage("<size=22><color=#FF00FF><b>QUANTUM JUMP COMPLETE:</b> Target annihilated via teleporter strike!</color></size>", 5.0f, ScreenMessageStyle.UPPER_LEFT);
                            part.explode();
                            // Returns so that no thrust or rotation is applied to the exploded
                            // part.
                            return;
                        }
                    }
                }
                else if (currentPhase == FlightPhase.Mach2Flight || currentPhase == FlightPhase.TerminalDive)
                {
                    if (targetPos != Vector3.zero)
                    {
                        Vector3 targetDir = (targetPos - part.transform.position).normalized;
                        
                        // Within 3500 m the dive starts once and the colliders come back on, so
                        // that contact triggers OnCollisionEnter.
                        if (distToTarget <= 3500f && currentPhase != FlightPhase.TerminalDive)
                        {
                            currentPhase = FlightPhase.TerminalDive;
                            SetCollidersState(true);
                        }
                        // Turns faster than the climb does, at 8 per second against 4.
                        currentSteerDirection = Vector3.Slerp(currentSteerDirection, targetDir, Time.fixedDeltaTime * 8.0f);
                    }
                }

                // The caps are speeds in m/s: 680 normally and 800 for interceptors. The velocity
                // is clipped after the force is added.
                float maxMachLimit = 680f;
                if (isMach1PlusInterceptor) maxMachLimit = 800f;

                part.rb.AddForce(currentSteerDirection * thrustForce, ForceMode.Force);

                if (part.rb.velocity.magnitude > maxMachLimit)
                {
                    part.rb.velocity = part.rb.velocity.normalized * maxMachLimit;
                }

                // LookRotation of a zero vector would give no valid heading, so rotation is
                // skipped in that case.
                if (currentSteerDirection != Vector3.zero)
                {
                    part.rb.MoveRotation(Quaternion.LookRotation(currentSteerDirection));
                }
            }
        }

        /// <summary>
        /// Ignores hits from the part's own child objects, and detonates only after launch and
        /// before any earlier detonation.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (collision.gameObject != null && collision.gameObject.transform.IsChildOf(part.transform))
            {
                return;
            }

            if (isLaunched && !isDetonated && FlightGlobals.ready)
            {
                Detonate();
            }
        }

        private void OnPartWillDieHandler(Part p)
        {
            // The global event fires for every part, so only this part's death counts.
            if (p == part && !isDetonated && HighLogic.LoadedSceneIsFlight && FlightGlobals.ready)
            {
                Detonate();
            }
        }

        /// <summary>
        /// Blast at the part's current position. isDetonated is set first, so the part-death event
        /// that part.explode raises returns without detonating again.
        /// </summary>
        public void Detonate()
        {
            if (isDetonated || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
                return;

            isDetonated = true;
            SetEngineEffectsState(false);

            Vector3 explosionPos = part.transform.position;
            ExecuteDetonationDamage(explosionPos);

            if (part != null)
            {
                part.explode();
            }
        }

        /// <summary>
        /// Records the blast and starts its effects, then destroys everything within
        /// explosionradius. Parts are gathered first and exploded afterwards, so the loops over
        /// vessels and their part lists finish before any part is exploded.
        /// </summary>
        private void ExecuteDetonationDamage(Vector3 explosionPos)
        {
            activeExplosions.Add(new ExplosionData
            {
                position = explosionPos,
                radius = explosionradius,
                effectivePower = lbsvalue,
                time = Time.time
            });
            activeExplosions.RemoveAll(e => Time.time - e.time > 0.4f);

            // For example, 25000 lbs gives sqrt 158.1 times 1.5, or 237.2, which lies inside the
            // range. 100 lbs gives 15, which is clamped up to 50.
            float baseFxScale = Mathf.Clamp(Mathf.Sqrt(lbsvalue) * 1.5f, 50f, 300f);

            if (HighLogic.fetch != null)
            {
                HighLogic.fetch.StartCoroutine(TriggerCameraShake(explosionPos, lbsvalue));
                HighLogic.fetch.StartCoroutine(SpawnLayeredExplosions(explosionPos, baseFxScale, lbsvalue));
            }

            List<Part> partsToDestroy = new List<Part>();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                // Unloaded vessels are skipped, so distant vessels are never damaged even inside
                // the radius.
                if (v == null || !v.loaded) continue;
                foreach (Part p in v.parts)
                {
                    // The missile's own part is left for the caller to explode.
                    if (p == null || p == part) continue;
                    if (Vector3.Distance(p.transform.position, explosionPos) <= explosionradius)
                    {
                        partsToDestroy.Add(p);
                    }
                }
            }

            foreach (Part p in partsToDestroy)
            {
                if (p != null)
                {
                    p.explode();
                }
            }

            DestructibleBuilding[] allBuildings = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            foreach (DestructibleBuilding b in allBuildings)
            {
                // Uses the distance to the building's transform position and does not check
                // IsIntact.
                if (b != null && Vector3.Distance(b.transform.position, explosionPos) <= explosionradius)
                {
                    b.Demolish();
                }
            }
        }

        /// <summary>
        /// FXMonger.Explode needs an anchor part. The active vessel's root part stands in when this
        /// part is gone, and with no anchor no effect appears.
        /// </summary>
        private void SpawnSingleExplosion(Vector3 pos, float scale)
        {
            Part anchor = this.part;
            if (anchor == null && FlightGlobals.ActiveVessel != null)
            {
                anchor = FlightGlobals.ActiveVessel.rootPart;
            }
            if (anchor == null) return;

            FXMonger.Explode(anchor, pos, scale);
        }

        /// <summary>
        /// Creates a one-shot particle object at pos that emits a single burst of 75 particles. The
        /// Destroy stop action removes the object once it finishes. Any exception is logged as a
        /// warning.
        /// </summary>
        private void SpawnTeleportSmokeEffect(Vector3 pos)
        {
            try
            {
                GameObject smokeObj = new GameObject("NovaTeleportSmokeBurst");
                smokeObj.transform.position = pos;
                
                ParticleSystem ps = smokeObj.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.duration = 1.5f;
                main.startLifetime = 0.8f;
                main.startSpeed = 8.0f;
                main.startSize = 2.5f;
                main.startColor = new Color(0.75f, 0.75f, 0.75f, 0.8f);
                main.maxParticles = 150;
                main.loop = false;
                main.playOnAwake = true;
                main.stopAction = ParticleSystemStopAction.Destroy;

                var emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0.0f, 75)
                });

                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 1.5f;

                ps.Play();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[WELDERA] Teleport smoke effect error: " + ex.Message);
            }
        }

        /// <summary>
        /// Spawns a main burst, then secondary bursts. Their count is weight divided by 300,
        /// clamped to 10–50; for example, 25000 lbs gives 83, clamped to 50, and 1000 lbs gives 3,
        /// raised to 10. The coroutine pauses about 0.015 s after every second burst.
        /// </summary>
        private IEnumerator SpawnLayeredExplosions(Vector3 epicenter, float baseFxScale, float weightLbs)
        {
            SpawnSingleExplosion(epicenter, baseFxScale);

            int secondaryCount = Mathf.Clamp((int)(weightLbs / 300f), 10, 50);
            for (int i = 0; i < secondaryCount; i++)
            {
                // Offsets lie inside a sphere of 0.35 times the blast radius. The world y value is
                // made non-negative and cut to 20%, which flattens the spread.
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (explosionradius * 0.35f);
                offset.y = Mathf.Abs(offset.y) * 0.2f;

                // Each secondary burst is 40–85% of the main scale.
                SpawnSingleExplosion(epicenter + offset, baseFxScale * UnityEngine.Random.Range(0.4f, 0.85f));
                
                if (i % 2 == 0)
                {
                    yield return new WaitForSeconds(0.015f);
                }
            }
        }

        /// <summary>
        /// Skips the shake when the camera is farther than 3.5 times the blast radius. For example,
        /// a 3000 m radius gives a 10500 m limit. A camera 5250 m away gives a ratio of 0.5, and
        /// 25000 lbs then gives intensity 4.17, clamped to 3.5, and duration 5.53 s, clamped to 5.
        /// </summary>
        private IEnumerator TriggerCameraShake(Vector3 explosionPos, float weightLbs)
        {
            Camera mainCam = Camera.main;
            if (mainCam == null)
            {
                yield break;
            }

            float dist = Vector3.Distance(mainCam.transform.position, explosionPos);
            float maxShakeDist = explosionradius * 3.5f;

            if (dist > maxShakeDist)
            {
                yield break;
            }

            float distanceRatio = 1f - (dist / maxShakeDist);
            float intensity = Mathf.Clamp((weightLbs / 3000f) * distanceRatio, 0.15f, 3.5f);
            float duration = Mathf.Clamp(Mathf.Sqrt(weightLbs) * 0.07f * distanceRatio, 0.8f, 5.0f);

            float elapsed = 0f;
            // Each frame's offset replaces the one before it, and the finally block takes the last
            // one back even if the coroutine stops early, so overlapping shakes leave the camera
            // where they found it.
            Vector3 appliedOffset = Vector3.zero;

            try
            {
                while (elapsed < duration)
                {
                    // Leaving the flight scene ends the shake early, and the finally block still
                    // removes the last offset.
                    if (!HighLogic.LoadedSceneIsFlight || mainCam == null)
                    {
                        yield break;
                    }

                    // The shake strength falls linearly from the starting intensity to zero over
                    // the duration.
                    float currentIntensity = Mathf.Lerp(intensity, 0f, elapsed / duration);
                    Vector3 randomOffset = UnityEngine.Random.insideUnitSphere * currentIntensity;
                    mainCam.transform.localPosition += randomOffset - appliedOffset;
                    appliedOffset = randomOffset;

                    // Time is counted in frame deltas, and each loop waits for the end of the
                    // frame, so one offset is applied per rendered frame.
                    elapsed += Time.deltaTime;
                    yield return new WaitForEndOfFrame();
                }
            }
            finally
            {
                if (mainCam != null)
                {
                    mainCam.transform.localPosition -= appliedOffset;
                }
            }
        }
    }
}
