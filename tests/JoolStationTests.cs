/*
 * Checks that the plug-in puts one vessel named "Unknown Signal" into the current game's flight
 * state, built from a craft file under GameData, and never adds a second. Each test starts a fresh
 * game folder, loads the space centre and runs a frame, then reads the proto-vessels or the
 * written save. Restart runs the game again on the same folder, so whatever survives it was read
 * back from the save file.
 */
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using Xunit;

public class JoolStationTests
{
    private const string Craft = "GameData/NorvoRo/Plugins/JebsBase/sstation/spacestation.craft";

    private static ProtoVessel[] Stations()
    {
        return HighLogic.CurrentGame.flightState.protoVessels.Where(p => p.vesselName == "Unknown Signal").ToArray();
    }

    /// <summary>
    /// The check happens during the frame after the scene load, not inside LoadScene, which is why
    /// the third test can spawn a vessel in between.
    /// </summary>
    private static void SpaceCentre()
    {
        GameHost.LoadScene(GameScenes.SPACECENTER);
        Engine.RunFrame();
    }

    [Fact]
    public void StationIsAddedOnceIntoTheSave()
    {
        var dir = Harness.NewGame();
        SpaceCentre();
        Assert.Equal(VesselType.Unknown, Stations().Single().vesselType);
        Assert.Contains("name = Unknown Signal", File.ReadAllText(GameHost.SaveGame()));

        // Same folder, new run: the station must be found in the save just written rather than
        // added again.
        Harness.Restart(dir);
        SpaceCentre();
        Assert.True(Harness.Logged("[LOG] [WELDERA] Jool Station already exists in this save."));
        Assert.Single(Stations());

        GameHost.LoadGame("other");
        Engine.RunFrame();
        Assert.Single(Stations());
    }

    [Fact]
    public void StationIsBuiltFromTheCraftPartsInJoolOrbit()
    {
        // The first part's name carries a numeric suffix and sets position, rotation and a
        // resource; the second has only a name. So "fuelTank_4294" must come out as "fuelTank",
        // and the second part's placement as 0,0,0 and 0,0,0,1.
        Harness.NewGame(d => Harness.Write(d, Craft, Encoding.ASCII.GetBytes(
            "ship = s\nPART\n{\npart = fuelTank_4294\npos = 1,2,3\nrot = 0,1,0,0\nRESOURCE\n{\nname = LiquidFuel\namount = 10\n}\n}\nPART\n{\npart = mk1pod\n}\n")));
        SpaceCentre();
        var node = Stations().Single().node;
        Assert.NotNull(node.GetNode("DISCOVERY"));
        var orbit = node.GetNode("ORBIT");
        Assert.Equal(new[] { "506000000", "0", "8" }, new[] { orbit.GetValue("SMA"), orbit.GetValue("ECC"), orbit.GetValue("REF") });
        var parts = node.GetNodes("PART");
        Assert.Equal(new[] { "fuelTank", "1,2,3", "0,1,0,0", "mk1pod", "0,0,0", "0,0,0,1" },
            parts.SelectMany(p => new[] { p.GetValue("name"), p.GetValue("position"), p.GetValue("rotation") }));
        Assert.Equal("10", parts[0].GetNode("RESOURCE").GetValue("amount"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StationIsNotAddedWhenOneIsLoadedOrTheCraftIsMissing(bool loaded)
    {
        // With loaded, a vessel named "Unknown Signal" is spawned before the frame runs; otherwise
        // the craft file is deleted from the game's copy. Either way nothing may be added.
        Harness.NewGame(d => { if (!loaded) File.Delete(Path.Combine(d, Craft)); });
        GameHost.LoadScene(GameScenes.SPACECENTER);
        if (loaded) GameHost.SpawnVessel("Unknown Signal", new[] { "mk1pod" }, "Kerbin", GameHost.KscLatitude, GameHost.KscLongitude, 0);
        Engine.RunFrame();
        Assert.True(Harness.Logged(loaded ? "[LOG] [WELDERA] Jool Station already exists" : "[ERR] [WELDERA] Craft file not found at: "));
        Assert.Empty(Stations());
    }
}
