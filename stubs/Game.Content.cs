// Stand-in for the game's scenes and assets: item and employee definitions with their prefabs,
// loaded once; the main menu; the map with the managers, the databases, the barn and farm grounds,
// a shop counter, a resource-chest display and a player, as the game's scenes would hold them. A
// few of each kind, enough for the plug-in to find and use.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using UnityEngine.UI;

public static class GameContent
{
    public const long Wheat = 101, WheatSeed = 102, Milk = 103, Cow = 104, Feed = 105, AppleTree = 106, Apple = 107,
        FishTrap = 108, Fish = 109, ResourceChest = 110, Field = 1712866550893, Shelf = 112, Restocker = 2, Cashier = 1;

    public static readonly Dictionary<long, ItemSO> Items = new Dictionary<long, ItemSO>();
    private static readonly List<EmployeeSO> Employees = new List<EmployeeSO>();
    private static readonly ExpansionSO Cellar = new ExpansionSO { id = 3, title = "cellar", price = 500 };
    private static GameObject _itemPrefab;

    /// <summary>Registers the game's scenes: the main menu, and the map with its barn and farm grounds unless it has none.</summary>
    public static void Install(bool grounds = true)
    {
        LoadAssets();
        // Unity's SceneManager keeps no table of scene contents; here each scene name is mapped to
        // a method that builds its objects.
        SceneManager.Contents["MainMenu"] = BuildMenu;
        SceneManager.Contents["Game"] = () => BuildGame(grounds);
    }

    /// <summary>Loads the game scene (network host, managers, databases, grounds) and returns its manager.</summary>
    public static GameManager BuildScene(bool grounds = true)
    {
        Install(grounds);
        SceneManager.LoadScene("Game");
        return GameManager.Instance;
    }

    /// <summary>The game's assets, loaded once: item definitions with their prefabs, employees and the dropped-item prefab.</summary>
    private static void LoadAssets()
    {
        if (_itemPrefab != null) return;
        _itemPrefab = Prefab("Item", typeof(Item), typeof(NetworkObject), typeof(BoxCollider));
        ProductSO wheat = Add(new ProductSO { id = Wheat, itemName = "wheat", basePrice = 4, stackSize = 10 });
        Add(new SeedSO { id = WheatSeed, itemName = "wheat_seed", basePrice = 20, amount = 4, productSO = wheat, daysToFullGrowth = 1, prefab = _itemPrefab });
        ProductSO milk = Add(new ProductSO { id = Milk, itemName = "milk", basePrice = 6, stackSize = 10 });
        ToolSO feed = Add(new ToolSO { id = Feed, itemName = "animal_feed", basePrice = 16, amount = 8 });
        AnimalSO cow = Add(new AnimalSO { id = Cow, itemName = "cow", basePrice = 200, productSO = milk, daysToGrowth = 1, daysToHarvestAfterGrowth = 2 });
        BlockAnimal cowBlock = Block<BlockAnimal>(cow, "Cow");
        cowBlock.animalSO = cow;
        cowBlock.feed = feed;
        ProductSO apple = Add(new ProductSO { id = Apple, itemName = "apple", basePrice = 5, stackSize = 10 });
        TreeSO tree = Add(new TreeSO { id = AppleTree, itemName = "apple_tree", basePrice = 80, productSO = apple, daysToFullGrowth = 1 });
        Block<BlockTree>(tree, "AppleTree").treeSO = tree;
        ProductSO fish = Add(new ProductSO { id = Fish, itemName = "fish", basePrice = 9, stackSize = 10 });
        Block<BlockFishTrap>(Add(new BlockSO { id = FishTrap, itemName = "fish_trap", basePrice = 50 }), "FishTrap").commonFishes.Add(fish);
        BlockChest chest = Block<BlockChest>(Add(new BlockSO { id = ResourceChest, itemName = "resource_chest", basePrice = 60 }), "ResourceChest");
        new GameObject("Pickup", typeof(ChestPickup), typeof(BoxCollider)).transform.SetParent(chest.transform);
        Block<BlockDirt>(Add(new BlockSO { id = Field, itemName = "field", basePrice = 10 }), "Field");
        Block<Block>(Add(new BlockSO { id = Shelf, itemName = "shelf", basePrice = 40, isStand = true }), "Shelf").GetComponent<BoxCollider>().size = new Vector3(3f, 1f, 1f);

        Employees.Add(Employee(Cashier, "Cashier", EmployeeType.CheckoutEmployee, typeof(CheckoutEmployee), "Cashier", "Labourer_A", "Labourer_B", "Labourer_C"));
        Employees.Add(Employee(Restocker, "Restocker", EmployeeType.Restocker, typeof(RestockerController), "Restocker_A", "Restocker_B", "Monk"));
        RestockerController rc = Employees[1].prefab.GetComponent<RestockerController>();
        rc.agent = rc.gameObject.AddComponent<NavMeshAgent>();
        RestockerWait wait = rc.gameObject.AddComponent<RestockerWait>();
        rc.startingState = wait;
        wait.stateTakeSource = rc.gameObject.AddComponent<RestockerTakeSource>();
        rc.stateRestockTarget = rc.gameObject.AddComponent<RestockerRestockTarget>();
    }

    /// <summary>The main menu scene: the menu with its (hidden) save-slot panel and the first slot's button.</summary>
    private static void BuildMenu()
    {
        KeepSaveManager();
        MainMenu menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        menu.panelSlots = new GameObject("PanelSlots");
        menu.panelSlots.transform.SetParent(menu.transform);
        menu.buttonSlot1 = new GameObject("ButtonSlot1", typeof(Button)).GetComponent<Button>();
        menu.buttonSlot1.transform.SetParent(menu.panelSlots.transform);
    }

    /// <summary>The save manager lives through scene loads, as the game's does.</summary>
    private static void KeepSaveManager()
    {
        if (SaveManager.Instance == null) Object.DontDestroyOnLoad(new GameObject("SaveManager").AddComponent<SaveManager>());
    }

    private static void BuildGame(bool grounds)
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        KeepSaveManager();
        UIManager ui = new GameObject("UIManager").AddComponent<UIManager>();
        ui.listEmployees = new GameObject("ListEmployees").transform;

        GameObject gmGo = new GameObject("GameManager");
        gmGo.SetActive(false);
        GameManager gm = gmGo.AddComponent<GameManager>();
        gmGo.AddComponent<NetworkObject>();
        gm.item = _itemPrefab;
        gm.itemDatabase.AddRange(Items.Values);
        gm.employeeDatabase.AddRange(Employees);

        if (grounds)
        {
            Ground("Barn", new Vector3(-10f, 0f, 0f), new Vector3(12f, 0.1f, 12f));
            Ground("Farm", new Vector3(30f, 0f, 0f), new Vector3(12f, 0.1f, 12f));
        }
        gm.expansionDatabase.Add(Cellar);
        Ground("Shop", new Vector3(15f, 0f, 17f), new Vector3(14f, 0.1f, 12f));
        Display("ShopCounter", Feed, new Vector3(15f, 0f, 20f));
        Display("ResourceChestDisplay", ResourceChest, new Vector3(19f, 0.5f, 20f));

        GameObject player = new GameObject("Player", typeof(NetworkObject), typeof(PlayerInventory), typeof(PlayerInteraction), typeof(CustomPlayer));
        player.transform.position = new Vector3(15f, 0f, 15f);
        player.GetComponent<PlayerInventory>().blockIgnoredLayerMask = 1 << FloorLayer;
        NetworkManager.Singleton.LocalClient.PlayerObject = player.GetComponent<NetworkObject>();
        gmGo.SetActive(true);
    }

    /// <summary>A shop display selling the item.</summary>
    private static void Display(string name, long itemId, Vector3 at)
    {
        GameObject go = new GameObject(name, typeof(Purchasable), typeof(BoxCollider));
        go.transform.position = at;
        go.GetComponent<Purchasable>().itemSO = Items[itemId];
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
        // Unity's GameObject has no isAsset flag, since its prefabs are editor assets; here an
        // object made in code is marked as one instead.
        go.isAsset = true;
        return go;
    }

    /// <summary>The block's prefab, carrying its definition as the game's prefabs do.</summary>
    private static T Block<T>(BlockSO so, string name) where T : Block
    {
        so.prefab = BlockPrefab(name, typeof(T));
        T block = so.prefab.GetComponent<T>();
        block.blockSO = so;
        return block;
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
        // Unity's MeshRenderer has no size, because its bounds come from its mesh; this setting
        // exists only in the stub.
        go.GetComponent<MeshRenderer>().size = size;
        go.GetComponent<BoxCollider>().size = size;
    }
}
