// The start: it does BepInEx's part and no more. It points the config folder at its first argument, adds the
// plug-in to a new GameObject as BepInEx's chainloader does, runs frames for the seconds given, then destroys it.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using Tweaks;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <config folder> [seconds]");
            return 2;
        }
        GameObject manager = Load(args[0]);
        Console.WriteLine($"Tweaks loaded; settings in {manager.GetComponent<TweaksPlugin>().Config.ConfigFilePath}");
        RunFrames(args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1.0);
        UnityEngine.Object.Destroy(manager);
        Console.WriteLine("Tweaks unloaded");
        return 0;
    }

    public static GameObject Load(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<TweaksPlugin>();
        return manager;
    }

    public static void RunFrames(double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(16);
        }
    }
}
