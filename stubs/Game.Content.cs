// Stand-in for the game's scene and assets: the managers, the item, employee and expansion
// databases with their prefabs, the barn and farm grounds, a shop counter and a player, as the
// game's scene would hold them. A few of each kind, enough for the plug-in to find and use.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;

public static class GameContent
{
    public const long Wheat = 101, WheatSeed = 102, Milk = 103, Cow = 104, Feed = 105, AppleTree = 106, Apple = 107,
        FishTrap = 108, Fish = 109, ResourceChest = 110, Field = 111, Shelf = 112, Restocker = 2, Cashier = 1;

    public static readonly Dictionary<long, ItemSO> Items = new Dictionary<long, ItemSO>();

    /// <summary>Builds the game scene (network host, managers, databases, grounds unless the map has none) and returns its manager.</summary>
    public static GameManager BuildScene(bool grounds = true)
    {
        Items.Clear();
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("SaveManager").AddComponent<SaveManager>();
        UIManager ui = new GameObject("UIManager").AddComponent<UIManager>();
        ui.listEmployees = new GameObject("ListEmployees").transform;

        GameObject gmGo = new GameObject("GameManager");
        gmGo.SetActive(false);
        GameManager gm = gmGo.AddComponent<GameManager>();
        gmGo.AddComponent<NetworkObject>();
        gm.item = Prefab("Item", typeof(Item), typeof(NetworkObject), typeof(BoxCollider));

        ProductSO wheat = Add(new ProductSO { id = Wheat, itemName = "wheat", basePrice = 4, stackSize = 10 });
        Add(new SeedSO { id = WheatSeed, itemName = "wheat_seed", basePrice = 20, amount = 4, productSO = wheat, daysToFullGrowth = 1 });
        ProductSO milk = Add(new ProductSO { id = Milk, itemName = "milk", basePrice = 6, stackSize = 10 });
        ToolSO feed = Add(new ToolSO { id = Feed, itemName = "animal_feed", basePrice = 16, amount = 8 });
        AnimalSO cow = Add(new AnimalSO { id = Cow, itemName = "cow", basePrice = 200, productSO = milk, daysToGrowth = 1, daysToHarvestAfterGrowth = 2 });
        cow.prefab = BlockPrefab("Cow", typeof(BlockAnimal));
        cow.prefab.GetComponent<BlockAnimal>().feed = feed;
        ProductSO apple = Add(new ProductSO { id = Apple, itemName = "apple", basePrice = 5, stackSize = 10 });
        TreeSO tree = Add(new TreeSO { id = AppleTree, itemName = "apple_tree", basePrice = 80, productSO = apple, daysToFullGrowth = 1 });
        tree.prefab = BlockPrefab("AppleTree", typeof(BlockTree));
        ProductSO fish = Add(new ProductSO { id = Fish, itemName = "fish", basePrice = 9, stackSize = 10 });
        BlockSO trap = Add(new BlockSO { id = FishTrap, itemName = "fish_trap", basePrice = 50 });
        trap.prefab = BlockPrefab("FishTrap", typeof(BlockFishTrap));
        trap.prefab.GetComponent<BlockFishTrap>().commonFishes.Add(fish);
        BlockSO chest = Add(new BlockSO { id = ResourceChest, itemName = "resource_chest", basePrice = 60 });
        chest.prefab = BlockPrefab("ResourceChest", typeof(BlockChest));
        GameObject pickup = new GameObject("Pickup", typeof(ChestPickup), typeof(BoxCollider));
        pickup.transform.SetParent(chest.prefab.transform);
        BlockSO field = Add(new BlockSO { id = Field, itemName = "field", basePrice = 10 });
        field.prefab = BlockPrefab("Field", typeof(BlockDirt));
        GameObject shelf = Add(new BlockSO { id = Shelf, itemName = "shelf", basePrice = 40, isStand = true }).prefab = BlockPrefab("Shelf", typeof(Block));
        shelf.GetComponent<BoxCollider>().size = new Vector3(3f, 1f, 1f);
        gm.itemDatabase.AddRange(Items.Values);

        gm.employeeDatabase.Add(Employee(Cashier, "Cashier", EmployeeType.CheckoutEmployee, typeof(CheckoutEmployee), "Cashier", "Labourer_A", "Labourer_B", "Labourer_C"));
        gm.employeeDatabase.Add(Employee(Restocker, "Restocker", EmployeeType.Restocker, typeof(RestockerController), "Restocker_A", "Restocker_B", "Monk"));
        RestockerController rc = gm.employeeDatabase[1].prefab.GetComponent<RestockerController>();
        rc.agent = rc.gameObject.AddComponent<NavMeshAgent>();
        RestockerWait wait = rc.gameObject.AddComponent<RestockerWait>();
        rc.startingState = wait;
        rc.stateRestockTarget = wait.stateTakeSource = rc.gameObject.AddComponent<RestockerTakeSource>();

        if (grounds)
        {
            Ground("Barn", new Vector3(0f, 0f, 0f), new Vector3(12f, 0.1f, 12f));
            Ground("Farm", new Vector3(30f, 0f, 0f), new Vector3(12f, 0.1f, 12f));
        }
        gm.expansionDatabase.Add(new ExpansionSO { id = 3, title = "cellar", price = 500 });
        GameObject counter = new GameObject("ShopCounter", typeof(Purchasable), typeof(BoxCollider));
        counter.transform.position = new Vector3(15f, 0f, 20f);
        counter.GetComponent<Purchasable>().itemSO = feed;

        GameObject player = new GameObject("Player", typeof(NetworkObject), typeof(PlayerInventory), typeof(PlayerInteraction), typeof(CustomPlayer));
        player.transform.position = new Vector3(15f, 0f, 15f);
        player.GetComponent<PlayerInventory>().blockIgnoredLayerMask = 1 << FloorLayer;
        NetworkManager.Singleton.LocalClient.PlayerObject = player.GetComponent<NetworkObject>();
        gmGo.SetActive(true);
        SceneManager.LoadScene("Game");
        return gm;
    }

    /// <summary>Writes a world.save into the slot folder: coins, hired employees and blocks at positions.</summary>
    public static void WriteSave(string slot, WorldSave save)
    {
        string dir = Path.Combine(Application.persistentDataPath, slot);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "world.save"), JsonConvert.SerializeObject(save));
    }

    public static WorldSave.BlockEntry At(long itemId, float x, float z) => new WorldSave.BlockEntry { itemId = itemId, x = x, z = z };

    private static T Add<T>(T so) where T : ItemSO
    {
        so.name = so.itemName;
        so.sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero); // blank art
        Items[so.id] = so;
        return so;
    }

    private static GameObject Prefab(string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.isAsset = true;
        return go;
    }

    private static GameObject BlockPrefab(string name, System.Type block)
    {
        GameObject prefab = Prefab(name, block, typeof(NetworkObject), typeof(BoxCollider), typeof(MeshRenderer));
        if (prefab.GetComponent<Block>() is Block b) b.blueprintTrigger = prefab.GetComponent<BoxCollider>();
        return prefab;
    }

    private static EmployeeSO Employee(long id, string title, EmployeeType type, System.Type controller, params string[] meshes)
    {
        GameObject prefab = BlockPrefab(title, controller);
        GameObject root = new GameObject("Meshes");
        root.transform.SetParent(prefab.transform);
        foreach (string m in meshes) new GameObject(m, typeof(SkinnedMeshRenderer)).transform.SetParent(root.transform);
        if (prefab.GetComponent<RestockerController>() is RestockerController r) r.meshes = root;
        if (prefab.GetComponent<CheckoutEmployee>() is CheckoutEmployee c) c.meshes = root;
        return new EmployeeSO { id = id, title = title, price = 100, employeeType = type, prefab = prefab, initialPosition = new Vector3(15f, 0f, 10f) };
    }

    /// <summary>The grounds' layer, which block placement ignores and animals stand on.</summary>
    private const int FloorLayer = 8;

    private static void Ground(string name, Vector3 center, Vector3 size)
    {
        GameObject go = new GameObject(name, typeof(MeshRenderer), typeof(BoxCollider)) { layer = FloorLayer };
        go.transform.position = center;
        go.GetComponent<MeshRenderer>().size = size;
        go.GetComponent<BoxCollider>().size = size;
    }
}
