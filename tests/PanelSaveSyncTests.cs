/*
 * Tests the mod's save sidecar and its network sync. SaveTests save a world with a hired Feeder,
 * read the sidecar JSON, and reload to check that config and the worker's carried items come back,
 * and that a corrupt sidecar is logged without stopping the load. SyncTests run the host plus
 * hand-built client NetworkManagers connected to each other. They check what the host sends on
 * connect through the named messages OMA.Config, OMA.Chests and OMA.Notice, and that the client
 * accepts those messages only from the server.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using OldMarketAutomation;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// A save with 50 coins and the Feeder hired, so that a Feeder worker exists to carry items.
    /// </summary>
    private static WorldSave FeederHired() => new WorldSave { coins = 50, employees = { ModEmployees.FeederId } };

    [Fact]
    public void SavingWritesTheSidecarAndReloadingRestoresConfigAndBackpack()
    {
        GameManager gm = World.Load(FeederHired());
        AutomationStore.Config.destination = 2;
        AutomationStore.Config.fisherAutoHarvest = false;
        WorkerInventory carried = new WorkerInventory();
        // Gives the Feeder a stack of 3 milk, which the sidecar must record by item id and amount.
        carried.Add(gm.GetItemById(GameContent.Milk), 3, 6, 1);
        World.Worker(ModEmployees.FeederId).RestoreInventory(carried);

        Assert.True(SaveManager.Instance.SaveGame());
        // The sidecar keeps the config under "config" and one entry per worker, keyed by
        // employeeId, with its stacks.
        JObject side = JObject.Parse(File.ReadAllText(ModSave.SidecarPath));
        Assert.Equal(2, (int)side["config"]["destination"]);
        JToken stack = side["workers"].Single(w => (long)w["employeeId"] == ModEmployees.FeederId)["stacks"].Single();
        Assert.Equal(GameContent.Milk, (long)stack["itemId"]);
        Assert.Equal(3, (int)stack["amount"]);

        World.Load(FeederHired(), reload: true);
        Assert.Equal(2, AutomationStore.Config.destination);
        Assert.False(AutomationStore.Config.fisherAutoHarvest);
        WorkerInventory.Stack back = World.Worker(ModEmployees.FeederId).SnapshotInventory().Stacks.Single();
        Assert.Equal(GameContent.Milk, back.so.id);
        Assert.Equal(3, back.amount);
    }

    [Fact]
    public void ABrokenSidecarIsLoggedAndTheWorldStillLoads()
    {
        World.Load(FeederHired());
        // Overwrites the sidecar with truncated JSON. The reload must log the failure, still spawn
        // the hired Feeder and keep workersEnabled true.
        File.WriteAllText(ModSave.SidecarPath, "{ \"config\": [broken");
        int from = Logger.Lines.Count;
        World.Load(FeederHired(), reload: true);
        Assert.Contains(Logger.Lines.Skip(from), l => l.Contains("[Save] load sidecar failed"));
        Assert.NotNull(World.Worker(ModEmployees.FeederId));
        Assert.True(AutomationStore.Config.workersEnabled);
    }
}

public class SyncTests
{
    private static void Send(NetworkManager from, string message, string body)
    {
        // The buffer is sized to the string length plus headroom, and passing true writes the
        // string as one-byte characters, matching the Config and Chests handlers.
        using var w = new FastBufferWriter(body.Length + 16, Allocator.Temp);
        w.WriteValueSafe(body, true);
        // Target client id 1 is the client connected in the test.
        from.CustomMessagingManager.SendNamedMessage(message, 1, w);
    }

    [Fact]
    public void HostSettingsAndChestListReachTheClientOnlyFromTheServer()
    {
        World.Load(new WorldSave());
        NetworkManager host = NetworkManager.Singleton;
        ModSync.Tick(); // as the plug-in's ticker does each frame: registers the host's handlers
        AutomationStore.Config.destination = 2;
        Plugin.Settings.StorageChestCapacity.Value = 77;

        // The client is a second process: capture what the host sends it on connect.
        NetworkManager client = new GameObject("ClientNM").AddComponent<NetworkManager>();
        client.StartClient();
        string config = null, chests = null, notice = null;
        client.CustomMessagingManager.RegisterNamedMessageHandler("OMA.Config", (s, r) => r.ReadValueSafe(out config, true));
        client.CustomMessagingManager.RegisterNamedMessageHandler("OMA.Chests", (s, r) => r.ReadValueSafe(out chests, true));
        // The notice is read without the one-byte flag, unlike config and chests, so its umlaut
        // and CJK characters survive.
        client.CustomMessagingManager.RegisterNamedMessageHandler("OMA.Notice", (s, r) => r.ReadValueSafe(out notice));
        // Connecting as client 1 makes the host send its config as JSON and the chest list, which
        // starts with the storage chest capacity.
        host.Connect(client, 1);
        Assert.Equal(2, (int)JObject.Parse(config)["destination"]);
        Assert.StartsWith("77|", chests);
        const string text = "Überkapazität: 畜棚";
        ModSync.BroadcastNotice(text, false, 2f, false);
        Assert.Equal(text, notice);

        // Now the plug-in runs as that client, with its own fresh config.
        AutomationStore.ReplaceConfig(new AutomationConfig());
        NetworkManager.Singleton = client;
        ModSync.Tick();

        // A peer that is not the server (id 2) is ignored.
        NetworkManager rogue = new GameObject("RogueNM").AddComponent<NetworkManager>();
        rogue.StartClient();
        host.Connect(rogue, 2);
        rogue.Connect(client, 1);
        // Messages from peer 2 change nothing: destination stays 0 and the chest capacity stays
        // 50.
        Send(rogue, "OMA.Config", config);
        Send(rogue, "OMA.Chests", "5|");
        Assert.Equal(0, AutomationStore.Config.destination);
        Assert.Equal(50, ModStorageChest.Capacity);

        // The same payloads sent by the host, which is the server, are applied.
        Send(host, "OMA.Config", config);
        Send(host, "OMA.Chests", chests);
        Assert.Equal(2, AutomationStore.Config.destination);
        Assert.Equal(77, ModStorageChest.Capacity);
        using (var w = new FastBufferWriter(64, Allocator.Temp))
        {
            // The text goes without the one-byte flag, then two bools around a float, in
            // BroadcastNotice's argument order.
            w.WriteValueSafe(text);
            w.WriteValueSafe(false);
            w.WriteValueSafe(2f);
            w.WriteValueSafe(false);
            host.CustomMessagingManager.SendNamedMessage("OMA.Notice", 1, w); // as the host's BroadcastNotice sends it
        }
        Assert.Equal(new[] { text, text }, UIManager.Instance.Notices); // shown on the host, then on the client
        // Restores the host as singleton for later tests.
        NetworkManager.Singleton = host;
    }
}
