using System.IO;
using System.Linq;
using Newtonsoft.Json;
using OldMarketAutomation;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class StorageChestTests
{
    private const long Id = ModStorageChest.StorageChestId;

    private static BlockChest Chest() => Object.FindObjectsOfType<BlockChest>().Single(c => c.blockSO.id == Id);

    [Fact]
    public void ChestIsRegisteredPlacedFilledByTheBoxEmptiedAndRestoredOnLoad()
    {
        GameManager gm = World.Load(new WorldSave());
        Assert.Equal("Storage Chest", gm.GetItemById(Id).GetLocalizedName());

        var inv = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
        inv.GiveItemServerRpc(Id, 1, 0, 0);
        inv.UseItem();
        BlockChest chest = Chest();
        Assert.Equal(50, chest.maxCapacity);
        Assert.Contains(gm.FinishedTutorials, t => t == 1711893556607L);
        Assert.EndsWith("|" + chest.NetworkObjectId, ModStorageChest.BuildServerChestList());

        inv.GiveItemServerRpc(GameContent.Feed, 21, 0, 0); // feed comes in boxes of 8
        chest.Interact();
        chest.Interact();
        chest.Interact(); // mistake: only 5 left, not a whole box, so nothing is stored
        chest.PlaceItemServerRpc(); // nor when it reaches the server as a request
        Assert.Equal(2, chest.GetStoredItemAmountVariable());
        Assert.Equal(5, inv.GetCurrentInventorySlot().amount);

        chest.GetComponentInChildren<ChestPickup>().Interact();
        Assert.Equal(1, chest.GetStoredItemAmountVariable());
        Assert.Equal(13, inv.GetCurrentInventorySlot().amount);

        Assert.True(SaveManager.Instance.SaveGame());
        string file = Path.Combine(SaveManager.Instance.GetSlotFolder("slot1"), "world.save");
        World.Load(JsonConvert.DeserializeObject<WorldSave>(File.ReadAllText(file)), reload: true);
        chest = Chest();
        Assert.Equal(GameContent.Feed, ModStorageChest.GetStoredItemId(chest));
        Assert.Equal(1, chest.GetStoredItemAmountVariable());
        Assert.Equal(50, chest.maxCapacity);
        Assert.EndsWith("|" + chest.NetworkObjectId, ModStorageChest.BuildServerChestList());
    }

    [Fact]
    public void RestockerRefillsAnEmptyShelfFromAStorageChest()
    {
        var save = new WorldSave { employees = { GameContent.Restocker } };
        save.blocks.Add(new WorldSave.BlockEntry { itemId = Id, x = 18f, z = 10f, storedItemID = GameContent.Apple, storedItemAmount = 3 });
        GameManager gm = World.Load(save);
        Item shelf = Object.Instantiate(gm.item, new Vector3(15f, 0f, 13f), Quaternion.identity).GetComponent<Item>();
        shelf.ServerSetupItem(GameContent.Apple, false, 0, 0, 0, true, false, 0f);

        World.Frames(80);
        Assert.Equal(2, Chest().GetStoredItemAmountVariable());
    }
}
