using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

public class GuidedMissileTests
{
    private static Part Rack(double east, double north = 0)
    {
        // parts[0] is the fuel tank and parts[1] the missile, with east and north as offsets for
        // the rack at altitude 0.
        return Racks.At("Rack", east, north, 0, VesselType.Ship, "fuelTank", "NovaGuidedMissile").parts[1];
    }

    private static string Window(Part p) { return string.Join("|", GameHost.PartWindow(p)); }

    /// <summary>Runs frames until the missile is gone; the highest speed it flew at.</summary>
    private static float Fly(Part m, int frames)
    {
        float top = 0;
        // m != null uses Unity's null check, so the loop ends once the missile part is destroyed.
        for (int i = 0; i < frames && m != null; i++) { top = Mathf.Max(top, m.rb.velocity.magnitude); Engine.RunFrame(); }
        return top;
    }

    [Fact]
    public void SlidersListTheTargetsAndPickOneAtATime()
    {
        Racks.Flight();
        var m = Rack(0);
        Assert.Contains(ScreenMessages.Posted, s => s.Contains("Shift + 3 = Launch"));
        // Sat and Hub fill the probe and station list, and Rock and Blip the meteor and comet
        // list. The rover Car joins neither, so both ranges are 0..2, with 0 for none.
        Racks.At("Sat", 0, 0, 90000, VesselType.Probe, "mk1pod");
        Racks.At("Hub", 0, 0, 95000, VesselType.Station, "mk1pod");
        Racks.At("Rock", 0, 0, 99000, VesselType.SpaceObject, "fuelTank");
        Racks.At("Blip", 0, 0, 98000, VesselType.Unknown, "fuelTank");
        Racks.At("Car", 50, 0, 0, VesselType.Rover, "mk1pod");
        GameHost.PressButton(m, "Refresh Targets List");
        Assert.Contains("KSC Facility Target: 0 [0..9]|  Probe/Station Target: 0 [0..2]|  Meteor/Comet Target: 0 [0..2]", Window(m));

        // Setting one slider resets the others to 0 and makes its pick the active target.
        GameHost.SetField(m, "meteorSlider", "2");
        Assert.Contains("Active Target: [Meteor] Blip", Window(m));
        GameHost.SetField(m, "probeSlider", "2");
        Assert.Contains("Meteor/Comet Target: 0 [", Window(m));
        Assert.Contains("Active Target: [Vessel] Hub (Station)", Window(m));
        GameHost.SetField(m, "kscSlider", "3");
        Assert.Contains("Probe/Station Target: 0 [", Window(m));
        Assert.Contains("Active Target: [KSC] Launch Pad", Window(m));
        GameHost.SetField(m, "kscSlider", "0");
        // 0 on the slider means no target.
        Assert.Contains("Active Target: None Selected", Window(m));

        // A demolished facility drops out of the list once it is refreshed: 0..9 becomes 0..8.
        GameHost.FindFacility("VehicleAssembly").Demolish();
        GameHost.PressButton(m, "Refresh Targets List");
        Assert.Contains("KSC Facility Target: 0 [0..8]", Window(m));
    }

    [Theory]
    [InlineData("VAB", "SpaceCenter/LaunchPad/KSC_Flag_Pole", "Flag Pole")]
    [InlineData("SpaceCenter_Crane_v2(Clone)", "", "Crane")]
    [InlineData("x", "Site/RnD_Annex", "R&D Center")]
    public void FacilitiesAreNamedFromTheLastPartOfTheirIdElseTheirObjectName(string objectName, string id, string shown)
    {
        Racks.Flight();
        // The added facility comes last, at index 10 after the nine already there.
        new GameObject(objectName).AddComponent<DestructibleBuilding>().id = id;
        var m = Rack(0);
        GameHost.SetField(m, "kscSlider", "10");
        // The rows show a name taken from the id's last segment (KSC_Flag_Pole to Flag Pole,
        // RnD_Annex to R&D Center), and, with an empty id, one from the object name
        // (SpaceCenter_Crane_v2(Clone) to Crane).
        Assert.Contains("Active Target: [KSC] " + shown + "|", Window(m));
    }

    [Fact]
    public void ShiftThreeLaunchesAMissileThatClimbsCruisesAndDivesOntoANearTarget()
    {
        Racks.Flight();
        // The rack is 2700 east; kscSlider 1 targets the Vehicle Assembly, which is later found
        // destroyed.
        var m = Rack(2700);
        var rack = m.vessel;
        // Near is not targeted, but it lies close to the path and is destroyed too.
        var near = Racks.At("Near", -250, 150, 0, VesselType.Probe, "mk1pod");
        GameHost.SetField(m, "kscSlider", "1");
        double start = m.vessel.altitude;
        Racks.Keys(KeyCode.LeftShift, KeyCode.Alpha3);
        Engine.RunFrame();
        // One frame after the keys, the missile is a vessel under this name, the rack keeps one
        // part, and the missile's collider is off.
        Assert.Equal("NOVA Intercontinental Teleportation Missile", m.vessel.vesselName);
        Assert.Single(rack.parts);
        var collider = m.GetComponentInChildren<Collider>();
        Assert.False(collider.enabled);

        double before = 0;
        for (int i = 0; i < 1000 && !Harness.Logged("5KM REACHED"); i++) { before = m.vessel.altitude; Engine.RunFrame(); }
        // before holds the altitude from the frame ahead of the 5KM REACHED log, so the climb is
        // 5000 to 5016 above the launch height.
        Assert.InRange(before - start, 5000, 5016);
        Assert.Contains("Mach 2 Cruise Engaged", ScreenMessages.Posted.Last());
        Assert.False(collider.enabled);
        // Cruise and dive top out between 680 and 760 m/s, and within 1500 frames the missile is
        // gone.
        Assert.InRange(Fly(m, 1500), 680f, 760f);

        Assert.True(m == null);
        Assert.True(GameHost.FindFacility("VehicleAssembly").IsDestroyed);
        // The untargeted Launch Pad stays intact, and the rack survives.
        Assert.True(GameHost.FindFacility("LaunchPad").IsIntact);
        Assert.Null(near.rootPart);
        Assert.NotNull(rack.rootPart);
    }

    [Theory]
    [InlineData(0f, "Quantum Tunneling Mode")]
    [InlineData(400f, "Mach 1+ Interceptor Mode")]
    public void FarOrFastTargetsAreHitByAJumpAfterA3KmChargeFlight(float targetSpeed, string mode)
    {
        Racks.Flight();
        // At speed 0 the rack is 25000 away with a KSC target, giving tunneling mode; at 400 m/s
        // it targets the jet 6000 east and 8000 up, giving interceptor mode.
        var m = Rack(targetSpeed > 0 ? 0 : 25000);
        var jet = Racks.At("Jet", 6000, 0, 8000, VesselType.Probe, "mk1pod");
        GameHost.SetVelocity(jet, new Vector3(targetSpeed, 0, 0));
        GameHost.PressButton(m, "Refresh Targets List");
        GameHost.SetField(m, targetSpeed > 0 ? "probeSlider" : "kscSlider", "1");
        GameHost.FireAction(m, "Launch Teleportation Missile");
        Assert.Contains(mode, ScreenMessages.Posted.Last());

        Vector3 from = Vector3.zero, last = Vector3.zero;
        for (int i = 0; i < 1000 && !Harness.Logged("5KM REACHED"); i++) { from = m.transform.position; Engine.RunFrame(); }
        Assert.Contains("Quantum Tunneling / Charge Flight", ScreenMessages.Posted.Last());
        for (int i = 0; i < 1000 && !Harness.Logged("QUANTUM JUMP COMPLETE"); i++) { last = m.transform.position; Engine.RunFrame(); }
        // from is the position on the frame before the 5 km log, and last the one before the jump
        // log; the leg between them is 3000 to 3020.
        Assert.InRange(Vector3.Distance(from, last), 3000f, 3020f);
        Assert.True(m == null);
        // The jet is destroyed only when it is the target, and the Vehicle Assembly stays intact
        // only when it is not.
        Assert.Equal(targetSpeed > 0, jet.rootPart == null);
        Assert.Equal(targetSpeed > 0, GameHost.FindFacility("VehicleAssembly").IsIntact);
        Engine.RunSeconds(6);
        // Six seconds after the jump the camera's local offset is back to zero.
        Assert.InRange(Camera.main.transform.localPosition.magnitude, 0f, 1e-3f);
    }

    [Fact]
    public void WithNoTargetTheMissileClimbsThenFliesOn()
    {
        Racks.Flight();
        var m = Rack(0);
        double start = m.vessel.altitude;
        GameHost.PressButton(m, "Launch Teleportation Missile");
        Engine.RunSeconds(20);
        Assert.True(m != null);
        // Without a target the missile is still flying after 20 s, more than 10000 above its
        // start, in cruise.
        Assert.True(m.vessel.altitude > start + 10000);
        Assert.Contains("Mach 2 Cruise Engaged", ScreenMessages.Posted.Last());
    }

    [Fact]
    public void AMissileThatDiesDetonatesOnceLaunchedOrNot()
    {
        Racks.Flight();
        var m = Rack(300);
        var depot = Racks.At("Depot", 0, -3000, 0, VesselType.Station, "fuelTank", "NovaGuidedMissile");
        var pod = Racks.At("Pod", 0, -2900, 0, VesselType.Ship, "mk1pod");
        GameHost.PressButton(m, "Launch Teleportation Missile");
        Engine.RunFrames(5);
        // The missile is made to explode five frames after launch.
        m.explode();
        Assert.True(GameHost.FindFacility("LaunchPad").IsDestroyed);
        // Each detonation logs power 237.17 once.
        Assert.Equal(1, Racks.Count("power 237.17"));
        // The depot's missile was never launched, yet its death still detonates and destroys the
        // pod 100 away.
        depot.parts[1].Die();
        Assert.Null(pod.rootPart);
        Assert.Equal(2, Racks.Count("power 237.17"));
    }

    [Fact]
    public void KeysButtonAndActionLaunchOneMissilePerPressInPartOrder()
    {
        // A rack of two missiles is tried with Left Shift and 3, Right Shift and keypad 3, and the
        // launch action.
        Racks.LaunchOrder("NovaGuidedMissile", "NovaGuidedMissile", KeyCode.LeftShift, KeyCode.Alpha3, KeyCode.RightShift, KeyCode.Keypad3, "Launch Teleportation Missile");
    }
}
