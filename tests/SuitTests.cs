/*
 * Covers the custom EVA suit add-on: SuitLibrary loading suit textures from PNG files, the
 * immediate-mode suit window, putting a kerbal's chosen suit on its body material aboard and on
 * EVA, and keeping choices per save in a CustomSuitScenario node. Game writes suit files whose
 * clashing names and bad data decide which file wins. Flight spawns one pod per crew name. Choose
 * and Click run frames after acting so the change has been applied before the asserts.
 */
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;
using WeldeRa.CustomEVA;
using Xunit;

public class SuitTests
{
    private const string Plugins = "GameData/NorvoRo/Plugins/";

    /// <summary>A game with the user's suits: red (4 px) in customeva and an 8 px RED in Plugins; blue in customeva
    /// is not a PNG, blue (16 px) in Plugins; stocknames.txt names futureSuit, a blank line and a // line.</summary>
    private static string Game(bool suits = true)
    {
        return Harness.NewGame(d =>
        {
            if (!suits) return;
            // customeva's red (4 px) wins over Plugins' RED (8 px), which differs only in case and
            // makes no third suit. customeva's blue cannot be decoded, so Plugins' 16 px blue is
            // used instead.
            Harness.Write(d, Plugins + "customeva/orangeSuite_diffuse_red.png", Harness.Png(4, 4));
            Harness.Write(d, Plugins + "orangeSuite_diffuse_RED.png", Harness.Png(8, 8));
            Harness.Write(d, Plugins + "customeva/orangeSuite_diffuse_blue.png", Encoding.ASCII.GetBytes("not a png"));
            Harness.Write(d, Plugins + "orangeSuite_diffuse_blue.png", Harness.Png(16, 16));
            // Only futureSuit counts from this list; the blank line and the // line are skipped,
            // so vintageSuit stays unlisted, as the switch test relies on.
            Harness.Write(d, Plugins + "customeva/stocknames.txt", Encoding.ASCII.GetBytes("futureSuit\n\n// vintageSuit\n"));
        });
    }

    private static void Flight(params string[] crew)
    {
        GameHost.LoadScene(GameScenes.FLIGHT);
        GameHost.SpawnVessel("Kerbal X", crew.Select(c => "mk1pod").ToList(), "Kerbin", GameHost.KscLatitude, GameHost.KscLongitude, 0, null, crew);
        Engine.RunFrame();
    }

    private static Material Body(string kerbal)
    {
        // The body renderer is the SkinnedMeshRenderer whose parent is named "kerbal " plus the
        // name; the suit goes on its first shared material.
        return Object.FindObjectsOfType<SkinnedMeshRenderer>().First(r => r.transform.parent.gameObject.name == "kerbal " + kerbal).sharedMaterials[0];
    }

    private static void Choose(string kerbal, string suit)
    {
        SuitLibrary.SetSuit(kerbal, suit);
        Engine.RunFrame();
    }

    private static string Screen() { return string.Join("\n", ImmediateGui.Screen); }

    private static void Click(string text)
    {
        ImmediateGui.Click(text);
        Engine.RunFrames(2);
    }

    [Fact]
    public void LibraryLoadsSuitsFolderByFolderAndSkipsNonPngs()
    {
        Game();
        GameHost.LoadScene(GameScenes.SPACECENTER);
        Engine.RunFrame();
        Assert.True(Harness.Logged("[LOG] [NDCustomEVA] Loaded suit 'red' from " + Path.Combine(KSPUtil.ApplicationRootPath, Plugins + "customeva")));
        Assert.True(Harness.Logged("[WRN] [NDCustomEVA] Could not decode "));
        // Dictionary order is not fixed, so the keys are sorted before comparing.
        Assert.Equal(new[] { "blue", "red" }, SuitLibrary.Suits.Keys.OrderBy(k => k));
        Assert.Equal(16, SuitLibrary.Suits["blue"].width);
        Assert.Equal(4, SuitLibrary.Suits["red"].width);
    }

    [Fact]
    public void SuitWindowAssignsAndTakesBackSuits()
    {
        Game();
        HighLogic.CurrentGame.CrewRoster.GetOrAdd("Jebediah");
        HighLogic.CurrentGame.CrewRoster.GetOrAdd("Bill");
        GameHost.LoadScene(GameScenes.SPACECENTER);
        Engine.RunFrame();
        GameHost.ClickToolbar();
        Engine.RunFrame();
        // Each kerbal line shows the current suit in brackets. The radio list offers Stock and
        // then the loaded suits with capitalised names.
        Assert.Contains("== EVA Suits - Crew Roster ==\n  Jebediah   [Stock]\n  (x) Stock\n  ( ) Blue\n  ( ) Red\n  Bill   [Stock]", Screen());
        Click("Red");
        Assert.Equal("red", SuitLibrary.GetSuit("Jebediah"));
        Assert.Contains("Jebediah   [Red]", Screen());
        Click("Stock");
        // Choosing Stock removes the entry, so GetSuit returns null.
        Assert.Null(SuitLibrary.GetSuit("Jebediah"));
        GameHost.ClickToolbar();
        Engine.RunFrame();
        Assert.DoesNotContain("EVA Suits", Screen());
    }

    [Fact]
    public void SuitWindowListsTheActiveCrewInFlightAndDumpsEveryKerbal()
    {
        Game();
        Flight("Jebediah");
        // Bill sits in a second vessel nearby. The flight window lists only the active vessel's
        // crew, yet Dump logs every kerbal's renderers, Bill's included.
        GameHost.SpawnVessel("Other", new[] { "mk1pod" }, "Kerbin", GameHost.KscLatitude, GameHost.KscLongitude + 0.01, 0, null, new[] { "Bill" });
        Engine.RunFrame();
        GameHost.ClickToolbar();
        Engine.RunFrame();
        Assert.Contains("== EVA Suits - Current Vessel Crew ==\n  Jebediah   [Stock]", Screen());
        Assert.DoesNotContain("Bill", Screen());
        Click("Dump");
        Assert.True(Harness.Logged("[NDCustomEVA] Kerbal Jebediah | renderer=body01 | material=kerbalSuit | shader=KSP/Bumped Specular | mainTexture=orangeSuite_diffuse"));
        Assert.True(Harness.Logged("[NDCustomEVA] Kerbal Bill | renderer=helmet | material=helmet | shader=KSP/Specular | mainTexture=kerbalHelmetGrey"));
    }

    [Fact]
    public void AstronautComplexShowsTheWindowWhichSaysWhenNoSuitsAreLoaded()
    {
        Game(false);
        GameHost.LoadScene(GameScenes.SPACECENTER);
        Engine.RunFrame();
        // With no suit files the window still opens from the astronaut complex and says so;
        // closing the complex closes it.
        GameHost.AstronautComplex(true);
        Engine.RunFrame();
        Assert.Contains("== EVA Suits - Crew Roster ==\n  No orangeSuite_diffuse_*.png files found next to the plugin.", Screen());
        GameHost.AstronautComplex(false);
        Engine.RunFrame();
        Assert.DoesNotContain("EVA Suits", Screen());
    }

    [Fact]
    public void ChosenSuitIsWornAboardAndOnEva()
    {
        Game();
        Flight("Jebediah");
        Choose("Jebediah", "red");
        Assert.Same(SuitLibrary.Suits["red"], Body("Jebediah").mainTexture);
        GameHost.Eva("Jebediah");
        // Half a second into EVA the suit is already red, and the EVA log line appears only once
        // over the next 2 s.
        Engine.RunSeconds(0.5f);
        Assert.Same(SuitLibrary.Suits["red"], Body("Jebediah").mainTexture);
        Engine.RunSeconds(2);
        Assert.Single(Engine.Log, l => l.StartsWith("[LOG] [NDCustomEVA] KerbalEVA Jebediah suit=red | renderer=body01 |"));
    }

    [Fact]
    public void SwitchesGoDirectlyAndStockRestoresTheKerbalsOwnTexture()
    {
        Game();
        Flight("Jebediah", "Bill", "Bob");
        var future = new Texture2D(4, 4) { name = "futureSuit_diffuse" };
        var vintage = new Texture2D(4, 4) { name = "vintageSuit_diffuse" };
        Body("Bill").mainTexture = future;
        Body("Bob").mainTexture = vintage;
        var stock = Body("Jebediah").mainTexture;
        // Bill's futureSuit texture is stock by stocknames.txt and is replaced by red. Bob's
        // vintageSuit is unlisted and is left alone.
        foreach (var k in new[] { "Jebediah", "Bill", "Bob" }) SuitLibrary.SetSuit(k, "red");
        Choose("Jebediah", "blue");
        Assert.Same(SuitLibrary.Suits["blue"], Body("Jebediah").mainTexture);
        Assert.Same(SuitLibrary.Suits["red"], Body("Bill").mainTexture);
        Assert.Same(vintage, Body("Bob").mainTexture);
        Assert.All(Object.FindObjectsOfType<MeshRenderer>().Where(r => r.gameObject.name == "helmet"),
            r => Assert.Equal("kerbalHelmetGrey", r.sharedMaterials[0].mainTexture.name));

        // An unknown suit name acts like Stock. Each kerbal gets back its own earlier texture, so
        // Bill returns to futureSuit.
        Choose("Jebediah", "ghost");
        Choose("Bill", null);
        Assert.Same(stock, Body("Jebediah").mainTexture);
        Assert.Same(future, Body("Bill").mainTexture);
    }

    [Fact]
    public void SuitChoicesAreKeptPerSave()
    {
        var dir = Game();
        GameHost.LoadScene(GameScenes.SPACECENTER);
        // Bill's choice is cleared before the save is written, so only Jebediah's KERBAL node
        // appears.
        SuitLibrary.SetSuit("Jebediah", "red");
        SuitLibrary.SetSuit("Bill", "blue");
        SuitLibrary.SetSuit("Bill", null);
        var saved = ConfigNode.Load(GameHost.SaveGame()).GetNode("GAME").GetNodes("SCENARIO").Single(s => s.GetValue("name") == "CustomSuitScenario");
        var kerbal = saved.GetNodes("KERBAL").Single();
        Assert.Equal(new[] { "Jebediah", "red" }, new[] { kerbal.GetValue("name"), kerbal.GetValue("suit") });

        // Another save starts with no choices; Restart on the first folder reads Jebediah's choice
        // back from the scenario.
        GameHost.LoadGame("other");
        Assert.Null(SuitLibrary.GetSuit("Jebediah"));
        Harness.Restart(dir);
        GameHost.LoadScene(GameScenes.SPACECENTER);
        Assert.Equal("red", SuitLibrary.GetSuit("Jebediah"));
    }
}
