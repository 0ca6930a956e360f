/*
 * Runs a whole farm with the four mod workers hired and checks their daily work. Covered are
 * feeding, planting, harvesting, fishing and unloading to the shelf, buying cows up to the panel's
 * target, and leaving cows unfed without coins. Farm builds the shared save: two cows 6 apart, two
 * fields 2 apart, two apple trees, two resource chests, one fish trap and one shelf.
 */
using System.Linq;
using OldMarketAutomation;
using UnityEngine;
using Xunit;

public class WorkerJobTests
{
    private static WorldSave Farm(int coins)
    {
        var save = new WorldSave { coins = coins, employees = { ModEmployees.FeederId, ModEmployees.GrowerId, ModEmployees.OrchardId, ModEmployees.FisherId } };
        for (int i = 0; i < 2; i++)
        {
            save.blocks.Add(GameContent.At(GameContent.Cow, -13f + 6f * i, 0f));
            save.blocks.Add(GameContent.At(GameContent.Field, 28f + 2f * i, 0f));
            save.blocks.Add(GameContent.At(GameContent.AppleTree, 20f + 3f * i, 25f));
            save.blocks.Add(GameContent.At(GameContent.ResourceChest, 10f + 2f * i, 20f));
        }
        save.blocks.Add(GameContent.At(GameContent.FishTrap, 40f, 30f));
        save.blocks.Add(GameContent.At(GameContent.Shelf, 15f, 5f));
        return save;
    }

    /// <summary>
    /// After a sleep, a counter above 0 is read as fed and 0 as hungry.
    /// </summary>
    private static int[] CowDays() => Object.FindObjectsOfType<BlockAnimal>().Select(a => a.dayCounter.Value).ToArray();

    [Fact]
    public void WorkersFeedPlantHarvestFishAndUnloadThenSleepClearsBackpacks()
    {
        GameManager gm = World.Load(Farm(5000));
        // Two wheat seeds go to the first Grower area, giving the grower something to plant.
        AutomationStore.ChangeCount(WorkerKind.Grower, AutomationStore.GetAreas(WorkerKind.Grower)[0].areaId, GameContent.WheatSeed, 2);
        // Two days of 300 frames (30 s each) with a sleep after each come before the final day,
        // whose shelves are checked.
        for (int day = 0; day < 2; day++)
        {
            World.Frames(300);
            gm.SleepServerRpc();
        }
        World.Frames(300);
        string[] shelved = Object.FindObjectsOfType<Item>().Where(i => i.onStand.Value).Select(i => i.itemSO.itemName).ToArray();
        Assert.Contains("wheat", shelved);
        Assert.Contains("apple", shelved);
        Assert.Contains("fish", shelved);
        // Fewer than 5000 coins shows that feed or seed was bought.
        Assert.True(ModEmployees.GetCoins(gm) < 5000);

        gm.SleepServerRpc();
        Assert.All(CowDays(), d => Assert.True(d > 0));
        Assert.All(Object.FindObjectsOfType<ModWorker>(), w => Assert.True(w.SnapshotInventory().IsEmpty));
    }

    [Fact]
    public void TheFeederBuysCowsUpToThePanelsTargetAndStops()
    {
        GameManager gm = World.Load(Farm(20000));
        AutomationStore.ChangeCount(WorkerKind.Feeder, AutomationStore.GetAreas(WorkerKind.Feeder)[0].areaId, GameContent.Cow, 4);
        World.Frames(600);
        Assert.Equal(4, CowDays().Length);
        // With two cows present and a target of 4, spending must stay under 600 coins.
        Assert.True(ModEmployees.GetCoins(gm) > 20000 - 3 * 200);
    }

    [Fact]
    public void WithoutCoinsTheFeederBuysNoFeedAndTheCowsStayHungry()
    {
        GameManager gm = World.Load(Farm(0));
        World.Frames(300);
        gm.SleepServerRpc();
        Assert.All(CowDays(), d => Assert.Equal(0, d));
        Assert.Equal(0, ModEmployees.GetCoins(gm));
    }
}
