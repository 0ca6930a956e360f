// Stand-in for the game's own classes that the plug-in calls or patches: managers, items and
// their scriptable definitions, placed blocks, players, employees and restockers. Plain state
// (objects in the scene, blocks at positions, items by id, inventories, a day counter, a save
// slot folder); no rendering, physics or real game rules beyond what the plug-in reads.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Declares the hierarchy the managers stub's partial members attach to: definitions derive from
/// ItemSO or ScriptableObject, and world objects from Interactable, whose defaults here are the
/// object's name as header, an empty description, a CanInteract that is always true and an Interact
/// that does nothing.
/// </summary>
public enum EmployeeType { CheckoutEmployee, Restocker, Cleaner, Security }

public partial class ItemSO : ScriptableObject { }
public partial class ProductSO : ItemSO { }
public partial class AnimalSO : BlockSO { }
public partial class SeedSO : ItemSO { }
public partial class TreeSO : BlockSO { }
public partial class ToolSO : ItemSO { }
public partial class KnifeSO : ToolSO { }
public partial class BlockSO : ItemSO { }
public partial class SeasonSO : ScriptableObject { }
public partial class ExpansionSO : ScriptableObject { }
public partial class MapSO : ScriptableObject { }
public partial class EmployeeSO : ScriptableObject { }

public partial class ItemRegistry { }
public partial class InventorySlot { }
public partial class BlockData { }
public partial class BlockDataChest : BlockData { }

public partial class GameManager : NetworkBehaviour { }
public partial class MainMenu : MonoBehaviour { }
public partial class SaveManager : MonoBehaviour { }
public partial class UIManager : MonoBehaviour { }

public partial class Interactable : NetworkBehaviour
{
    public InteractionType interactionType;
    public float audioVolume = 1f;

    public virtual string GetHeader() => name;
    public virtual string GetDescription() => "";
    public virtual bool CanInteract() => true;
    public virtual void Interact() { }
}
public partial class Block : Interactable { }
public partial class BlockChest : Block { }
public partial class BlockDirt : Block { }
public partial class BlockAnimal : Block { }
public partial class BlockTree : Block { }
public partial class BlockFishTrap : Block { }
public partial class BlockBeeHive : Block { }
public partial class BlockSprinkler : Block { }
public partial class BlockSign : Block { }
public partial class ChestPickup : Interactable { }
public partial class Dirt : Harvestable { }
public partial class Harvestable : Interactable { }
public partial class Purchasable : Interactable { }
public partial class Item : Interactable { }
public partial class Expansion : MonoBehaviour { }
public partial class FishingZone : MonoBehaviour { }
public partial class AnimalPlacement : MonoBehaviour { }
public partial class NPC : MonoBehaviour { }
public partial class ListButton : MonoBehaviour { }

public partial class PlayerInventory : NetworkBehaviour { }
public partial class PlayerInteraction : NetworkBehaviour { }
public partial class CustomPlayer : NetworkBehaviour { }

public partial class EmployeeGuy : NetworkBehaviour { }
public partial class CheckoutEmployee : EmployeeGuy { }
public partial class RestockerController : EmployeeGuy { }
public abstract partial class RestockerState : MonoBehaviour { }
public partial class RestockerWait : RestockerState { }
public partial class RestockerTakeSource : RestockerState { }
public partial class RestockerRestockTarget : RestockerState { }
