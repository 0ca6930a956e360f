// Stand-in for the game's block and restocker classes: plain state the plug-in reads and patches.
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class BlockData
{
    public long itemId;
}

public partial class BlockDataChest
{
    public long storedItemID = -1;
    public int storedItemAmount;
}

public partial class Block
{
    public BlockSO blockSO;
    public BoxCollider blueprintTrigger;

    /// <summary>Grows the block by one day.</summary>
    public virtual void OnNextDay() { }

    internal virtual void Load(WorldSave.BlockEntry e) { }

    internal virtual void Save(WorldSave.BlockEntry e) { }
}

public partial class EmployeeGuy
{
    /// <summary>The id of the EmployeeSO this employee was spawned for.</summary>
    public long EmployeeId { get; set; }
}

public partial class BlockChest
{
    public int maxCapacity = 10;
    public List<GameObject> resourcePrefabs = new List<GameObject>();

    private NetworkVariable<long> storedItemID = new NetworkVariable<long>(-1);
    private NetworkVariable<int> storedItemAmount = new NetworkVariable<int>(0);
    private PlayerInventory localPlayerInventory;

    public int GetStoredItemAmountVariable()
    {
        return storedItemAmount.Value;
    }

    public override void OnNetworkSpawn()
    {
        storedItemAmount.OnValueChanged += OnStoredItemAmountChanged;
        UpdateResource();
    }

    public override void OnNetworkDespawn()
    {
        storedItemAmount.OnValueChanged -= OnStoredItemAmountChanged;
    }

    internal override void Save(WorldSave.BlockEntry e)
    {
        e.storedItemID = storedItemID.Value;
        e.storedItemAmount = storedItemAmount.Value;
    }

    public void LoadBlockServer(BlockData data)
    {
        BlockDataChest chestData = data as BlockDataChest;
        if (chestData == null)
        {
            return;
        }
        storedItemID.Value = chestData.storedItemAmount > 0 ? chestData.storedItemID : -1;
        storedItemAmount.Value = chestData.storedItemAmount > 0 ? chestData.storedItemAmount : 0;
        UpdateResource();
    }

    public override bool CanInteract()
    {
        PlayerInventory inventory = GetLocalPlayerInventory();
        ItemSO item = inventory != null ? inventory.GetCurrentItemSO() : null;
        if (item == null || storedItemAmount.Value >= maxCapacity)
        {
            return false;
        }
        return storedItemID.Value == -1 || storedItemID.Value == item.id;
    }

    public override void Interact()
    {
        if (!CanInteract())
        {
            return;
        }
        PlaceItemServerRpc();
        localPlayerInventory.ReduceCurrentItemAmount();
    }

    public void PlaceItemServerRpc(ServerRpcParams serverRpcParams = default)
    {
        PlayerInventory inventory = GetSenderInventory(serverRpcParams);
        ItemSO item = inventory != null ? inventory.GetCurrentItemSO() : null;
        if (item == null || storedItemAmount.Value >= maxCapacity)
        {
            return;
        }
        if (storedItemID.Value != -1 && storedItemID.Value != item.id)
        {
            return;
        }
        storedItemID.Value = item.id;
        storedItemAmount.Value = storedItemAmount.Value + 1;
        UpdateResource();
    }

    public void TakeItemServerRpc(ServerRpcParams serverRpcParams = default)
    {
        if (storedItemID.Value == -1 || storedItemAmount.Value <= 0)
        {
            return;
        }
        PlayerInventory inventory = GetSenderInventory(serverRpcParams);
        if (inventory == null)
        {
            return;
        }
        inventory.GiveItemServerRpc(storedItemID.Value, 1, 0, 0);
        storedItemAmount.Value = storedItemAmount.Value - 1;
        if (storedItemAmount.Value <= 0)
        {
            storedItemID.Value = -1;
        }
        UpdateResource();
    }

    private void UpdateResource()
    {
        if (resourcePrefabs == null)
        {
            return;
        }
        int shown = 0;
        if (storedItemAmount.Value > 0)
        {
            shown = Mathf.CeilToInt((float)storedItemAmount.Value * resourcePrefabs.Count / Mathf.Max(1, maxCapacity));
        }
        for (int i = 0; i < resourcePrefabs.Count; i++)
        {
            if (resourcePrefabs[i] != null)
            {
                resourcePrefabs[i].SetActive(i < shown);
            }
        }
    }

    private void OnStoredItemAmountChanged(int previousValue, int newValue)
    {
        UpdateResource();
    }

    private PlayerInventory GetLocalPlayerInventory()
    {
        if (localPlayerInventory == null)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.LocalClient != null && manager.LocalClient.PlayerObject != null)
            {
                localPlayerInventory = manager.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
            }
        }
        return localPlayerInventory;
    }

    private PlayerInventory GetSenderInventory(ServerRpcParams serverRpcParams)
    {
        NetworkManager manager = NetworkManager.Singleton;
        NetworkClient client;
        if (manager != null && manager.ConnectedClients.TryGetValue(serverRpcParams.Receive.SenderClientId, out client)
            && client.PlayerObject != null)
        {
            return client.PlayerObject.GetComponent<PlayerInventory>();
        }
        return GetLocalPlayerInventory();
    }
}

public partial class ChestPickup
{
    public override void Interact()
    {
        BlockChest chest = GetComponentInParent<BlockChest>();
        if (chest != null)
        {
            chest.TakeItemServerRpc();
        }
    }
}

public partial class BlockDirt
{
    public bool greenhouse;

    private NetworkVariable<long> currentSeed = new NetworkVariable<long>(-1);
    private NetworkVariable<int> dayCounter = new NetworkVariable<int>(0);
    private NetworkVariable<bool> isWatered = new NetworkVariable<bool>(false);

    public void WaterServerRpc(Vector3 position, bool playEffects)
    {
        isWatered.Value = true;
    }

    /// <summary>A planted, watered field grows a day and dries out.</summary>
    public override void OnNextDay()
    {
        if (currentSeed.Value != -1 && isWatered.Value) dayCounter.Value++;
        isWatered.Value = greenhouse;
    }

    internal override void Load(WorldSave.BlockEntry e)
    {
        currentSeed.Value = e.seedId;
        dayCounter.Value = e.dayCounter;
    }

    internal override void Save(WorldSave.BlockEntry e)
    {
        e.seedId = currentSeed.Value;
        e.dayCounter = dayCounter.Value;
    }
}

public partial class BlockAnimal
{
    public ToolSO feed;
    public ToolSO knife;
    public NetworkVariable<int> dayCounter = new NetworkVariable<int>(0);
    public NetworkVariable<int> harvestCount = new NetworkVariable<int>(0);

    internal AnimalSO animalSO;
    private NetworkVariable<bool> isFed = new NetworkVariable<bool>(false);

    public void FeedServerRpc(Vector3 position)
    {
        isFed.Value = true;
    }

    /// <summary>A fed animal grows a day and gets hungry again.</summary>
    public override void OnNextDay()
    {
        if (isFed.Value) dayCounter.Value++;
        isFed.Value = false;
    }

    internal override void Load(WorldSave.BlockEntry e)
    {
        dayCounter.Value = e.dayCounter;
        isFed.Value = e.isFed;
    }

    internal override void Save(WorldSave.BlockEntry e)
    {
        e.dayCounter = dayCounter.Value;
        e.isFed = isFed.Value;
    }
}

public partial class BlockTree
{
    internal TreeSO treeSO;
    private NetworkVariable<int> dayCounter = new NetworkVariable<int>(0);
    private NetworkVariable<int> currentTotalHarvestAmount = new NetworkVariable<int>(0);
    private NetworkVariable<int> harvestCount = new NetworkVariable<int>(0);
    private NetworkVariable<bool> isWatered = new NetworkVariable<bool>(false);

    public void WaterServerRpc(Vector3 position, bool playEffects)
    {
        isWatered.Value = true;
    }

    /// <summary>A watered tree grows a day; a new tree starts with its total harvest.</summary>
    public override void OnNextDay()
    {
        if (isWatered.Value) dayCounter.Value++;
        isWatered.Value = false;
    }

    internal override void Load(WorldSave.BlockEntry e)
    {
        dayCounter.Value = e.dayCounter;
        if (treeSO != null) currentTotalHarvestAmount.Value = treeSO.totalHarvestAmount;
    }

    internal override void Save(WorldSave.BlockEntry e)
    {
        e.dayCounter = dayCounter.Value;
    }
}

public partial class BlockFishTrap
{
    public List<ProductSO> commonFishes = new List<ProductSO>();
    public int maxHarvest = 3;
    public NetworkVariable<int> harvestCount = new NetworkVariable<int>(0);

    private NetworkVariable<long> currentFish = new NetworkVariable<long>(-1);

    /// <summary>An empty trap that still has harvests left catches the next common fish.</summary>
    public override void OnNextDay()
    {
        if (currentFish.Value == -1 && harvestCount.Value < maxHarvest && commonFishes.Count > 0)
            currentFish.Value = commonFishes[GameManager.Instance != null ? GameManager.Instance.Day % commonFishes.Count : 0].id;
    }
}

public partial class BlockBeeHive
{
    public ItemSO input;
    public ProductSO output;
    public int requiredDays = 3;
    public float treeDetectionRadius = 5f;

    private NetworkVariable<bool> hasBee = new NetworkVariable<bool>(false);
    private NetworkVariable<int> dayCounter = new NetworkVariable<int>(0);
    private NetworkVariable<int> harvestCount = new NetworkVariable<int>(0);

    public override void OnNextDay()
    {
        if (hasBee.Value) dayCounter.Value++;
    }
}

public partial class BlockSprinkler
{
    public float radius = 3f;

    public void WaterServerRpc()
    {
        float range = radius * radius;
        foreach (BlockDirt dirt in FindObjectsOfType<BlockDirt>())
        {
            if ((dirt.transform.position - transform.position).sqrMagnitude <= range)
            {
                dirt.WaterServerRpc(dirt.transform.position, false);
            }
        }
    }
}

public partial class BlockSign
{
    public TMP_Text textSign;
}

public partial class AnimalPlacement
{
    public Vector3 position;
    public float yaw;
    public Vector3 size;
    public long itemId;
    public float minX;
    public float maxX;
    public float minZ;
    public float maxZ;
}

public partial class RestockerController
{
    public NavMeshAgent agent;
    public GameObject meshes;
    public Item targetItem;
    public Item sourceItem;
    public RestockerState startingState;
    public RestockerState stateRestockTarget;

    private NetworkVariable<long> employeeId = new NetworkVariable<long>(-1);
    private NetworkVariable<InventorySlot> inventorySlot = new NetworkVariable<InventorySlot>(new InventorySlot());
    private RestockerState currentState;
    private string currentAnimation;
    private Vector3 initialPosition;
    private Quaternion initialRotation = Quaternion.identity;

    public void SetupRestockerEmployee(EmployeeSO so)
    {
        employeeId.Value = so.id;
        EmployeeId = so.id;
        initialPosition = so.initialPosition;
        initialRotation = transform.rotation;
        UpdateEmployee();
        ChangeState(startingState);
    }

    public void UpdateEmployee()
    {
        GameManager gm = GameManager.Instance;
        EmployeeSO so = gm != null ? gm.GetEmployeeById(employeeId.Value) : null;
        if (so == null || meshes == null)
        {
            return;
        }
        for (int i = 0; i < meshes.transform.childCount; i++)
        {
            meshes.transform.GetChild(i).gameObject.SetActive(i == so.meshIndex);
        }
    }

    private void Update()
    {
        if (currentState != null)
        {
            currentState.OnUpdate();
        }
    }

    public void ChangeState(RestockerState newState)
    {
        currentState = newState;
        if (currentState != null)
        {
            currentState.Enter(this);
        }
    }

    public void ChangeAnimationState(string newAnimation, float transitionDuration)
    {
        if (string.IsNullOrEmpty(newAnimation) || newAnimation == currentAnimation)
        {
            return;
        }
        currentAnimation = newAnimation;
        Animator animator = GetComponent<Animator>();
        if (animator != null)
        {
            animator.CrossFade(newAnimation, transitionDuration);
        }
    }

    /// <summary>Sends the worker walking to the target, resuming a stopped agent.</summary>
    public void SetDestination(Transform target)
    {
        if (agent != null && target != null)
        {
            agent.isStopped = false;
            agent.SetDestination(target.position);
        }
    }

    public bool HasReachedDestination(float distance)
    {
        if (agent == null)
        {
            return false;
        }
        Vector3 offset = agent.destination - agent.transform.position;
        offset.y = 0f;
        return offset.magnitude <= distance;
    }

    public Vector3 GetInitialPosition()
    {
        return initialPosition;
    }

    public Quaternion GetInitialRotation()
    {
        return initialRotation;
    }

    public void GoToStartPosition()
    {
        if (agent != null)
        {
            agent.SetDestination(initialPosition);
        }
    }

    public void SetItems(Item target, Item source)
    {
        targetItem = target;
        sourceItem = source;
        if (targetItem != null)
        {
            targetItem.SetRestockTarget(true);
        }
    }

    public void TakeSource()
    {
        if (sourceItem == null || targetItem == null || sourceItem.itemSO == null)
        {
            ClearItems();
            ChangeState(startingState);
            return;
        }
        inventorySlot.Value = new InventorySlot
        {
            itemId = sourceItem.itemSO.id,
            amount = sourceItem.amount.Value
        };
        sourceItem.amount.Value = 0;
        SetDestination(targetItem.transform);
        ChangeState(stateRestockTarget);
    }

    /// <summary>Puts what the worker carries onto the target shelf item, then waits again.</summary>
    public void RestockTarget()
    {
        InventorySlot carried = inventorySlot.Value;
        if (targetItem != null && targetItem.itemSO != null && targetItem.itemSO.id == carried.itemId && carried.amount > 0)
        {
            targetItem.amount.Value += carried.amount;
        }
        ClearItems();
        ChangeState(startingState);
    }

    public void ClearItems()
    {
        if (targetItem != null)
        {
            targetItem.SetRestockTarget(false);
        }
        targetItem = null;
        sourceItem = null;
        inventorySlot.Value = new InventorySlot();
    }

    public override void OnNetworkDespawn()
    {
        ClearItems();
    }
}

public partial class RestockerState
{
    protected RestockerController rc;

    public virtual void Enter(RestockerController controller)
    {
        rc = controller;
    }

    public virtual void OnUpdate()
    {
    }
}

public partial class RestockerWait
{
    public string idleAnimation = "Idle";
    public string walkAnimation = "Walk";
    public float waitTime = 2f;
    public RestockerState stateTakeSource;

    private float timer;

    public override void Enter(RestockerController controller)
    {
        base.Enter(controller);
        timer = 0f;
    }

    public override void OnUpdate()
    {
        if (rc.HasReachedDestination(1f))
        {
            rc.ChangeAnimationState(idleAnimation, 0.05f);
        }
        timer += Time.deltaTime;
        if (timer < waitTime)
        {
            return;
        }
        timer = 0f;
        if (rc.targetItem != null && rc.sourceItem != null)
        {
            rc.SetDestination(rc.sourceItem.transform);
            rc.ChangeAnimationState(walkAnimation, 0.05f);
            rc.ChangeState(stateTakeSource);
        }
    }
}

/// <summary>Walks the carried goods to the target shelf item and puts them there.</summary>
public partial class RestockerRestockTarget
{
    public override void OnUpdate()
    {
        if (rc.HasReachedDestination(1f))
        {
            rc.RestockTarget();
        }
    }
}

public partial class RestockerTakeSource
{
    public string takeAnimation = "Take";
    public float takeTime = 2f;

    private bool hasReachedDestination;
    private float timer;

    public override void Enter(RestockerController controller)
    {
        base.Enter(controller);
        hasReachedDestination = false;
        timer = 0f;
    }

    public override void OnUpdate()
    {
        if (!hasReachedDestination)
        {
            if (!rc.HasReachedDestination(1f))
            {
                return;
            }
            hasReachedDestination = true;
            rc.ChangeAnimationState(takeAnimation, 0.05f);
        }
        timer += Time.deltaTime;
        if (timer >= takeTime)
        {
            rc.TakeSource();
        }
    }
}
