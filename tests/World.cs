/*
 * Gives every test one shared plug-in loader and per-process temp folders. On each load it resets
 * the engine, installs an empty automation config and restores the chest capacity default. It then
 * builds the scene and loads the world. Parallel runs are disabled because all tests share this
 * static loader, these folders and the slot.
 */
using System.IO;
using System.Linq;
using OldMarketAutomation;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in once, as BepInEx does, and starts the stand-in game on a fresh slot holding the save (or none), or reloads the saved one.</summary>
internal static class World
{
    private static GameObject _loader;

    public static GameManager Load(WorldSave save, bool reload = false, bool grounds = true)
    {
        // The first call creates a unique temp root for config and saves, an English locale, and a
        // loader object kept across loads that hosts the Plugin.
        if (_loader == null)
        {
            string root = Path.Combine(Path.GetTempPath(), "oma-tests-" + System.Guid.NewGuid().ToString("N"));
            BepInEx.Paths.ConfigPath = Path.Combine(root, "config");
            Application.persistentDataPath = Path.Combine(root, "saves");
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new UnityEngine.Localization.Locale { Identifier = { Code = "en" } };
            _loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(_loader);
            _loader.AddComponent<Plugin>();
        }
        StubEngine.Reset(_loader);
        AutomationStore.ReplaceConfig(new AutomationConfig());
        Plugin.Settings.StorageChestCapacity.Value = Plugin.Settings.StorageChestCapacity.DefaultValue;
        // Without reload, the slot folder and automation file are deleted so each test starts
        // clean. With reload, the last save stays to be read.
        if (!reload)
        {
            string slot = Path.Combine(Application.persistentDataPath, "slot1");
            if (Directory.Exists(slot)) Directory.Delete(slot, true);
            File.Delete(Path.Combine(BepInEx.Paths.ConfigPath, "OldMarketAutomation_automation.json"));
        }
        // A null save writes nothing and loads whatever the slot holds.
        if (save != null) GameContent.WriteSave("slot1", save);
        GameManager gm = GameContent.BuildScene(grounds);
        gm.LoadWorldServer();
        return gm;
    }

    public static void Frames(int n)
    {
        // Each frame advances 0.1 s, so 10 frames make one simulated second.
        for (int i = 0; i < n; i++) StubEngine.RunFrame(0.1f);
    }

    /// <summary>
    /// Inactive workers are included; null is returned when no worker has the id.
    /// </summary>
    public static ModWorker Worker(long id) => Object.FindObjectsOfType<ModWorker>(true).FirstOrDefault(w => w.EmployeeId == id);
}
