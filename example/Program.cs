// The start: does BepInEx's part (creates the Plugin on a GameObject, which runs its Awake) and then
// drives the stand-in game so the plug-in's hooks and Update loops run, printing what they log.
using System;
using System.IO;
using OldMarketAutomation;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Application.persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "saves");

        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();

        var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        StubEngine.RunFrame();

        var game = new GameObject("GameManager").AddComponent<GameManager>();
        game.LoadWorldServer();
        for (int i = 0; i < 50; i++)
        {
            StubEngine.RunFrame(0.1f);
        }
        game.SleepServerRpc();
        game.NextDayServer();
        SaveManager.Instance.SaveGame();
        Console.WriteLine("Done.");
    }
}
