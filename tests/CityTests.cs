/*
 * Drives the city spawner in flight near the space centre. The vessel's position picks a block of
 * chunks, and each chunk's buildings come from a JSON file in the save's Chunks folder. Buildings
 * on terrain 2 m or lower stay hidden, with no collider and no vessel of their own. A fast hit on
 * a visible building wrecks it, marks it destroyed in its chunk file and throws two debris bodies,
 * which later loads bring back as a ruin. Climbing to 6000 m or destroying the spawner removes the
 * buildings again.
 */
using System.IO;
using System.Linq;
using SolraTro;
using StandIn;
using UnityEngine;
using Xunit;

public class CityTests
{
    /// <summary>
    /// The game folder of the current test, kept so that Restart and Read reach the same save.
    /// </summary>
    private string dir;

    // Chunk 138,120 (latitude 1.5): its 3x3 row 119 lies around the space centre, so six chunks get 50 buildings.
    private Vessel Start(bool again = false)
    {
        if (again) Harness.Restart(dir);
        else dir = Harness.NewGame();
        GameHost.LoadScene(GameScenes.FLIGHT);
        var v = GameHost.SpawnVessel("X", new[] { "mk1pod" }, "Kerbin", 1.5, GameHost.KscLongitude, 0);
        Engine.RunFrames(2);
        return v;
    }

    private static NovaBuildingController[] Buildings() { return Object.FindObjectsOfType<NovaBuildingController>(); }
    private static Rigidbody[] Debris() { return Object.FindObjectsOfType<Rigidbody>().Where(r => r.name.StartsWith("chunk")).ToArray(); }
    private static CelestialBody Kerbin { get { return FlightGlobals.GetBodyByName("Kerbin"); } }
    /// <summary>
    /// Terrain height above Kerbin's radius at the building's site; above 2 counts as land in these
    /// tests, and 2 or below as sea.
    /// </summary>
    private static double Terrain(BuildingData d) { return Kerbin.pqsController.GetSurfaceHeight(Kerbin.GetRelSurfaceNVector(d.lat, d.lon)) - Kerbin.Radius; }
    private ChunkData Read(string name) { return JsonUtility.FromJson<ChunkData>(File.ReadAllText(Path.Combine(dir, "GameData/NorvoRo/Plugins/Building/SaveData/default/Chunks", name))); }
    /// <summary>
    /// A building from chunk 138_120 at sea when sea is true, else on land.
    /// </summary>
    private static NovaBuildingController InChunk(bool sea) { return Buildings().First(b => (Terrain(b.data) <= 2) == sea && b.chunkFile.EndsWith("Chunk_138_120.json")); }

    /// <summary>Drops the vessel onto the building from just above it.</summary>
    private static void Drop(Vessel v, BuildingData d, float speed)
    {
        // Placed 1.8 m above the ground and moving straight down along the surface normal at the
        // given speed; 20 frames give the impact time to happen.
        GameHost.Place(v, Kerbin, d.lat, d.lon, Terrain(d) + 1.8, Vessel.Situations.FLYING);
        GameHost.SetVelocity(v, -(Vector3)Kerbin.GetRelSurfaceNVector(d.lat, d.lon) * speed);
        Engine.RunFrames(20);
    }

    [Fact]
    public void ChunksAroundTheVesselLoadBuildingsOnLandAndHideThoseAtSea()
    {
        Start();
        // Row 119 is the empty one, while 137_121 holds 50.
        Assert.Empty(Read("Chunk_138_119.json").buildings);
        Assert.Equal(50, Read("Chunk_137_121.json").buildings.Count);
        var all = Buildings();
        // Six loaded chunks of 50 give 300.
        Assert.Equal(300, all.Length);
        var land = all.Where(b => Terrain(b.data) > 2).ToList();
        Assert.InRange(land.Count, 1, 299);
        foreach (var b in all)
        {
            bool shown = land.Contains(b);
            // A building is shown, solid and listed as a vessel exactly when it is on land.
            Assert.Equal(shown, b.GetComponent<Renderer>().enabled);
            Assert.Equal(shown, b.GetComponent<Collider>().enabled);
            Assert.Equal(shown, FlightGlobals.Vessels.Contains(b.structureVessel));
            Assert.Equal(VesselType.Probe, b.structureVessel.vesselType);
            Assert.Equal(15, b.gameObject.layer);
        }
        var p = land[0].transform.position;
        // A land building sits at the terrain's height, to one decimal place, and at its saved
        // longitude, to four.
        Assert.Equal(Terrain(land[0].data), Kerbin.GetAltitude(p), 1);
        Assert.Equal(land[0].data.lon, Kerbin.GetLongitude(p), 4);
    }

    [Fact]
    public void AFastImpactWrecksABuildingAndALaterLoadSpawnsItAsRuins()
    {
        var v = Start();
        var b = InChunk(false);
        Drop(v, b.data, 10);
        Assert.False(b.GetComponent<Renderer>().enabled || b.GetComponent<Collider>().enabled);
        Assert.DoesNotContain(b.structureVessel, FlightGlobals.Vessels);
        // The wreck leaves two debris bodies named chunk..., both moving upward.
        Assert.Equal(2, Debris().Length);
        Assert.All(Debris(), r => Assert.True(r.velocity.y > 0));
        // The chunk file records this building as destroyed.
        Assert.Equal(b.data.lat, Read("Chunk_138_120.json").buildings.Single(d => d.isDestroyed).lat);

        // Restarting on the same save loads it as a hidden ruin, with its two debris pieces within
        // 10 m.
        v = Start(true);
        var ruin = Buildings().Single(x => x.data.lat == b.data.lat);
        Assert.False(ruin.GetComponent<Renderer>().enabled);
        Assert.Equal(2, Debris().Length);
        Assert.All(Debris(), r => Assert.InRange(Vector3.Distance(r.transform.position, ruin.transform.position), 0f, 10f));

        // At 6000 m the debris is gone; back on the ground it is spawned again.
        GameHost.Place(v, Kerbin, 1.5, GameHost.KscLongitude, 6000);
        Engine.RunFrames(2);
        Assert.Empty(Debris());
        GameHost.Place(v, Kerbin, 1.5, GameHost.KscLongitude, 0);
        Engine.RunFrames(2);
        Assert.Equal(2, Debris().Length);
    }

    [Theory]
    [InlineData(3f, false, 1)]
    [InlineData(10f, true, 1)]
    [InlineData(10f, false, 2)]
    public void SlowHiddenAndSecondHitsDoNothing(float speed, bool sea, int drops)
    {
        var v = Start();
        var b = InChunk(sea);
        string text = null;
        // The file is read just before each drop, so with two drops the check covers only the
        // second one.
        for (int i = 0; i < drops; i++) { text = File.ReadAllText(b.chunkFile); Drop(v, b.data, speed); }
        Assert.Equal(text, File.ReadAllText(b.chunkFile));
        // A 3 m/s drop, a sea building, or a second hit on a wreck leaves the file unchanged; only
        // a first wrecking hit leaves debris, so two drops give 2 and one drop gives 0.
        Assert.Equal((drops - 1) * 2, Debris().Length);
    }

    [Fact]
    public void MovingClimbingAndComingBackDownUnloadAndReloadChunks()
    {
        var v = Start();
        // At 0.76 degrees east the 137 column is out of range, and 350 buildings are loaded.
        GameHost.Place(v, Kerbin, 1.5, GameHost.KscLongitude + 0.76, 0);
        Engine.RunFrames(2);
        Assert.DoesNotContain(Buildings(), b => b.chunkFile.Contains("Chunk_137_"));
        Assert.Equal(350, Buildings().Length);
        var lats = Buildings().Select(b => b.data.lat).OrderBy(x => x).ToList();

        // At 6000 m every building unloads, and only the test vessel stays in the vessel list.
        GameHost.Place(v, Kerbin, 1.5, GameHost.KscLongitude + 0.76, 6000);
        Engine.RunFrames(2);
        Assert.Empty(Buildings());
        Assert.Equal(new[] { v }, FlightGlobals.Vessels);

        GameHost.Place(v, Kerbin, 1.5, GameHost.KscLongitude + 0.76, 0);
        Engine.RunFrames(2);
        // Coming back down reloads the same buildings from their files.
        Assert.Equal(lats, Buildings().Select(b => b.data.lat).OrderBy(x => x));

        // Leaving flight ends the spawner while the planet stays: its buildings go with it.
        Object.Destroy(Object.FindObjectsOfType<KerbinCitySpawns>().Single().gameObject);
        Engine.RunFrames(2);
        Assert.Empty(Buildings());
        Assert.Equal(new[] { v }, FlightGlobals.Vessels);
    }

    [Theory]
    [InlineData(2.0, -74.5, true)]
    [InlineData(2.2, -75.0, false)]
    public void TheOtherVersionsChunkKeepsItsBuildingsStillAndALandlessChunkCannotBeHit(double lat, double lon, bool land)
    {
        Harness.NewGame();
        GameHost.LoadScene(GameScenes.FLIGHT);
        var site = new BuildingData { modelName = "buding1", lat = lat, lon = lon };
        // A chunk built by hand, without the spawner: its one site is spawned and then the chunk
        // is initialized.
        var chunk = new GameObject("chunk").AddComponent<NovaChunkController>();
        chunk.kerbin = Kerbin;
        chunk.modelDirectory = "NorvoRo/Plugins/Building/";
        chunk.chunkData = new ChunkData { buildings = { site } };
        chunk.SpawnBuildingInstance(site);
        chunk.InitializeChunk();
        var building = chunk.GetComponentInChildren<NovaBuildingRelay>();
        var at = building.transform.position;
        Engine.RunFrames(20);
        // After 20 frames the building has not moved, and whether it is shown and solid follows
        // each row's land flag.
        Assert.Equal(at, building.transform.position);
        Assert.Equal((land, land), (building.GetComponent<Renderer>().enabled, building.GetComponent<Collider>().enabled));
    }
}
