using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using Xunit;

// The add-ons keep static state, as they do in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game stand-in with the plug-in, as the example does, in a fresh game folder.</summary>
public static class Harness
{
    public static readonly Assembly Plugin = typeof(NorvoRo.TheWaitingGame).Assembly;

    public static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "NorvoRo.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>A new game folder holding a copy of the repository's GameData; prepare may add or remove files
    /// before the game starts. Each run starts with the plug-in's statics as a new process has them.</summary>
    public static string NewGame(Action<string> prepare = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "norvoro-test-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(RepoRoot, "GameData"), Path.Combine(dir, "GameData"));
        prepare?.Invoke(dir);
        Restart(dir);
        return dir;
    }

    /// <summary>The plug-in's statics as a new process has them, read once before any test runs the plug-in:
    /// plain values, and the items of static collections.</summary>
    private static readonly List<(FieldInfo field, object value, object[] items)> initial =
        Plugin.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral)
            .Select(f => (f, f.GetValue(null), f.GetValue(null) is IEnumerable e && !(e is string) ? e.Cast<object>().ToArray() : null))
            .ToList();

    /// <summary>A later run of the game on the same folder, with the plug-in's statics as they were at first.</summary>
    public static void Restart(string dir)
    {
        foreach (var (field, value, items) in initial)
        {
            if (!field.IsInitOnly) field.SetValue(null, value);
            if (items == null || value == null) continue;
            value.GetType().GetMethod("Clear").Invoke(value, null);
            foreach (var item in items)
            {
                if (value is IDictionary d) d.Add(item.GetType().GetProperty("Key").GetValue(item), item.GetType().GetProperty("Value").GetValue(item));
                else value.GetType().GetMethod("Add", new[] { item.GetType() }).Invoke(value, new[] { item });
            }
        }
        Engine.LogWriter = null;
        GameHost.Start(dir, Plugin);
    }

    public static bool Logged(string text) { return Engine.Log.Any(l => l.Contains(text)); }

    public static string Write(string dir, string relative, byte[] data)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A PNG's signature and IHDR header with the given width and height: all the images the tests need.</summary>
    public static byte[] Png(int w, int h)
    {
        return new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, (byte)(w >> 8), (byte)w, 0, 0, (byte)(h >> 8), (byte)h };
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        if (!Directory.Exists(from)) return;
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(f, target);
        }
    }
}
