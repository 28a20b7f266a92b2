/*
 * Mounts a turret on a craft part: it turns a pivot transform by yaw and pitch and fires
 * gravity-affected cube rounds along the muzzle axis. In manual mode the active vessel's keys
 * steer the pivot, and with SAS on it holds a world direction. In auto mode a picked vessel is led
 * with a ballistic solution, checked against pitch limits and obstacles, then aimed at and fired
 * on once nearly aligned. Every path only changes currentYaw and currentPitch, which OnUpdate
 * writes onto the pivot at the end of each frame. Each TurretBullet then moves and finds its hits
 * on its own, sharing static hit-point tables.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

public class TurretController : PartModule
{
    /// <summary>
    /// Name of the model transform that gets rotated; OnStart falls back to "model", then to the
    /// part's first child, if it is missing.
    /// </summary>
    [KSPField(isPersistant = false)] public string pivotTransformName = "pivot";
    /// <summary>
    /// 1 forces auto mode and 2 forces manual mode, and both hide the toggle. ToggleMode works only
    /// at 0, so any other value leaves the turret in manual mode.
    /// </summary>
    [KSPField(isPersistant = false)] public int turretModeRestriction = 0; 
    /// <summary>
    /// Local axis of the pivot that counts as the muzzle, read case-insensitively; unknown text is
    /// treated as "forward".
    /// </summary>
    [KSPField(isPersistant = false)] public string shootAxis = "forward"; 

    /// <summary>
    /// FireRound sets the cooldown to 60 / roundsPerMinute, so 120 gives one volley every 0.5 s.
    /// </summary>
    [KSPField(isPersistant = false, guiActive = true, guiName = "RPM")] public float roundsPerMinute = 120f; 
    /// <summary>
    /// Muzzle speed in m/s, used by the aim solver, by the round's velocity and by its lifetime
    /// (maxRange / speed, 33.3 s at 600).
    /// </summary>
    [KSPField(isPersistant = false, guiActive = true, guiName = "Bullet Speed")] public float speed = 600f; 
    [KSPField(isPersistant = false, guiActive = true, guiName = "Power / Damage")] public float powerOfDestruction = 850f; 
    /// <summary>
    /// Pitch is kept within [-downMaxDegree, upMaxDegree], so both limits are given as positive
    /// degrees.
    /// </summary>
    [KSPField(isPersistant = false, guiActive = true, guiName = "Max Up Pitch")] public float upMaxDegree = 35f; 
    [KSPField(isPersistant = false, guiActive = true, guiName = "Max Down Pitch")] public float downMaxDegree = 6f; 
    /// <summary>
    /// 2, 3 and 4 give the barrel layouts in FireRound; any other value fires one round.
    /// </summary>
    [KSPField(isPersistant = false, guiActive = true, guiName = "Barrels")] public int barrelCount = 4;

    // GUI HUD VARIABLES
    [KSPField(isPersistant = true, guiActive = true, guiName = "Mode")] public string currentMode = "1 - Manual";
    [KSPField(guiActive = true, guiName = "Current Yaw")] public string guiYaw = "0 deg";
    [KSPField(guiActive = true, guiName = "Current Pitch")] public string guiPitch = "0 deg";
    [KSPField(guiActive = true, guiName = "Target Status")] public string guiTargetName = "None";
    [KSPField(guiActive = true, guiName = "SAS Stabilize")] public string guiSasState = "OFF";
    
    /// <summary>
    /// Limits both target choice and round lifetime; distances are measured from this part's
    /// position.
    /// </summary>
    private float maxRange = 20000f; 
    /// <summary>
    /// Degrees per second while a manual steering key is held.
    /// </summary>
    private float manualRotationSpeed = 45f; 
    /// <summary>
    /// Degrees per second the auto aim may turn; at 60 frames per second that is 12° a frame.
    /// </summary>
    private float trackingSpeed = 720f; 
    
    private bool isAutoMode = false;
    private Vessel targetVessel;
    private float fireCooldown = 0f;
    /// <summary>
    /// Keeps the "blocked" screen message to at most one every 3 s.
    /// </summary>
    private float blockWarningTimer = 0f;
    /// <summary>
    /// Yaw in degrees relative to the rest pose, wrapped to [-180, 180) each frame before it is
    /// applied.
    /// </summary>
    private float currentYaw = 0f; 
    private float currentPitch = 0f;
    private Transform turretPivot;
    /// <summary>
    /// Rest pose of the pivot captured in OnStart; the yaw and pitch are composed on top of it, and
    /// the aim math removes it first.
    /// </summary>
    private Quaternion initialLocalRotation = Quaternion.identity;
    
    /// <summary>
    /// World direction held while SAS is on in manual mode; zero means nothing has been captured
    /// yet.
    /// </summary>
    private Vector3 lockedWorldShootDir = Vector3.zero;
    /// <summary>
    /// Kept between frames because GUILayout.Window returns the moved rectangle, so the dragged
    /// position sticks.
    /// </summary>
    private Rect menuRect = new Rect(50, 50, 320, 380);
    private bool showMenu = false;

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        
        if (!string.IsNullOrEmpty(pivotTransformName))
        {
            // Lookup order is the named transform, then "model", then child 0; if all fail,
            // turretPivot stays null, aiming uses part.transform and nothing rotates.
            turretPivot = part.FindModelTransform(pivotTransformName);
        }
        if (turretPivot == null)
        {
            turretPivot = part.FindModelTransform("model");
            if (turretPivot == null && part.transform.childCount > 0) turretPivot = part.transform.GetChild(0);
        }

        // Captured before any rotation is applied, so yaw 0 and pitch 0 mean the model's authored
        // pose.
        if (turretPivot != null) initialLocalRotation = turretPivot.localRotation;

        if (turretModeRestriction == 1)
        {
            isAutoMode = true; currentMode = "2 - Auto (Locked)"; showMenu = true;
            // The event is hidden so the locked mode cannot be flipped from the part menu.
            Events["ToggleMode"].guiActive = false; 
        }
        else if (turretModeRestriction == 2)
        {
            isAutoMode = false; currentMode = "1 - Manual (Locked)"; showMenu = false;
            Events["ToggleMode"].guiActive = false;
        }
    }

    [KSPEvent(guiActive = true, guiName = "Toggle Turret Mode", active = true)]
    public void ToggleMode()
    {
        // Guarded here as well, since hiding the event does not stop a direct call.
        if (turretModeRestriction != 0) return;
        isAutoMode = !isAutoMode;
        currentMode = isAutoMode ? "2 - Auto" : "1 - Manual";
        showMenu = isAutoMode;
        // The target is cleared so a switch back to auto does not reuse an old target.
        targetVessel = null;
    }

    private Vector3 GetMuzzleLocalRestVector()
    {
        // Trimmed and lower-cased, so " Back " also yields -forward.
        string cleanAxis = shootAxis.ToLower().Trim();
        switch (cleanAxis)
        {
            case "forward": return Vector3.forward;
            case "-forward":
            case "backward":
            case "back": return -Vector3.forward;
            case "up": return Vector3.up;
            case "down":
            case "-up": return -Vector3.up;
            case "right": return Vector3.right;
            case "left":
            case "-right": return -Vector3.right;
            default: return Vector3.forward;
        }
    }

    private Vector3 GetMuzzleForward(Transform t)
    {
        // Turns the local muzzle axis into world space using the pivot's current rotation, so it
        // follows the last applied yaw and pitch.
        return t.TransformDirection(GetMuzzleLocalRestVector());
    }

    public override void OnUpdate()
    {
        // Runs only in flight and with a vessel, since every later step reads vessel state.
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

        // --- DYNAMIC REFERENCE TRANSFORM PROTECTION ---
        if (vessel.ReferenceTransform != null && turretPivot != null)
        {
            // If the vessel's control reference is the pivot or lies under it, it is moved to the
            // part so the vessel's control frame does not turn with the turret.
            if (vessel.ReferenceTransform == turretPivot || vessel.ReferenceTransform.IsChildOf(turretPivot))
            {
                vessel.SetReferenceTransform(part, true);
            }
        }

        // --- READ ACTION GROUP DIRECTLY ---
        bool sasActive = vessel.ActionGroups[KSPActionGroup.SAS];
        guiSasState = sasActive ? "ACTIVE" : "OFF";

        // Cooldowns count down by frame time and may go slightly negative; firing only checks <=
        // 0.
        if (fireCooldown > 0) fireCooldown -= Time.deltaTime;
        if (blockWarningTimer > 0) blockWarningTimer -= Time.deltaTime;

        Transform t = turretPivot != null ? turretPivot : part.transform;
        // Read before this frame's rotation is applied, so it reflects last frame's pose.
        Vector3 muzzleForward = GetMuzzleForward(t);

        if (!isAutoMode)
        {
            guiTargetName = "Manual Control";

            // Keys are read only when this vessel is the one under control.
            if (vessel == FlightGlobals.ActiveVessel)
            {
                bool manualInput = false;
                
                bool hasModifierKey = Input.GetKey(KeyCode.LeftAlt) || 
                                      Input.GetKey(KeyCode.RightAlt) || 
                                      GameSettings.MODIFIER_KEY.GetKey();

                // Steering is active only while a modifier key is held
                if (hasModifierKey)
                {
                    // Suppress SAS trim while we manually steer the turret
                    vessel.ctrlState.pitchTrim = 0f; 
                    // Trims are zeroed on every frame that the modifier is held.
                    vessel.ctrlState.yawTrim = 0f; 
                    vessel.ctrlState.rollTrim = 0f;

                    // J/L change yaw and I/K change pitch at 45°/s; holding L for 0.5 s adds
                    // 22.5°.
                    if (Input.GetKey(KeyCode.J)) { currentYaw -= manualRotationSpeed * Time.deltaTime; manualInput = true; }
                    if (Input.GetKey(KeyCode.L)) { currentYaw += manualRotationSpeed * Time.deltaTime; manualInput = true; }
                    if (Input.GetKey(KeyCode.I)) { currentPitch += manualRotationSpeed * Time.deltaTime; manualInput = true; }
                    if (Input.GetKey(KeyCode.K)) { currentPitch -= manualRotationSpeed * Time.deltaTime; manualInput = true; }

                    // With the default limits pitch stays between -6° and 35°.
                    currentPitch = Mathf.Clamp(currentPitch, -downMaxDegree, upMaxDegree);
                }

                // Cannon fire via Keypad Enter (independent of steering gating)
                if (Input.GetKey(KeyCode.KeypadEnter) && fireCooldown <= 0) FireRound();

                // While steering, the current muzzle direction becomes the new hold direction.
                // With SAS on and no input, AimTowardWorldDirection keeps the muzzle on that world
                // direction as the craft turns. Otherwise the direction is refreshed every frame,
                // so turning SAS on locks whatever the muzzle points at.
                if (manualInput)
                {
                    lockedWorldShootDir = muzzleForward;
                }
                else if (sasActive && lockedWorldShootDir != Vector3.zero)
                {
                    // Hold the locked world direction while SAS is on
                    AimTowardWorldDirection(lockedWorldShootDir);
                }
                else
                {
                    lockedWorldShootDir = muzzleForward;
                }
            }
        }
        else
        {
            // AUTO-SENTRY MODE
            AcquireOrValidatePlayerTarget();

            // Reached only after AcquireOrValidatePlayerTarget has removed any dead, unloaded or
            // out-of-range target.
            if (targetVessel != null)
            {
                // Try purely direct solution first. If completely obstructed, try autonomous high-arc bypass
                if (SolveBallisticWithObstacleAvoidance(t.position, targetVessel, out Vector3 bestLaunchDir, out float flightTime, out bool isHighArc))
                {
                    string arcMode = isHighArc ? " [HIGH ARC]" : " [DIRECT]";
                    guiTargetName = targetVessel.vesselName + arcMode;
                    
                    AimTowardWorldDirection(bestLaunchDir);

                    // Fires only within 3° of the solution, measured against last frame's muzzle,
                    // so a turret still slewing holds fire.
                    float angleDiff = Vector3.Angle(muzzleForward, bestLaunchDir);
                    if (angleDiff < 3f && fireCooldown <= 0f) FireRound();
                }
                else
                {
                    // Even high-arc bypass cannot calculate an angle (too deep in terrain, out of range, or outside pitch boundaries)
                    guiTargetName = "Path needs to be cleared";

                    if (blockWarningTimer <= 0f && vessel == FlightGlobals.ActiveVessel)
                    {
                        ScreenMessages.PostScreenMessage("[TURRET]: Target (" + targetVessel.vesselName + ") blocked or outside pitch limits!", 2.5f, ScreenMessageStyle.UPPER_CENTER);
                        blockWarningTimer = 3.0f;
                    }
                }
            }
            else
            {
                guiTargetName = "Select a target to engage";
            }
        }

        // LIVE HUD FEEDBACK
        currentYaw = Mathf.Repeat(currentYaw + 180f, 360f) - 180f;
        guiYaw = $"{Mathf.Round(currentYaw)}°";
        guiPitch = $"{Mathf.Round(currentPitch)}°";

        if (turretPivot != null)
        {
            // Applied in this order: rest pose, yaw about local Y, then pitch about the yawed X.
            // Pitch is negated because a positive X rotation in Unity tilts +Z downward.
            turretPivot.localRotation = initialLocalRotation * Quaternion.Euler(0, currentYaw, 0) * Quaternion.Euler(-currentPitch, 0, 0);
        }
    }

    /// <summary>
    /// First drops a target that is out of range, dead or unloaded. Then the vessel's own game
    /// target, if it is a loaded vessel within range and not this vessel, replaces any menu choice
    /// on every frame.
    /// </summary>
    private void AcquireOrValidatePlayerTarget()
    {
        if (targetVessel != null)
        {
            bool outOfRange = Vector3.Distance(part.transform.position, targetVessel.transform.position) > maxRange;
            bool isDead = targetVessel.state == Vessel.State.DEAD || !targetVessel.loaded;
            if (outOfRange || isDead) targetVessel = null;
        }

        if (vessel.targetObject != null)
        {
            Vessel possibleTarget = vessel.targetObject.GetVessel();
            if (possibleTarget != null && possibleTarget != vessel && possibleTarget.loaded)
            {
                float dist = Vector3.Distance(part.transform.position, possibleTarget.transform.position);
                if (dist <= maxRange) targetVessel = possibleTarget;
            }
        }
    }

    /// <summary>
    /// Tries the low arc, then the high arc, and takes the first one that is within pitch limits
    /// and has a clear path. The target's velocity is taken relative to this vessel because
    /// SpawnSingleBullet adds the shooter's surface velocity to each round.
    /// </summary>
    private bool SolveBallisticWithObstacleAvoidance(Vector3 shooterPos, Vessel target, out Vector3 bestLaunchDir, out float flightTime, out bool isHighArc)
    {
        bestLaunchDir = Vector3.zero;
        flightTime = 0f;
        isHighArc = false;

        Vector3 targetPos = target.transform.position;
        Vector3 relativeTargetVel = target.GetSrfVelocity() - vessel.GetSrfVelocity();
        Vector3 targetAccel = target.acceleration;
        // Without a main body gravity is zero, and CalculateBallisticVector then floors g at 0.01.
        Vector3 gravity = FlightGlobals.currentMainBody != null ? (Vector3)FlightGlobals.getGeeForceAtPosition(shooterPos) : Vector3.zero;

        // Attempt 0: Direct Ballistic Arc
        if (CalculateBallisticVector(shooterPos, targetPos, relativeTargetVel, targetAccel, gravity, speed, false, out Vector3 ldDirect, out float ftDirect))
        {
            if (IsPitchAngleValid(ldDirect) && !IsTrajectoryObstructed(shooterPos, ldDirect, speed, gravity, ftDirect, target))
            {
                bestLaunchDir = ldDirect;
                flightTime = ftDirect;
                isHighArc = false;
                return true;
            }
        }

        // Attempt 1: Autonomous High Arc Bypass (High-angle lob projectile profile)
        if (CalculateBallisticVector(shooterPos, targetPos, relativeTargetVel, targetAccel, gravity, speed, true, out Vector3 ldHigh, out float ftHigh))
        {
            if (IsPitchAngleValid(ldHigh) && !IsTrajectoryObstructed(shooterPos, ldHigh, speed, gravity, ftHigh, target))
            {
                bestLaunchDir = ldHigh;
                flightTime = ftHigh;
                isHighArc = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the projectile angle formula tan θ = (v² ∓ √(v⁴ − g(gx² + 2yv²))) / (gx), with x the
    /// horizontal and y the vertical distance. Each of 12 passes moves the predicted target point
    /// by the flight time from the last pass, then solves again. Example: v = 600, g = 9.81, target
    /// 1000 m away on the level: the low arc is about 0.78° with a 1.67 s flight, and the high arc
    /// about 89.2°.
    /// </summary>
    private bool CalculateBallisticVector(Vector3 shooterPos, Vector3 targetPos, Vector3 targetVel, Vector3 targetAccel, Vector3 gravity, float muzzleSpeed, bool highArc, out Vector3 launchDir, out float flightTime)
    {
        launchDir = Vector3.zero;
        flightTime = 0f;

        float g = gravity.magnitude;
        // Floors g so the later division by g·x cannot be by zero.
        if (g < 0.01f) g = 0.01f;
        // "Up" is taken as the opposite of gravity, so heights are measured along the local
        // vertical.
        Vector3 upDir = -gravity.normalized; 

        Vector3 predictedTargetPos = targetPos;
        float estimatedFlightTime = Vector3.Distance(shooterPos, targetPos) / Mathf.Max(muzzleSpeed, 1f);

        for (int i = 0; i < 12; i++)
        {
            Vector3 relativeToShooter = predictedTargetPos - shooterPos;
            float y = Vector3.Dot(relativeToShooter, upDir);
            Vector3 horizontalVec = relativeToShooter - (y * upDir);
            float x = horizontalVec.magnitude;

            // Floors x for a target straight above or below; the horizontal direction then has no
            // meaning and the angle goes toward vertical.
            if (x < 0.001f) x = 0.001f;
            Vector3 horizontalDir = horizontalVec / x; 

            float v2 = muzzleSpeed * muzzleSpeed;
            float root = v2 * v2 - g * (g * x * x + 2 * y * v2);

            // A negative discriminant means the point is beyond reach at this speed; on the level
            // the reach is v²/g, about 36.7 km at 600 m/s.
            if (root < 0) return false;

            float sqrtRoot = Mathf.Sqrt(root);
            float solutionAngle = Mathf.Atan(highArc ? (v2 + sqrtRoot) / (g * x) : (v2 - sqrtRoot) / (g * x));

            float horizontalSpeed = muzzleSpeed * Mathf.Cos(solutionAngle);
            // A near-vertical high arc has almost no horizontal speed, so no usable flight time
            // can be found.
            if (horizontalSpeed < 0.001f) return false;

            estimatedFlightTime = x / horizontalSpeed;
            predictedTargetPos = targetPos + (targetVel * estimatedFlightTime) + (0.5f * targetAccel * (estimatedFlightTime * estimatedFlightTime));
            
            // The direction is rebuilt from the angle on every pass, so the last pass's values are
            // the ones returned.
            launchDir = ((horizontalDir * Mathf.Cos(solutionAngle)) + (upDir * Mathf.Sin(solutionAngle))).normalized;
            flightTime = estimatedFlightTime;
        }

        return true;
    }

    /// <summary>
    /// Walks the same gravity parabola in 12 equal time steps and casts a ray along each chord.
    /// Hits on this vessel or the target are ignored; any other part, or any collider with no part
    /// such as terrain, counts as blocked.
    /// </summary>
    private bool IsTrajectoryObstructed(Vector3 startPos, Vector3 launchDir, float muzzleSpeed, Vector3 gravity, float flightTime, Vessel target)
    {
        int checkSteps = 12; 
        float dt = flightTime / checkSteps;
        Vector3 lastPos = startPos;
        Vector3 currentSpeedVec = launchDir * muzzleSpeed;

        for (int i = 1; i <= checkSteps; i++)
        {
            float t = i * dt;
            Vector3 pointPos = startPos + (currentSpeedVec * t) + (0.5f * gravity * (t * t));
            Vector3 segmentVec = pointPos - lastPos;
            float segmentDist = segmentVec.magnitude;

            // Chords shorter than 5 cm are skipped, and lastPos still advances so the next chord
            // starts from the right point.
            if (segmentDist > 0.05f)
            {
                if (Physics.Raycast(lastPos, segmentVec.normalized, out RaycastHit hit, segmentDist, ~0, QueryTriggerInteraction.Ignore))
                {
                    Part hitPart = hit.collider.GetComponentInParent<Part>();

                    if (hitPart != null)
                    {
                        if (hitPart.vessel != vessel && hitPart.vessel != target) return true;
                    }
                    else
                    {
                        return true; // Terrain hit
                    }
                }
            }
            lastPos = pointPos;
        }
        return false; 
    }

    /// <summary>
    /// Uses the same yaw/pitch split as AimTowardWorldDirection but only tests the limits, without
    /// clamping. Example: with the forward axis and a part-local direction (0, 0.5, 0.866), yaw is
    /// 0 and pitch is atan2(0.5, 0.866) = 30°, which is within the default 35°.
    /// </summary>
    private bool IsPitchAngleValid(Vector3 worldDirection)
    {
        if (worldDirection.sqrMagnitude < 0.001f) return false;

        Vector3 localDir = part.transform.InverseTransformDirection(worldDirection.normalized);
        Vector3 dirAfterTemplateRemoved = Quaternion.Inverse(initialLocalRotation) * localDir;

        float horizontalDist = Mathf.Sqrt(dirAfterTemplateRemoved.x * dirAfterTemplateRemoved.x + dirAfterTemplateRemoved.z * dirAfterTemplateRemoved.z);
        float tentativeYaw = currentYaw;

        // A direction almost along the local vertical has no usable yaw, so the current yaw is
        // kept.
        if (horizontalDist > 0.01f)
        {
            if (shootAxis.ToLower().Trim() == "-forward" || shootAxis.ToLower().Trim() == "back" || shootAxis.ToLower().Trim() == "backward")
                tentativeYaw = Mathf.Atan2(dirAfterTemplateRemoved.x, dirAfterTemplateRemoved.z) * Mathf.Rad2Deg + 180f;
            else
                tentativeYaw = Mathf.Atan2(dirAfterTemplateRemoved.x, dirAfterTemplateRemoved.z) * Mathf.Rad2Deg;
        }

        // Yaw is taken out before pitch is measured, so pitch is read within the muzzle's own
        // vertical plane.
        Vector3 dirAfterYawRemoved = Quaternion.Euler(0, -tentativeYaw, 0) * dirAfterTemplateRemoved;
        float tentativePitch = 0f;
        string axis = shootAxis.ToLower().Trim();

        if (axis == "up")
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.z, dirAfterYawRemoved.y) * Mathf.Rad2Deg;
        else if (axis == "-up" || axis == "down")
            tentativePitch = Mathf.Atan2(-dirAfterYawRemoved.z, -dirAfterYawRemoved.y) * Mathf.Rad2Deg;
        else if (axis == "-forward" || axis == "back" || axis == "backward")
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.y, -dirAfterYawRemoved.z) * Mathf.Rad2Deg;
        else
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.y, dirAfterYawRemoved.z) * Mathf.Rad2Deg;

        return tentativePitch >= -downMaxDegree && tentativePitch <= upMaxDegree;
    }

    /// <summary>
    /// Splits the target direction into the yaw and pitch the pivot needs, clamps the pitch, then
    /// moves both toward it by at most trackingSpeed·deltaTime degrees.
    /// </summary>
    private void AimTowardWorldDirection(Vector3 worldDirection)
    {
        if (worldDirection.sqrMagnitude < 0.001f) return;

        Vector3 localDir = part.transform.InverseTransformDirection(worldDirection.normalized);
        Vector3 dirAfterTemplateRemoved = Quaternion.Inverse(initialLocalRotation) * localDir;

        float horizontalDist = Mathf.Sqrt(dirAfterTemplateRemoved.x * dirAfterTemplateRemoved.x + dirAfterTemplateRemoved.z * dirAfterTemplateRemoved.z);
        float tentativeYaw = currentYaw;

        if (horizontalDist > 0.01f)
        {
            if (shootAxis.ToLower().Trim() == "-forward" || shootAxis.ToLower().Trim() == "back" || shootAxis.ToLower().Trim() == "backward")
                tentativeYaw = Mathf.Atan2(dirAfterTemplateRemoved.x, dirAfterTemplateRemoved.z) * Mathf.Rad2Deg + 180f;
            else
                tentativeYaw = Mathf.Atan2(dirAfterTemplateRemoved.x, dirAfterTemplateRemoved.z) * Mathf.Rad2Deg;
        }

        Vector3 dirAfterYawRemoved = Quaternion.Euler(0, -tentativeYaw, 0) * dirAfterTemplateRemoved;
        float tentativePitch = 0f;
        string axis = shootAxis.ToLower().Trim();

        if (axis == "up")
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.z, dirAfterYawRemoved.y) * Mathf.Rad2Deg;
        else if (axis == "-up" || axis == "down")
            tentativePitch = Mathf.Atan2(-dirAfterYawRemoved.z, -dirAfterYawRemoved.y) * Mathf.Rad2Deg;
        else if (axis == "-forward" || axis == "back" || axis == "backward")
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.y, -dirAfterYawRemoved.z) * Mathf.Rad2Deg;
        else
            tentativePitch = Mathf.Atan2(dirAfterYawRemoved.y, dirAfterYawRemoved.z) * Mathf.Rad2Deg;

        tentativePitch = Mathf.Clamp(tentativePitch, -downMaxDegree, upMaxDegree);

        currentPitch = Mathf.MoveTowards(currentPitch, tentativePitch, trackingSpeed * Time.deltaTime);
        // MoveTowardsAngle takes the short way round, so going from 170° to -170° turns +20°, not
        // -340°.
        currentYaw = Mathf.MoveTowardsAngle(currentYaw, tentativeYaw, trackingSpeed * Time.deltaTime);
    }

    private void FireRound()
    {
        // The cooldown is set before any spawn, so one call fires one volley across all barrels.
        fireCooldown = 60f / roundsPerMinute; 
        
        Transform t = turretPivot != null ? turretPivot : part.transform;
        Vector3 shootDir = GetMuzzleForward(t).normalized;
        // Rounds start 2.5 m out along the muzzle.
        Vector3 forwardOffsetPos = t.position + (shootDir * 2.5f);

        Vector3 rightDir = t.right;
        Vector3 upDir = t.up;
        
        // When the muzzle is within about 37° of the pivot's up axis, up is rebuilt as shootDir ×
        // right, so the vertical barrel offset stays roughly across the line of fire.
        if (Mathf.Abs(Vector3.Dot(shootDir, upDir)) > 0.8f)
        {
            rightDir = t.right;
            upDir = Vector3.Cross(shootDir, rightDir).normalized;
        }

        float separationWidth = 0.35f; 
        float separationHeight = 0.25f;

        // Two barrels sit 0.7 m apart side by side; three form a row with one in the center; four
        // form a 0.7 m by 0.5 m grid.
        switch (barrelCount)
        {
            case 2:
                SpawnSingleBullet(forwardOffsetPos - (rightDir * separationWidth), shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos + (rightDir * separationWidth), shootDir, upDir);
                break;
            case 3:
                SpawnSingleBullet(forwardOffsetPos, shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos - (rightDir * separationWidth), shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos + (rightDir * separationWidth), shootDir, upDir);
                break;
            case 4:
                SpawnSingleBullet(forwardOffsetPos - (rightDir * separationWidth) + (upDir * separationHeight), shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos + (rightDir * separationWidth) + (upDir * separationHeight), shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos - (rightDir * separationWidth) - (upDir * separationHeight), shootDir, upDir);
                SpawnSingleBullet(forwardOffsetPos + (rightDir * separationWidth) - (upDir * separationHeight), shootDir, upDir);
                break;
            default:
                SpawnSingleBullet(forwardOffsetPos, shootDir, upDir);
                break;
        }
    }

    private void SpawnSingleBullet(Vector3 spawnPosition, Vector3 shootDir, Vector3 upDir)
    {
        // The collider is removed so the cube never collides physically; hits come only from
        // TurretBullet's raycasts.
        GameObject bullet = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bullet.transform.position = spawnPosition;
        bullet.transform.rotation = Quaternion.LookRotation(shootDir, upDir);
        bullet.transform.localScale = new Vector3(0.25f, 0.25f, 0.6f);
        UnityEngine.Object.Destroy(bullet.GetComponent<Collider>());
        
        Rigidbody rb = bullet.AddComponent<Rigidbody>();
        // Unity gravity is off because TurretBullet applies the celestial body's gravity itself in
        // FixedUpdate.
        rb.useGravity = false; 
        rb.mass = 0.05f;
        // The round inherits the shooter's surface velocity, which matches the relative velocity
        // used by the aim solver.
        rb.velocity = (shootDir * speed) + (Vector3)vessel.srf_velocity; 

        TrailRenderer trail = bullet.AddComponent<TrailRenderer>();
        trail.startWidth = 0.4f;
        trail.endWidth = 1.5f;
        trail.time = 2.5f;
        trail.material = new Material(Shader.Find("KSP/Particles/Additive"));
        trail.startColor = new Color(0.6f, 0.6f, 0.6f, 0.8f);
        trail.endColor = new Color(0.6f, 0.6f, 0.6f, 0.0f);

        TurretBullet script = bullet.AddComponent<TurretBullet>();
        script.damage = powerOfDestruction;
        // The round flies long enough to cover maxRange at muzzle speed.
        script.lifeTime = maxRange / speed; 
        script.shooterVessel = vessel;
        // The trail's material is made for this round alone, so it goes when the round's life ends.
        Destroy(trail.sharedMaterial, script.lifeTime);
    }

    private void OnGUI()
    {
        // The window is drawn only in auto mode for the vessel under control; the instance ID
        // gives each turret module its own window.
        if (showMenu && isAutoMode && vessel == FlightGlobals.ActiveVessel)
        {
            menuRect = GUILayout.Window(this.GetInstanceID(), menuRect, DrawMenu, "Target Selection");
        }
    }

    /// <summary>
    /// Lists every loaded, live vessel other than this one within maxRange as a button. A click
    /// sets the target, but a game target set on the vessel replaces it on the next update.
    /// </summary>
    private void DrawMenu(int windowID)
    {
        GUILayout.Label("Select Target Vessel:");
        if (GUILayout.Button("Deselect / Clear Target"))
        {
            targetVessel = null;
        }

        GUILayout.Space(5);
        bool foundAny = false;

        foreach (Vessel v in FlightGlobals.Vessels)
        {
            if (v == null || v == vessel || !v.loaded || v.state == Vessel.State.DEAD) continue;

            float dist = Vector3.Distance(part.transform.position, v.transform.position);
            
            if (dist <= maxRange)
            {
                foundAny = true;
                string velocityStr = v.GetSrfVelocity().magnitude < 1.0f ? "Stationary" : $"{Mathf.Round(v.GetSrfVelocity().magnitude)}m/s";
                string statusPrefix = (v == targetVessel) ? "[SELECTED] " : "";
                
                if (GUILayout.Button($"{statusPrefix}{v.vesselName} [{Mathf.RoundToInt(dist)}m | {velocityStr}]"))
                {
                    targetVessel = v;
                }
            }
        }

        if (!foundAny) GUILayout.Label("No loaded vessels in range.");
        // Called last so the whole window area can be dragged without blocking the buttons.
        GUI.DragWindow();
    }
}

/// <summary>
/// Moves one round under the current body's gravity and finds hits by casting a ray from the last
/// physics position to the current one. Hit points are kept per part and per building in static
/// tables, so damage adds up across rounds and turrets until the object is destroyed.
/// </summary>
public class TurretBullet : MonoBehaviour
{
    public float damage;
    public float lifeTime;
    public Vessel shooterVessel;

    private Rigidbody rb;
    private Vector3 lastPosition;
    
    /// <summary>
    /// Keyed by the part's flightID, or by its instance ID when flightID is 0.
    /// </summary>
    private static Dictionary<uint, float> partHpTracker = new Dictionary<uint, float>();
    private static Dictionary<int, float> buildingHpTracker = new Dictionary<int, float>();

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        lastPosition = transform.position;
        // The round removes itself after lifeTime even if it never hits anything.
        Destroy(gameObject, lifeTime);
    }

    private void FixedUpdate()
    {
        if (rb == null) return;

        if (FlightGlobals.currentMainBody != null)
        {
            Vector3 gravityForce = FlightGlobals.getGeeForceAtPosition(transform.position);
            // Applied as acceleration, so the round's mass has no effect on how it falls.
            rb.AddForce(gravityForce, ForceMode.Acceleration); 
        }

        if (rb.velocity.sqrMagnitude > 0.01f)
        {
            // Keeps the cube turned along its path so the trail follows its heading.
            transform.rotation = Quaternion.LookRotation(rb.velocity.normalized);
        }

        Vector3 currentPos = transform.position;
        Vector3 frameVec = currentPos - lastPosition;
        float frameDist = frameVec.magnitude;

        if (frameDist > 0.001f)
        {
            // The ray reaches 0.2 m past the current position so a surface right ahead is not
            // missed between steps.
            if (Physics.Raycast(lastPosition, frameVec.normalized, out RaycastHit hit, frameDist + 0.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                ProcessHit(hit);
                // lastPosition moves on after a hit too, so a round that passed its own vessel casts
                // its next ray from where it is now.
            }
        }
        
        lastPosition = currentPos;
    }

    private void ProcessHit(RaycastHit hit)
    {
        Part targetPart = hit.collider.GetComponentInParent<Part>();
        if (targetPart != null)
        {
            // A hit on the shooter's own vessel returns without destroying the round, so it keeps
            // flying.
            if (shooterVessel != null && targetPart.vessel == shooterVessel) return;

            uint partId = targetPart.flightID != 0 ? targetPart.flightID : (uint)targetPart.GetInstanceID();
            // Part hit points are ten times crashTolerance, but never below 10; a tolerance of 8
            // gives 80, so one 850-damage round destroys the part.
            float maxHp = Mathf.Max(10f, targetPart.crashTolerance * 10f);

            if (!partHpTracker.ContainsKey(partId)) partHpTracker[partId] = maxHp;
            partHpTracker[partId] -= damage;

            if (partHpTracker[partId] <= 0)
            {
                partHpTracker.Remove(partId);
                // The blast scales with damage, clamped to 1–8; 850 damage gives 5.67.
                FXMonger.Explode(targetPart, hit.point, Mathf.Clamp(damage / 150f, 1f, 8f)); 
                targetPart.Die();
            }
            else
            {
                // A hit that does not destroy the part gets a smaller blast clamped to 0.2–2, so
                // 850 damage gives 2.
                FXMonger.Explode(targetPart, hit.point, Mathf.Clamp(damage / 300f, 0.2f, 2f)); 
            }
            Destroy(gameObject);
            return;
        }

        DestructibleBuilding building = hit.collider.GetComponentInParent<DestructibleBuilding>();
        if (building != null)
        {
            int buildingId = building.GetInstanceID();
            // Building hit points are impactMomentumThreshold, or 5000 when that is not positive.
            float maxHp = building.impactMomentumThreshold > 0 ? building.impactMomentumThreshold : 5000f;

            if (!buildingHpTracker.ContainsKey(buildingId)) buildingHpTracker[buildingId] = maxHp;
            buildingHpTracker[buildingId] -= damage;

            // The building's own damage is raised by this hit's share of its hit points, e.g. 850
            // / 5000 = 0.17.
            float crashWeight = damage / maxHp;
            building.AddDamage(crashWeight);

            // The building is demolished when either the tracked hit points or its own damage
            // state say it is gone.
            if (buildingHpTracker[buildingId] <= 0 || building.IsDestroyed)
            {
                buildingHpTracker.Remove(buildingId);
                building.Demolish(); 
                FXMonger.Explode(null, hit.point, 6.0f);
            }
            else
            {
                FXMonger.Explode(null, hit.point, Mathf.Clamp(damage / 250f, 0.4f, 3f)); 
            }
            Destroy(gameObject);
            return;
        }

        // Any other collider, such as terrain, gets a blast clamped to 0.4–4, which is 2.83 for
        // 850 damage.
        FXMonger.Explode(null, hit.point, Mathf.Clamp(damage / 300f, 0.4f, 4f)); 
        Destroy(gameObject);
    }
}
