using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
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

    /// <summary>A later run of the game on the same folder.</summary>
    public static void Restart(string dir)
    {
        foreach (var type in Plugin.GetTypes().Where(t => !t.ContainsGenericParameters))
        {
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            if (type.TypeInitializer != null) RunInitializer(type);
        }
        Engine.LogWriter = null;
        GameHost.Start(dir, Plugin);
    }

    /// <summary>Runs the type's static initializer again: reflection's Invoke skips one that has already run.</summary>
    private static void RunInitializer(Type type)
    {
        var init = new DynamicMethod("init", null, Type.EmptyTypes, type, true);
        var il = init.GetILGenerator();
        il.Emit(OpCodes.Call, type.TypeInitializer);
        il.Emit(OpCodes.Ret);
        init.Invoke(null, null);
    }

    public static bool Logged(string text) { return Engine.Log.Any(l => l.Contains(text)); }

    public static string Write(string dir, string relative, byte[] data)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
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
