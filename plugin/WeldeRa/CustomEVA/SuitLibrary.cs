/*
 * Loads custom suit textures from PNG files and holds the per-kerbal suit assignments that
 * SuitApplier reads, saving them with each game through a scenario module. EnsureLoaded runs once
 * per session, scanning a fixed list of directories for stocknames.txt entries and for
 * orangeSuite_diffuse_*.png files, whose name suffix becomes the suit id. SetSuit and the
 * scenario's OnLoad both change the assignments and set SuitApplier.ForceScan so the change shows
 * on the next frame, and OnSave writes each assignment as a KERBAL node.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WeldeRa.CustomEVA
{
    // =====================================================================
    // Library: loads orangeSuite_diffuse PNGs. Assignments: persisted in a scenario.
    // =====================================================================
    public static class SuitLibrary
    {
        /// <summary>
        /// The suit id is the file name after this prefix; e.g. orangeSuite_diffuse_blue.png gives
        /// id "blue".
        /// </summary>
        public const string FilePrefix = "orangeSuite_diffuse_";
        public const string TexNamePrefix = "NDCustomSuit_";

        // Everything runtime textures could be named that would mean "this is a stock suit".
        // Extendable from a stocknames.txt placed next to the PNGs (one name per line).
        public static readonly List<string> StockTextureNames = new List<string>
        {
            "orangeSuite_diffuse"
        };

        /// <summary>
        /// Ignore-case keys, so "Blue" and "blue" name the same suit and only the first file found
        /// is loaded.
        /// </summary>
        public static readonly Dictionary<string, Texture2D> Suits =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        // kerbal name -> suit id ("" or null = stock)
        public static readonly Dictionary<string, string> Assignments = new Dictionary<string, string>();

        // Remembers the stock orangeSuite texture object, so stock suits can be swapped back in.
        public static Texture LastStockTexture;

        /// <summary>
        /// Set before scanning, so a load that finds nothing or fails is not retried in the same
        /// session.
        /// </summary>
        private static bool loaded;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;

            var dirs = new List<string>();
            try
            {
                // Any exception here only drops the assembly-relative directories; the fixed
                // GameData paths below are still searched.
                var loc = Assembly.GetExecutingAssembly().Location;
                var asmDir = Path.GetDirectoryName(loc);
                dirs.Add(asmDir);
                dirs.Add(Path.Combine(asmDir, "customeva"));
            }
            catch { }
            var root = KSPUtil.ApplicationRootPath;
            dirs.Add(Path.Combine(root, "GameData/NorvoRo/Plugins/customeva"));
            dirs.Add(Path.Combine(root, "GameData/NorvoRo/Plugins"));

            // Distinct removes paths that are equal as strings, such as an assembly folder that is
            // also one of the fixed paths.
            foreach (var dir in dirs.Distinct())
            {
                if (!Directory.Exists(dir)) continue;

                var namesFile = Path.Combine(dir, "stocknames.txt");
                if (File.Exists(namesFile))
                {
                    foreach (var line in File.ReadAllLines(namesFile))
                    {
                        var n = line.Trim();
                        // Blank lines and lines starting with // are skipped, and names already
                        // present, ignoring case, are not added twice.
                        if (n.Length == 0 || n.StartsWith("//")) continue;
                        if (!StockTextureNames.Contains(n, StringComparer.OrdinalIgnoreCase))
                        {
                            StockTextureNames.Add(n);
                            Debug.Log("[NDCustomEVA] Extra stock texture name: " + n);
                        }
                    }
                }

                foreach (var png in Directory.GetFiles(dir, "orangeSuite_diffuse_*.png"))
                {
                    // A file named orangeSuite_diffuse_.png gives an empty id and is skipped; an
                    // id already loaded from an earlier directory keeps its first texture.
                    var id = Path.GetFileNameWithoutExtension(png).Substring(FilePrefix.Length);
                    if (id.Length == 0 || Suits.ContainsKey(id)) continue;
                    try
                    {
                        // The 2×2 size is only a placeholder, since LoadImage resizes the texture
                        // to the PNG's dimensions.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (!tex.LoadImage(File.ReadAllBytes(png), false))
                        {
                            Debug.LogWarning("[NDCustomEVA] Could not decode " + png);
                            continue;
                        }
                        tex.name = TexNamePrefix + id;
                        tex.filterMode = FilterMode.Bilinear;
                        tex.anisoLevel = 4;
                        // Rebuilds mipmaps and marks the texture non-readable, dropping its
                        // CPU-side copy.
                        tex.Apply(true, true);
                        Suits[id] = tex;
                        Debug.Log("[NDCustomEVA] Loaded suit '" + id + "' from " + png);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[NDCustomEVA] Failed loading " + png + ": " + e);
                    }
                }
            }

            if (Suits.Count == 0)
                Debug.LogWarning("[NDCustomEVA] No orangeSuite_diffuse_*.png files found.");
        }

        public static string Pretty(string id)
        {
            // Uppercases only the first character, e.g. "blue" becomes "Blue"; an empty id is
            // returned unchanged.
            return id.Length == 0 ? id : char.ToUpper(id[0]) + id.Substring(1);
        }

        public static string GetSuit(string kerbalName)
        {
            string s;
            // Null means Stock, which is how both the window and Apply read an unassigned kerbal.
            return Assignments.TryGetValue(kerbalName, out s) ? s : null;
        }

        public static void SetSuit(string kerbalName, string id)
        {
            // Stock is stored as the absence of an entry, so null and empty ids both remove it.
            if (string.IsNullOrEmpty(id)) Assignments.Remove(kerbalName);
            else Assignments[kerbalName] = id;
            SuitApplier.ForceScan = true;
        }
    }

    // =====================================================================
    // Scenario: keeps suit choices per save.
    // =====================================================================
    [KSPScenario(
        ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.EDITOR, GameScenes.TRACKSTATION)]
    public class CustomSuitScenario : ScenarioModule
    {
        public override void OnLoad(ConfigNode node)
        {
            // Cleared first so assignments from a previously loaded save do not carry over;
            // entries missing a name or a suit are dropped.
            SuitLibrary.Assignments.Clear();
            foreach (var child in node.GetNodes("KERBAL"))
            {
                var name = child.GetValue("name");
                var suit = child.GetValue("suit");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(suit))
                    SuitLibrary.Assignments[name] = suit;
            }
            SuitApplier.ForceScan = true;
        }

        public override void OnSave(ConfigNode node)
        {
            // Only kerbals with a custom suit are written; Stock kerbals are absent, matching how
            // OnLoad rebuilds the map.
            foreach (var kv in SuitLibrary.Assignments)
            {
                var child = node.AddNode("KERBAL");
                child.AddValue("name", kv.Key);
                child.AddValue("suit", kv.Value);
            }
        }
    }
}
