// The start: does the game's part. It loads the plug-in into the game stand-in (stubs/) and plays a
// session file, one command a line, printing the game's log and screen messages as they come.
// Usage: dotnet run --project example -- GAMEFOLDER SESSIONFILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;

/// <summary>
/// Main starts the game once, then each session line's words go to Run, whose first word picks one
/// call on GameHost, Engine or ImmediateGui.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns 2 unless given exactly a game folder and a session file, else 0, even when some
    /// lines failed.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- GAMEFOLDER SESSIONFILE");
            return 2;
        }
        // The plug-in is loaded from beside the built program, not from the game folder.
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NorvoRo.dll"));
        GameHost.Start(args[0], plugin);
        // Skipped lines count too, so a [HOST] message gives the line's place in the session file.
        int lineNo = 0;
        foreach (var raw in File.ReadAllLines(args[1]))
        {
            lineNo++;
            // A double-quoted run becomes one word without its quotes, so load "my save" gives
            // load and my save; a quote left unclosed stays inside its word.
            var words = Regex.Matches(raw.Trim(), "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + raw.Trim());
            // Only these kinds are reported and skipped. A missing word gives
            // ArgumentOutOfRangeException from the list, a bad number gives FormatException, and
            // an unknown name gives ArgumentException.
            try { Run(words); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("[HOST] line " + lineNo + ": " + e.Message);
            }
        }
        return 0;
    }

    /// <summary>
    /// Invariant culture, so 1.5 reads alike on every machine and 1,5 fails.
    /// </summary>
    private static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Case-insensitive, so space gives KeyCode.Space.
    /// </summary>
    private static KeyCode Key(string s) { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }
    private static Vessel V(string name) { return GameHost.FindVessel(name); }
    /// <summary>
    /// Text after the = of the first key= word, so crew=Jeb,Bill gives Jeb,Bill; null when there is
    /// no such word.
    /// </summary>
    private static string Option(List<string> w, string key) { return w.FirstOrDefault(x => x.StartsWith(key + "="))?.Substring(key.Length + 1); }

    private static void Run(List<string> w)
    {
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            case "scene": GameHost.LoadScene((GameScenes)Enum.Parse(typeof(GameScenes), w[1], true)); break;
            case "frames": Engine.RunFrames(int.Parse(w[1])); break;
            case "seconds": Engine.RunSeconds((float)D(w[1])); break;
            case "hold": Engine.Hold(Key(w[1])); break;
            case "release": Engine.Release(Key(w[1])); break;
            // Press shows the key down for the next frame only, so that frame is run here.
            case "press": Engine.Press(Key(w[1])); Engine.RunFrame(); break;
            case "click":
                // click TEXT@N clicks the N-th control (0 first) whose text starts with TEXT.
                int at = rest.LastIndexOf('@');
                if (at > 0 && int.TryParse(rest.Substring(at + 1), out int nth)) ImmediateGui.Click(rest.Substring(0, at), nth);
                else ImmediateGui.Click(rest);
                Engine.RunFrame();
                break;
            case "scroll": ImmediateGui.Scroll((float)D(w[1])); Engine.RunFrame(); break;
            case "screen": foreach (var line in GameHost.PrintScreen()) Console.WriteLine("| " + line); break;
            case "toolbar": GameHost.ClickToolbar(w.Count > 1 ? int.Parse(w[1]) : 0); break;
            case "complex": GameHost.AstronautComplex(w[1] == "open"); break;
            case "seed": UnityEngine.Random.InitState(int.Parse(w[1])); break;
            case "spawn":
                // spawn NAME BODY LAT LON ALT [SITUATION] parts=A,B [crew=X,Y] [type=Probe]
                var sit = w.Count > 6 && !w[6].Contains("=") ? (Vessel.Situations?)Enum.Parse(typeof(Vessel.Situations), w[6], true) : null;
                var crew = Option(w, "crew")?.Split(',');
                var type = (VesselType)Enum.Parse(typeof(VesselType), Option(w, "type") ?? "Ship", true);
                GameHost.SpawnVessel(w[1], Option(w, "parts").Split(','), w[2], D(w[3]), D(w[4]), D(w[5]), sit, crew, type);
                break;
            case "eva": GameHost.Eva(w[1]); break;
            case "velocity": GameHost.SetVelocity(V(w[1]), new Vector3((float)D(w[2]), (float)D(w[3]), (float)D(w[4]))); break;
            case "position":
                var sit2 = w.Count > 6 ? (Vessel.Situations?)Enum.Parse(typeof(Vessel.Situations), w[6], true) : null;
                GameHost.Place(V(w[1]), FlightGlobals.GetBodyByName(w[2]), D(w[3]), D(w[4]), D(w[5]), sit2);
                break;
            case "active": GameHost.SetActiveVessel(V(w[1])); break;
            case "target": FlightGlobals.ActiveVessel.targetObject = w[1] == "none" ? null : V(w[1]); break;
            // Any word but on turns SAS off.
            case "sas": V(w[1]).ActionGroups[KSPActionGroup.SAS] = w[2] == "on"; break;
            case "button": GameHost.PressButton(GameHost.FindPart(V(w[1]), w[2]), string.Join(" ", w.Skip(3))); break;
            case "action": GameHost.FireAction(GameHost.FindPart(V(w[1]), w[2]), string.Join(" ", w.Skip(3))); break;
            case "set": GameHost.SetField(GameHost.FindPart(V(w[1]), w[2]), w[3], w[4]); break;
            case "window": foreach (var line in GameHost.PartWindow(GameHost.FindPart(V(w[1]), w[2]))) Console.WriteLine("| " + line); break;
            // Matches a case-insensitive piece of the id, so pad finds SpaceCenter/LaunchPad.
            case "demolish": (GameHost.FindFacility(w[1]) ?? throw new ArgumentException("no facility " + w[1])).Demolish(); break;
            case "save": GameHost.SaveGame(); break;
            case "load": GameHost.LoadGame(w[1]); break;
            default: throw new ArgumentException("unknown command " + w[0]);
        }
    }
}
