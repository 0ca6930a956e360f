// Stand-in for the game's managers, item definitions, items and players: the item and employee
// databases, coins, the day counter, hired employees, expansions, a save slot folder holding the
// world's blocks as JSON, the main menu, the UI's employee list and notices, player inventories and
// the dropped items in the world. Plain state; the game's own rules are kept to what the plug-in reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loading a slot runs from MainMenu.StartSlot through SaveManager.Read into
/// GameManager.LoadWorldServer, which rebuilds each saved block through PlaceBlock and then spawns
/// hired employees, while SaveManager.SaveGame writes GameManager.Snapshot back as indented JSON.
/// Methods named ServerRpc or ClientRpc carry no Netcode RPC attributes here, so they run as plain
/// local calls on the caller. GameManager, SaveManager and UIManager each expose the instance whose
/// Awake ran last.
/// </summary>
public enum TransactionType { Buy, Sell, Purchase, Other }
public enum InteractionType { Default, Access, Pickup }

public partial class ItemSO
{
    public long id;
    public string itemName;
    public int amount = 1;
    public int stackSize = 1;
    public int basePrice;
    public GameObject prefab;
    public GameObject boxedPrefab;
    public Sprite sprite;

    public string GetLocalizedName() => itemName;
}

public partial class ProductSO
{
    public SeasonSO season;
    public bool destroyWhenEmpty;
}

public partial class SeedSO
{
    public ProductSO productSO;
    public int harvestAmount = 1;
    public int daysToFullGrowth = 3;
}

public partial class BlockSO
{
    public bool isStand;
}

public partial class AnimalSO
{
    public ProductSO productSO;
    public List<ProductSO> meats = new List<ProductSO>();
    public int daysToGrowth = 3;
    public int daysToHarvestAfterGrowth = 1;
    public LayerMask placementLayerMask = ~0;
    public bool disableRotation;
}

public partial class TreeSO
{
    public ProductSO productSO;
    public int daysToFullGrowth = 3;
    public int daysToHarvestAfterGrowth = 1;
    public int harvestAmount = 1;
    public int totalHarvestAmount = 3;
}

public partial class SeasonSO
{
    public string title;
    public string GetLocalizedName() => title;
}

public partial class ExpansionSO
{
    public long id;
    public string title;
    public int price;
    public ExpansionSO requiredExpansion;
}

public partial class MapSO
{
    public long id;
    public string sceneName;
}

public partial class EmployeeSO
{
    public long id;
    public string title;
    public string desc;
    public int price;
    public GameObject prefab;
    public EmployeeType employeeType;
    public Vector3 initialPosition;
    public Quaternion initialRotation = Quaternion.identity;
    public int meshIndex;
    public float animationSpeed = 1f;

    public string GetLocalizedName() => title;
}

public partial class InventorySlot
{
    public long itemId = -1;
    public int amount;
    public int cost;
    public int dayCounter;
}

/// <summary>Every dropped or stacked item in the world, by the item definition it holds.</summary>
public partial class ItemRegistry
{
    public static ItemRegistry Instance { get; set; } = new ItemRegistry();

    public List<Item> GetAll() => UnityEngine.Object.FindObjectsOfType<Item>().ToList();

    public List<Item> GetBySO(ItemSO so) => GetAll().Where(i => i.itemSO == so).ToList();
}

/// <summary>An item lying in the world, on a stand or in a freezer.</summary>
public partial class Item
{
    public ItemSO itemSO;
    public NetworkVariable<int> amount = new NetworkVariable<int>(0);
    public NetworkVariable<int> dayCounter = new NetworkVariable<int>(0);
    public NetworkVariable<bool> onStand = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> inFreezer = new NetworkVariable<bool>(false);
    public int cost;
    public bool isBoxed;
    public GameObject priceTag;
    private bool restockSource;
    private bool restockTarget;

    public void ServerSetupItem(long itemId, bool boxed, int amount, int cost, int dayCounter, bool onStand, bool inFreezer, float priceTagYaw)
    {
        itemSO = GameManager.Instance != null ? GameManager.Instance.GetItemById(itemId) : null;
        isBoxed = boxed;
        this.amount.Value = amount;
        this.cost = cost;
        this.dayCounter.Value = dayCounter;
        this.onStand.Value = onStand;
        this.inFreezer.Value = inFreezer;
        UpdatePriceTagVisibility();
    }

    public bool IsInFreezer() => inFreezer.Value;
    public bool IsRestockSource() => restockSource;
    public bool IsRestockTarget() => restockTarget;
    public void SetRestockSource(bool value) => restockSource = value;
    public void SetRestockTarget(bool value) => restockTarget = value;

    public void UpdatePriceTagVisibility()
    {
        if (priceTag != null) priceTag.SetActive(onStand.Value);
    }
}

public partial class Purchasable
{
    public ItemSO itemSO;
    public float priceMultiplier = 1f;
    public bool networkAudio = true;

    public int GetPrice() => itemSO != null ? Mathf.RoundToInt(itemSO.basePrice * priceMultiplier) : 0;

    /// <summary>Buys the displayed item at this display's price multiplier.</summary>
    public override void Interact()
    {
        if (itemSO != null) GameManager.Instance?.BuyItemServerRpc(itemSO.id, Mathf.RoundToInt(priceMultiplier * 1000f));
    }
}

public partial class Harvestable
{
    private NetworkVariable<int> currentHealth = new NetworkVariable<int>(3);
}

public partial class Dirt
{
    public ProductSO productSO;
    public bool Harvested { get; private set; }

    /// <summary>Drops the product at the dirt and removes it.</summary>
    public void OnHarvestServer(ulong clientId)
    {
        Harvested = true;
        if (productSO != null && GameManager.Instance != null)
            GameManager.Instance.SpawnItemAtPositionServerRpc(productSO.id, transform.position, false, productSO.amount, 0, 0);
        Destroy(gameObject);
    }
}

public partial class Expansion
{
    public ExpansionSO expansionSO;
    public List<GameObject> gameObjectsToEnable = new List<GameObject>();
    public List<GameObject> gameObjectsToDisable = new List<GameObject>();
}

public partial class FishingZone
{
    public List<ProductSO> fishes = new List<ProductSO>();
    public float probability = 0.5f;
}

public class NPCSO : ScriptableObject
{
    public long id;
    public string title;
}

public partial class NPC
{
    public NPCSO NPCSO;
}

/// <summary>A vendor NPC selling the seeds in its item list.</summary>
public class Gardener : Interactable
{
    public List<ItemSO> items = new List<ItemSO>();
}

public partial class ListButton
{
    public TMP_Text textTitle;
    public TMP_Text textSubtitle;
}

public partial class PlayerInteraction
{
    private bool isInteractionEnabled = true;
    public LayerMask layerMask = ~0;

    public void EnableInteraction(bool value) => isInteractionEnabled = value;
}

public partial class CustomPlayer { }

public partial class CheckoutEmployee
{
    public GameObject meshes;
}

public partial class EmployeeGuy { }

/// <summary>The player's hotbar: slots of item ids and amounts, the current slot and block placing.</summary>
public partial class PlayerInventory
{
    public List<InventorySlot> slots = Enumerable.Range(0, 20).Select(_ => new InventorySlot()).ToList();
    public int initialActiveSlots = 8;
    public LayerMask blockIgnoredLayerMask;
    private int activeSlots = 8;
    private int currentSlot;

    public void SetCurrentSlot(int index) => currentSlot = Mathf.Clamp(index, 0, slots.Count - 1);

    public InventorySlot GetCurrentInventorySlot() => slots[currentSlot];

    public ItemSO GetCurrentItemSO()
    {
        InventorySlot s = GetCurrentInventorySlot();
        return s.itemId == -1 || s.amount <= 0 || GameManager.Instance == null ? null : GameManager.Instance.GetItemById(s.itemId);
    }

    /// <summary>Adds the items to a slot holding the same item, else to the first empty active slot.</summary>
    public void GiveItemServerRpc(long itemId, int amount, int cost, int dayCounter)
    {
        InventorySlot s = slots.Take(activeSlots).FirstOrDefault(x => x.itemId == itemId && x.amount > 0)
            ?? slots.Take(activeSlots).FirstOrDefault(x => x.itemId == -1 || x.amount <= 0);
        if (s == null)
        {
            GameManager.Instance?.SpawnItemAtPositionServerRpc(itemId, transform.position, false, amount, cost, dayCounter);
            return;
        }
        s.itemId = itemId;
        s.amount += amount;
        s.cost = cost;
        s.dayCounter = dayCounter;
    }

    /// <summary>Uses one unit of the current slot: a block is placed in front of the player.</summary>
    public void UseItem()
    {
        InventorySlot s = GetCurrentInventorySlot();
        ItemSO so = GetCurrentItemSO();
        if (so == null) return;
        if (so is BlockSO) PlaceBlockServerRpc(so.id, transform.position + transform.forward * 2f, transform.rotation, s.dayCounter);
        ReduceCurrentItemAmount();
    }

    public void ReduceCurrentItemAmount()
    {
        InventorySlot s = GetCurrentInventorySlot();
        if (--s.amount <= 0) { s.amount = 0; s.itemId = -1; }
    }

    public void PlaceBlockServerRpc(long itemId, Vector3 position, Quaternion rotation, int dayCounter)
    {
        GameManager.Instance?.PlaceBlock(itemId, position, rotation);
    }
}

/// <summary>The world: databases, coins, day, hired employees, expansions, blocks and items.</summary>
public partial class GameManager
{
    public static GameManager Instance { get; private set; }

    public List<ItemSO> itemDatabase = new List<ItemSO>();
    public List<EmployeeSO> employeeDatabase = new List<EmployeeSO>();
    public List<ExpansionSO> expansionDatabase = new List<ExpansionSO>();
    public List<SeasonSO> seasons = new List<SeasonSO>();
    /// <summary>The prefab of a dropped item.</summary>
    public GameObject item;

    private NetworkVariable<int> coins = new NetworkVariable<int>(0);
    private NetworkVariable<int> day = new NetworkVariable<int>(1);
    private MapSO mapSO;
    private readonly List<long> employeeActives = new List<long>();
    private readonly List<long> unlockedExpansions = new List<long>();
    private readonly List<long> finishedTutorials = new List<long>();
    private readonly List<GameObject> spawnedEmployees = new List<GameObject>();

    public int Day => day.Value;
    public IReadOnlyList<long> FinishedTutorials => finishedTutorials;

    private void Awake()
    {
        Instance = this;
        UpdateItemDatabase();
    }

    /// <summary>Drops removed entries from the item database.</summary>
    public void UpdateItemDatabase()
    {
        itemDatabase.RemoveAll(i => i == null);
    }

    /// <summary>Reads the current slot's save (coins, day, hired employees, expansions and blocks); a slot with none starts a fresh world.</summary>
    public void LoadWorldServer()
    {
        SaveManager sm = SaveManager.Instance;
        WorldSave save = (sm != null ? sm.Read() : null) ?? new WorldSave();
        coins.Value = save.coins;
        day.Value = save.day;
        employeeActives.Clear();
        employeeActives.AddRange(save.employees);
        unlockedExpansions.Clear();
        unlockedExpansions.AddRange(save.expansions);
        foreach (WorldSave.BlockEntry b in save.blocks)
        {
            GameObject go = PlaceBlock(b.itemId, new Vector3(b.x, b.y, b.z), Quaternion.Euler(0f, b.yaw, 0f));
            Block block = go != null ? go.GetComponent<Block>() : null;
            if (block is BlockChest chest)
                chest.LoadBlockServer(new BlockDataChest { itemId = b.itemId, storedItemID = b.storedItemID, storedItemAmount = b.storedItemAmount });
            else if (block != null)
                block.Load(b);
        }
        CheckActiveEmployees();
    }

    internal WorldSave Snapshot()
    {
        var save = new WorldSave { coins = coins.Value, day = day.Value, employees = employeeActives.ToList(), expansions = unlockedExpansions.ToList() };
        foreach (Block b in UnityEngine.Object.FindObjectsOfType<Block>())
        {
            if (b.blockSO == null) continue;
            var e = new WorldSave.BlockEntry { itemId = b.blockSO.id, x = b.transform.position.x, y = b.transform.position.y, z = b.transform.position.z, yaw = b.transform.eulerAngles.y };
            b.Save(e);
            save.blocks.Add(e);
        }
        return save;
    }

    /// <summary>Instantiates the block prefab of the item at the position.</summary>
    public GameObject PlaceBlock(long itemId, Vector3 position, Quaternion rotation)
    {
        ItemSO so = GetItemById(itemId);
        if (so == null || so.prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(so.prefab, position, rotation);
        Block block = go.GetComponent<Block>();
        if (block != null && block.blockSO == null) block.blockSO = so as BlockSO;
        go.GetComponent<NetworkObject>()?.Spawn();
        return go;
    }

    public void SleepServerRpc()
    {
        NextDayServer();
    }

    /// <summary>Advances the day: blocks grow, then hired employees are checked.</summary>
    public void NextDayServer()
    {
        day.Value++;
        foreach (Block b in UnityEngine.Object.FindObjectsOfType<Block>()) b.OnNextDay();
        CheckActiveEmployees();
    }

    /// <summary>Spawns the prefab of each hired employee that has none on the network, and despawns fired ones.</summary>
    private void CheckActiveEmployees()
    {
        spawnedEmployees.RemoveAll(g => g == null);
        foreach (GameObject g in spawnedEmployees.ToArray())
        {
            EmployeeGuy guy = g.GetComponent<EmployeeGuy>();
            if (guy != null && !employeeActives.Contains(guy.EmployeeId)) { spawnedEmployees.Remove(g); g.GetComponent<NetworkObject>().Despawn(); }
        }
        foreach (long id in employeeActives)
        {
            EmployeeSO so = GetEmployeeById(id);
            if (so == null || so.prefab == null || spawnedEmployees.Any(g => g.GetComponent<EmployeeGuy>()?.EmployeeId == id)) continue;
            GameObject go = UnityEngine.Object.Instantiate(so.prefab, so.initialPosition, so.initialRotation);
            EmployeeGuy guy = go.GetComponent<EmployeeGuy>();
            if (guy != null) guy.EmployeeId = id;
            go.GetComponent<NetworkObject>().Spawn();
            go.GetComponent<RestockerController>()?.SetupRestockerEmployee(so);
            spawnedEmployees.Add(go);
        }
    }

    public ItemSO GetItemById(long id) => itemDatabase.FirstOrDefault(i => i != null && i.id == id);

    public EmployeeSO GetEmployeeById(long id) => employeeDatabase.FirstOrDefault(e => e != null && e.id == id);

    public List<long> GetActiveEmployees() => employeeActives.ToList();

    /// <summary>Hires or fires the employee.</summary>
    public void ToggleEmployeeStatusServerRpc(long id)
    {
        if (!employeeActives.Remove(id)) employeeActives.Add(id);
    }

    public void IncrementCoinsServer(int amount, TransactionType type, string description)
    {
        coins.Value += amount;
    }

    public void ShowNotificationClientRpc(string text, bool playAudio, float duration, bool isPurchase)
    {
        UIManager.Instance?.ShowNotification(text, playAudio, duration, isPurchase);
    }

    /// <summary>Drops an item (or a box of it) at the position.</summary>
    public void SpawnItemAtPositionServerRpc(long itemId, Vector3 position, bool boxed, int amount, int cost, int dayCounter)
    {
        if (item == null) return;
        GameObject go = UnityEngine.Object.Instantiate(item, position, Quaternion.identity);
        go.GetComponent<Item>()?.ServerSetupItem(itemId, boxed, amount, cost, dayCounter, false, false, 0f);
    }

    /// <summary>Buys an item at its base price times the multiplier (in thousandths) into the first player's hotbar.</summary>
    public void BuyItemServerRpc(long itemId, int percent)
    {
        ItemSO so = GetItemById(itemId);
        if (so == null) return;
        int price = so.basePrice * percent / 1000;
        if (coins.Value < price) return;
        IncrementCoinsServer(-price, TransactionType.Buy, so.itemName);
        UnityEngine.Object.FindObjectOfType<PlayerInventory>()?.GiveItemServerRpc(itemId, so.amount, so.basePrice, 0);
    }

    public void BuyExpansionServerRpc(long id)
    {
        ExpansionSO e = expansionDatabase.FirstOrDefault(x => x.id == id);
        if (e == null || unlockedExpansions.Contains(id) || coins.Value < e.price) return;
        IncrementCoinsServer(-e.price, TransactionType.Buy, e.title);
        unlockedExpansions.Add(id);
        foreach (Expansion ex in UnityEngine.Object.FindObjectsOfType<Expansion>(true).Where(x => x.expansionSO == e))
        {
            ex.gameObjectsToEnable.ForEach(g => g.SetActive(true));
            ex.gameObjectsToDisable.ForEach(g => g.SetActive(false));
        }
    }

    public bool IsExpansionUnlocked(ExpansionSO expansion) => expansion != null && IsExpansionUnlocked(expansion.id);

    public bool IsExpansionUnlocked(long id) => unlockedExpansions.Contains(id);

    public List<ExpansionSO> GetActiveExpansions() => expansionDatabase.Where(IsExpansionUnlocked).ToList();

    /// <summary>Seasons change every 28 days.</summary>
    public SeasonSO GetCurrentSeason() => seasons.Count == 0 ? null : seasons[(day.Value - 1) / 28 % seasons.Count];

    public void FinishTutorialServerRpc(long id)
    {
        if (!finishedTutorials.Contains(id)) finishedTutorials.Add(id);
    }
}

/// <summary>The JSON of one save slot.</summary>
public class WorldSave
{
    public class BlockEntry
    {
        public long itemId;
        public float x, y, z, yaw;
        public long storedItemID = -1;
        public int storedItemAmount;
        public long seedId = -1;
        public int dayCounter;
        public bool isFed;
    }

    public int coins;
    public int day = 1;
    public List<long> employees = new List<long>();
    public List<long> expansions = new List<long>();
    public List<BlockEntry> blocks = new List<BlockEntry>();
}

/// <summary>Save slots: one folder per slot under the persistent data path, holding world.save.</summary>
public partial class SaveManager
{
    public static SaveManager Instance { get; private set; }

    private string currentSlot = "slot1";

    private void Awake() => Instance = this;

    public void SetCurrentSlot(string slot) => currentSlot = slot;

    public string GetSlotFolder(string slot) => Path.Combine(Application.persistentDataPath, slot);

    public bool HasSaveFile(string slot) => File.Exists(Path.Combine(GetSlotFolder(slot), "world.save"));

    internal WorldSave Read()
    {
        string path = Path.Combine(GetSlotFolder(currentSlot), "world.save");
        return File.Exists(path) ? JsonConvert.DeserializeObject<WorldSave>(File.ReadAllText(path)) : null;
    }

    /// <summary>Writes the world into the current slot; false when there is no world to save.</summary>
    public bool SaveGame()
    {
        if (GameManager.Instance == null) return false;
        Directory.CreateDirectory(GetSlotFolder(currentSlot));
        File.WriteAllText(Path.Combine(GetSlotFolder(currentSlot), "world.save"), JsonConvert.SerializeObject(GameManager.Instance.Snapshot(), Formatting.Indented));
        return true;
    }
}

/// <summary>The HUD: the employee list buttons and on-screen notices.</summary>
public partial class UIManager
{
    public static UIManager Instance { get; private set; }

    public Transform listEmployees;
    public readonly List<string> Notices = new List<string>();

    private void Awake() => Instance = this;

    public void ShowNotification(string text, bool playAudio, float duration, bool isPurchase) => Notices.Add(text);

    /// <summary>Rebuilds one list button per employee in the database.</summary>
    public void UpdateEmployeePanel()
    {
        GameManager gm = GameManager.Instance;
        if (gm == null || listEmployees == null) return;
        foreach (Transform child in listEmployees) UnityEngine.Object.Destroy(child.gameObject);
        foreach (EmployeeSO so in gm.employeeDatabase)
        {
            GameObject go = new GameObject(so.title);
            go.transform.SetParent(listEmployees);
            ListButton btn = go.AddComponent<ListButton>();
            btn.textTitle = new GameObject("title").AddComponent<TextMeshProUGUI>();
            btn.textTitle.transform.SetParent(go.transform);
            btn.textTitle.text = so.GetLocalizedName();
            btn.textSubtitle = new GameObject("subtitle").AddComponent<TextMeshProUGUI>();
            btn.textSubtitle.transform.SetParent(go.transform);
        }
    }

    private void OpenEmployeePanel() => UpdateEmployeePanel();
}

/// <summary>The main menu: save slots and maps; starting a slot loads the map scene and the world.</summary>
public partial class MainMenu
{
    public List<MapSO> maps = new List<MapSO>();
    public GameObject panelSlots;
    public UnityEngine.UI.Button buttonSlot1;

    private void Start()
    {
        if (panelSlots != null) panelSlots.SetActive(false);
        if (buttonSlot1 != null) buttonSlot1.onClick.AddListener(() => StartSlot("slot1"));
    }

    private void Update() { }

    public void PlaySolo()
    {
        if (panelSlots != null) panelSlots.SetActive(true);
    }

    private void StartSlot(string slot)
    {
        SaveManager.Instance?.SetCurrentSlot(slot);
        LoadSceneAsync(maps.Count > 0 ? maps[0].sceneName : "Game");
    }

    private void LoadSceneAsync(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
        GameManager.Instance?.LoadWorldServer();
    }
}
