/*
 * Checks how the four mod employees enter a loaded game and when hired ones appear as workers.
 * Employees already hired in a save respawn on load without touching the coins. Hiring during play
 * charges the listed price at the next day. A slot with no save and no coins spawns no worker.
 */
using System.Linq;
using OldMarketAutomation;
using UnityEngine;
using Xunit;

public class HireSpawnTests
{
    /// <summary>
    /// Builds a save holding the given coins with the Feeder and Fisher already hired.
    /// </summary>
    private static WorldSave Hired(int coins) => new WorldSave { coins = coins, employees = { ModEmployees.FeederId, ModEmployees.FisherId } };

    [Fact]
    public void LoadInjectsTheFourAndRespawnsHiredWorkersWithoutCharging()
    {
        GameManager gm = World.Load(Hired(50));
        Assert.Equal(4, gm.employeeDatabase.Count(ModEmployees.IsMod));
        Assert.Equal("Feeder", gm.GetEmployeeById(ModEmployees.FeederId).GetLocalizedName());
        Assert.NotNull(World.Worker(ModEmployees.FeederId));
        Assert.NotNull(World.Worker(ModEmployees.FisherId));
        Assert.Equal(50, ModEmployees.GetCoins(gm));
    }

    [Fact]
    public void HiringLaterChargesTheFeeAndANewSlotWithoutCoinsSpawnsNothing()
    {
        GameManager gm = World.Load(new WorldSave { coins = 5000 });
        int price = gm.GetEmployeeById(ModEmployees.GrowerId).price;
        gm.ToggleEmployeeStatusServerRpc(ModEmployees.GrowerId);
        // The hire takes effect at the day change, which spawns the worker and deducts the price.
        gm.NextDayServer();
        Assert.NotNull(World.Worker(ModEmployees.GrowerId));
        Assert.Equal(5000 - price, ModEmployees.GetCoins(gm));

        gm = World.Load(null); // a slot with no save yet
        gm.ToggleEmployeeStatusServerRpc(ModEmployees.OrchardId);
        gm.NextDayServer();
        Assert.Null(World.Worker(ModEmployees.OrchardId));
        Assert.Equal(0, ModEmployees.GetCoins(gm));
    }
}
