/*
 * Exercises the wanted-level feature through a simulated game. Each test starts a new game and
 * spawns a vessel at the launch site in flight. It then triggers facility collapses, hotkeys or
 * part buttons, and checks logged messages, the star level, the destruction count and the live
 * chasers. The tests share WantedLevelManager's static counters and ScreenMessages.Posted, so some
 * tests set TotalDestructions and WantedLevel directly before acting.
 */
using System.Linq;
using NorvoRo;
using StandIn;
using UnityEngine;
using Xunit;

public class WantedTests
{
    /// <summary>
    /// Parts come as a comma-separated list, so "mk1pod,fuelTank" gives two parts. The prepare
    /// callback receives a directory path, which a test can use to delete files before the game
    /// loads. One frame runs after spawning, before the vessel is returned.
    /// </summary>
    private static Vessel Start(string parts = "mk1pod", System.Action<string> prepare = null)
    {
        Harness.NewGame(prepare);
        GameHost.LoadScene(GameScenes.FLIGHT);
        var v = GameHost.SpawnVessel("X", parts.Split(','), "Kerbin", GameHost.KscLatitude, GameHost.KscLongitude, 0);
        Engine.RunFrames(1);
        return v;
    }

    private static void Demolish(string name) { GameHost.FindFacility(name).Demolish(); }
    /// <summary>
    /// Null entries are filtered out, and Unity's null check also drops destroyed objects, so only
    /// chasers that still exist are counted.
    /// </summary>
    private static GameObject[] Chasers { get { return WantedLevelManager.ActiveChasers.Where(c => c != null).ToArray(); } }
    private static int Posted(string text) { return ScreenMessages.Posted.Count(m => m.Contains(text)); }

    [Theory]
    [InlineData(false, 0f)]
    [InlineData(true, 200f)]
    public void ACollapseCountsAndScramblesAnInterceptorAheadFacingTheVessel(bool model, float speed)
    {
        // When model is false the interceptor asset is deleted, and the chaser is then expected to
        // be named Capsule instead of a clone of the model.
        var v = Start(prepare: d => { if (!model) System.IO.File.Delete(System.IO.Path.Combine(d, "GameData/NorvoRo/Assets/MIBOMBO.mu")); });
        if (speed > 0) GameHost.SetVelocity(v, new Vector3(speed, 0, 0));
        Demolish("LaunchPad");
        Assert.True(Harness.Logged("[MSG] [DESTRUCTION #1]") && Harness.Logged("WANTED LEVEL: 1 STAR(S)"));
        var c = Chasers.Single();
        Assert.StartsWith(model ? "MIBOMBO(Clone)" : "Capsule", c.name);
        // Ahead is the surface velocity direction when moving, otherwise the vessel's forward
        // vector. The chaser must sit 6000 units along it and face back toward the vessel, within
        // about 2.6 degrees (dot above 0.999).
        var ahead = speed > 0 ? (Vector3)v.srf_velocity.normalized : v.transform.forward;
        Assert.Equal(6000f, Vector3.Dot(c.transform.position - v.transform.position, ahead), 0);
        Assert.True(Vector3.Dot(-c.transform.forward, -ahead) > 0.999f);
    }

    [Theory]
    [InlineData(0, 0, 1, 1)]
    [InlineData(1, 1, 1, 1)]
    [InlineData(4, 1, 2, 2)]
    [InlineData(8, 2, 3, 4)]
    [InlineData(13, 3, 4, 6)]
    [InlineData(18, 4, 5, 9)]
    [InlineData(0, 3, 3, 4)]
    public void TheCountSetsTheStarsWhichOnlyRiseAndTopUpTheFleet(int count, int level, int stars, int fleet)
    {
        var v = Start();
        WantedLevelManager.TotalDestructions = count;
        WantedLevelManager.WantedLevel = level;
        // Syncing first makes the fleet match the preset level, so the SCRAMBLED count below
        // covers only chasers added by this collapse. For example, 8 prior destructions make the
        // collapse the ninth, giving 3 stars and 4 chasers. The last row starts at level 3 and
        // stays there, because stars never drop.
        WantedLevelManager.SyncChaserFleet(v);
        int before = Chasers.Length;
        ScreenMessages.Posted.Clear();
        Demolish("LaunchPad");
        Assert.Equal(stars, WantedLevelManager.WantedLevel);
        Assert.Equal(fleet, Chasers.Length);
        Assert.Equal(fleet - before, Posted("SCRAMBLED"));
        // A WANTED LEVEL message is posted only when the star level rises.
        Assert.Equal(stars > level ? 1 : 0, Posted("WANTED LEVEL"));
    }

    [Fact]
    public void SixStarsBringTheKrakenWhichClearsEverything()
    {
        var v = Start("mk1pod,fuelTank");
        // The next collapse makes 24 destructions and is expected to reach six stars. That
        // destroys every part and every chaser, and resets both counters to zero.
        WantedLevelManager.TotalDestructions = 23;
        WantedLevelManager.SetWantedLevel(5);
        Demolish("LaunchPad");
        Engine.RunFrames(1);
        Assert.True(v == null && Harness.Logged("part fuelTank of X destroyed") && Harness.Logged("KRAKEN TOOK YOUR SHIP"));
        Assert.Empty(Chasers);
        Assert.Equal(0, WantedLevelManager.TotalDestructions + WantedLevelManager.WantedLevel);
    }

    [Fact]
    public void CollapsesDoNotCountWithoutALiveCommandableVessel()
    {
        var v = Start("mk1pod,fuelTank");
        // With its first part dead the vessel cannot be commanded when the pad collapses. A second
        // Die and a frame leave no live vessel for the runway collapse, so neither collapse
        // counts.
        v.parts[0].Die();
        Demolish("LaunchPad");
        v.parts[0].Die();
        Engine.RunFrames(1);
        Demolish("Runway");
        Assert.Equal(0, WantedLevelManager.TotalDestructions);
        Assert.False(Harness.Logged("[DESTRUCTION"));
    }

    [Fact]
    public void AltKeypadDivideForcesOneStar()
    {
        Start();
        // The key alone does nothing; Alt must be held.
        Engine.Press(KeyCode.KeypadDivide);
        Engine.RunFrame();
        Assert.Equal(0, WantedLevelManager.WantedLevel);
        Engine.Hold(KeyCode.LeftAlt);
        Engine.Press(KeyCode.KeypadDivide);
        Engine.RunFrame();
        Assert.True(Harness.Logged("FRAUD DETECTED") && WantedLevelManager.WantedLevel == 1 && Chasers.Length == 1);
        Assert.Equal(1, WantedLevelManager.TotalDestructions);
    }

    [Fact]
    public void AnInterceptorRamsThePartItTouches()
    {
        var v = Start();
        WantedLevelManager.SetWantedLevel(1);
        Engine.RunSeconds(3);
        Assert.True(Harness.Logged("RAMMED BY POLICE INTERCEPTOR!") && Harness.Logged("power 30") && v == null);
    }

    [Theory]
    [InlineData(0f, 3000f)]
    [InlineData(2500f, 3500f)]
    public void InterceptorsFlyAtMax3000OrTheVesselSpeedPlus1000(float speed, float expected)
    {
        var v = Start();
        // A moving vessel is placed at altitude 3000. The expected speed is the larger of 3000 and
        // vessel speed plus 1000: 0 gives 3000, and 2500 gives 3500.
        GameHost.Place(v, v.mainBody, GameHost.KscLatitude, GameHost.KscLongitude, speed > 0 ? 3000 : 0);
        if (speed > 0) GameHost.SetVelocity(v, new Vector3(0, 0, speed));
        WantedLevelManager.SetWantedLevel(1);
        Engine.RunFrames(2);
        Assert.Equal(expected, Chasers[0].GetComponent<Rigidbody>().velocity.magnitude, 0);
    }

    [Fact]
    public void InterceptorsTurnTowardTheVesselUntilItIsGone()
    {
        var v = Start("mk1pod,fuelTank");
        WantedLevelManager.SetWantedLevel(1);
        Engine.RunFrames(1);
        var rb = Chasers[0].GetComponent<Rigidbody>();
        // On the first pass the vessel is alive, so moving it must bend the interceptor's heading.
        // After it dies, moving it must leave the heading unchanged.
        for (int alive = 1; alive >= 0; alive--)
        {
            Engine.RunFrames(1);
            var before = rb.velocity;
            GameHost.Place(v, v.mainBody, GameHost.KscLatitude + 0.05 * (2 - alive), GameHost.KscLongitude, 0);
            Engine.RunFrames(2);
            Assert.Equal(alive == 1, Vector3.Dot(before.normalized, rb.velocity.normalized) < 0.9999f);
            v.parts[0].Die();
        }
    }

    [Fact]
    public void TheEmpClearsTheInterceptors()
    {
        var v = Start("mk1pod,empDefenser");
        WantedLevelManager.SetWantedLevel(2);
        GameHost.PressButton(v.parts[1], "DISCHARGE EMP WAVE (10,000 EC)");
        Engine.RunFrames(1);
        Assert.Empty(Chasers);
        Assert.True(Harness.Logged("EMP DISCHARGED! 2 INTERCEPTORS DISABLED") && v.parts.All(p => p.Resources.Sum(r => r.amount) == (p.name == "mk1pod" ? 0 : 50)));
    }

    [Theory]
    [InlineData(9900, true)]
    [InlineData(9899, false)]
    public void TheEmpNeeds9900EcAndReaches10Km(double charge, bool fires)
    {
        var v = Start("mk1pod,empDefenser");
        // Setting this resource to charge minus 50 makes the vessel total equal charge, which the
        // last assertion checks when the wave does not fire.
        v.parts[1].Resources[0].amount = charge - 50;
        WantedLevelManager.SetWantedLevel(2);
        // At 10050 units this chaser is beyond reach, so it survives even when the wave fires.
        Chasers[1].transform.position = v.transform.position + Vector3.up * 10050;
        GameHost.PressButton(v.parts[1], "DISCHARGE");
        Engine.RunFrames(1);
        Assert.Equal(fires ? 1 : 2, Chasers.Length);
        Assert.Equal(fires, Harness.Logged("EMP DISCHARGED! 1 INTERCEPTORS"));
        Assert.Equal(!fires, Harness.Logged("INSUFFICIENT CHARGE"));
        Assert.Equal(fires ? 0 : charge, v.parts.Sum(p => p.Resources.Sum(r => r.amount)));
    }
}
