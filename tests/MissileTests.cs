/*
 * Drives the two missile parts, NovaMissile and NovaBomb, in the flight scene. It covers launching
 * by key, button or action, the burn and collider timing, vanishing at altitude, and blast damage
 * that adds up within a short window. Racks places vessels by metres east and north of the space
 * centre and holds the launch-order check. Damage is read from the host's log lines and from a
 * vessel's rootPart, which is null once that part is destroyed.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Launch racks placed in metres east and north of the space centre, the launch keys, and the launch order
/// that both missile add-ons share.</summary>
public static class Racks
{
    /// <summary>
    /// Converts metres along the surface to degrees on a sphere of radius 600000 m. That is
    /// 180/(π·600000) ≈ 0.0000955° per metre, so 500 m north is about 0.048° of latitude; east uses
    /// the same factor on longitude.
    /// </summary>
    private const double Deg = 180 / (System.Math.PI * 600000);

    public static void Flight() { Harness.NewGame(); GameHost.LoadScene(GameScenes.FLIGHT); }

    public static Vessel At(string name, double east, double north, double alt, VesselType type, params string[] parts)
    {
        return GameHost.SpawnVessel(name, parts, "Kerbin", GameHost.KscLatitude + north * Deg, GameHost.KscLongitude + east * Deg, alt, type: type);
    }

    /// <summary>
    /// The modifier is held through the frame in which the key is pressed, so the add-on sees both
    /// keys together.
    /// </summary>
    public static void Keys(KeyCode modifier, KeyCode key)
    {
        Engine.Hold(modifier);
        Engine.Press(key);
        Engine.RunFrame();
        Engine.Release(modifier);
    }

    public static int Count(string text) { return Engine.Log.Count(l => l.Contains(text)); }

    /// <summary>A rack with three missiles side by side (a, b, c) and another vessel's missile: the key without its
    /// modifier does nothing, then a key, c's button, the other key, the other vessel's action, one per launch.</summary>
    public static void LaunchOrder(string a, string b, KeyCode mod1, KeyCode key1, KeyCode mod2, KeyCode key2, string button)
    {
        Flight();
        // Rack has a fuel tank root, then a, b and b; Other, 500 m north, has a fuel tank and one
        // b. m lists the four missiles in that order.
        var rack = At("Rack", 0, 0, 0, VesselType.Ship, "fuelTank", a, b, b);
        var other = At("Other", 0, 500, 0, VesselType.Ship, "fuelTank", b);
        var m = rack.parts.Skip(1).Append(other.parts[1]).ToArray();
        // Each missile starts out parented to its vessel's root. Launched writes 1 for each
        // missile that has become the root of its own vessel, so "1010" means the first and third
        // are away.
        foreach (var p in m) p.parent = p.vessel.rootPart;
        string Launched() { return string.Concat(m.Select(p => p.vessel.rootPart == p ? "1" : "0")); }

        Engine.Press(key1);
        Engine.RunFrame();
        Assert.Equal("0000", Launched());
        // The first key pair launches the first missile in part order, and the button launches the
        // third directly. The second pair then takes the first one still mounted, which is the
        // second. A repeat of the first pair finds nothing left on the rack, and Other's missile
        // goes only by its action.
        Keys(mod1, key1);
        Assert.Equal("1000", Launched());
        GameHost.PressButton(m[2], button);
        Assert.Equal("1010", Launched());
        Keys(mod2, key2);
        Assert.Equal("1110", Launched());
        Keys(mod1, key1);
        Assert.Equal("1110", Launched());
        GameHost.FireAction(m[3], button);
        Assert.Equal("1111", Launched());
    }
}

public class MissileTests
{
    private static Part Launcher(string name, double east, double north, double alt, string part = "NovaMissile")
    {
        return Racks.At(name, east, north, alt, VesselType.Ship, "fuelTank", part).parts[1];
    }

    [Fact]
    public void AltThreeLaunchesAMissileThatBurnsUpAndVanishesAboveTheAtmosphere()
    {
        Racks.Flight();
        var m = Launcher("Rack", 0, 0, 0);
        Assert.Contains(ScreenMessages.Posted, s => s.Contains("Alt + 3 = Launch"));
        Racks.Keys(KeyCode.LeftAlt, KeyCode.Alpha3);
        Assert.Contains("Single Missile Launched!", ScreenMessages.Posted.Last());
        Assert.Equal("Rack Debris", m.vessel.vesselName);
        double alt = 0;
        // Keeps the last altitude seen before the missile is removed; up to 1000 frames are
        // allowed for the climb.
        for (int i = 0; i < 1000 && m != null; i++) { alt = m.vessel.altitude; Engine.RunFrame(); }
        Assert.True(m == null);
        Assert.InRange(alt, 70000, 70300);
        Assert.Contains("vanished into deep space", ScreenMessages.Posted.Last());
        Assert.Equal(0, Racks.Count("power 60"));
    }

    [Fact]
    public void WithoutAtmosphereTheMissileVanishesAt70Km()
    {
        Racks.Flight();
        // The Mun has no atmosphere, yet the cut-off is the same 70 km. The five frames check that
        // the missile is not removed at launch.
        var rack = GameHost.SpawnVessel("Rack", new[] { "fuelTank", "NovaMissile" }, "Mun", 0, 0, 60000);
        var m = rack.parts[1];
        GameHost.PressButton(m, "Launch Missile");
        Engine.RunFrames(5);
        Assert.True(m != null);
        double alt = 0;
        for (int i = 0; i < 500 && m != null; i++) { alt = m.vessel.altitude; Engine.RunFrame(); }
        Assert.True(m == null);
        Assert.InRange(alt, 70000, 70300);
    }

    [Fact]
    public void BurnKeepsTheLaunchUpForItsDurationAndCollidersReturnAfterOneAndAHalfSeconds()
    {
        Racks.Flight();
        var m = Launcher("Rack", 0, 0, 0);
        var rack = m.vessel;
        // A -45° tilt about z points the rack's up axis along (1,1,0). The rack is straightened
        // right after the press, so velocity still along (1,1,0) shows the direction was fixed at
        // launch.
        rack.rootPart.transform.rotation = Quaternion.Euler(0, 0, -45);
        GameHost.SetField(m, "burnDuration", "5");
        GameHost.PressButton(m, "Launch Missile");
        rack.rootPart.transform.rotation = Quaternion.identity;
        var collider = m.GetComponentInChildren<Collider>();
        Engine.RunSeconds(1.46f);
        Assert.False(collider.enabled);
        Engine.RunSeconds(0.06f);
        Assert.True(collider.enabled);
        Engine.RunSeconds(0.5f);
        Assert.InRange(Vector3.Angle(m.rb.velocity, new Vector3(1, 1, 0)), 0f, 1f);
        // By about 6 s the 5 s burn is over, so the last second's change of 9 to 10 m/s is a fall
        // under gravity alone.
        Engine.RunSeconds(4);
        var v = m.rb.velocity;
        Engine.RunSeconds(1);
        Assert.InRange((m.rb.velocity - v).magnitude, 9f, 10f);
    }

    [Fact]
    public void ImpactExplodesPartsAndFacilitiesWhosePowerReachesTheirLimitAndTheMissileGoesLast()
    {
        Racks.Flight();
        // The tower stands 450 m west, 100 m north and 300 m up. It is turned upside down with
        // little thrust, so the missile is driven into the ground. Pod300 lies 300 m south of that
        // point, Tank360 360 m south and Pod360 360 m east. The tank breaks at 360 m but a pod
        // only at 300 m, so each part has its own limit.
        var m = Launcher("Tower", -450, 100, 300);
        var pod300 = Racks.At("Pod300", -450, -200, 0, VesselType.Ship, "mk1pod");
        var pod360 = Racks.At("Pod360", -90, 100, 0, VesselType.Ship, "mk1pod");
        var tank360 = Racks.At("Tank360", -450, -260, 0, VesselType.Ship, "fuelTank");
        m.vessel.rootPart.transform.rotation = Quaternion.Euler(180, 0, 0);
        GameHost.SetField(m, "thrustForce", "10");
        Racks.Keys(KeyCode.LeftAlt, KeyCode.Alpha3);
        for (int i = 0; i < 500 && m != null; i++) Engine.RunFrame();

        Assert.Contains(Engine.Log, l => l.Contains("NovaMissile of Tower Debris hit the ground"));
        Assert.Null(pod300.rootPart);
        Assert.Null(tank360.rootPart);
        Assert.NotNull(pod360.rootPart);
        Assert.True(GameHost.FindFacility("AstronautComplex").IsDestroyed);
        Assert.True(GameHost.FindFacility("VehicleAssembly").IsIntact);
        // The last destruction line must be the missile's own, so it is removed after everything
        // its blast reached.
        var last = Engine.Log.FindLastIndex(l => l.StartsWith("[HOST] part") || l.StartsWith("[HOST] facility"));
        Assert.Contains("part NovaMissile of Tower Debris destroyed", Engine.Log[last]);
    }

    [Theory]
    [InlineData(14, true)]
    [InlineData(16, false)]
    public void BlastsWithinAThirdOfASecondAddUp(int framesApart, bool midExplodes)
    {
        Racks.Flight();
        // Mid is 360 m from each blast, where a single blast of power 60 leaves a pod intact.
        // Fired 14 frames apart the blasts add up and destroy it; 16 frames apart they do not.
        var mid = Racks.At("Mid", 0, -2500, 0, VesselType.Ship, "mk1pod");
        var left = Racks.At("Left", -360, -2500, 0, VesselType.Ship, "NovaMissile").rootPart;
        var right = Racks.At("Right", 360, -2500, 0, VesselType.Ship, "NovaBomb").rootPart;
        left.Die();
        Engine.RunFrames(framesApart);
        Assert.NotNull(mid.rootPart);
        right.explode();
        Assert.Equal(2, Racks.Count("power 60"));
        Assert.Equal(midExplodes, mid.rootPart == null);
    }

    [Fact]
    public void KeysButtonAndActionLaunchOneMissilePerPressInPartOrder()
    {
        Racks.LaunchOrder("NovaBomb", "NovaMissile", KeyCode.LeftAlt, KeyCode.Alpha3, KeyCode.RightAlt, KeyCode.KeypadPlus, "Launch Missile");
    }
}
