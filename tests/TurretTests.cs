/*
 * Tests TurretController, a turret module with two modes. In manual mode it is steered by Alt with
 * I, J, K or L and fired by keypad Enter. In auto mode it takes a target from an on-screen menu or
 * from the vessel's own target, picks a direct or high arc and leads moving targets. Rounds are
 * live TurretBullet objects, and hits are judged from the host log and from destroyed parts and
 * facilities. Flight can write one extra PART config before the game starts, and Set changes
 * module fields through GameHost as invariant-culture strings.
 */
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;
using Xunit;

public class TurretTests
{
    static CelestialBody Kerbin => FlightGlobals.GetBodyByName("Kerbin");
    static int Rounds => Object.FindObjectsOfType<TurretBullet>().Length;
    static int Warnings => ScreenMessages.Posted.Count(m => m.StartsWith("[TURRET]"));

    static void Flight(string partCfg = null)
    {
        // The text becomes the body of a PART node in its own file, so a test can add a named part
        // with its own module settings.
        Harness.NewGame(partCfg == null ? null : d => Harness.Write(d, "GameData/T/t.cfg", Encoding.ASCII.GetBytes("PART\n{\n" + partCfg + "\n}\n")));
        GameHost.LoadScene(GameScenes.FLIGHT);
    }

    // A vessel at a world point, on the ground or at the altitude.
    static Vessel At(string name, Vector3 p, string parts = "fuelTank", double alt = 0, Vessel.Situations? sit = null)
    {
        // The point fixes only latitude and longitude; height comes from alt.
        return GameHost.SpawnVessel(name, parts.Split(','), "Kerbin", Kerbin.GetLatitude(p), Kerbin.GetLongitude(p), alt, sit);
    }

    static TurretController Gun(Vector3 p = default, string parts = "turret", double alt = 0)
    {
        return At("Gun", p, parts, alt, Vessel.Situations.LANDED).parts[0].GetComponent<TurretController>();
    }

    /// <summary>
    /// Invariant culture keeps decimals such as 0.5 written with a point whatever the machine's
    /// locale.
    /// </summary>
    static string S(object v) { return System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }

    static void Set(TurretController t, string field, object value) { GameHost.SetField(t.part, field, S(value)); }

    static void Auto(TurretController t) { GameHost.PressButton(t.part, "Toggle Turret Mode"); Engine.RunFrame(); }

    static void Keys(int frames, params KeyCode[] keys)
    {
        foreach (var k in keys) Engine.Hold(k);
        Engine.RunFrames(frames);
        foreach (var k in keys) Engine.Release(k);
    }

    [Fact]
    public void ManualTurretTurnsWithAltAndJlAndFiresAVolley()
    {
        Flight();
        var gun = Gun();
        // Steering turns 0.9° per frame, so 20 frames of Alt+L give 18°.
        Keys(20, KeyCode.LeftAlt, KeyCode.L);
        Assert.Equal("18°", gun.guiYaw);
        Assert.Equal("Manual Control", gun.guiTargetName);
        // One frame of Enter fires a single volley, one round per barrel.
        Keys(1, KeyCode.KeypadEnter);
        Assert.Equal(4, Rounds);
    }

    [Fact]
    public void SteeringNeedsAModifierOnTheActiveVesselPitchIsClampedYawWraps()
    {
        Flight();
        var gun = Gun();
        Keys(10, KeyCode.L);
        Assert.Equal("0°", gun.guiYaw);
        Keys(10, KeyCode.RightAlt, KeyCode.L);
        Assert.Equal("9°", gun.guiYaw);
        // 60 frames would move pitch 54°, but it stops at 35° going up and at -6° going down.
        Keys(60, KeyCode.LeftAlt, KeyCode.I);
        Assert.Equal("35°", gun.guiPitch);
        Keys(60, KeyCode.LeftAlt, KeyCode.K);
        Assert.Equal("-6°", gun.guiPitch);
        // 220 frames of J from 9° reach 9 - 198 = -189°, which wraps to 171°.
        Keys(220, KeyCode.LeftAlt, KeyCode.J);
        Assert.Equal("171°", gun.guiYaw);
        // Once another vessel is active, the keys neither turn nor fire this gun.
        GameHost.SetActiveVessel(At("Other", new Vector3(0, 0, -300)));
        Keys(10, KeyCode.LeftAlt, KeyCode.L, KeyCode.KeypadEnter);
        Assert.Equal("171°", gun.guiYaw);
        Assert.Equal(0, Rounds);
    }

    [Theory]
    [InlineData(4, 120, 40, 8)]
    [InlineData(3, 120, 40, 6)]
    [InlineData(2, 60, 40, 2)]
    [InlineData(5, 600, 9, 2)]
    public void KeypadEnterFiresAtTheRpmOneRoundPerBarrel(int barrels, int rpm, int frames, int rounds)
    {
        // At 120 rpm a volley comes every 0.5 s: 40 frames give two volleys, so 8 rounds with four
        // barrels and 6 with three. At 60 rpm one volley gives 2.
        Flight();
        var gun = Gun();
        Set(gun, "barrelCount", barrels);
        Set(gun, "roundsPerMinute", rpm);
        Keys(frames, KeyCode.KeypadEnter);
        Assert.Equal(rounds, Rounds);
    }

    [Fact]
    public void SasHoldsTheLastWorldAimWhileTheVesselTurns()
    {
        Flight();
        var gun = Gun();
        Keys(10, KeyCode.LeftAlt, KeyCode.L);
        Engine.RunFrame();
        var pivot = gun.part.transform.Find("model");
        var aim = pivot.forward;
        foreach (var sas in new[] { true, false })
        {
            gun.vessel.ActionGroups[KSPActionGroup.SAS] = sas;
            gun.part.transform.rotation = Quaternion.AngleAxis(30, Vector3.up) * gun.part.transform.rotation;
            Engine.RunFrames(3);
            // With SAS on, the turret turns back against the part, reading 9 - 30 = -21° while
            // keeping its world aim within 0.5°. With SAS off it keeps -21° and turns the full 30°
            // with the part.
            Assert.Equal(sas ? "ACTIVE" : "OFF", gun.guiSasState);
            Assert.Equal("-21°", gun.guiYaw);
            Assert.InRange(Vector3.Angle(aim, pivot.forward), sas ? 0 : 29.5f, sas ? 0.5f : 30.5f);
        }
    }

    [Fact]
    public void PivotIsTheNamedTransformElseModelElseTheFirstChild()
    {
        Flight();
        var gun = Gun();
        var model = gun.part.transform.Find("model");
        // OnStart runs on each pass so the pivot is chosen again. First the "pivot" child turns;
        // once model is renamed hull, that child is no longer used and hull, the first child,
        // turns instead.
        var named = new GameObject("pivot").transform;
        named.SetParent(model, false);
        foreach (var rename in new[] { false, true })
        {
            if (rename) model.name = "hull";
            model.localRotation = named.localRotation = Quaternion.identity;
            gun.OnStart(PartModule.StartState.Landed);
            Keys(10, KeyCode.LeftAlt, KeyCode.L);
            Assert.Equal(rename, Vector3.Angle(model.localRotation * Vector3.forward, Vector3.forward) > 1);
            Assert.Equal(!rename, Vector3.Angle(named.localRotation * Vector3.forward, Vector3.forward) > 1);
        }
    }

    [Theory]
    [InlineData(0, "2 - Auto", true)]
    [InlineData(1, "2 - Auto (Locked)", false)]
    [InlineData(2, "1 - Manual (Locked)", false)]
    public void ToggleSwitchesModesUnlessTheConfigLocksOne(int restriction, string mode, bool button)
    {
        // 0 leaves the toggle free, 1 locks auto and 2 locks manual. Only the locks remove the
        // button, and only the manual lock hides the target menu.
        Flight("name = locked\nMODULE\n{\nname = TurretController\nturretModeRestriction = " + restriction + "\n}");
        var gun = Gun(default, "locked");
        Assert.Equal(button, GameHost.PressButton(gun.part, "Toggle Turret Mode"));
        Engine.RunFrame();
        Assert.Equal(mode, gun.currentMode);
        Assert.Equal(restriction < 2, ImmediateGui.Screen.Contains("== Target Selection =="));
        // With the toggle free a second press returns to manual, so only the auto lock ends in
        // auto.
        if (button) Auto(gun);
        Assert.Equal(restriction == 1, gun.currentMode.StartsWith("2"));
    }

    [Fact]
    public void AutoTurretTakesAVesselFromTheMenuSlewsAndKillsIt()
    {
        Flight();
        var gun = Gun();
        At("Target", new Vector3(0, 0, -300));
        Auto(gun);
        Assert.Contains("  [Target [300m | Stationary]]", ImmediateGui.Screen);
        ImmediateGui.Click("Target");
        // After 8 frames the direct arc is chosen but nothing has fired while the gun slews. The
        // kill then clears the target.
        Engine.RunFrames(8);
        Assert.Equal("Target [DIRECT]", gun.guiTargetName);
        Assert.Equal(0, Rounds);
        Engine.RunFrames(60);
        Assert.True(Harness.Logged("vessel Target destroyed"));
        Assert.Equal("Select a target to engage", gun.guiTargetName);
    }

    [Fact]
    public void MenuListsLoadedVesselsInRangeAndTheVesselsOwnTargetWins()
    {
        Flight();
        var gun = Gun();
        Auto(gun);
        Assert.Contains("  No loaded vessels in range.", ImmediateGui.Screen);
        At("A", new Vector3(0, 0, -300));
        // Far is 21 km away and Gone is unloaded, so neither is listed. Fly, 150 m up at 40 m/s,
        // is listed with its speed.
        var far = At("Far", new Vector3(0, 0, 21000));
        At("Gone", new Vector3(0, 0, 200)).loaded = false;
        var fly = At("Fly", new Vector3(0, 0, 300), "fuelTank", 150);
        GameHost.SetVelocity(fly, new Vector3(40, 0, 0));
        ImmediateGui.Click("A");
        Engine.RunFrames(2);
        var shown = string.Join("\n", ImmediateGui.Screen);
        Assert.Contains("[[SELECTED] A [300m | Stationary]]", shown);
        Assert.Contains(" | 40m/s]]", shown);
        Assert.DoesNotContain("Far", shown);
        Assert.DoesNotContain("Gone", shown);
        // The vessel's own target replaces the menu choice only when in range: Far is ignored and
        // Fly is taken.
        gun.vessel.targetObject = far;
        Engine.RunFrame();
        Assert.Equal("A [DIRECT]", gun.guiTargetName);
        gun.vessel.targetObject = fly;
        Engine.RunFrame();
        Assert.Equal("Fly [DIRECT]", gun.guiTargetName);
        gun.vessel.targetObject = null;
        ImmediateGui.Click("Deselect");
        Engine.RunFrames(2);
        Assert.Equal("Select a target to engage", gun.guiTargetName);
    }

    [Theory]
    [InlineData(0, 300, 0, 600, 35, "T [DIRECT]")]
    [InlineData(-342, 260, 0, 600, 35, null)]
    [InlineData(-342, 260, 0, 60, 70, "T [HIGH ARC]")]
    [InlineData(-342, -320, 500, 600, 35, null)]
    public void DirectArcElseHighArcElseThePathIsBlocked(float x, float z, float alt, float speed, float up, string status)
    {
        Flight();
        // The gun stands south of the assembly building; targets behind it are hidden from the direct arc.
        var gun = Gun(new Vector3(-342, 0, -20));
        // Case 1 has a clear line. In case 2 the target is behind the building and neither arc
        // works at 600 m/s under 35°. Case 3 allows 70° at 60 m/s and finds a high arc. Case 4,
        // 500 m up, is blocked. A blocked path fires nothing and posts two warnings in 3.5 s.
        At("T", new Vector3(x, 0, z), "fuelTank", alt, Vessel.Situations.LANDED);
        Set(gun, "speed", speed);
        Set(gun, "upMaxDegree", up);
        Auto(gun);
        ImmediateGui.Click("T");
        Engine.RunFrames(2);
        Assert.Equal(status ?? "Path needs to be cleared", gun.guiTargetName);
        Engine.RunSeconds(3.5f);
        Assert.Equal(status == null, Rounds == 0);
        Assert.Equal(status == null ? 2 : 0, Warnings);
    }

    [Fact]
    public void TargetsOutOfRangeOrUnloadedAreDropped()
    {
        Flight();
        var gun = Gun();
        Auto(gun);
        foreach (var far in new[] { true, false })
        {
            var t = At("T", new Vector3(0, 0, far ? 300 : -300));
            ImmediateGui.Click("T");
            Engine.RunFrames(2);
            Assert.Equal("T [DIRECT]", gun.guiTargetName);
            // Latitude 2.1° is far out of range; both this and unloading drop the target within
            // one frame.
            if (far) GameHost.Place(t, Kerbin, 2.1, GameHost.KscLongitude, 0);
            else t.loaded = false;
            Engine.RunFrame();
            Assert.Equal("Select a target to engage", gun.guiTargetName);
        }
    }

    [Fact]
    public void RoundsLeadACrossingFallingTarget()
    {
        Flight();
        var gun = Gun();
        var drone = At("Drone", new Vector3(600, 0, 1500), "fuelTank", 600);
        // The drone falls while crossing at 40 m/s, so rounds must lead it to hit within 5 s.
        GameHost.SetVelocity(drone, new Vector3(40, 0, 0));
        gun.vessel.targetObject = drone;
        Auto(gun);
        Engine.RunSeconds(5);
        Assert.True(Harness.Logged("vessel Drone destroyed"));
    }

    [Fact]
    public void AVolleyKillsAPartOfAnotherVessel()
    {
        Flight();
        Gun();
        At("T", new Vector3(0, 0, 50));
        Keys(1, KeyCode.KeypadEnter);
        Engine.RunFrames(10);
        Assert.True(Harness.Logged("power 5.67"));
        Assert.True(Harness.Logged("part fuelTank of T destroyed"));
    }

    [Theory]
    [InlineData(false, 6, 25, 3)]
    [InlineData(false, 0.5f, 4, 3)]
    [InlineData(true, 0, 2000, 3)]
    [InlineData(true, 1000, 400, 3)]
    public void HitsWearDownPartHpAndFacilityThresholds(bool pad, float value, float damage, int hits)
    {
        // The first two cases set the target part's crashTolerance. The last two set the pad's
        // momentum threshold and fire from 100 m south of it. The loop checks before each shot, so
        // the target must survive hits - 1 shots and fall to the last.
        Flight("name = dummy\ncrashTolerance = " + S(value));
        var b = GameHost.FindFacility("LaunchPad");
        b.impactMomentumThreshold = value;
        var p = pad ? b.transform.position - new Vector3(0, 0, 100) : Vector3.zero;
        var gun = Gun(p, "turret", pad ? Kerbin.GetAltitude(p) : 0);
        var t = pad ? null : At("T", new Vector3(0, 0, 50), "dummy").parts[0];
        Set(gun, "barrelCount", 1);
        Set(gun, "powerOfDestruction", damage);
        for (int i = 0; i <= hits; i++)
        {
            Assert.Equal(i == hits, pad ? b.IsDestroyed : t == null);
            Keys(1, KeyCode.KeypadEnter);
            Engine.RunFrames(30);
        }
    }

    [Fact]
    public void RoundsCarryTheShootersVelocityFallAndExpireAfterRangeOverSpeed()
    {
        Flight();
        var gun = Gun(default, "turret", 3000);
        GameHost.SetVelocity(gun.vessel, new Vector3(0, 0, 100));
        Set(gun, "barrelCount", 1);
        Set(gun, "speed", 4000);
        Keys(1, KeyCode.KeypadEnter);
        var rb = Object.FindObjectsOfType<TurretBullet>()[0].GetComponent<Rigidbody>();
        // The round carries the shooter's 100 m/s: 4000 + 100 = 4100 m/s along z.
        Assert.InRange(rb.velocity.z, 4099, 4101);
        float vy = rb.velocity.y;
        Engine.RunSeconds(1);
        Assert.InRange(vy - rb.velocity.y, 9.6f, 9.8f);
        Engine.RunSeconds(3.9f);
        // The round lives range over speed: it is still there at 4.9 s and gone by 5.1 s.
        Assert.Equal(1, Rounds);
        Engine.RunSeconds(0.2f);
        Assert.Equal(0, Rounds);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RoundsPassTheirOwnVesselAndOtherCollidersEndThem(bool own)
    {
        Flight();
        var gun = Gun(default, "turret,fuelTank");
        var ahead = gun.part.transform.position + new Vector3(0, 0, 20);
        // With own, the gun's fuel tank sits 20 m ahead; rounds pass it and destroy T. Otherwise a
        // box collider there stops the round, which logs its power, and T survives. The gun's tank
        // survives either way.
        if (own) gun.vessel.parts[1].transform.position = ahead;
        else new GameObject("rock").AddComponent<BoxCollider>().transform.position = ahead;
        At("T", ahead + new Vector3(0, 0, 60));
        Set(gun, "barrelCount", 1);
        Keys(1, KeyCode.KeypadEnter);
        Engine.RunFrames(20);
        Assert.Equal(own, Harness.Logged("part fuelTank of T destroyed"));
        Assert.Equal(!own, Harness.Logged("power 2.83"));
        Assert.NotNull(gun.vessel.parts[1]);
    }
}
