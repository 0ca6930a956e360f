/*
 * Covers the plug-in's text lookup, its BepInEx config file and its debug tooling. Tests switch
 * the selected locale, write a temporary config file and swap it into Plugin.Settings, set OMA_
 * environment variables while stepping frames, and press simulated keys. Each test restores what
 * it changed, in a finally block or at its end, because the locale, Plugin.Settings, the
 * environment and Keyboard.current are process-wide and would otherwise reach other tests. Log
 * output is checked only after the line count taken before the action, so lines from earlier tests
 * are ignored.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using OldMarketAutomation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using Log = BepInEx.Logging.Logger;

public class LocConfigProbeTests
{
    /// <summary>
    /// Null clears the selection, and any other code becomes a new Locale with that identifier
    /// code.
    /// </summary>
    private static void Lang(string c) => LocalizationSettings.SelectedLocale = c == null ? null : new Locale { Identifier = { Code = c } };

    [Fact]
    public void TextFollowsTheSelectedLocaleAndAnUnknownKeyShowsAsItself()
    {
        try
        {
            Lang("fr-FR"); Assert.Equal("Fermer", ModLoc.T("panel.close"));
            Lang("zh-TW"); Assert.Equal("關閉", ModLoc.T("panel.close"));
            // A language with no translation here, such as nl, gives the English text, and with no
            // locale selected the result is not the English one.
            Lang("nl"); Assert.Equal("Close", ModLoc.T("panel.close"));
            Lang(null); Assert.Equal("关闭", ModLoc.T("panel.close"));
            // F fills the current locale's template, here putting 3 and 20 into the German overcap
            // message.
            Lang("de"); Assert.StartsWith("Überkapazität: fehlen 3 (20 gesamt).", ModLoc.F("panel.overcap", 3, 20));
            Assert.Contains("{1}", ModLoc.F("panel.overcap", 3)); // too few arguments: raw template
            Assert.Equal("panel.nothing", ModLoc.T("panel.nothing")); // mistake: an unknown key shows as itself
            // MatchesAny compares case-sensitively, so the lowercase spelling does not match.
            Assert.True(ModLoc.MatchesAny("storage_chest.name", "Storage Chest"));
            Assert.False(ModLoc.MatchesAny("storage_chest.name", "storage chest"));
        }
        finally { Lang("en"); }
    }

    [Fact]
    public void ConfigFileValuesReachTheInjectedEmployeesWithFallbacks()
    {
        string path = Path.GetTempFileName();
        // Feeder gets out-of-range values (a negative price, zero speed) and no Spawn, while
        // Grower gets a valid price, a negative mesh index and a Spawn of three numbers split by
        // semicolons.
        File.WriteAllLines(path, new[] { "[Feeder]", "Price = -50", "AnimationSpeed = 0", "[Grower]", "Price = 777", "MeshIndex = -3", "Spawn = 1.5;0;-2" });
        var cfg = new ModConfig(new ConfigFile(path));
        Assert.Equal(777, cfg.GrowerPrice.Value);
        // Building ModConfig binds its entries, so keys missing from the file, such as
        // RequiresFeedStock, are written out with their defaults.
        Assert.Contains("RequiresFeedStock = True", File.ReadAllText(path)); // default written

        World.Load(new WorldSave());
        ModConfig kept = Plugin.Settings;
        Plugin.Settings = cfg;
        try
        {
            GameManager gm = World.Load(new WorldSave());
            EmployeeSO feeder = gm.GetEmployeeById(ModEmployees.FeederId), grower = gm.GetEmployeeById(ModEmployees.GrowerId);
            // Invalid values fall back: the negative price becomes 0, zero animation speed becomes
            // 1, and the missing Spawn gives the position (15, 0, 10).
            Assert.Equal(0, feeder.price);
            Assert.Equal(1f, feeder.animationSpeed);
            Assert.Equal(new Vector3(15f, 0f, 10f), feeder.initialPosition);
            Assert.Equal("Feeder", feeder.title);
            Assert.Equal(777, grower.price);
            // A negative MeshIndex does not pass through, and the well-formed Spawn is parsed into
            // the initial position.
            Assert.Equal(4, grower.meshIndex); // second donor model
            Assert.Equal(new Vector3(1.5f, 0f, -2f), grower.initialPosition);
        }
        finally { Plugin.Settings = kept; File.Delete(path); }
    }

    [Fact]
    public void DiagnosticScenariosRunOnlyWhenSwitchedOnAndTheSelfTestOnce()
    {
        int from = Log.Lines.Count;
        try
        {
            World.Load(new WorldSave());
            // Loading the scene and world again must not add a second ProbeTicker, and the
            // scene-load probe line is logged.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Game"); // a second scene load keeps the one ticker
            GameManager.Instance.LoadWorldServer();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ProbeTicker>());
            Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[Probe] sceneLoaded name=Game"));
            // With the value "yes", 15 frames go by without any self-test line, while "1" below
            // switches it on.
            Environment.SetEnvironmentVariable("OMA_SELFTEST", "yes");
            World.Frames(15);
            Assert.DoesNotContain(Log.Lines.Skip(from), l => l.Contains("[SelfTest]"));

            Environment.SetEnvironmentVariable("OMA_SELFTEST", "1");
            Environment.SetEnvironmentVariable("OMA_DUMP", "1");
            Environment.SetEnvironmentVariable("OMA_TESTSAVE", "1");
            Environment.SetEnvironmentVariable("OMA_WORKERTEST", "1");
            Environment.SetEnvironmentVariable("OMA_PANELTEST", "1");
            // With all five switches set, these 40 frames are enough for the scene dump, test
            // save, worker test and panel test to log, and the panel test reports the requested
            // Cellar falling back to Room.
            World.Frames(40);
            Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[SceneDump] === animals ==="));
            Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[TestSave] saved=True"));
            Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[WorkTest] phase2 workers="));
            Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[PanelTest] cellarUnlocked=False requested=Cellar effective=Room"));
            string[] log = Log.Lines.Skip(from).Where(l => l.Contains("[SelfTest]")).ToArray();
            // The self-test header appears exactly once over the 40 frames, and its report lists
            // the Fisher at price 1200 and the Feeder and Grower ids active after toggling.
            Assert.Single(log, l => l.Contains("[SelfTest] scene=Game gm=True"));
            Assert.Contains(log, l => l.Contains("emp id=" + ModEmployees.FisherId + " title=Fisher price=1200"));
            Assert.Contains(log, l => l.Contains("active after toggle: " + ModEmployees.FeederId + "," + ModEmployees.GrowerId));
        }
        finally
        {
            foreach (string v in new[] { "OMA_SELFTEST", "OMA_DUMP", "OMA_TESTSAVE", "OMA_WORKERTEST", "OMA_PANELTEST" }) Environment.SetEnvironmentVariable(v, null);
            AutomationPanel.Close();
        }
    }

    /// <summary>
    /// Presses the key, then advances one frame so that components polling the keyboard see the
    /// press.
    /// </summary>
    private static void Press(KeyControl key)
    {
        key.Press();
        World.Frames(1);
    }

    [Fact]
    public void DebugKeysAddCoinsDumpTheUiClickStartAndOpenTheMenuOnlyWhereThereIsOne()
    {
        GameManager gm = World.Load(new WorldSave { coins = 5 });
        Keyboard kb = Keyboard.current = new Keyboard();
        int from = Log.Lines.Count;
        // F6 adds 10000 coins, so 5 becomes 10005.
        Press(kb.f6Key);
        Assert.Equal(10005, ModEmployees.GetCoins(gm));

        Press(kb.f9Key);
        Press(kb.f12Key); // mistake: there is no main menu in the game scene
        Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[Tick] scene=Game"));
        Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[Probe] MainMenu not found for F12"));

        // A MainMenu with a slot panel is built by hand, and 40 frames pass before F12 so the
        // probe has found it.
        MainMenu menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        menu.panelSlots = new GameObject("Slots");
        World.Frames(40);
        Press(kb.f12Key);
        Assert.True(menu.panelSlots.activeSelf);
        int dumped = Log.Lines.Count;
        Press(kb.f9Key);
        Press(kb.f9Key); // DebugProbe reads its keys in every frame once the menu was dumped
        Assert.Equal(2, Log.Lines.Skip(dumped).Count(l => l.Contains("[Probe] MainMenu found at MainMenu")));
        // F11 clicks a button whose child TextMeshPro label reads Start, and the listener records
        // the click.
        Button start = new GameObject("Play", typeof(Button)).GetComponent<Button>();
        GameObject label = new GameObject("Label", typeof(TMPro.TextMeshProUGUI));
        label.transform.SetParent(start.transform);
        label.GetComponent<TMPro.TextMeshProUGUI>().text = "Start";
        bool clicked = false;
        start.onClick.AddListener(() => clicked = true);
        Press(kb.f11Key);
        Assert.True(clicked);
        Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[MainMenuTick]"));
        Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[Probe] MainMenu found at MainMenu"));
        Assert.Contains(Log.Lines.Skip(from), l => l.Contains("[Probe] MainMenu detected, dumping UI state"));
        // Clears the simulated keyboard so that later tests do not see it.
        Keyboard.current = null;
    }
}
