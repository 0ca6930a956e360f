/*
 * Checks the storage chest added by the plug-in: its registration, purchase, placement, box-by-box
 * filling and emptying, and survival through save and reload. It also covers the restocker's use
 * of it and the bypass of another restocking mod's chest prefixes. Each test writes chests as save
 * blocks or buys one, loads through World.Load, drives interactions or runs frames, and asserts
 * stored amounts, shelf amounts and log lines. The trailing namespace supplies a CheckoutPatch
 * class whose two prefixes return false; the last test relies on it.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Newtonsoft.Json;
using OldMarketAutomation;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class StorageChestTests
{
    private const long Id = ModStorageChest.StorageChestId;

    /// <summary>
    /// Single throws unless exactly one chest matches, so with several chests a caller must pass
    /// the exact x.
    /// </summary>
    private static BlockChest Chest(float? x = null) => Object.FindObjectsOfType<BlockChest>().Single(c => x == null || c.transform.position.x == x);

    /// <summary>
    /// Spawns the game's item prefab and sets it up on the server with the given id, amount and
    /// stand or freezer flags; amount 0 on a stand gives an empty shelf.
    /// </summary>
    private static Item Stock(GameManager gm, long itemId, Vector3 at, int amount, bool onStand, bool inFreezer)
    {
        Item item = Object.Instantiate(gm.item, at, Quaternion.identity).GetComponent<Item>();
        item.ServerSetupItem(itemId, false, amount, 0, 0, onStand, inFreezer, 0f);
        return item;
    }

    /// <summary>A restocker; storage chests of 3 apples (x 18) and 2 milk (x 20), a resource chest of 5 apples (x 12); empty apple and milk shelf items.</summary>
    private static GameManager RestockerWithChestsAndEmptyShelves(out Item appleShelf, out Item milkShelf)
    {
        var save = new WorldSave { employees = { GameContent.Restocker } };
        // Chests sit at distinct x values 18, 20 and 12, which lets Chest(x) pick each one.
        save.blocks.Add(new WorldSave.BlockEntry { itemId = Id, x = 18f, z = 10f, storedItemID = GameContent.Apple, storedItemAmount = 3 });
        save.blocks.Add(new WorldSave.BlockEntry { itemId = Id, x = 20f, z = 12f, storedItemID = GameContent.Milk, storedItemAmount = 2 });
        save.blocks.Add(new WorldSave.BlockEntry { itemId = GameContent.ResourceChest, x = 12f, z = 10f, storedItemID = GameContent.Apple, storedItemAmount = 5 });
        GameManager gm = World.Load(save);
        appleShelf = Stock(gm, GameContent.Apple, new Vector3(15f, 0f, 13f), 0, onStand: true, inFreezer: false);
        milkShelf = Stock(gm, GameContent.Milk, new Vector3(17f, 0f, 14f), 0, onStand: true, inFreezer: false);
        return gm;
    }

    [Fact]
    public void ChestIsRegisteredBoughtAtItsSellerPlacedFilledByTheBoxEmptiedAndRestoredOnLoad()
    {
        GameManager gm = World.Load(new WorldSave { coins = 100 });
        Assert.Equal("Storage Chest", gm.GetItemById(Id).GetLocalizedName());

        var inv = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
        Purchasable seller = Object.FindObjectsOfType<Purchasable>().Single(p => p.name == "OMA Storage Chest Seller");
        seller.Interact();
        seller.Interact(); // mistake: 40 coins left, too few for a second one
        // Of two interactions only one price is taken from the 100 coins.
        Assert.Equal(100 - seller.GetPrice(), ModEmployees.GetCoins(gm));
        Assert.Equal(Id, inv.GetCurrentInventorySlot().itemId);
        Assert.Equal(1, inv.GetCurrentInventorySlot().amount);
        // Using the held item places the chest, leaving exactly one BlockChest for Chest() to
        // find.
        inv.UseItem();
        BlockChest chest = Chest();
        // World.Load resets the capacity setting to its default, which is expected to give 50.
        Assert.Equal(50, chest.maxCapacity);
        Assert.Contains(gm.FinishedTutorials, t => t == 1711893556607L);
        // The server chest list must end with a separator and this chest's network id.
        Assert.EndsWith("|" + chest.NetworkObjectId, ModStorageChest.BuildServerChestList());

        // 21 feed in boxes of 8: two interactions store two boxes and leave 21 − 16 = 5. The third
        // interaction and the direct request leave the amounts unchanged.
        inv.GiveItemServerRpc(GameContent.Feed, 21, 0, 0); // feed comes in boxes of 8
        chest.Interact();
        chest.Interact();
        chest.Interact(); // mistake: only 5 left, not a whole box, so nothing is stored
        chest.PlaceItemServerRpc(); // nor when it reaches the server as a request
        Assert.Equal(2, chest.GetStoredItemAmountVariable());
        Assert.Equal(5, inv.GetCurrentInventorySlot().amount);
        Assert.NotNull(GameObject.Find("OMA Storage Chest Icon"));

        // Taking one box back gives 2 − 1 = 1 stored and 5 + 8 = 13 in hand.
        chest.GetComponentInChildren<ChestPickup>().Interact();
        Assert.Equal(1, chest.GetStoredItemAmountVariable());
        Assert.Equal(13, inv.GetCurrentInventorySlot().amount);

        Assert.True(SaveManager.Instance.SaveGame());
        string file = Path.Combine(SaveManager.Instance.GetSlotFolder("slot1"), "world.save");
        // Reload keeps slot1, so the file just written is read back and the placement checks are
        // repeated on the restored chest.
        World.Load(JsonConvert.DeserializeObject<WorldSave>(File.ReadAllText(file)), reload: true);
        chest = Chest();
        Assert.Equal(GameContent.Feed, ModStorageChest.GetStoredItemId(chest));
        Assert.Equal(1, chest.GetStoredItemAmountVariable());
        Assert.NotNull(GameObject.Find("OMA Storage Chest Icon"));
        Assert.Equal(50, chest.maxCapacity);
        Assert.EndsWith("|" + chest.NetworkObjectId, ModStorageChest.BuildServerChestList());
    }

    [Fact]
    public void RestockerFillsEachShelfFromItsStorageChestAfterAFiredOnesClaimIsDropped()
    {
        GameManager gm = RestockerWithChestsAndEmptyShelves(out Item apples, out Item milk);

        World.Frames(21); // after its 2 s wait the restocker claims a chest and heads for it
        gm.ToggleEmployeeStatusServerRpc(GameContent.Restocker);
        gm.NextDayServer(); // fired mid-trip: despawned, so its claim goes too
        gm.ToggleEmployeeStatusServerRpc(GameContent.Restocker);
        gm.NextDayServer(); // another one hired
        World.Frames(200);
        // Each shelf gets one unit: the apple chest goes from 3 to 2 and the milk chest from 2 to
        // 1. The resource chest keeps 5, so only storage chests are drawn from.
        Assert.Equal(1, apples.amount.Value);
        Assert.Equal(1, milk.amount.Value);
        Assert.Equal(2, Chest(18f).GetStoredItemAmountVariable());
        Assert.Equal(1, Chest(20f).GetStoredItemAmountVariable());
        Assert.Equal(5, Chest(12f).GetStoredItemAmountVariable());
    }

    [Fact]
    public void RestockerTakesFromAFreezerThatIsCloserThanTheStorageChest()
    {
        GameManager gm = RestockerWithChestsAndEmptyShelves(out Item apples, out _);
        // The freezer at (14, 10) lies nearer the apple shelf at (15, 13) than the storage chest
        // at (18, 10) does.
        Item freezer = Stock(gm, GameContent.Apple, new Vector3(14f, 0f, 10f), 4, onStand: false, inFreezer: true);

        World.Frames(80);
        // All 4 apples move from freezer to shelf while the storage chest keeps its 3.
        Assert.Equal(3, Chest(18f).GetStoredItemAmountVariable());
        Assert.Equal(0, freezer.amount.Value);
        Assert.Equal(4, apples.amount.Value);
    }

    [Fact]
    public void AnotherRestockingModsChestHooksAreBypassedForStorageChestsOnly()
    {
        var save = new WorldSave();
        save.blocks.Add(GameContent.At(Id, 18f, 10f));
        save.blocks.Add(GameContent.At(GameContent.ResourceChest, 20f, 10f));
        World.Load(save);
        // The first load logs that two prefixes were bypassed, the same number as CheckoutPatch
        // has.
        Assert.Contains(Logger.Lines, l => l.Contains("bypassed 2 prefix(es)"));
        // The line count marks where the second load's output begins.
        int from = Logger.Lines.Count;
        World.Load(save);
        Assert.DoesNotContain(Logger.Lines.Skip(from), l => l.Contains("compat")); // once per process
        BlockChest[] chests = Object.FindObjectsOfType<BlockChest>();
        // Both prefix bodies return false. The call still returns true for the storage chest,
        // while the resource chest gets false, so the plug-in alters the result for storage chests
        // only.
        Assert.True(BetterResourceChest.Patches.CheckoutPatch.Interact_Prefix(chests.Single(c => c.blockSO.id == Id)));
        Assert.False(BetterResourceChest.Patches.CheckoutPatch.PlaceItemServerRpc_Prefix(chests.Single(c => c.blockSO.id == GameContent.ResourceChest)));
    }
}

namespace BetterResourceChest.Patches
{
    /// <summary>Stands in for another restocking mod's hook class, which the plug-in finds by its full name; it refuses every chest.</summary>
    public static class CheckoutPatch
    {
        /// <summary>
        /// NoInlining keeps each prefix a real call, so a patch applied to the method is seen at
        /// its call sites.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Interact_Prefix(BlockChest __instance) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PlaceItemServerRpc_Prefix(BlockChest __instance) => false;
    }
}
