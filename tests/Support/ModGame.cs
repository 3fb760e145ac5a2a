using System.Collections;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

// The mod is static and the game has one world at a time: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshCombatCore.Tests;

/// <summary>
/// Starts the mod once per test run the way the game starts it (the mod folder's dll and Decs/ through
/// the dec loader, which creates Bootstrap and calls PostLoad), and gives each test a small world,
/// frames, the mod's log and its published surface.
/// </summary>
public static class ModGame
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ashcombatcore.log");
    public static readonly List<string> LoaderReports = new();
    static bool started;

    public static string ModDir
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "src", "bin", "mod", "Assemblies", "AshCombatCore.dll")))
                    return Path.Combine(d.FullName, "src", "bin", "mod");
            throw new DirectoryNotFoundException("the mod folder src/bin/mod");
        }
    }

    /// <summary>Starts the mod (once) and makes a new world with a flat map of the given size.</summary>
    public static Map NewWorld(int x = 40, int z = 30, int seed = 1)
    {
        Start();
        World.Create(x, z, seed);
        Frames(1);
        return World.Active.ActiveMap;
    }

    public static void Start()
    {
        if (started) return;
        started = true;
        File.Delete(LogPath);
        GameDecs.Load();
        // One Off switch, read at start (the Off-switch job): raids then advance only on a mod's order.
        DevFile("noadvance");
        try
        {
            var asm = Assembly.LoadFrom(Path.Combine(ModDir, "Assemblies", "AshCombatCore.dll"));
            new Dec.DecLoader(LoaderReports.Add, asm).AddFolder(Path.Combine(ModDir, "Decs")).Finish();
        }
        finally { DevFile("noadvance", null); }
        Frames(30); // the first cadence: graft into the trees, check the alert decs
    }

    public static void Frames(int n)
    {
        var tree = (SceneTree)Engine.GetMainLoop();
        for (int i = 0; i < n; i++) tree.RunFrame();
    }

    public static void Seconds(double s) => Frames((int)Math.Ceiling(s / SceneTree.FrameSeconds));

    /// <summary>The log as it stands; Mark() then Log(mark) gives what was written since.</summary>
    public static string Log(long since = 0)
    {
        if (!File.Exists(LogPath)) return "";
        using var f = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        f.Position = Math.Min(since, f.Length);
        return new StreamReader(f).ReadToEnd();
    }

    public static long Mark() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    /// <summary>The surface as another mod reads it from the capability registry.</summary>
    public static Dictionary<string, object> Surface
    {
        get
        {
            var reg = (IDictionary)AppDomain.CurrentDomain.GetData("renrimex.native.capabilities");
            Func<object> f;
            lock (reg) f = (Func<object>)reg["renrimex.combat/core@1"];
            return (Dictionary<string, object>)f();
        }
    }

    public static object Call(string member, params object[] args) => ((Delegate)Surface[member]).DynamicInvoke(args);

    public static Human Spawn(string name, FactionDec faction, int x, int z, string weapon = "HuntingRifle",
        int rounds = -1, int reserve = 20, int medicine = 0, int skill = 6)
        => World.Active.ActiveMap.SpawnHuman(name, faction, new Vector3I(x, 0, z), weapon, rounds, reserve, medicine, skill);

    /// <summary>A dev trigger or switch file, ashcombatcore.NAME in the temp folder; null deletes it.</summary>
    public static void DevFile(string name, string content = "")
    {
        var p = Path.Combine(Path.GetTempPath(), "ashcombatcore." + name);
        if (content == null) File.Delete(p); else File.WriteAllText(p, content);
    }
}
