// The start: does BepInEx's part (creates the Plugin on a GameObject, which runs its Awake) and then
// drives the stand-in game so the plug-in's hooks and Update loops run, printing what they did.
using System;
using System.IO;
using System.Linq;
using OldMarketAutomation;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static void Main()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Application.persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "saves");
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new UnityEngine.Localization.Locale { Identifier = { Code = "en" } };

        GameObject bepInEx = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(bepInEx);
        bepInEx.AddComponent<Plugin>();

        // A save slot with coins, the four modded workers hired, and cows, fields, apple trees, a fish trap and chests.
        var save = new WorldSave { coins = 5000, employees = { ModEmployees.FeederId, ModEmployees.GrowerId, ModEmployees.OrchardId, ModEmployees.FisherId } };
        for (int i = 0; i < 2; i++)
        {
            save.blocks.Add(GameContent.At(GameContent.Cow, -13f + 6f * i, 0f));
            save.blocks.Add(GameContent.At(GameContent.Field, 28f + 2f * i, 0f));
            save.blocks.Add(GameContent.At(GameContent.AppleTree, 20f + 3f * i, 25f));
            save.blocks.Add(GameContent.At(GameContent.ResourceChest, 10f + 2f * i, 20f));
        }
        save.blocks.Add(GameContent.At(GameContent.FishTrap, 40f, 30f));
        save.blocks.Add(GameContent.At(GameContent.Shelf, 15f, 5f));
        GameContent.WriteSave("slot1", save);

        // The game starts in its main menu, where the plug-in's ticker and debug keys already run
        // (OMA_AUTOSTART=1 starts the slot from there); else play solo and pick slot 1, as a player would.
        GameContent.Install();
        SceneManager.LoadScene("MainMenu");
        for (int i = 0; i < 40; i++)
        {
            StubEngine.RunFrame(0.1f);
        }
        if (SceneManager.GetActiveScene().name == "MainMenu")
        {
            MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
            menu.PlaySolo();
            menu.buttonSlot1.onClick.Invoke();
        }
        GameManager game = GameManager.Instance;
        // What the automation panel would set: two wheat fields in the farm's base area.
        AutomationStore.ChangeCount(WorkerKind.Grower, AutomationStore.GetAreas(WorkerKind.Grower)[0].areaId, GameContent.WheatSeed, 2);
        for (int day = 0; day < 3; day++)
        {
            for (int i = 0; i < 300; i++)
            {
                StubEngine.RunFrame(0.1f);
            }
            game.SleepServerRpc();
        }
        bool saved = SaveManager.Instance.SaveGame();

        Console.WriteLine("Hire list: " + string.Join(", ", game.employeeDatabase.Select(e => e.GetLocalizedName())));
        Console.WriteLine("Workers: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ModWorker>().Select(w => w.name)));
        Console.WriteLine("On shelves: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<Item>().Where(i => i.onStand.Value).Select(i => i.itemSO.itemName + " x" + i.amount.Value)));
        Console.WriteLine("Coins: " + ModEmployees.GetCoins(game) + ", day " + game.Day);
        Console.WriteLine("Saved: " + saved + ", slot files: " + string.Join(", ", Directory.GetFiles(Path.Combine(Application.persistentDataPath, "slot1")).Select(Path.GetFileName)));
    }
}
