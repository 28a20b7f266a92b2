using System.IO;
using System.Linq;
using JebediahArchives;
using StandIn;
using UnityEngine;
using Xunit;

public class ArchivesTests
{
    /// <summary>
    /// Snatch is text found in the radar's button label, and Files is the folder, under the game
    /// directory, that the viewer reads its images from.
    /// </summary>
    private const string Snatch = "Snatch Files", Files = "GameData/NorvoRo/Plugins/JebediahFiles/Files/";

    /// <summary>In flight, a vessel of a pod (50 charge), a battery (1000) and the radar; returns the radar.</summary>
    private static Part Radar(Vessel.Situations situation = Vessel.Situations.ORBITING)
    {
        GameHost.LoadScene(GameScenes.FLIGHT);
        // Parts are pod, battery and radar in that order, so index 2 is the radar; an orbiting
        // vessel is placed 100000 up and a landed one at 0.
        var v = GameHost.SpawnVessel("Radar", new[] { "mk1pod", "batteryBank", "JebediahFileSnatcher" }, "Kerbin", 0, -50,
            situation == Vessel.Situations.ORBITING ? 100000 : 0, situation);
        // One frame runs before the radar is returned, so every test sees it after its first
        // update.
        Engine.RunFrame();
        return v.parts[2];
    }

    private static string Window(Part radar) { return string.Join("\n", GameHost.PartWindow(radar)); }
    /// <summary>
    /// Sums every resource on every part: 50 in the pod and 1000 in the battery at spawn.
    /// </summary>
    private static double Charge(Part radar) { return radar.vessel.parts.SelectMany(p => p.Resources).Sum(r => r.amount); }
    private static void SetCharge(Part radar, double amount)
    {
        // Empties the battery and puts the given amount in the pod, so the vessel holds exactly
        // that much.
        radar.vessel.parts[1].Resources[0].amount = 0;
        radar.vessel.parts[0].Resources[0].amount = amount;
    }

    [Fact]
    public void RadarScanInOrbitRunsSixtySecondsOnChargeThenRolls()
    {
        Harness.NewGame();
        var radar = Radar();
        Assert.Contains("Radar Status: Ready", Window(radar));
        Assert.True(GameHost.PressButton(radar, Snatch));
        Engine.RunSeconds(1);
        // One second in, the window shows 59 seconds left and no button, so the next press finds
        // nothing and returns false.
        Assert.Equal("== JebediahFileSnatcher (Radar) ==\n  Radar Status: Snatching... 59s", Window(radar));
        Assert.False(GameHost.PressButton(radar, Snatch));
        Engine.RunSeconds(59);
        // After the full 60 seconds exactly one message is posted, and the button is back.
        Assert.Contains("SNATCH", ScreenMessages.Posted.Single());
        Assert.EndsWith("Radar Status: Ready\n  [Snatch Files From Goverment]", Window(radar));
        // 1050 at spawn, less 500 drawn over the 60 seconds (about 8.33 a second) and a further
        // 0.1, compared to one decimal place.
        Assert.Equal(1050 - 0.1 - 500, Charge(radar), 1);
    }

    [Theory]
    [InlineData("landed", "WHERE IS THE FUCKING ORBIT", "unaccessible to databases")]
    [InlineData("no charge", "I WANT POWER!!!", "Ready")]
    [InlineData("leaves orbit", "aborted: NO ORBIT!!!", "unaccessible to databases")]
    [InlineData("charge runs out", "aborted: man im ded", "Ready")]
    public void RadarErrorsPostTheirMessageAndTurnTheButtonBackOn(string path, string message, string status)
    {
        Harness.NewGame();
        var radar = Radar(path == "landed" ? Vessel.Situations.LANDED : Vessel.Situations.ORBITING);
        // No charge at all, so the scan cannot start.
        if (path == "no charge") SetCharge(radar, 0);
        // Five units last about 0.6 s at 500/60 a second, so the scan starts and then runs dry.
        if (path == "charge runs out") SetCharge(radar, 5);
        GameHost.PressButton(radar, Snatch);
        Engine.RunSeconds(2);
        if (path == "leaves orbit")
        {
            // Two seconds in, nothing is posted yet; the vessel is then moved to 30 km and flying,
            // out of orbit, mid-scan.
            Assert.Empty(ScreenMessages.Posted);
            GameHost.Place(radar.vessel, radar.vessel.mainBody, 0, -50, 30000, Vessel.Situations.FLYING);
        }
        Engine.RunSeconds(60);
        // Each path posts exactly one message, and the status then shows whether the vessel is
        // still in orbit.
        Assert.Contains(message, ScreenMessages.Posted.Single());
        Assert.EndsWith("Radar Status: " + status + "\n  [Snatch Files From Goverment]", Window(radar));
    }

    [Fact]
    public void ScanDrawsChargeByThePhysicsStepAndAbortsBelowEightyPercentOfAStep()
    {
        Harness.NewGame();
        var radar = Radar();
        // With a 0.04 s step, 10 seconds still draw 83.33, 500/60 times 10, so the draw follows
        // the step's length and not the number of steps.
        Time.fixedDeltaTime = 0.04f;
        GameHost.PressButton(radar, Snatch);
        Engine.RunSeconds(10);
        Assert.Equal(1050 - 0.1 - 83.33, Charge(radar), 1);
        Assert.Contains("Snatching... 50s", Window(radar));
        Time.fixedDeltaTime = 0.02f;
        // A step asks for 1/6 charge: 90% of it keeps the scan going, 72% ends it.
        SetCharge(radar, 0.15);
        Engine.RunFrame();
        Assert.Empty(ScreenMessages.Posted);
        SetCharge(radar, 0.12);
        Engine.RunFrame();
        // 0.12 falls under 80% of the 0.1667 asked per step, so that one frame posts the abort.
        Assert.Contains("man im ded", ScreenMessages.Posted.Single());
    }

    // Seeds give the first roll: 110 -> 19, 133 -> 20, 237 -> 54, 126 -> 55, 162 -> 35, 146 -> 0.
    [Theory]
    [InlineData(110, 0, 0, "Unlocked Jebediah File #")]
    [InlineData(133, 0, 0, "Unlocked Jeb´s Search History #")]
    [InlineData(237, 0, 0, "Unlocked Jeb´s Search History #")]
    [InlineData(126, 0, 0, "SNATCH FAILED")]
    [InlineData(110, 24, 0, "Unlocked Jebediah File #25")]
    [InlineData(110, 25, 9, "Unlocked Jeb´s Search History #10")]
    [InlineData(162, 25, 0, "SNATCH FAILED")]
    [InlineData(146, 25, 10, "SNATCH FAILED")]
    public void RollUnlocksFromTheLockedPoolsOnly(int seed, int jebUnlocked, int historyUnlocked, string message)
    {
        Harness.NewGame();
        var radar = Radar();
        var data = ArchiveSaveData.Instance;
        // Numbers 1 to n are marked unlocked first. With 24, only Jebediah File #25 is locked, and
        // seed 110 must unlock it. With all 25 and 9 history entries, only history #10 is left,
        // and the same seed takes it there. Seed 146 with both pools full fails.
        data.UnlockedJebFiles.UnionWith(Enumerable.Range(1, jebUnlocked));
        data.UnlockedSearchHistory.UnionWith(Enumerable.Range(1, historyUnlocked));
        UnityEngine.Random.InitState(seed);
        GameHost.PressButton(radar, Snatch);
        Engine.RunSeconds(60);
        var posted = ScreenMessages.Posted.Single();
        Assert.Contains(message, posted);
        int unlocked = data.UnlockedJebFiles.Count + data.UnlockedSearchHistory.Count;
        // A success adds exactly one entry across both sets, and a failure adds none.
        Assert.Equal(jebUnlocked + historyUnlocked + (posted.Contains("FAILED") ? 0 : 1), unlocked);
    }

    [Fact]
    public void UnlockedSetsAreSavedPerSaveAndReadBackInTheirScenes()
    {
        Harness.NewGame();
        GameHost.LoadScene(GameScenes.FLIGHT);
        // Added as 12 then 3, and saved in that order, comma-separated; the read-back below is
        // compared after sorting.
        ArchiveSaveData.Instance.UnlockedJebFiles.UnionWith(new[] { 12, 3 });
        ArchiveSaveData.Instance.UnlockedSearchHistory.Add(4);
        var text = File.ReadAllText(GameHost.SaveGame());
        Assert.Contains("UnlockedJebFiles = 12,3\n\t\tUnlockedSearchHistory = 4\n", text);
        // Loading another save gives empty sets, so the sets belong to the save.
        GameHost.LoadGame("other");
        Assert.Empty(ArchiveSaveData.Instance.UnlockedJebFiles);
        Assert.Empty(ArchiveSaveData.Instance.UnlockedSearchHistory);
        GameHost.LoadGame("default");
        // Back on the default save, each of these four scenes finds the same sets.
        foreach (var scene in new[] { GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR, GameScenes.SPACECENTER })
        {
            GameHost.LoadScene(scene);
            Assert.Equal(new[] { 3, 12 }, ArchiveSaveData.Instance.UnlockedJebFiles.OrderBy(x => x));
            Assert.Equal(new[] { 4 }, ArchiveSaveData.Instance.UnlockedSearchHistory);
        }
        GameHost.LoadScene(GameScenes.MAINMENU);
        // The main menu has no ArchiveSaveData instance at all.
        Assert.Null(ArchiveSaveData.Instance);
    }


    /// <summary>The space centre on a game whose sets are given, the viewer opened on the list.</summary>
    private static void Open(string list, int[] jeb, int[] history)
    {
        GameHost.LoadScene(GameScenes.SPACECENTER);
        // Instance exists once the space centre has loaded, so the sets are filled after
        // LoadScene.
        ArchiveSaveData.Instance.UnlockedJebFiles.UnionWith(jeb);
        ArchiveSaveData.Instance.UnlockedSearchHistory.UnionWith(history);
        Click("KERBIN ARCHIVES");
        // A null list stays on the access-level menu that lists both sets.
        if (list != null) Click(list);
    }

    private static string Click(string text)
    {
        ImmediateGui.Click(text);
        // The screen is read two frames after the click, so it shows the click's result.
        Engine.RunFrames(2);
        return string.Join("\n", ImmediateGui.Screen);
    }

    [Fact]
    public void ViewerOpensFromTheSpaceCentreButtonWithTheSetsCounted()
    {
        Harness.NewGame();
        Open(null, new[] { 5, 9 }, new int[0]);
        // Each count is the number unlocked over the pool size: 25 files and 10 history entries.
        Assert.Contains("== Kerbin Archives - Database Viewer ==\n  Select Database Access Level\n  [Jebediah Files (2 / 25 Unlocked)]\n"
                        + "  [Jeb's Search History (0 / 10 Unlocked)]", string.Join("\n", ImmediateGui.Screen));
    }

    [Fact]
    public void ListsPageTheUnlockedFilesInNumberOrderWithTheirImages()
    {
        Harness.NewGame(dir =>
        {
            // Image n is n pixels wide and 1 high, and history4 is 4x4, so the drawn size tells
            // which file is shown.
            foreach (int n in new[] { 3, 7, 12 }) Harness.Write(dir, Files + n + ".png", Harness.Png(n, 1));
            Harness.Write(dir, Files + "history4.png", Harness.Png(4, 4));
        });
        // Unlocked as 12, 3, 7 but listed 3, 7, 12.
        Open("Jebediah Files", new[] { 12, 3, 7 }, new[] { 4 });
        // Previous on the first entry stays there, and Next on the last entry stays on the last.
        Assert.Contains("Zoom: 100%\n  <image  3x1 drawn 3x1>\n  [< Previous]\n  Unlocked File #3 (1 of 3)", Click("< Previous"));
        Assert.Contains("<image  7x1 drawn 7x1>\n  [< Previous]\n  Unlocked File #7 (2 of 3)", Click("Next"));
        Click("Next");
        Assert.Contains("<image  12x1 drawn 12x1>\n  [< Previous]\n  Unlocked File #12 (3 of 3)", Click("Next"));
        Click("< Back");
        // Back returns to the level menu, where the history list opens on history4.png.
        Assert.Contains("<image  4x4 drawn 4x4>\n  [< Previous]\n  Unlocked File #4 (1 of 1)", Click("Jeb's Search"));
        Click("< Back");
        // Close Terminal removes the viewer from the screen.
        Assert.DoesNotContain("Database Viewer", Click("Close Terminal"));
    }

    [Fact]
    public void EmptyListSaysSoAndAMissingImageLogsAWarning()
    {
        // The game is set up without 2.png.
        var dir = Harness.NewGame(d => File.Delete(Path.Combine(d, Files + "2.png")));
        // File #2 is unlocked, but the search history is empty, so that list shows the message and
        // no paging buttons.
        Open("Jeb's Search", new[] { 2 }, new int[0]);
        var screen = string.Join("\n", ImmediateGui.Screen);
        Assert.Contains("NO FILES UNLOCKED YET!", screen);
        Assert.DoesNotContain("Previous", screen);
        Click("< Back");
        screen = Click("Jebediah Files");
        // The warning gives the missing file's full path; the entry is still listed, with no image
        // line.
        Assert.True(Harness.Logged("[WRN] [KerbinArchives] File missing on disk at path: " + dir + "/" + Files + "2.png"));
        Assert.Contains("Zoom: 100%\n  [< Previous]\n  Unlocked File #2 (1 of 1)", screen);
    }

    [Fact]
    public void ZoomButtonsFitAndScrollWheelScaleTheImageWithinLimits()
    {
        Harness.NewGame(dir => Harness.Write(dir, Files + "1.png", Harness.Png(1500, 1000)));
        Open("Jebediah Files", new[] { 1 }, new int[0]);
        // A 1500x1000 image opens fitted at 50%, drawn 750x500.
        Assert.Contains("Zoom: 50%\n  <image  1500x1000 drawn 750x500>", string.Join("\n", ImmediateGui.Screen));
        // + multiplies the zoom by 1.2 and - by 0.8: 50 to 60 to 48, and Fit returns to 50.
        Assert.Contains("Zoom: 60%", Click("+"));
        Assert.Contains("Zoom: 48%", Click("-"));
        Assert.Contains("Zoom: 50%", Click("Fit"));
        // Each wheel notch at the default point multiplies by 1.1 or 0.9: 50 to 55 to 49.5, drawn
        // 742.5 shown as 742 by 495.
        Assert.Contains("Zoom: 55%", Scroll(-1));
        Assert.Contains("drawn 742x495", Scroll(1));
        // With the pointer at 10,10 the wheel leaves the zoom as it was.
        Assert.Contains("drawn 742x495", Scroll(-1, 10, 10));
        for (int i = 0; i < 13; i++) Click("+");
        // Fourteen presses of + from 49.5% would pass 635%, so the zoom stops at the 500% cap.
        Assert.Contains("Zoom: 500%", Click("+"));
        for (int i = 0; i < 17; i++) Click("-");
        // Eighteen presses of - from 500% would reach about 9%, so the zoom stops at the 10%
        // floor.
        Assert.Contains("Zoom: 10%", Click("-"));
    }

    private static string Scroll(float delta, float x = 960, float y = 540)
    {
        ImmediateGui.Scroll(delta, x, y);
        Engine.RunFrames(2);
        return string.Join("\n", ImmediateGui.Screen);
    }
}
