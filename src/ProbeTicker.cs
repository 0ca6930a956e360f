/*
 * Runs the automation mod's developer test scenarios from one MonoBehaviour. Update ticks the sync
 * and chest systems and polls debug keys every frame. At most once per second it then checks a
 * long list of environment switches; each enabled scenario fires its steps once unscaled time
 * since startup passes fixed thresholds, and done flags or phase counters keep every step to a
 * single run. Static setup methods keep chests, items and workers in static fields that the
 * matching finish methods read seconds later. Private game state is read and written through
 * reflection on NetworkVariable fields, and results go to the probe log, save files and
 * screenshots.
 */
using System.Collections;
using BepInEx.Logging;
using UnityEngine.Localization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Collections.Generic;

namespace OldMarketAutomation
{
    /// <summary>
    /// Continuous key poller and environment-driven test runner.
    /// F9: tick log.
    /// F10: try StartSlot reflectively.
    /// </summary>
    public class ProbeTicker : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time before which the once-per-second scenario checks in Update are skipped.
        /// HandleKeys and the two system ticks run every frame regardless, because they come before
        /// the early return that uses this value.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// One-shot latches. Each one is set before its scenario body runs, so a scenario that
        /// throws is not retried on the next tick. The failure is only logged once.
        /// </summary>
        private bool autoStartDone;
        private bool localeEnvDone;
        private bool selfTestDone;
        /// <summary>
        /// Phase counters start at 0 and move up by one per step. A step fires only when the
        /// counter holds that step's value and unscaled time has passed the step's threshold. Steps
        /// therefore run in order, at most once each, and at most one per tick for a given
        /// scenario.
        /// </summary>
        private int workTestPhase;
        private bool dumpDone;
        private bool uiTestOpened;
        private bool uiTestConfigured;
        private bool growTestDone;
        private bool testSaveDone;
        private bool saveTestDone;
        /// <summary>
        /// Runs from 0 to 4. The Update block for the day-clear test is skipped entirely once it
        /// reaches 4.
        /// </summary>
        private int dayClearPhase;
        private bool diagDone;
        private bool growerDiagDone;
        private bool vendorDone;
        private bool chestTestDone;
        private bool chestCheckDone;
        /// <summary>
        /// wheelTestTimer holds the unscaled time at which setup ran. The finish step waits 1.5 s
        /// from that moment, not from application start.
        /// </summary>
        private int wheelTestPhase;
        private float wheelTestTimer;
        /// <summary>
        /// Static because WheelTestSetup and WheelTestFinish are static. Setup fills these three
        /// fields and finish reads them. wheelTestUnit is the chosen item's per-box amount and is
        /// used to compute the expected inventory count.
        /// </summary>
        private static BlockChest wheelTestChest;
        private static long wheelTestItemId;
        private static int wheelTestUnit;
        private bool boxedTestDone;
        private bool restockChestTestDone;
        /// <summary>
        /// Set right after setup runs. The finish check needs it to be positive and needs 16 s to
        /// have passed since then. restockChestTestFinishLogged is an int used as a one-shot flag,
        /// with 0 meaning the finish has not run yet.
        /// </summary>
        private float restockChestTestStart;
        private int restockChestTestFinishLogged;
        /// <summary>
        /// References created by SetupRestockChestTest and read by FinishRestockChestTest. They
        /// stay null if setup returned early, and the finish then logs missing refs instead of
        /// reporting.
        /// </summary>
        private static BlockChest restockChestTestChest;
        private static Item restockChestTestShelf;
        private static ItemSO restockChestTestSO;
        private static RestockerController restockChestTestNpc;
        /// <summary>
        /// workerChestTimer is taken after SetupWorkerChestTest returns. The 10 s wait before the
        /// finish step therefore does not include the time setup took.
        /// </summary>
        private int workerChestPhase;
        private float workerChestTimer;
        /// <summary>
        /// Filled at the end of a successful SetupWorkerChestTest and read by
        /// FinishWorkerChestTest. workerChestTestUnit is the item's per-box amount.
        /// </summary>
        private static BlockChest workerChestTestChest;
        private static ItemSO workerChestTestSO;
        private static ModWorker workerChestTestWorker;
        private static int workerChestTestUnit;
        /// <summary>
        /// -1 means no destination was saved. Update writes the destination back only when setup
        /// stored a value of 0 or more, so a setup that bailed out before saving leaves the config
        /// alone.
        /// </summary>
        private static int workerChestTestOriginalDest = -1;
        private int chestViewPhase;
        private int chestIconShotPhase;
        /// <summary>
        /// One camera field shared by the chest view and the chest icon shot. The view camera is
        /// destroyed after 21 s and the icon camera is created after 22 s. If both run in the same
        /// tick, the view block comes first in Update, so the field never has to track two live
        /// cameras.
        /// </summary>
        private GameObject chestShotCam;
        /// <summary>
        /// Set only by ChestTest once a chest has been placed and filled. The icon shot scenario
        /// waits for it to be non-null and for chestTestDone.
        /// </summary>
        private static BlockChest chestShotTarget;
        private bool signViewDone;
        private bool footTestDone;
        private bool meshProbeDone;
        private bool lowCoinsDone;
        private bool layoutTestDone;
        private bool relayoutDone;
        private bool shotDone;
        private int feedTestPhase;
        /// <summary>
        /// Animals whose fed flag the feed test cleared. The final feed phase re-checks only these
        /// animals.
        /// </summary>
        private readonly List<BlockAnimal> feedTestAnimals = new List<BlockAnimal>();
        private bool itemProbeDone;
        private bool fishProbeDone;
        /// <summary>
        /// -1 means no expected fish was found. While it holds -1, the trap-spawn phase of the fish
        /// test does nothing.
        /// </summary>
        private long fisherFishId = -1L;
        private int workTogglePhase;
        private int mouseTestPhase;
        private int orchardTestPhase;
        /// <summary>
        /// Set by the orchard test setup and read by DescribeOrchardTest. orchardWorker is also
        /// filled by the bag test.
        /// </summary>
        private BlockTree orchardTreeA;
        private BlockTree orchardTreeB;
        private BlockBeeHive orchardHive;
        private ModWorker orchardWorker;
        private int slaughterTestPhase;
        /// <summary>
        /// slaughterSpecies is the AnimalSO id switched to mode 1. slaughterBefore is the
        /// BlockAnimal count at setup, and the final log compares against it.
        /// </summary>
        private long slaughterSpecies;
        private int slaughterBefore;
        private int panelShotPhase;
        private int bagTestPhase;
        /// <summary>
        /// The ripe tree spawned by the bag test. Later bag phases read its remaining harvest
        /// through GetNvInt and log -1 when it is null.
        /// </summary>
        private BlockTree bagTestTree;
        private int groundTestPhase;
        private int fisherTestPhase;
        private ModWorker feederWorker;
        private ModWorker fisherWorker;
        /// <summary>
        /// fisherCoinsBefore and fisherHome are captured when the traps are spawned.
        /// DescribeFisherTest reports the coin delta against the first and only lists traps within
        /// 15 m of the second.
        /// </summary>
        private BlockSO fisherTrapSo;
        private int fisherCoinsBefore;
        private Vector3 fisherHome;
        private BlockFishTrap fisherTrapA;
        private BlockFishTrap fisherTrapB;
        /// <summary>
        /// 0 means no decoy was spawned. The ground test report only counts decoys when this is
        /// non-zero.
        /// </summary>
        private long groundDecoyId;

        /// <summary>
        /// Lifecycle logs record the active scene name, so the log shows when this ticker was
        /// created and destroyed relative to scene loads.
        /// </summary>
        private void Awake()
        {
            ProbeHooks.Log.LogInfo("[Life] ProbeTicker.Awake scene=" + SceneManager.GetActiveScene().name);
        }

        private void OnDestroy()
        {
            ProbeHooks.Log.LogInfo("[Life] ProbeTicker.OnDestroy scene=" + SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Logs the employee database, the active ids and the EmployeeGuy and ModWorker counts,
        /// then drives the employee panel and activation path through reflection. Every reflected
        /// method is looked up with public and non-public instance flags and invoked only if found.
        /// A missing method just logs false and is skipped.
        /// </summary>
        private static void SelfTest()
        {
            BindingFlags AllFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            GameManager gm = GameManager.Instance;
            ProbeHooks.Log.LogInfo("[SelfTest] scene=" + SceneManager.GetActiveScene().name + " gm=" + (gm != null));
            if (gm == null) return;

            List<EmployeeSO> db = gm.employeeDatabase;
            ProbeHooks.Log.LogInfo("[SelfTest] db count=" + (db != null ? db.Count : -1));
            if (db != null)
            {
                foreach (EmployeeSO e in db)
                {
                    if (e == null) continue;
                    ProbeHooks.Log.LogInfo("[SelfTest] emp id=" + e.id + " title=" + e.title + " price=" + e.price
                        + " type=" + e.employeeType + " prefab=" + (e.prefab != null) + " pos=" + e.initialPosition);
                }
            }

            List<long> active = gm.GetActiveEmployees();
            ProbeHooks.Log.LogInfo("[SelfTest] active count=" + (active != null ? active.Count : -1)
                + ": " + (active != null ? string.Join(",", active) : "-"));

            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, so
            // this count and the ModWorker count below can be larger than the number of live scene
            // objects.
            EmployeeGuy[] guys = Resources.FindObjectsOfTypeAll<EmployeeGuy>();
            ProbeHooks.Log.LogInfo("[SelfTest] EmployeeGuy count=" + guys.Length);

            UIManager ui = Resources.FindObjectsOfTypeAll<UIManager>().FirstOrDefault();
            ProbeHooks.Log.LogInfo("[SelfTest] UIManager=" + (ui != null));
            if (ui != null)
            {
                MethodInfo mOpen = typeof(UIManager).GetMethod("OpenEmployeePanel", AllFlags);
                ProbeHooks.Log.LogInfo("[SelfTest] OpenEmployeePanel method=" + (mOpen != null));
                mOpen?.Invoke(ui, null);
            }

            MethodInfo mToggle = typeof(GameManager).GetMethod("ToggleEmployeeStatusServerRpc", AllFlags);
            ProbeHooks.Log.LogInfo("[SelfTest] ToggleEmployeeStatusServerRpc method=" + (mToggle != null));
            if (mToggle != null)
            {
                // Toggles two fixed employee ids directly through the reflected RPC method. The
                // active lists logged before and after show whether the toggles changed anything.
                mToggle.Invoke(gm, new object[] { ModEmployees.FeederId });
                mToggle.Invoke(gm, new object[] { ModEmployees.GrowerId });
                List<long> after = gm.GetActiveEmployees();
                ProbeHooks.Log.LogInfo("[SelfTest] active after toggle: " + (after != null ? string.Join(",", after) : "-"));
            }

            MethodInfo mCheck = typeof(GameManager).GetMethod("CheckActiveEmployees", AllFlags);
            ProbeHooks.Log.LogInfo("[SelfTest] CheckActiveEmployees method=" + (mCheck != null));
            // Invoked after the toggles. The ModWorker count is taken afterwards, so it includes
            // whatever this call changed.
            mCheck?.Invoke(gm, null);

            ModWorker[] workers = Resources.FindObjectsOfTypeAll<ModWorker>();
            ProbeHooks.Log.LogInfo("[SelfTest] ModWorker count=" + workers.Length);
        }

        /// <summary>
        /// Exercises the automation panel end to end. It logs feeder and grower areas, assigns one
        /// animal to the base area, flips and restores the config toggles, simulates a drag onto
        /// the base area card, and interacts with the first wall sign. The last three parts each
        /// have their own try/catch, so one failure does not stop the others.
        /// </summary>
        private static void PanelTest()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            ProbeHooks.Log.LogInfo("[PanelTest] feeder areas=" + areas.Count);
            AreaDef baseArea = null;
            // If several feeder areas are flagged isBase, the last one listed wins.
            foreach (AreaDef a in areas)
            {
                ProbeHooks.Log.LogInfo("[PanelTest] area " + a.label + " id=" + a.areaId + " unlocked=" + a.IsUnlocked(gm)
                    + " center=" + a.center + " size=" + a.Size);
                if (a.isBase) baseArea = a;
            }
            AnimalSO animal = null;
            // The first AnimalSO with both a prefab and a product is taken. The drag simulation
            // below reuses it and is skipped when none exists.
            foreach (AnimalSO s in Resources.FindObjectsOfTypeAll<AnimalSO>())
            {
                if (s != null && s.prefab != null && s.productSO != null) { animal = s; break; }
            }
            if (baseArea != null && animal != null)
            {
                // Adds 1 to the stored count for this animal in the base area.
                AutomationStore.ChangeCount(WorkerKind.Feeder, baseArea.areaId, animal.id, 1);
                ProbeHooks.Log.LogInfo("[PanelTest] assigned " + animal.itemName + " (" + animal.id + ") x1 -> " + baseArea.label);
            }
            List<AreaDef> garden = AutomationStore.GetAreas(WorkerKind.Grower);
            ProbeHooks.Log.LogInfo("[PanelTest] grower areas=" + garden.Count);
            foreach (AreaDef g in garden)
            {
                ProbeHooks.Log.LogInfo("[PanelTest] farmArea " + g.label + " id=" + g.areaId + " unlocked=" + g.IsUnlocked(gm) + " center=" + g.center + " size=" + g.Size);
            }
            AutomationStore.Save();
            ProbeHooks.Log.LogInfo("[PanelTest] dest=" + AutomationStore.EffectiveDestination
                + " barnHarvest=" + AutomationStore.Config.barnAutoHarvest + " farmHarvest=" + AutomationStore.Config.farmAutoHarvest);

            // Toggle logic test via config mutation.
            try
            {
                // Captures the three settings, then sets destination 1 (labelled Cellar here) to
                // log how EffectiveDestination resolves it against the cellar unlock state. It
                // then turns both harvest toggles off and saves. Finally it writes the captured
                // values back and saves again, so a normal run leaves the config as it found it.
                AutomationConfig cfg = AutomationStore.Config;
                bool savedBarn = cfg.barnAutoHarvest;
                bool savedFarm = cfg.farmAutoHarvest;
                int savedDest = cfg.destination;
                cfg.destination = (int)HarvestDestination.Cellar;
                ProbeHooks.Log.LogInfo("[PanelTest] cellarUnlocked=" + AutomationStore.IsCellarUnlocked(gm)
                    + " requested=Cellar effective=" + AutomationStore.EffectiveDestination);
                cfg.barnAutoHarvest = false;
                cfg.farmAutoHarvest = false;
                AutomationStore.Save();
                ProbeHooks.Log.LogInfo("[PanelTest] after toggle off barnHarvest=" + AutomationStore.Config.barnAutoHarvest
                    + " farmHarvest=" + AutomationStore.Config.farmAutoHarvest);
                cfg.destination = savedDest;
                cfg.barnAutoHarvest = savedBarn;
                cfg.farmAutoHarvest = savedFarm;
                AutomationStore.Save();
            }
            catch (Exception e)
            {
                ProbeHooks.Log.LogError("[PanelTest] toggle test failed: " + e);
            }

            // Calls Open again for the kind already shown, so the cards searched next come from a
            // panel opened after the count change above.
            if (AutomationPanel.IsVisible) AutomationPanel.Open(AutomationPanel.CurrentKind);

            // Simulate a drag onto the base area card to verify assignment path.
            try
            {
                AreaDropCard[] cards = FindObjectsOfType<AreaDropCard>();
                AreaDropCard baseCard = null;
                for (int i = 0; i < cards.Length; i++)
                {
                    if (cards[i] != null && cards[i].area != null && cards[i].area.isBase) { baseCard = cards[i]; break; }
                }
                if (baseCard != null && animal != null)
                {
                    // The drop point is the centre of the card's rect, converted to world space
                    // and then to screen space with no camera; with no camera, the world point is
                    // taken as the screen point, which suits an overlay canvas. BeginDrag and
                    // EndDrag at the same point simulate a drop straight onto the card. The count
                    // read afterwards shows whether the drop added to the assignment.
                    RectTransform rt = (RectTransform)baseCard.transform;
                    Vector3 center = rt.TransformPoint(rt.rect.center);
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, center);
                    AutomationPanel.BeginDrag(WorkerKind.Feeder, animal.id, animal.itemName, screen);
                    AutomationPanel.EndDrag(screen);
                    ProbeHooks.Log.LogInfo("[PanelTest] simulated drag " + animal.itemName + " -> " + baseCard.area.label + " screen=" + screen
                        + " countNow=" + AutomationStore.GetCount(WorkerKind.Feeder, baseCard.area.areaId, animal.id));
                }
                else
                {
                    ProbeHooks.Log.LogInfo("[PanelTest] drag test skipped card=" + (baseCard != null) + " animal=" + (animal != null));
                }
            }
            catch (Exception e)
            {
                ProbeHooks.Log.LogError("[PanelTest] drag failed: " + e);
            }

            // Activate one wall sign through its Interactable to verify the whole open path.
            try
            {
                // Logs the first sign's layer and the player's interaction mask so the two can be
                // compared. Interact is then called directly, without any player raycast, to test
                // the open path on its own.
                ModSignInteractable[] signs = FindObjectsOfType<ModSignInteractable>();
                PlayerInteraction player = FindObjectOfType<PlayerInteraction>();
                ProbeHooks.Log.LogInfo("[PanelTest] signs=" + signs.Length
                    + " signLayer=" + (signs.Length > 0 ? signs[0].gameObject.layer : -1)
                    + " playerMask=" + (player != null ? (int)player.layerMask : -1));
                if (signs.Length > 0)
                {
                    signs[0].Interact();
                    ProbeHooks.Log.LogInfo("[PanelTest] sign interact -> visible=" + AutomationPanel.IsVisible + " kind=" + AutomationPanel.CurrentKind);
                }
            }
            catch (Exception e)
            {
                ProbeHooks.Log.LogError("[PanelTest] sign test failed: " + e);
            }
        }

        /// <summary>
        /// Prepares a grower scenario. It makes sure the expansion logged as farm_field is bought,
        /// assigns the first usable seed to the first unlocked grower area, spawns a dirt block at
        /// that area's centre and drops a stack of the seed beside it. It returns early with a log
        /// line when no area, seed or dirt definition is found.
        /// </summary>
        private static void GrowTest()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            // Unlock farm_field (test env) and spawn a tilled dirt block at its center.
            bool unlocked = gm.IsExpansionUnlocked(1713908207150L);
            ProbeHooks.Log.LogInfo("[GrowTest] farm_field unlocked=" + unlocked);
            if (!unlocked)
            {
                try { gm.BuyExpansionServerRpc(1713908207150L); }
                catch (Exception e) { ProbeHooks.Log.LogWarning("[GrowTest] buy failed: " + e.Message); }
                // InvalidateAreas is called after the purchase and before GetAreas, so the grower
                // area list is read only after that reset.
                AutomationStore.InvalidateAreas();
            }
            List<AreaDef> garden = AutomationStore.GetAreas(WorkerKind.Grower);
            AreaDef farm = null;
            for (int i = 0; i < garden.Count; i++)
            {
                if (garden[i] != null && garden[i].IsUnlocked(gm)) { farm = garden[i]; break; }
            }
            ProbeHooks.Log.LogInfo("[GrowTest] unlocked grower area=" + (farm != null ? farm.label : "none") + " id=" + (farm != null ? farm.areaId : 0));
            if (farm == null) return;

            SeedSO seed = null;
            foreach (SeedSO s in Resources.FindObjectsOfTypeAll<SeedSO>())
            {
                if (s != null && s.prefab != null && s.productSO != null) { seed = s; break; }
            }
            if (seed == null) { ProbeHooks.Log.LogWarning("[GrowTest] no seed"); return; }
            AutomationStore.ChangeCount(WorkerKind.Grower, farm.areaId, seed.id, 1);
            AutomationStore.Save();
            ProbeHooks.Log.LogInfo("[GrowTest] assigned " + seed.itemName + " (" + seed.id + ") x1 -> " + farm.label);

            // Spawn dirt.
            BlockSO dirtSo = null;
            // The dirt block is chosen by a fixed block id among all loaded BlockSO assets, not by
            // name.
            foreach (BlockSO b in Resources.FindObjectsOfTypeAll<BlockSO>())
            {
                if (b != null && b.id == 1712866550893L) { dirtSo = b; break; }
            }
            if (dirtSo == null) { ProbeHooks.Log.LogWarning("[GrowTest] no dirt block SO"); return; }
            Vector3 pos = farm.center;
            UnityEngine.AI.NavMeshHit nh;
            // Moves the spawn point to the nearest NavMesh point within 15 m over all areas (mask
            // -1). If no point is found, the raw area centre is used.
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out nh, 15f, -1)) pos = nh.position;
            GameObject dirt = UnityEngine.Object.Instantiate(dirtSo.prefab, pos, Quaternion.identity);
            Unity.Netcode.NetworkObject no = dirt.GetComponent<Unity.Netcode.NetworkObject>();
            // Spawn(false) registers the new object with Netcode without tying its lifetime to the
            // scene. It is skipped when the prefab has no NetworkObject or is already spawned.
            if (no != null && !no.IsSpawned) no.Spawn(false);
            ProbeHooks.Log.LogInfo("[GrowTest] dirt spawned at " + pos + " name=" + dirt.name + " no=" + (no != null));
            // Give seed stock at same place.
            gm.SpawnItemAtPositionServerRpc(seed.id, pos + new Vector3(1.5f, 0.2f, 0f), true, seed.amount, 0, 0);
            ProbeHooks.Log.LogInfo("[GrowTest] seed stock spawned " + seed.itemName + " amount=" + seed.amount);
            if (AutomationPanel.IsVisible) AutomationPanel.Open(WorkerKind.Grower);
        }

        /// <summary>
        /// Reads a non-public instance NetworkVariable&lt;long&gt; field by name. It returns -999
        /// when the object is null, when no such non-public field exists, or when the field holds
        /// another type. The -999 in a log therefore means the lookup failed, not a stored value.
        /// </summary>
        private static long GetNvLong(object obj, string field)
        {
            if (obj == null) return -999;
            FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            Unity.Netcode.NetworkVariable<long> nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<long> : null;
            return nv == null ? -999 : nv.Value;
        }

        /// <summary>
        /// Server-only walkthrough of the storage chest. It funds the player, buys a chest through
        /// the seller object or the buy RPC, places it in front of the player, stores a test item
        /// up to twice, marks the chest for the icon screenshot and saves. Each stage logs and
        /// returns early on failure, so the log shows how far the run got.
        /// </summary>
        private static void ChestTest()
        {
            GameManager gm = GameManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            SaveManager sm = SaveManager.Instance;
            // The server-side coin, buy and place calls below are made directly, so the test only
            // runs when this instance is the server.
            if (gm == null || nm == null || sm == null || !nm.IsServer) return;
            ProbeHooks.Log.LogInfo("[ChestTest] start server=" + nm.IsServer + " client=" + nm.IsClient + " coins=" + ModEmployees.GetCoins(gm));

            Purchasable[] purchasables = UnityEngine.Object.FindObjectsOfType<Purchasable>(true);
            Purchasable seller = null;
            for (int i = 0; i < purchasables.Length; i++)
            {
                // The seller is found by exact object name, including inactive objects. If it is
                // missing, the chest is bought through BuyItemServerRpc instead.
                if (purchasables[i] != null && purchasables[i].name == "OMA Storage Chest Seller") { seller = purchasables[i]; break; }
            }
            ProbeHooks.Log.LogInfo("[ChestTest] seller=" + (seller != null ? seller.transform.position.ToString() : "null")
                + " itemId=" + (seller != null && seller.itemSO != null ? seller.itemSO.id : 0));

            BlockSO chestSO = ModStorageChest.GetStorageChestSO();
            ProbeHooks.Log.LogInfo("[ChestTest] storageSO=" + (chestSO != null ? chestSO.itemName + "#" + chestSO.id : "null"));
            // Adds 5000 coins before buying so the purchase is funded whatever the save's balance.
            gm.IncrementCoinsServer(5000, TransactionType.Other, "chest test");
            if (seller != null)
            {
                ProbeHooks.Log.LogInfo("[ChestTest] seller price=" + seller.GetPrice() + " desc=" + seller.GetDescription());
                seller.Interact();
            }
            else
            {
                gm.BuyItemServerRpc(ModStorageChest.StorageChestId, 1000);
            }

            PlayerInventory inv = nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
            if (inv == null) { ProbeHooks.Log.LogWarning("[ChestTest] no PlayerInventory"); return; }
            int slot = -1;
            // Finds the first inventory slot holding the chest item. -1 means the purchase put
            // nothing in the inventory, and the test stops after logging.
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == ModStorageChest.StorageChestId) { slot = i; break; }
            }
            ProbeHooks.Log.LogInfo("[ChestTest] after buy slot=" + slot + " amount=" + (slot >= 0 ? inv.slots[slot].amount : 0)
                + " coins=" + ModEmployees.GetCoins(gm));
            if (slot < 0) return;

            Transform player = nm.LocalClient.PlayerObject.transform;
            // Aims 1.2 m ahead of the player, then casts down from 2 m above the player's height
            // for 8 m, ignoring triggers. A floor anywhere from 2 m above to 6 m below the
            // player's feet is hit. With no hit, the unadjusted point is used.
            Vector3 placePos = player.position + player.forward * 1.2f;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(placePos.x, player.position.y + 2f, placePos.z), Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                placePos = hit.point;
            }
            ProbeHooks.Log.LogInfo("[ChestTest] placing at " + placePos);
            // The chest slot is selected before the place RPC, and UseItem follows it.
            inv.SetCurrentSlot(slot);
            inv.PlaceBlockServerRpc(ModStorageChest.StorageChestId, placePos, Quaternion.identity, 0);
            inv.UseItem();

            BlockChest placed = null;
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest c = chests[i];
                if (c != null && c.blockSO != null && c.blockSO.id == ModStorageChest.StorageChestId) { placed = c; break; }
            }
            ProbeHooks.Log.LogInfo("[ChestTest] placed chest=" + (placed != null ? placed.transform.position.ToString() : "null")
                + " inst=" + (placed != null && ModStorageChest.IsStorageChestInstance(placed)) + " all=" + chests.Length);
            if (placed == null) return;

            ItemSO testItem = null;
            // OMA_CHESTITEM picks an item by exact itemName, never the chest itself. Without it,
            // or with no match, the first SeedSO with a prefab is used, and the test ends if there
            // is none.
            string forced = Environment.GetEnvironmentVariable("OMA_CHESTITEM");
            if (!string.IsNullOrEmpty(forced))
            {
                List<ItemSO> items = gm.itemDatabase;
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] != null && items[i].itemName == forced && items[i].id != ModStorageChest.StorageChestId)
                    {
                        testItem = items[i];
                        break;
                    }
                }
            }
            if (testItem == null)
            {
                SeedSO seed = null;
                SeedSO[] seeds = Resources.FindObjectsOfTypeAll<SeedSO>();
                for (int i = 0; i < seeds.Length; i++)
                {
                    if (seeds[i] != null && seeds[i].prefab != null) { seed = seeds[i]; break; }
                }
                if (seed == null) return;
                testItem = seed;
            }
            long itemId = testItem.id;
            ProbeHooks.Log.LogInfo("[ChestTest] give item " + testItem.itemName + "#" + itemId);
            int resCount = 0;
            bool hasModel = false;
            // Logs whether the chest's resourcePrefabs holds a prefab named exactly like the test
            // item, which shows whether a stored-item model is available for it.
            List<GameObject> resources = placed.resourcePrefabs;
            if (resources != null)
            {
                resCount = resources.Count;
                for (int i = 0; i < resources.Count; i++)
                {
                    if (resources[i] != null && resources[i].name == testItem.itemName) hasModel = true;
                }
            }
            ProbeHooks.Log.LogInfo("[ChestTest] resourcePrefabs=" + resCount + " hasModelForItem=" + hasModel);

            // Give a couple of units of the test item, then try store.
            int giveAmount = testItem.amount > 1 ? testItem.amount : 3;
            inv.GiveItemServerRpc(itemId, giveAmount, Mathf.Max(1, testItem.basePrice), 0);
            int seedSlot = -1;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == itemId) { seedSlot = i; break; }
            }
            ProbeHooks.Log.LogInfo("[ChestTest] seed slot=" + seedSlot + " amount=" + (seedSlot >= 0 ? inv.slots[seedSlot].amount : 0));
            if (seedSlot < 0) return;
            inv.SetCurrentSlot(seedSlot);
            // Interact is called only when CanInteract allows it. The second call, also gated,
            // checks whether a further store is accepted, and logs maxCapacity for comparison.
            bool canInteract = placed.CanInteract();
            ProbeHooks.Log.LogInfo("[ChestTest] canInteract=" + canInteract + " storedId=" + GetNvLong(placed, "storedItemID") + " storedAmt=" + GetNvInt(placed, "storedItemAmount"));
            if (!canInteract) return;
            placed.Interact();
            ProbeHooks.Log.LogInfo("[ChestTest] after store storedId=" + GetNvLong(placed, "storedItemID") + " storedAmt=" + GetNvInt(placed, "storedItemAmount") + " slotAmt=" + inv.slots[seedSlot].amount);
            if (placed.CanInteract())
            {
                placed.Interact();
                ProbeHooks.Log.LogInfo("[ChestTest] after store2 canInteract=" + placed.CanInteract()
                    + " storedId=" + GetNvLong(placed, "storedItemID") + " storedAmt=" + GetNvInt(placed, "storedItemAmount")
                    + " slotAmt=" + inv.slots[seedSlot].amount + " cap=" + placed.maxCapacity);
            }
            // Set before saving, so the icon screenshot scenario can use this chest even if the
            // save reports failure.
            chestShotTarget = placed;
            bool saved = sm.SaveGame();
            ProbeHooks.Log.LogInfo("[ChestTest] saved=" + saved + " chestPos=" + placed.transform.position);
        }

        /// <summary>
        /// Sets up a pickup from a full storage chest. It places a chest, fills it with 20 boxes of
        /// a multi-unit item, empties the player inventory, raises the active slots to 20, sets the
        /// external take amount to 5 and fires ChestPickup.Interact once. WheelTestFinish, 1.5 s
        /// later, compares the result with 15 boxes left and 5 boxes' worth in the inventory.
        /// </summary>
        private static void WheelTestSetup()
        {
            GameManager gm = GameManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            if (gm == null || nm == null || !nm.IsServer || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return;
            PlayerInventory inv = nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
            if (inv == null) return;
            Transform player = nm.LocalClient.PlayerObject.transform;
            Vector3 placePos = player.position + player.forward * 1.2f;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(placePos.x, player.position.y + 2f, placePos.z), Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                placePos = hit.point;
            }
            // TryPlaceChestServer places the chest directly, without any inventory step. The chest
            // used is the storage chest instance nearest placePos, with a 999 m starting bound.
            ModStorageChest.TryPlaceChestServer(ModStorageChest.StorageChestId, placePos, Quaternion.identity);
            BlockChest placed = null;
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            float best = 999f;
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest c = chests[i];
                if (c == null) continue;
                if (!ModStorageChest.IsStorageChestInstance(c)) continue;
                float d = Vector3.Distance(c.transform.position, placePos);
                if (d < best) { best = d; placed = c; }
            }
            if (placed == null)
            {
                ProbeHooks.Log.LogWarning("[WheelTest] no storage chest");
                return;
            }
            ChestPickup pickup = placed.GetComponentInChildren<ChestPickup>(true);
            if (pickup == null)
            {
                ProbeHooks.Log.LogWarning("[WheelTest] no ChestPickup on chest");
                return;
            }

            ItemSO boxed = null;
            List<ItemSO> items = gm.itemDatabase;
            // Item search runs in three passes of decreasing strictness, each skipping the chest
            // item and items with amount 1 or less. The first pass wants a boxed prefab and a
            // lowercase name containing milk or cheese.
            for (int i = 0; i < items.Count; i++)
            {
                ItemSO item = items[i];
                if (item == null || item.amount <= 1 || item.id == ModStorageChest.StorageChestId) continue;
                string name = (item.itemName ?? "").ToLowerInvariant();
                if (item.boxedPrefab != null && (name.Contains("milk") || name.Contains("cheese"))) { boxed = item; break; }
            }
            // Second pass: any multi-unit item whose stackSize is at least 5.
            if (boxed == null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ItemSO item = items[i];
                    if (item != null && item.amount > 1 && item.stackSize >= 5 && item.id != ModStorageChest.StorageChestId) { boxed = item; break; }
                }
            }
            // Last pass: any multi-unit item at all. The test ends only if the database has none.
            if (boxed == null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] != null && items[i].amount > 1 && items[i].id != ModStorageChest.StorageChestId) { boxed = items[i]; break; }
                }
            }
            if (boxed == null)
            {
                ProbeHooks.Log.LogWarning("[WheelTest] no boxed item");
                return;
            }

            // DepositWorkerChest receives unit * 20 units; for example, unit 4 deposits 80, which
            // is 20 boxes. The box count it reports through the out parameter is not used further.
            int unit = boxed.amount;
            int boxesStored = 0;
            ModStorageChest.DepositWorkerChest(placed, boxed, unit * 20, out boxesStored);
            // Each slot is read, blanked (id -1, amount 0, cost 0, day 0) and stored back through
            // the indexer, so the pickup starts from an empty inventory.
            for (int i = 0; i < inv.slots.Count; i++)
            {
                InventorySlot s = inv.slots[i];
                s.itemId = -1; s.amount = 0; s.cost = 0; s.dayCounter = 0;
                inv.slots[i] = s;
            }
            int activeSlots = 1;
            // Raises both the public initial slot count and the non-public activeSlots field to at
            // least 20. Reflection failures are swallowed. When the field is absent, the logged
            // activeSlots stays at its starting value of 1.
            try
            {
                if (inv.initialActiveSlots < 20)
                {
                    inv.initialActiveSlots = 20;
                }
                FieldInfo fActive = typeof(PlayerInventory).GetField("activeSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fActive != null)
                {
                    activeSlots = Convert.ToInt32(fActive.GetValue(inv));
                    if (activeSlots < 20)
                    {
                        activeSlots = 20;
                        fActive.SetValue(inv, activeSlots);
                    }
                }
            }
            catch { }

            // Forces the external tool's take amount to 5 before reading its free-space and
            // active-slot views of the inventory. A -1 in the log means the tool type or method
            // was not found.
            int brcAmount = WheelTestSetBrcAmount(5);
            int brcFree = -1;
            int brcActive = -1;
            string prefixes = "";
            try
            {
                Type brcTool = null;
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                // Scans every loaded assembly for the tool type by full name, and the outer
                // condition stops once it is found. GetTypes can throw for assemblies that fail to
                // load; that ends this probe in the catch, which logs the message in place of the
                // prefix list.
                for (int a = 0; a < asms.Length && brcTool == null; a++)
                {
                    Type[] types = asms[a].GetTypes();
                    for (int t = 0; t < types.Length; t++)
                    {
                        Type tp = types[t];
                        if (tp != null && tp.FullName == "BetterResourceChest.Patches.ChestTools") { brcTool = tp; break; }
                    }
                }
                if (brcTool != null)
                {
                    MethodInfo mFreeSpace = brcTool.GetMethod("GetFreeSpace", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (mFreeSpace != null) brcFree = Convert.ToInt32(mFreeSpace.Invoke(null, new object[] { inv, boxed }));
                    MethodInfo mActiveSlots = brcTool.GetMethod("GetActiveSlotCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (mActiveSlots != null) brcActive = Convert.ToInt32(mActiveSlots.Invoke(null, new object[] { inv }));
                }
                // Lists the owners of every Harmony prefix on ChestPickup.Interact, so the log
                // shows which patches will run before the pickup.
                HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(typeof(ChestPickup).GetMethod("Interact"));
                if (patches != null && patches.Prefixes != null)
                {
                    foreach (HarmonyLib.Patch p in patches.Prefixes) prefixes += (p.owner ?? "?") + ",";
                }
            }
            catch (Exception ex)
            {
                prefixes = "err:" + ex.Message;
            }

            ProbeHooks.Log.LogInfo("[WheelTest] chest=" + placed.transform.position + " item=" + boxed.itemName + "#" + boxed.id
                + " unit=" + unit + " stackSize=" + boxed.stackSize + " activeSlots=" + activeSlots
                + " brcActive=" + brcActive + " brcFree=" + brcFree
                + " storedBefore=" + placed.GetStoredItemAmountVariable() + " brcTake=" + brcAmount
                + " pickup=" + (pickup != null) + " invCount=" + CountInvItem(inv, boxed.id) + " pickupPrefixes=[" + prefixes + "]");

            // The statics are stored before Interact, so the finish step still has the chest and
            // item even if the pickup throws.
            wheelTestChest = placed;
            wheelTestItemId = boxed.id;
            wheelTestUnit = unit;
            pickup.Interact();
        }

        /// <summary>
        /// Sets the external tool's static take amount and reads it back. It returns -1 when the
        /// type is not found or reflection throws. It returns the getter's result when
        /// GetTakeAmount exists, and otherwise the requested amount. Both wheel test steps call it,
        /// so the finish step also rewrites the value to 5 before reading it.
        /// </summary>
        private static int WheelTestSetBrcAmount(int amount)
        {
            try
            {
                Type brcTool = null;
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < asms.Length; a++)
                {
                    Type[] types = asms[a].GetTypes();
                    for (int t = 0; t < types.Length; t++)
                    {
                        Type tp = types[t];
                        if (tp != null && tp.FullName == "BetterResourceChest.Patches.ChestTools") { brcTool = tp; break; }
                    }
                    if (brcTool != null) break;
                }
                if (brcTool == null) return -1;
                FieldInfo f = brcTool.GetField("_takeAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null) f.SetValue(null, amount);
                MethodInfo g = brcTool.GetMethod("GetTakeAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                return g != null ? Convert.ToInt32(g.Invoke(null, null)) : amount;
            }
            catch (Exception e)
            {
                ProbeHooks.Log.LogWarning("[WheelTest] BRC reflect failed: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Sums the amounts of every slot holding this id with a positive amount; for example,
        /// slots of 3 and 5 give 8. Returns 0 for a null inventory or slot list.
        /// </summary>
        private static int CountInvItem(PlayerInventory inv, long itemId)
        {
            if (inv == null || inv.slots == null) return 0;
            int n = 0;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == itemId && inv.slots[i].amount > 0) n += inv.slots[i].amount;
            }
            return n;
        }

        /// <summary>
        /// Runs 1.5 s after setup. With 20 boxes deposited and a take amount of 5, the expected
        /// state is 15 boxes left in the chest and 5 * unit units in the player's inventory; for
        /// example, unit 4 expects 20. It returns silently if the chest or local player is gone.
        /// </summary>
        private static void WheelTestFinish()
        {
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            BlockChest chest = wheelTestChest;
            if (chest == null || nm == null || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return;
            PlayerInventory inv = nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
            int stored = chest.GetStoredItemAmountVariable();
            ProbeHooks.Log.LogInfo("[WheelTest] finish storedAfter=" + stored + " storedId=" + GetNvLong(chest, "storedItemID")
                + " invCount=" + CountInvItem(inv, wheelTestItemId) + " brcTake=" + WheelTestSetBrcAmount(5)
                + " expectedStored=15 expectedInv=" + (5 * wheelTestUnit));
        }

        /// <summary>
        /// Tests a worker unloading into a storage chest. It switches the destination to 1, places
        /// a chest beside the largest Freezer-tagged zone, gives a worker two full boxes plus one
        /// partial box of a boxed item, warps the worker next to the chest and starts its unload
        /// through reflection. The finish step reads the resulting chest, inventory and loose items
        /// 10 s later.
        /// </summary>
        private static void SetupWorkerChestTest()
        {
            GameManager gm = GameManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            if (gm == null || nm == null || !nm.IsServer) return;
            // The current destination is saved before it changes, so Update can restore it after
            // the finish step.
            workerChestTestOriginalDest = AutomationStore.Config.destination;
            AutomationStore.Config.destination = (int)HarvestDestination.Cellar;

            Bounds bounds = new Bounds();
            bool hasPos = false;
            GameObject[] zones;
            // FindGameObjectsWithTag throws when the tag is not defined in the project. The catch
            // turns that into "no zones".
            try { zones = GameObject.FindGameObjectsWithTag("Freezer"); }
            catch { zones = null; }
            if (zones != null)
            {
                // For each Freezer zone, the bounds of all its child colliders are merged,
                // including inactive ones, and the zone with the largest bounds volume wins. A
                // zone with no colliders is never chosen.
                for (int i = 0; i < zones.Length; i++)
                {
                    GameObject zone = zones[i];
                    if (zone == null) continue;
                    Bounds candidate = new Bounds(zone.transform.position, Vector3.zero);
                    bool hasCandidate = false;
                    Collider[] cols = zone.GetComponentsInChildren<Collider>(true);
                    for (int j = 0; j < cols.Length; j++)
                    {
                        Collider col = cols[j];
                        if (col == null) continue;
                        if (!hasCandidate) { candidate = col.bounds; hasCandidate = true; }
                        else candidate.Encapsulate(col.bounds);
                    }
                    if (hasCandidate && (!hasPos || candidate.size.x * candidate.size.y * candidate.size.z > bounds.size.x * bounds.size.y * bounds.size.z))
                    {
                        bounds = candidate;
                        hasPos = true;
                    }
                }
            }
            if (!hasPos)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] no freezer zone");
                return;
            }
            Vector3 start = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            Vector3 pos = start;
            RaycastHit hit;
            // Casts down from the top centre of the chosen bounds for the bounds height plus 8 m,
            // so the floor under the zone is found even when the zone extends above it.
            if (Physics.Raycast(start, Vector3.down, out hit, bounds.size.y + 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                pos = hit.point;
            }
            // The chest goes 1.5 m along x from the floor point, and the worker is later warped
            // 1.5 m back along x from the chest.
            pos.x += 1.5f;
            ModStorageChest.TryPlaceChestServer(ModStorageChest.StorageChestId, pos, Quaternion.identity);

            BlockChest chest = null;
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest candidate = chests[i];
                // Only a storage chest within 1.2 m of the intended point counts, so an older
                // chest elsewhere is not mistaken for the new one.
                if (candidate != null && ModStorageChest.IsStorageChestInstance(candidate) && Vector3.Distance(candidate.transform.position, pos) < 1.2f)
                {
                    chest = candidate;
                    break;
                }
            }
            if (chest == null)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] chest spawn failed at " + pos);
                return;
            }

            ItemSO item = null;
            string forcedName = Environment.GetEnvironmentVariable("OMA_WORKERCHESTITEM");
            List<ItemSO> items = gm.itemDatabase;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                ItemSO candidate = items[i];
                // The item must be multi-unit with a boxed prefab, and must not be a block or
                // tool. When OMA_WORKERCHESTITEM is set, only that exact name is accepted.
                if (candidate == null || candidate.amount <= 1 || candidate.boxedPrefab == null || candidate is BlockSO || candidate is ToolSO) continue;
                if (!string.IsNullOrEmpty(forcedName) && candidate.itemName != forcedName) continue;
                item = candidate;
                break;
            }
            if (item == null)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] no boxed item");
                return;
            }

            ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
            ModWorker worker = null;
            for (int i = 0; i < workers.Length; i++)
            {
                // Prefers the grower worker and falls back to the first ModWorker found.
                if (workers[i] != null && workers[i].EmployeeSO != null && workers[i].EmployeeSO.id == ModEmployees.GrowerId) { worker = workers[i]; break; }
            }
            if (worker == null && workers.Length > 0) worker = workers[0];
            if (worker == null)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] no ModWorker");
                return;
            }
            FieldInfo invField = typeof(ModWorker).GetField("_inventory", BindingFlags.Instance | BindingFlags.NonPublic);
            WorkerInventory inv = invField != null ? invField.GetValue(worker) as WorkerInventory : null;
            if (inv == null)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] no worker inventory");
                return;
            }

            // Gives two full boxes plus a partial one. For example, unit 6 gives 6 * 2 + 5 = 17
            // units, of which the chest should take 12 as two boxes.
            int unit = Mathf.Max(1, item.amount);
            int partial = Mathf.Max(0, unit - 1);
            inv.Clear();
            inv.Add(item, unit * 2 + partial, Mathf.Max(1, item.basePrice), 0);
            // The worker's current action is aborted before the warp, so it is free to start the
            // unload.
            MethodInfo abort = typeof(ModWorker).GetMethod("AbortCurrentAction", BindingFlags.Instance | BindingFlags.NonPublic);
            if (abort != null) abort.Invoke(worker, null);

            UnityEngine.AI.NavMeshAgent agent = worker.GetComponent<UnityEngine.AI.NavMeshAgent>();
            Vector3 workerPos = chest.transform.position + new Vector3(-1.5f, 0f, 0f);
            UnityEngine.AI.NavMeshHit nh;
            if (UnityEngine.AI.NavMesh.SamplePosition(workerPos, out nh, 4f, ~0))
            {
                workerPos = nh.position;
            }
            if (agent != null) agent.Warp(workerPos);

            // TryStartCellarUnload is invoked directly. started is false when the method is absent
            // or returns false. The logged action, unload chest and spot show what the worker
            // picked up.
            MethodInfo startUnload = typeof(ModWorker).GetMethod("TryStartCellarUnload", BindingFlags.Instance | BindingFlags.NonPublic);
            bool started = startUnload != null && (bool)startUnload.Invoke(worker, null);
            FieldInfo actionField = typeof(ModWorker).GetField("_action", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo unloadField = typeof(ModWorker).GetField("_unloadChest", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo spotField = typeof(ModWorker).GetField("_unloadSpot", BindingFlags.Instance | BindingFlags.NonPublic);
            ProbeHooks.Log.LogInfo("[WorkerChestTest] setup item=" + item.itemName + "#" + item.id + " unit=" + unit + " partial=" + partial
                + " chest=" + chest.transform.position + " stored=" + chest.GetStoredItemAmountVariable()
                + " worker=" + worker.EmployeeSO.title + "@(" + worker.transform.position.x.ToString("F1") + "," + worker.transform.position.y.ToString("F1") + "," + worker.transform.position.z.ToString("F1") + ")"
                + " started=" + started + " action=" + (actionField != null ? actionField.GetValue(worker) : "?")
                + " unloadChest=" + (unloadField != null && unloadField.GetValue(worker) as BlockChest == chest)
                + " spot=" + (spotField != null ? spotField.GetValue(worker).ToString() : "?")
                + " inv=" + inv.Summary());
            workerChestTestChest = chest;
            workerChestTestSO = item;
            workerChestTestWorker = worker;
            workerChestTestUnit = unit;
        }

        /// <summary>
        /// Reports the outcome 10 s after setup. Two boxes are expected in the chest. The partial
        /// remainder is looked for both in the worker's inventory and as loose items of the same
        /// definition inside the freezer within 4 m of the chest. The loose count sums units, and
        /// the average distance is taken over the stacks found.
        /// </summary>
        private static void FinishWorkerChestTest()
        {
            BlockChest chest = workerChestTestChest;
            ItemSO item = workerChestTestSO;
            ModWorker worker = workerChestTestWorker;
            if (chest == null || item == null)
            {
                ProbeHooks.Log.LogWarning("[WorkerChestTest] missing state");
                return;
            }
            FieldInfo invField = typeof(ModWorker).GetField("_inventory", BindingFlags.Instance | BindingFlags.NonPublic);
            WorkerInventory inv = worker != null && invField != null ? invField.GetValue(worker) as WorkerInventory : null;
            int looseCount = 0;
            float looseDist = 0f;
            int looseStacks = 0;
            if (ItemRegistry.Instance != null)
            {
                IReadOnlyList<Item> all = ItemRegistry.Instance.GetAll();
                for (int i = 0; i < all.Count; i++)
                {
                    Item it = all[i];
                    if (it == null || it.itemSO != item) continue;
                    if (!it.IsInFreezer()) continue;
                    float d = Vector3.Distance(it.transform.position, chest.transform.position);
                    if (d > 4f) continue;
                    looseCount += it.amount.Value;
                    looseStacks++;
                    looseDist += d;
                }
            }
            FieldInfo actionField = typeof(ModWorker).GetField("_action", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo unloadField = typeof(ModWorker).GetField("_unloadChest", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo stateField = typeof(ModWorker).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic);
            ProbeHooks.Log.LogInfo("[WorkerChestTest] final chestStored=" + chest.GetStoredItemAmountVariable() + " chestId=" + GetNvLong(chest, "storedItemID")
                + " expectStored=2"
                + " workerInv=" + (inv != null ? inv.Summary() : "null")
                + " workerPos=" + (worker != null ? worker.transform.position.ToString() : "-")
                + " action=" + (actionField != null && worker != null ? actionField.GetValue(worker) : "?")
                + " state=" + (stateField != null && worker != null ? stateField.GetValue(worker) : "?")
                + " unloadChest=" + (unloadField != null && worker != null && unloadField.GetValue(worker) as BlockChest == chest)
                + " loose=" + looseCount
                + " looseStacks=" + looseStacks
                + " avgDist=" + (looseStacks > 0 ? (looseDist / looseStacks).ToString("F2") : 0f.ToString("F2")));
        }

        /// <summary>
        /// Sums the amounts of every slot holding this id with a positive amount, and returns 0 for
        /// a null inventory or slot list.
        /// </summary>
        private static int CountItemInInventory(PlayerInventory inv, long id)
        {
            int n = 0;
            if (inv == null || inv.slots == null) return 0;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == id && inv.slots[i].amount > 0) n += inv.slots[i].amount;
            }
            return n;
        }

        /// <summary>
        /// Checks how the storage chest handles whole and partial boxes. A partial box must be
        /// rejected, one exact box stores one box, a second stacks to two, a partial remainder is
        /// still refused, and taking one box back returns one box's units to the player. Each step
        /// logs the expected values next to the actual ones, and the game is saved at the end.
        /// </summary>
        private static void BoxedChestTest()
        {
            GameManager gm = GameManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            if (gm == null || nm == null || !nm.IsServer) return;
            PlayerInventory inv = nm.LocalClient.PlayerObject != null ? nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>() : null;
            if (inv == null) { ProbeHooks.Log.LogWarning("[BoxedTest] no PlayerInventory"); return; }

            // Pick a boxed item: the one named by OMA_BOXEDITEM, else the first
            // with boxedPrefab set that is not a block or tool.
            string name = Environment.GetEnvironmentVariable("OMA_BOXEDITEM");
            ItemSO target = null;
            List<ItemSO> items = gm.itemDatabase;
            int dumped = 0;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                ItemSO item = items[i];
                if (item == null || item.id == ModStorageChest.StorageChestId || item.amount <= 1) continue;
                bool hasBoxed = item.boxedPrefab != null;
                // Logs up to 20 boxed candidates from the database, so a failed or unexpected pick
                // can be matched against what was available.
                if (hasBoxed && dumped < 20)
                {
                    dumped++;
                    ProbeHooks.Log.LogInfo("[BoxedTest] candidate name=" + item.itemName + " id=" + item.id
                        + " amount=" + item.amount + " stackSize=" + item.stackSize
                        + " boxedPrefab=" + (item.boxedPrefab != null) + " prefab=" + (item.prefab != null)
                        + " type=" + item.GetType().Name);
                }
                // With OMA_BOXEDITEM set, the first multi-unit item of that exact name wins.
                // Without it, the first boxed item that is not a block or tool wins. Both checks
                // only fill target while it is still null.
                if (target == null && !string.IsNullOrEmpty(name) && item.itemName == name && item.amount > 1) target = item;
                if (target == null && string.IsNullOrEmpty(name) && hasBoxed && !(item is BlockSO) && !(item is ToolSO)) target = item;
            }
            // Second chance for a named item: any item with that name other than the chest, with
            // no filter on amount or boxed prefab.
            if (target == null && !string.IsNullOrEmpty(name))
            {
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    if (items[i] != null && items[i].itemName == name && items[i].id != ModStorageChest.StorageChestId) { target = items[i]; break; }
                }
            }
            if (target == null) { ProbeHooks.Log.LogWarning("[BoxedTest] no candidate ItemSO"); return; }
            int unit = Mathf.Max(1, target.amount);
            ProbeHooks.Log.LogInfo("[BoxedTest] chosen name=" + target.itemName + " id=" + target.id + " amount=" + unit
                + " stackSize=" + target.stackSize + " type=" + target.GetType().Name);

            // Buy a storage chest and place it.
            gm.IncrementCoinsServer(5000, TransactionType.Other, "boxed test");
            // Unlike ChestTest, the chest is always bought through the buy RPC here.
            gm.BuyItemServerRpc(ModStorageChest.StorageChestId, 1000);
            int slot = -1;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == ModStorageChest.StorageChestId) { slot = i; break; }
            }
            if (slot < 0) { ProbeHooks.Log.LogWarning("[BoxedTest] no storage chest slot after buy"); return; }
            Transform player = nm.LocalClient.PlayerObject.transform;
            Vector3 placePos = player.position + player.forward * 1.2f;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(placePos.x, player.position.y + 2f, placePos.z), Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                placePos = hit.point;
            }
            inv.SetCurrentSlot(slot);
            inv.PlaceBlockServerRpc(ModStorageChest.StorageChestId, placePos, Quaternion.identity, 0);
            inv.UseItem();
            BlockChest chest = null;
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest c = chests[i];
                // Only a storage chest within 1.5 m of the placement point counts as the one just
                // placed.
                if (c != null && ModStorageChest.IsStorageChestInstance(c) && Vector3.Distance(c.transform.position, placePos) < 1.5f) { chest = c; break; }
            }
            if (chest == null) { ProbeHooks.Log.LogWarning("[BoxedTest] placed chest not found"); return; }
            ProbeHooks.Log.LogInfo("[BoxedTest] chest pos=" + chest.transform.position + " cap=" + chest.maxCapacity);

            // Step 1: partial box (amount-1) must be rejected.
            int partial = unit > 1 ? unit - 1 : 0;
            if (partial > 0)
            {
                inv.GiveItemServerRpc(target.id, partial, 0, 0);
                int slotPartial = -1;
                for (int i = 0; i < inv.slots.Count; i++)
                {
                    if (inv.slots[i].itemId == target.id) { slotPartial = i; break; }
                }
                if (slotPartial >= 0)
                {
                    inv.SetCurrentSlot(slotPartial);
                    bool canInteractPartial = chest.CanInteract();
                    // PlaceItemServerRpc is called even if CanInteract is false, so the
                    // server-side rejection is tested directly. The stored amount is logged to
                    // confirm it did not change.
                    chest.PlaceItemServerRpc();
                    ProbeHooks.Log.LogInfo("[BoxedTest] partial=" + partial + " slotAmt=" + inv.slots[slotPartial].amount
                        + " canInteract=" + canInteractPartial + " storedAmtAfterRpc=" + chest.GetStoredItemAmountVariable()
                        + " storedId=" + GetNvLong(chest, "storedItemID") + " (expect rejected)");
                    inv.UseItem();
                }
            }

            // Step 2: exact box stores one box.
            inv.GiveItemServerRpc(target.id, unit, 0, 0);
            int slotFull = -1;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == target.id) { slotFull = i; break; }
            }
            if (slotFull < 0) { ProbeHooks.Log.LogWarning("[BoxedTest] full box give failed"); return; }
            inv.SetCurrentSlot(slotFull);
            bool canInteractFull = chest.CanInteract();
            chest.Interact();
            ProbeHooks.Log.LogInfo("[BoxedTest] full unit=" + unit + " canInteract=" + canInteractFull
                + " afterStore storedAmt=" + chest.GetStoredItemAmountVariable() + " storedId=" + GetNvLong(chest, "storedItemID")
                + " slotAmt=" + inv.slots[slotFull].amount + " (expect stored=1 slot=0)");

            // Step 3: a second exact box stacks on top (2 boxes).
            inv.GiveItemServerRpc(target.id, unit, 0, 0);
            slotFull = -1;
            for (int i = 0; i < inv.slots.Count; i++)
            {
                if (inv.slots[i].itemId == target.id) { slotFull = i; break; }
            }
            if (slotFull >= 0)
            {
                inv.SetCurrentSlot(slotFull);
                chest.Interact();
                ProbeHooks.Log.LogInfo("[BoxedTest] afterStore2 storedAmt=" + chest.GetStoredItemAmountVariable()
                    + " slotAmt=" + inv.slots[slotFull].amount + " (expect stored=2 slot=0)");
            }

            // Step 4: partial remainder still rejected.
            if (partial > 0)
            {
                inv.GiveItemServerRpc(target.id, partial, 0, 0);
                int slotRemainder = -1;
                for (int i = 0; i < inv.slots.Count; i++)
                {
                    if (inv.slots[i].itemId == target.id) { slotRemainder = i; break; }
                }
                if (slotRemainder >= 0)
                {
                    inv.SetCurrentSlot(slotRemainder);
                    ProbeHooks.Log.LogInfo("[BoxedTest] partialAfterBoxes canInteract=" + chest.CanInteract() + " (expect false) slotAmt=" + inv.slots[slotRemainder].amount);
                    inv.UseItem();
                }
            }

            // Step 5: take one whole box back out; it should be Given back to the player.
            int invBefore = CountItemInInventory(inv, target.id);
            int storedBefore = chest.GetStoredItemAmountVariable();
            chest.TakeItemServerRpc();
            int invAfter = CountItemInInventory(inv, target.id);
            ProbeHooks.Log.LogInfo("[BoxedTest] take storedBefore=" + storedBefore + " storedAfter=" + chest.GetStoredItemAmountVariable()
                + " invBefore=" + invBefore + " invAfter=" + invAfter + " delta=" + (invAfter - invBefore) + " (expect delta=" + unit + ")");

            SaveManager sm = SaveManager.Instance;
            if (sm != null) ProbeHooks.Log.LogInfo("[BoxedTest] saved=" + sm.SaveGame());
        }

        /// <summary>
        /// Stages a restocker fetching boxed stock from a storage chest. It picks a boxed item,
        /// finds a RESTOCK employee definition, places a chest 1.6 m ahead holding two boxes,
        /// spawns a shelf item 3.2 m ahead, and spawns a restocker NPC 1.8 m to the right.
        /// FinishRestockChestTest reads the chest and shelf 16 s later.
        /// </summary>
        private static void SetupRestockChestTest()
        {
            GameManager gm = GameManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            if (gm == null || nm == null || !nm.IsServer || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return;
            Transform player = nm.LocalClient.PlayerObject.transform;

            // choose a boxed product resold to a shelf; avoid destroyWhenEmpty products.
            string name = Environment.GetEnvironmentVariable("OMA_RESTOCKITEM");
            ItemSO item = null;
            List<ItemSO> items = gm.itemDatabase;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                ItemSO cand = items[i];
                // Items must be multi-unit and boxed, and must not be blocks or tools. Products
                // flagged destroyWhenEmpty are skipped. OMA_RESTOCKITEM narrows the pick to one
                // exact name.
                if (cand == null || cand.amount <= 1 || cand.boxedPrefab == null || cand is BlockSO || cand is ToolSO) continue;
                ProductSO prod = cand as ProductSO;
                if (prod != null && prod.destroyWhenEmpty) continue;
                if (!string.IsNullOrEmpty(name) && cand.itemName != name) continue;
                item = cand;
                break;
            }
            if (item == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] no suitable boxed item");
                return;
            }

            EmployeeSO restocker = null;
            for (int i = 0; gm.employeeDatabase != null && i < gm.employeeDatabase.Count; i++)
            {
                EmployeeSO conf = gm.employeeDatabase[i];
                if (conf != null && conf.employeeType == EmployeeType.Restocker && conf.prefab != null) { restocker = conf; break; }
            }
            if (restocker == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] no RESTOCK employee in database");
                return;
            }

            // chest 1.6 m in front of the player.
            Vector3 forward = player.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 chestPos = player.position + forward * 1.6f;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(chestPos.x, player.position.y + 2f, chestPos.z), Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                chestPos = hit.point;
            }
            ModStorageChest.TryPlaceChestServer(ModStorageChest.StorageChestId, chestPos, Quaternion.identity);

            BlockChest chest = null;
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest c = chests[i];
                if (c != null && ModStorageChest.IsStorageChestInstance(c) && Vector3.Distance(c.transform.position, chestPos) < 1.5f) { chest = c; break; }
            }
            if (chest == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] chest spawn failed at " + chestPos);
                return;
            }

            int unit = Mathf.Max(1, item.amount);
            int deposited = 0;
            int boxes = 0;
            // Deposits two boxes' worth; for example, unit 6 deposits 12. The return value and the
            // boxes out parameter are both logged.
            deposited = ModStorageChest.DepositWorkerChest(chest, item, unit * 2, out boxes);
            ProbeHooks.Log.LogInfo("[RestockChestTest] item=" + item.itemName + "#" + item.id + " unit=" + unit
                + " chestPos=" + chest.transform.position + " deposited=" + deposited + " boxes=" + boxes
                + " stored=" + chest.GetStoredItemAmountVariable());

            // shelf item 3.2 m in front.
            Vector3 shelfPos = player.position + forward * 3.2f;
            RaycastHit shelfHit;
            if (Physics.Raycast(new Vector3(shelfPos.x, player.position.y + 2f, shelfPos.z), Vector3.down, out shelfHit, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                shelfPos = shelfHit.point;
            }
            UnityEngine.AI.NavMeshHit nh;
            // The shelf point is snapped to the NavMesh within 4 m so the restocker can reach it.
            if (UnityEngine.AI.NavMesh.SamplePosition(shelfPos, out nh, 4f, ~0)) shelfPos = nh.position;
            // The generic item prefab is instantiated and spawned first; ServerSetupItem then
            // turns it into this item, with a price of at least 1 and the remaining arguments
            // given as literals.
            GameObject shelfGo = UnityEngine.Object.Instantiate(gm.item, shelfPos, Quaternion.identity);
            Unity.Netcode.NetworkObject shelfNetObj = shelfGo.GetComponent<Unity.Netcode.NetworkObject>();
            if (shelfNetObj == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] shelf item prefab has no NetworkObject");
                return;
            }
            shelfNetObj.Spawn();
            Item shelf = shelfGo.GetComponent<Item>();
            shelf.ServerSetupItem(item.id, false, 0, Mathf.Max(1, item.basePrice), 0, true, false, 0f);

            // NPC, ~1.8 m to the side: prefab + Spawn + SetupRestockerEmployee.
            Vector3 npcPos = player.position + player.right * 1.8f;
            UnityEngine.AI.NavMeshHit npcNavHit;
            // The NPC position is snapped to the NavMesh within 6 m before spawning, and
            // SetupRestockerEmployee runs only after Spawn.
            if (UnityEngine.AI.NavMesh.SamplePosition(npcPos, out npcNavHit, 6f, ~0)) npcPos = npcNavHit.position;
            GameObject npcGo = UnityEngine.Object.Instantiate(restocker.prefab, npcPos, Quaternion.identity);
            Unity.Netcode.NetworkObject npcNetObj = npcGo.GetComponent<Unity.Netcode.NetworkObject>();
            if (npcNetObj == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] restocker prefab has no NetworkObject");
                return;
            }
            npcNetObj.Spawn();
            RestockerController rc = npcGo.GetComponent<RestockerController>();
            rc.SetupRestockerEmployee(restocker);

            restockChestTestChest = chest;
            restockChestTestShelf = shelf;
            restockChestTestSO = item;
            restockChestTestNpc = rc;
            ProbeHooks.Log.LogInfo("[RestockChestTest] setup shelfPos=" + shelfPos + " npcPos=" + npcPos
                + " npcType=" + (rc != null ? rc.GetType().Name : "null") + " employee=" + restocker.title);
        }

        /// <summary>
        /// Logs the chest's stored amount and id next to the shelf item's amount, cost, day counter
        /// and restock-target flag, plus where the NPC ended up. It stops early when the chest,
        /// shelf or item reference is null.
        /// </summary>
        private static void FinishRestockChestTest()
        {
            BlockChest chest = restockChestTestChest;
            Item shelf = restockChestTestShelf;
            ItemSO item = restockChestTestSO;
            RestockerController rc = restockChestTestNpc;
            if (chest == null || shelf == null || item == null)
            {
                ProbeHooks.Log.LogWarning("[RestockChestTest] finish missing refs");
                return;
            }
            int chestStored = chest.GetStoredItemAmountVariable();
            long chestId = GetNvLong(chest, "storedItemID");
            ProbeHooks.Log.LogInfo("[RestockChestTest] finish item=" + item.itemName + "#" + item.id
                + " chestStored=" + chestStored + " chestId=" + chestId
                + " shelfAmt=" + shelf.amount.Value + " shelfCost=" + shelf.cost + " shelfDay=" + shelf.dayCounter.Value
                + " shelfRestockTarget=" + shelf.IsRestockTarget()
                + " npc=" + (rc != null ? rc.name + "@" + rc.transform.position : "null"));
        }

        /// <summary>
        /// Logs every BlockChest that either has the storage chest block id or is recognised by
        /// IsStorageChestInstance, with its stored id and amount read through reflection. A chest
        /// shows up if either test holds, so the log exposes cases where the two disagree.
        /// </summary>
        private static void ChestCheck()
        {
            BlockChest[] chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true);
            int found = 0;
            for (int i = 0; i < chests.Length; i++)
            {
                BlockChest c = chests[i];
                if (c == null) continue;
                long so = c.blockSO != null ? c.blockSO.id : 0L;
                bool inst = ModStorageChest.IsStorageChestInstance(c);
                if (so != ModStorageChest.StorageChestId && !inst) continue;
                found++;
                ProbeHooks.Log.LogInfo("[ChestCheck] chest#" + found + " pos=" + c.transform.position
                    + " so=" + (c.blockSO != null ? c.blockSO.itemName + "#" + so : "null")
                    + " inst=" + inst + " storedId=" + GetNvLong(c, "storedItemID")
                    + " storedAmt=" + GetNvInt(c, "storedItemAmount") + " netId=" + c.NetworkObjectId);
            }
            ProbeHooks.Log.LogInfo("[ChestCheck] found=" + found + " totalBlockChests=" + chests.Length);
        }

        /// <summary>
        /// Builds a temporary screenshot camera at pos, looking at target. Depth 500 makes it
        /// render after the game's lower-depth cameras, so its view is what the screen capture
        /// gets. Near and far planes are 0.05 m and 300 m, and the clear colour is a solid dark
        /// background.
        /// </summary>
        private static GameObject CreateShotCam(Vector3 pos, Vector3 target, float fov)
        {
            GameObject go = new GameObject("OMA_ChestShotCam");
            Camera cam = go.AddComponent<Camera>();
            cam.depth = 500f;
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 300f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.05f, 0.06f, 0.08f, 1f);
            go.transform.position = pos;
            go.transform.LookAt(target, Vector3.up);
            return go;
        }

        /// <summary>
        /// Builds a save for testing in slot1. It adds 300000 coins, buys every locked farm,
        /// greenhouse, barn and cellar expansion, makes sure the feeder and grower are active,
        /// saves, and logs the resulting state and save path. It runs only on the server.
        /// </summary>
        private static void CreateTestSave()
        {
            GameManager gm = GameManager.Instance;
            SaveManager sm = SaveManager.Instance;
            Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
            ProbeHooks.Log.LogInfo("[TestSave] gm=" + (gm != null) + " sm=" + (sm != null) + " server=" + (nm != null && nm.IsServer) + " listening=" + (nm != null && nm.IsListening));
            if (gm == null || sm == null || nm == null || !nm.IsServer) return;

            sm.SetCurrentSlot("slot1");
            gm.IncrementCoinsServer(300000, TransactionType.Other, "test save");

            // Buy every purchasable expansion that is named like farm/greenhouse/barn/cellar.
            int boughtCount = 0;
            List<ExpansionSO> expansions = gm.expansionDatabase;
            if (expansions != null)
            {
                for (int ei = 0; ei < expansions.Count; ei++)
                {
                    ExpansionSO e = expansions[ei];
                    if (e == null || string.IsNullOrEmpty(e.title)) continue;
                    string t = e.title;
                    // Matches on expansion title prefixes; expansions that are already unlocked
                    // are skipped below, so rerunning buys nothing twice.
                    bool want = t == "farm_field" || t.StartsWith("farm_") || t.StartsWith("greenhouse_")
                        || t.StartsWith("barn_") || t.StartsWith("cellar_");
                    if (!want) continue;
                    if (gm.IsExpansionUnlocked(e.id)) continue;
                    try
                    {
                        gm.BuyExpansionServerRpc(e.id);
                        boughtCount++;
                    }
                    catch (Exception ex)
                    {
                        ProbeHooks.Log.LogWarning("[TestSave] buy " + t + " failed: " + ex.Message);
                    }
                }
            }
            AutomationStore.InvalidateAreas();

            // ToggleEmployeeStatusServerRpc flips the state, so each id is toggled only when it is
            // not already active. Otherwise an active worker would be switched off.
            List<long> active = gm.GetActiveEmployees();
            bool feederActive = active != null && active.Contains(ModEmployees.FeederId);
            bool growerActive = active != null && active.Contains(ModEmployees.GrowerId);
            if (!feederActive) gm.ToggleEmployeeStatusServerRpc(ModEmployees.FeederId);
            if (!growerActive) gm.ToggleEmployeeStatusServerRpc(ModEmployees.GrowerId);
            try
            {
                // CheckActiveEmployees is invoked through reflection after the toggles. A throw is
                // logged as a warning and the save still happens.
                typeof(GameManager).GetMethod("CheckActiveEmployees",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.Invoke(gm, null);
            }
            catch (Exception e) { ProbeHooks.Log.LogWarning("[TestSave] CheckActiveEmployees: " + e.Message); }

            bool saved = false;
            try { saved = sm.SaveGame(); }
            catch (Exception e) { ProbeHooks.Log.LogError("[TestSave] SaveGame threw: " + e); }

            int activeExp = 0;
            try { activeExp = gm.GetActiveExpansions().Count; } catch { }

            ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
            ProbeHooks.Log.LogInfo("[TestSave] saved=" + saved + " coins=" + ModEmployees.GetCoins(gm)
                + " boughtExpansions=" + boughtCount + " activeExpansions=" + activeExp
                + " workers=" + workers.Length + " active=" + string.Join(",", gm.GetActiveEmployees())
                + " path=" + Application.persistentDataPath + "/slot1/world.save hasSave=" + sm.HasSaveFile("slot1"));
        }

        /// <summary>
        /// Finds the panel's close button by its label and returns its centre in screen space. Only
        /// active buttons under OMA.PanelCanvas are checked, and the label must equal the localized
        /// panel.close text or a literal fallback. (-1, -1) means the panel or button was not
        /// found.
        /// </summary>
        private static Vector2 FindPanelCloseButtonScreenPos()
        {
            GameObject panel = UnityEngine.GameObject.Find("OMA.PanelCanvas");
            if (panel == null) return new Vector2(-1, -1);
            Button[] buttons = panel.GetComponentsInChildren<Button>(false);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button b = buttons[i];
                if (b == null) continue;
                TMPro.TMP_Text t = b.GetComponentInChildren<TMPro.TMP_Text>();
                if (t == null) continue;
                if (t.text == ModLoc.T("panel.close") || t.text == "关闭")
                {
                    RectTransform rt = b.transform as RectTransform;
                    Vector3 center = rt.TransformPoint(rt.rect.center);
                    return RectTransformUtility.WorldToScreenPoint(null, center);
                }
            }
            return new Vector2(-1, -1);
        }

        /// <summary>
        /// Queues one mouse state with the given position and the left button bit set or cleared.
        /// The Input System applies it at its next update, so a press and a release must be queued
        /// in separate updates to register as a click.
        /// </summary>
        private static void QueueMouse(UnityEngine.Vector2 pos, bool down)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            MouseState s = new MouseState();
            s.position = pos;
            s.buttons = (ushort)(down ? 1 : 0);
            InputSystem.QueueStateEvent(mouse, s);
        }

        /// <summary>
        /// One line per ModWorker giving name, position and NavMeshAgent speed, joined with
        /// semicolons. It returns "none" when there are no workers, and the speed shows "?" without
        /// an agent.
        /// </summary>
        private static string DescribeWorkers()
        {
            ModWorker[] all = UnityEngine.Object.FindObjectsOfType<ModWorker>();
            if (all == null || all.Length == 0) return "none";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < all.Length; i++)
            {
                ModWorker w = all[i];
                if (w == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                UnityEngine.AI.NavMeshAgent ag = w.GetComponent<UnityEngine.AI.NavMeshAgent>();
                sb.Append(w.name).Append("@").Append(w.transform.position.ToString("F2"))
                  .Append(" vel=").Append(ag != null ? ag.velocity.magnitude.ToString("F2") : "?");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs every frame. The sync and chest ticks and key handling come first, each in its own
        /// try/catch so one failure does not block the rest. Everything after the throttle runs at
        /// most once per second.
        /// </summary>
        private void Update()
        {
            try { ModSync.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("[Sync] tick failed: " + e.Message); }
            try { ModStorageChest.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("[Chest] tick failed: " + e.Message); }
            try { HandleKeys(); } catch (Exception e) { ProbeHooks.Log.LogError("[Probe] keys failed: " + e); }
            if (Time.unscaledTime < nextTick) return;
            // nextTick is set from unscaled time, so the one-second throttle and every threshold
            // below ignore time scale and pauses.
            nextTick = Time.unscaledTime + 1f;
            string cur = SceneManager.GetActiveScene().name;
            // The tick log runs each second on the main menu, or in every scene when OMA_VERBOSE
            // is 1.
            if (cur == "MainMenu" || Environment.GetEnvironmentVariable("OMA_VERBOSE") == "1")
            {
                try { ProbeHooks.TickLog(); } catch (Exception e) { ProbeHooks.Log.LogError("[Tick] failed: " + e); }
            }
            // The excluded scene names are the menu and startup scenes, so world scenarios only
            // fire once a world scene is active. All time thresholds count from application start,
            // not from scene load, so a slow load can bring several steps due together.
            if (!selfTestDone && Environment.GetEnvironmentVariable("OMA_SELFTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 5f)
            {
                selfTestDone = true;
                try { SelfTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[SelfTest] failed: " + e); }
            }
            if (!dumpDone && Environment.GetEnvironmentVariable("OMA_DUMP") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 7f)
            {
                dumpDone = true;
                try { SceneDump.Dump(); } catch (Exception e) { ProbeHooks.Log.LogError("[SceneDump] failed: " + e); }
            }
            // The worker test's phases run at 12, 26 and 44 s. This block has no scene check.
            if (Environment.GetEnvironmentVariable("OMA_WORKERTEST") == "1")
            {
                if (workTestPhase == 0 && Time.unscaledTime > 12f)
                {
                    workTestPhase = 1;
                    try { WorkTest.Setup(); } catch (Exception e) { ProbeHooks.Log.LogError("[WorkTest] setup failed: " + e); }
                }
                else if (workTestPhase == 1 && Time.unscaledTime > 26f)
                {
                    workTestPhase = 2;
                    try { WorkTest.Phase2(); } catch (Exception e) { ProbeHooks.Log.LogError("[WorkTest] phase2 failed: " + e); }
                }
                else if (workTestPhase == 2 && Time.unscaledTime > 44f)
                {
                    workTestPhase = 3;
                    try { WorkTest.FinalLog(); } catch (Exception e) { ProbeHooks.Log.LogError("[WorkTest] final log failed: " + e); }
                }
            }
            if (cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                // Signs are re-ensured every second while a world scene is active, independent of
                // any switch.
                try { SignManager.EnsureSigns(); } catch (Exception e) { ProbeHooks.Log.LogError("[Sign] tick failed: " + e); }
            }
            if (Environment.GetEnvironmentVariable("OMA_PANELTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                // Opens the feeder panel after 10 s, then runs PanelTest on a later tick after 16
                // s, so PanelTest finds the panel already open.
                if (!uiTestOpened && Time.unscaledTime > 10f)
                {
                    uiTestOpened = true;
                    try { AutomationPanel.Open(WorkerKind.Feeder); } catch (Exception e) { ProbeHooks.Log.LogError("[PanelTest] open failed: " + e); }
                }
                else if (!uiTestConfigured && Time.unscaledTime > 16f)
                {
                    uiTestConfigured = true;
                    try { PanelTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[PanelTest] config failed: " + e); }
                }
            }
            if (!growTestDone && Environment.GetEnvironmentVariable("OMA_GROWTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 24f)
            {
                growTestDone = true;
                try { GrowTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[GrowTest] failed: " + e); }
            }
            // Captures a screenshot after 27 s, after the panel test has opened and configured the
            // panel.
            if (!shotDone && Environment.GetEnvironmentVariable("OMA_SHOT") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 27f)
            {
                shotDone = true;
                string path = System.IO.Path.Combine(Application.persistentDataPath, "panel_shot.png");
                ScreenCapture.CaptureScreenshot(path);
                ProbeHooks.Log.LogInfo("[Shot] saved " + path + " panelVisible=" + AutomationPanel.IsVisible);
            }
            string panelShot = Environment.GetEnvironmentVariable("OMA_PANELSHOT");
            // OMA_PANELSHOT holds a worker kind name. After 22 s it optionally switches the locale
            // and opens the panel for that kind; after 25.5 s it captures a screenshot named after
            // the value.
            if (!string.IsNullOrEmpty(panelShot) && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (panelShotPhase == 0 && Time.unscaledTime > 22f)
                {
                    panelShotPhase = 1;
                    try
                    {
                        List<Locale> locales = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales;
                        StringBuilder avail = new StringBuilder();
                        for (int i = 0; i < locales.Count; i++) { if (i > 0) avail.Append(","); avail.Append(locales[i].Identifier.Code); }
                        string wantLang = Environment.GetEnvironmentVariable("OMA_LANG");
                        ProbeHooks.Log.LogInfo("[PanelShot] locales=[" + avail + "] want=" + wantLang + " current=" + ModLoc.CurrentCode);
                        // The locale is chosen by a trimmed, case-insensitive code match; with no
                        // match the current locale stays.
                        if (!string.IsNullOrEmpty(wantLang))
                        {
                            for (int i = 0; i < locales.Count; i++)
                            {
                                if (string.Equals(locales[i].Identifier.Code, wantLang.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = locales[i];
                                    ProbeHooks.Log.LogInfo("[PanelShot] selected locale=" + locales[i].Identifier.Code + " resolved=" + ModLoc.CurrentCode);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[PanelShot] locale switch failed: " + e); }
                    string want = panelShot.Trim().ToLowerInvariant();
                    // orchard, grower or farm, and fisher or fish select those kinds. Any other
                    // value falls back to Feeder, but the screenshot file name still uses the
                    // value as given.
                    WorkerKind kind = WorkerKind.Feeder;
                    if (want == "orchard") kind = WorkerKind.Orchard;
                    else if (want == "grower" || want == "farm") kind = WorkerKind.Grower;
                    else if (want == "fisher" || want == "fish") kind = WorkerKind.Fisher;

                    // Set every meat animal to mode 1 (slaughter) so the screenshot shows
                    // the control in its non-default state.
                    if (Environment.GetEnvironmentVariable("OMA_PANELMODE") == "1")
                    {
                        GameManager gmShot = GameManager.Instance;
                        if (gmShot != null && gmShot.itemDatabase != null)
                        {
                            for (int i = 0; i < gmShot.itemDatabase.Count; i++)
                            {
                                AnimalSO animal = gmShot.itemDatabase[i] as AnimalSO;
                                if (animal == null || animal.meats == null || animal.meats.Count == 0) continue;
                                // Every animal with at least one meat is set to mode 1 before the
                                // panel opens, so the opened panel shows that state.
                                AutomationStore.SetAnimalMode(animal.id, 1);
                            }
                        }
                    }

                    try { AutomationPanel.Open(kind); }
                    catch (Exception e) { ProbeHooks.Log.LogError("[PanelShot] open failed: " + e); }
                    ProbeHooks.Log.LogInfo("[PanelShot] open kind=" + kind + " visible=" + AutomationPanel.IsVisible);
                }
                else if (panelShotPhase == 1 && Time.unscaledTime > 25.5f)
                {
                    panelShotPhase = 2;
                    string name = "panel_shot_" + panelShot.Trim().ToLowerInvariant() + ".png";
                    string path = System.IO.Path.Combine(Application.persistentDataPath, name);
                    ScreenCapture.CaptureScreenshot(path);
                    ProbeHooks.Log.LogInfo("[PanelShot] saved " + path);
                }
            }
            if (Environment.GetEnvironmentVariable("OMA_MOUSETEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                // The click is spread over separate ticks (open at 28 s, move at 31 s, press at 33
                // s, release at 35 s, check at 37 s). Each queued state is processed on its own,
                // and the panel has time to lay out before its close button is measured.
                if (mouseTestPhase == 0 && Time.unscaledTime > 28f)
                {
                    mouseTestPhase = 1;
                    try { AutomationPanel.Open(WorkerKind.Feeder); } catch { }
                    ProbeHooks.Log.LogInfo("[MouseTest] opened panel visible=" + AutomationPanel.IsVisible
                        + " closeBtnScreen=" + FindPanelCloseButtonScreenPos()
                        + " cursor=" + Cursor.lockState + "/visible=" + Cursor.visible);
                }
                else if (mouseTestPhase == 1 && Time.unscaledTime > 31f)
                {
                    mouseTestPhase = 2;
                    // The button position is looked up again at each step, so (-1, -1) is sent if
                    // the panel has vanished.
                    UnityEngine.Vector2 p = FindPanelCloseButtonScreenPos();
                    ProbeHooks.Log.LogInfo("[MouseTest] move to " + p);
                    QueueMouse(p, false);
                }
                else if (mouseTestPhase == 2 && Time.unscaledTime > 33f)
                {
                    mouseTestPhase = 3;
                    UnityEngine.Vector2 p = FindPanelCloseButtonScreenPos();
                    ProbeHooks.Log.LogInfo("[MouseTest] press at " + p);
                    QueueMouse(p, true);
                }
                else if (mouseTestPhase == 3 && Time.unscaledTime > 35f)
                {
                    mouseTestPhase = 4;
                    UnityEngine.Vector2 p = FindPanelCloseButtonScreenPos();
                    ProbeHooks.Log.LogInfo("[MouseTest] release at " + p);
                    QueueMouse(p, false);
                }
                else if (mouseTestPhase == 4 && Time.unscaledTime > 37f)
                {
                    mouseTestPhase = 5;
                    ProbeHooks.Log.LogInfo("[MouseTest] after click panelVisible=" + AutomationPanel.IsVisible
                        + " cursor=" + Cursor.lockState + "/visible=" + Cursor.visible);
                }
            }
            if (!signViewDone && Environment.GetEnvironmentVariable("OMA_SIGNVIEW") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 36f)
            {
                signViewDone = true;
                try { SignViewTest.Capture(); } catch (Exception e) { ProbeHooks.Log.LogError("[SignView] failed: " + e); }
            }
            // Builds the test save after 30 s in slot1.
            if (!testSaveDone && Environment.GetEnvironmentVariable("OMA_TESTSAVE") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 30f)
            {
                testSaveDone = true;
                try { CreateTestSave(); } catch (Exception e) { ProbeHooks.Log.LogError("[TestSave] failed: " + e); }
            }
            // After 28 s, puts one unit of a fixed item into the first worker's inventory and
            // saves, then logs whether the mod's side file exists at its path.
            if (!saveTestDone && Environment.GetEnvironmentVariable("OMA_SAVETEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 28f)
            {
                saveTestDone = true;
                try
                {
                    GameManager gm = GameManager.Instance;
                    SaveManager sm = SaveManager.Instance;
                    if (gm != null && sm != null && gm.IsServer)
                    {
                        ModWorker[] ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                        // Inject known item into an unrelated worker, then save explicitly.
                        if (ws.Length > 0)
                        {
                            // Uses the item with this fixed id, or the first database entry when
                            // that id is not in the database.
                            ItemSO item = gm.GetItemById(1725831514152L);
                            if (item == null && gm.itemDatabase != null && gm.itemDatabase.Count > 0) item = gm.itemDatabase[0];
                            if (item != null)
                            {
                                WorkerInventory inv = new WorkerInventory();
                                inv.Add(item, 1, 1, 0);
                                // A fresh WorkerInventory holding only that unit replaces the
                                // worker's inventory through RestoreInventory.
                                ws[0].RestoreInventory(inv);
                                ProbeHooks.Log.LogInfo("[SaveTest] injected " + item.itemName + " x1 into " + (ws[0].EmployeeSO?.title));
                            }
                        }
                        bool ok = sm.SaveGame();
                        ProbeHooks.Log.LogInfo("[SaveTest] saved=" + ok + " slot=" + ModSave.CurrentSlot
                            + " path=" + ModSave.SidecarPath + " exists=" + System.IO.File.Exists(ModSave.SidecarPath) + " workers=" + ws.Length);
                    }
                }
                catch (Exception e) { ProbeHooks.Log.LogError("[SaveTest] failed: " + e); }
            }
            if (dayClearPhase < 4 && Environment.GetEnvironmentVariable("OMA_DAYCLEARTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                // Day-clear sequence: at 20 s two workers get known stock, at 23 s the sleep RPC
                // runs, at 26 s the next day starts, and at 31 s all inventories are logged again.
                // Comparing the logs shows when worker inventories are cleared.
                if (dayClearPhase == 0 && Time.unscaledTime > 20f)
                {
                    dayClearPhase = 1;
                    try
                    {
                        GameManager gm = GameManager.Instance;
                        if (gm != null && gm.IsServer)
                        {
                            ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                            ProbeHooks.Log.LogInfo("[DayClear] initial workers=" + workers.Length);
                            ItemSO item = gm.GetItemById(1725831514152L);
                            if (item == null && gm.itemDatabase != null && gm.itemDatabase.Count > 0) item = gm.itemDatabase[0];
                            if (workers.Length >= 2 && item != null)
                            {
                                // The first two workers are cleared and then given 2 and 3 units,
                                // so each can be told apart in the logs. With fewer than two
                                // workers or no item, only a warning is logged.
                                workers[0].ClearInventory("test reset");
                                workers[1].ClearInventory("test reset");
                                WorkerInventory invA = new WorkerInventory(); invA.Add(item, 2, 1, 0);
                                workers[0].RestoreInventory(invA);
                                WorkerInventory invB = new WorkerInventory(); invB.Add(item, 3, 1, 0);
                                workers[1].RestoreInventory(invB);
                                ProbeHooks.Log.LogInfo("[DayClear] independent before: "
                                    + workers[0].EmployeeSO?.title + "=" + workers[0].SnapshotInventory().Summary()
                                    + " | " + workers[1].EmployeeSO?.title + "=" + workers[1].SnapshotInventory().Summary());
                            }
                            else
                            {
                                ProbeHooks.Log.LogWarning("[DayClear] insufficient workers/items ws=" + workers.Length + " item=" + (item != null));
                            }
                        }
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[DayClear] inject failed: " + e); }
                }
                else if (dayClearPhase == 1 && Time.unscaledTime > 23f)
                {
                    dayClearPhase = 2;
                    try
                    {
                        ProbeHooks.Log.LogInfo("[DayClear] calling SleepServerRpc");
                        GameManager.Instance.SleepServerRpc();
                        ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                        // nonempty counts workers still holding anything right after the sleep
                        // call.
                        int nonempty = 0;
                        for (int i = 0; i < workers.Length; i++)
                        {
                            WorkerInventory inv = workers[i] != null ? workers[i].SnapshotInventory() : null;
                            if (inv != null && !inv.IsEmpty) nonempty++;
                        }
                        ProbeHooks.Log.LogInfo("[DayClear] after sleep workers=" + workers.Length + " nonEmpty=" + nonempty);
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[DayClear] sleep failed: " + e); }
                }
                else if (dayClearPhase == 2 && Time.unscaledTime > 26f)
                {
                    dayClearPhase = 3;
                    try
                    {
                        ProbeHooks.Log.LogInfo("[DayClear] calling NextDayServer");
                        GameManager.Instance.NextDayServer();
                        ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < workers.Length; i++)
                        {
                            if (workers[i] == null) continue;
                            sb.Append(workers[i].EmployeeSO?.title).Append("=").Append(workers[i].SnapshotInventory().Summary()).Append("; ");
                        }
                        // Logged in the same tick as NextDayServer. The 31 s step logs again after
                        // the game has had time to react.
                        ProbeHooks.Log.LogInfo("[DayClear] immediately after next day workers=" + workers.Length + " inventories: " + sb);
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[DayClear] next day failed: " + e); }
                }
                else if (dayClearPhase == 3 && Time.unscaledTime > 31f)
                {
                    dayClearPhase = 4;
                    try
                    {
                        ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < workers.Length; i++)
                        {
                            if (workers[i] == null) continue;
                            sb.Append(workers[i].EmployeeSO?.title).Append("=").Append(workers[i].SnapshotInventory().Summary()).Append("; ");
                        }
                        ProbeHooks.Log.LogInfo("[DayClear] after next day workers=" + workers.Length + " inventories: " + sb);
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[DayClear] inspect failed: " + e); }
                }
            }
            // One-shot diagnostics from ProbeHooks, each gated by its own switch and time
            // threshold and each in its own try/catch.
            if (!diagDone && Environment.GetEnvironmentVariable("OMA_DIAG") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                diagDone = true;
                try { ProbeHooks.DiagLog(); } catch (Exception e) { ProbeHooks.Log.LogError("[Diag] failed: " + e); }
            }
            if (!growerDiagDone && Environment.GetEnvironmentVariable("OMA_GROWERDIAG") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 18f)
            {
                growerDiagDone = true;
                try { ProbeHooks.GrowerDiag(); } catch (Exception e) { ProbeHooks.Log.LogError("[GrowerDiag] failed: " + e); }
            }
            if (!meshProbeDone && Environment.GetEnvironmentVariable("OMA_MESHPROBE") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 12f)
            {
                meshProbeDone = true;
                try { ProbeHooks.MeshProbe(); } catch (Exception e) { ProbeHooks.Log.LogError("[MeshProbe] failed: " + e); }
            }
            if (!itemProbeDone && Environment.GetEnvironmentVariable("OMA_ITEMPROBE") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 14f)
            {
                itemProbeDone = true;
                try { ProbeHooks.ItemProbe(); } catch (Exception e) { ProbeHooks.Log.LogError("[ItemProbe] failed: " + e); }
            }
            if (!fishProbeDone && Environment.GetEnvironmentVariable("OMA_FISHPROBE") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 14f)
            {
                fishProbeDone = true;
                try { ProbeHooks.FishProbe(); } catch (Exception e) { ProbeHooks.Log.LogError("[FishProbe] failed: " + e); }
            }
            // Ground pickup test. After 16 s it spawns loose meats and one decoy near the feeder's
            // home; after 55 s it counts what is still lying around. It runs only on the server.
            if (Environment.GetEnvironmentVariable("OMA_GROUNDTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    if (groundTestPhase == 0 && Time.unscaledTime > 16f)
                    {
                        groundTestPhase = 1;
                        try
                        {
                            ModWorker[] ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                            // If several workers carry the feeder id, the last one found is kept.
                            for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.FeederId) feederWorker = ws[i];
                            if (feederWorker == null)
                            {
                                // When no feeder exists, the feeder is toggled on and SpawnMissing
                                // is called, then the workers are searched again. If there is
                                // still none, only an error is logged.
                                gm.ToggleEmployeeStatusServerRpc(ModEmployees.FeederId);
                                ModWorkerSpawner.SpawnMissing(gm);
                                ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                                for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.FeederId) feederWorker = ws[i];
                            }
                            if (feederWorker == null) { ProbeHooks.Log.LogError("[GroundTest] feeder worker not found"); }
                            else
                            {
                                // Collect every meat id and pick the species with the most meats.
                                HashSet<long> meatIds = new HashSet<long>();
                                AnimalSO meatSpecies = null;
                                if (gm.itemDatabase != null)
                                {
                                    for (int i = 0; i < gm.itemDatabase.Count; i++)
                                    {
                                        AnimalSO a = gm.itemDatabase[i] as AnimalSO;
                                        if (a == null || a.meats == null || a.meats.Count == 0) continue;
                                        // Picks the species with the most meat entries. On a tie
                                        // the first one found stays, because the comparison is
                                        // strictly greater.
                                        if (meatSpecies == null || a.meats.Count > meatSpecies.meats.Count) meatSpecies = a;
                                        for (int j = 0; j < a.meats.Count; j++)
                                        {
                                            if (a.meats[j] != null) meatIds.Add(a.meats[j].id);
                                        }
                                    }
                                }
                                Vector3 home = feederWorker.HomePosition;
                                // Fixture A: up to four distinct meats of that species.
                                int spawnedMeats = 0;
                                if (meatSpecies != null)
                                {
                                    HashSet<long> spawned = new HashSet<long>();
                                    for (int m = 0; m < meatSpecies.meats.Count && spawned.Count < 4; m++)
                                    {
                                        ItemSO mt = meatSpecies.meats[m];
                                        if (mt == null || !spawned.Add(mt.id)) continue;
                                        // spawned.Count already includes the meat just added, so
                                        // the x offsets are 2.5, 3.0, 3.5 and 4.0 m from home,
                                        // with z at 1 m. Each meat is dropped 0.15 m above the
                                        // ground.
                                        Vector3 mpos = GroundUnder(home + new Vector3(2f + spawned.Count * 0.5f, 0f, 1f)) + Vector3.up * 0.15f;
                                        gm.SpawnItemAtPositionServerRpc(mt.id, mpos, true, 1, 10, 0);
                                        spawnedMeats++;
                                        ProbeHooks.Log.LogInfo("[GroundTest] spawn meat " + mt.itemName + "#" + mt.id + " x1 at " + mpos);
                                    }
                                }
                                // Fixture B: a harmless decoy, real potato when present.
                                ItemSO decoy = null;
                                if (gm.itemDatabase != null)
                                {
                                    ItemSO fallback = null;
                                    for (int i = 0; i < gm.itemDatabase.Count; i++)
                                    {
                                        ItemSO item = gm.itemDatabase[i];
                                        // The decoy must not be a seed, block, animal or any
                                        // species' meat. An item whose name contains one of two
                                        // fixed fragments is preferred; otherwise the first
                                        // eligible item is used.
                                        if (item == null || item is SeedSO || item is BlockSO || item is AnimalSO) continue;
                                        if (meatIds.Contains(item.id)) continue;
                                        if (fallback == null) fallback = item;
                                        string dname = item.itemName ?? "";
                                        if (dname.Contains("Potato") || dname.Contains("马铃薯")) { decoy = item; break; }
                                    }
                                    if (decoy == null) decoy = fallback;
                                }
                                if (decoy != null)
                                {
                                    groundDecoyId = decoy.id;
                                    Vector3 dpos = GroundUnder(home + new Vector3(2f, 0f, 2.2f)) + Vector3.up * 0.15f;
                                    gm.SpawnItemAtPositionServerRpc(decoy.id, dpos, true, 1, 10, 0);
                                    ProbeHooks.Log.LogInfo("[GroundTest] spawn decoy " + decoy.itemName + "#" + decoy.id + " x1 at " + dpos);
                                }
                                ProbeHooks.Log.LogInfo("[GroundTest] setup feeder=" + (feederWorker != null) + " home=" + home
                                    + " meats=" + spawnedMeats + " decoy=" + (decoy != null ? decoy.itemName + "#" + decoy.id : "null")
                                    + " coins=" + ModEmployees.GetCoins(gm));
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[GroundTest] setup failed: " + e); }
                    }
                    else if (groundTestPhase == 1 && Time.unscaledTime > 55f)
                    {
                        groundTestPhase = 2;
                        try
                        {
                            // Report loose meats and decoys still lying in the world.
                            HashSet<long> meatIds = new HashSet<long>();
                            if (gm.itemDatabase != null)
                            {
                                for (int i = 0; i < gm.itemDatabase.Count; i++)
                                {
                                    AnimalSO a = gm.itemDatabase[i] as AnimalSO;
                                    if (a == null || a.meats == null) continue;
                                    for (int j = 0; j < a.meats.Count; j++)
                                    {
                                        if (a.meats[j] != null) meatIds.Add(a.meats[j].id);
                                    }
                                }
                            }
                            int meatLeft = 0;
                            int decoyLeft = 0;
                            ItemRegistry reg = ItemRegistry.Instance;
                            if (reg != null)
                            {
                                IReadOnlyList<Item> all = reg.GetAll();
                                for (int i = 0; i < all.Count; i++)
                                {
                                    Item it = all[i];
                                    if (it == null || it.itemSO == null || it.amount.Value <= 0) continue;
                                    // Items on a stand, inside a freezer, or with an amount of 0
                                    // or less are not loose, and are skipped.
                                    if (it.onStand.Value || it.IsInFreezer()) continue;
                                    // Counts item objects, not units. Two stacks of one meat count
                                    // as 2.
                                    if (meatIds.Contains(it.itemSO.id)) meatLeft++;
                                    else if (groundDecoyId != 0 && it.itemSO.id == groundDecoyId) decoyLeft++;
                                }
                            }
                            ProbeHooks.Log.LogInfo("[GroundTest] report meatLeft=" + meatLeft + " decoyLeft=" + decoyLeft + " "
                                + DescribeWorkerInventories());
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[GroundTest] report failed: " + e); }
                    }
                }
            }
            // Fisher test. After 16 s it finds or spawns the fisher and picks a trap definition;
            // after 20 s it spawns two traps near its home; it logs progress after 60 s and 90 s.
            // It runs only on the server.
            if (Environment.GetEnvironmentVariable("OMA_FISHTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    if (fisherTestPhase == 0 && Time.unscaledTime > 16f)
                    {
                        fisherTestPhase = 1;
                        try
                        {
                            ModWorker[] ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                            for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.FisherId) fisherWorker = ws[i];
                            if (fisherWorker == null)
                            {
                                gm.ToggleEmployeeStatusServerRpc(ModEmployees.FisherId);
                                ModWorkerSpawner.SpawnMissing(gm);
                                ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                                for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.FisherId) fisherWorker = ws[i];
                            }
                            BlockSO trap = null;
                            ProductSO expected = null;
                            if (gm.itemDatabase != null)
                            {
                                for (int i = 0; i < gm.itemDatabase.Count; i++)
                                {
                                    BlockSO b = gm.itemDatabase[i] as BlockSO;
                                    if (b == null || b.prefab == null) continue;
                                    BlockFishTrap ft = b.prefab.GetComponentInChildren<BlockFishTrap>(true);
                                    if (ft == null) continue;
                                    trap = b;
                                    // The trap is the first BlockSO whose prefab holds a
                                    // BlockFishTrap. Its first common fish is the fish the spawned
                                    // traps are loaded with. Without one, fisherFishId stays -1
                                    // and no traps are spawned.
                                    if (ft.commonFishes != null && ft.commonFishes.Count > 0) expected = ft.commonFishes[0];
                                    break;
                                }
                            }
                            fisherTrapSo = trap;
                            fisherFishId = expected != null ? expected.id : -1L;
                            ProbeHooks.Log.LogInfo("[FishTest] worker=" + (fisherWorker != null)
                                + " home=" + (fisherWorker != null ? fisherWorker.HomePosition.ToString() : "-")
                                + " trapSO=" + (trap != null ? trap.itemName + "#" + trap.id + " base=" + trap.basePrice : "null")
                                + " fish=" + (expected != null ? expected.itemName + "#" + expected.id + " amount=" + expected.amount : "null")
                                + " coins=" + ModEmployees.GetCoins(gm));
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[FishTest] setup failed: " + e); }
                    }
                    else if (fisherTestPhase == 1 && Time.unscaledTime > 20f)
                    {
                        fisherTestPhase = 2;
                        try
                        {
                            if (fisherWorker != null && fisherTrapSo != null && fisherFishId != -1)
                            {
                                fisherCoinsBefore = ModEmployees.GetCoins(gm);
                                fisherHome = fisherWorker.HomePosition;
                                Vector3 posA = GroundUnder(fisherHome + new Vector3(2.5f, 0f, 0.5f));
                                Vector3 posB = GroundUnder(fisherHome + new Vector3(3.5f, 0f, -0.5f));
                                // Trap A starts with harvestCount 0. Trap B starts at its maximum
                                // harvest count, so the fisher can be seen handling both a fresh
                                // trap and one at its last harvest.
                                fisherTrapA = SpawnTestFishTrap(fisherTrapSo, posA, "OMA_FishTrapA", false, fisherFishId);
                                fisherTrapB = SpawnTestFishTrap(fisherTrapSo, posB, "OMA_FishTrapB", true, fisherFishId);
                                ProbeHooks.Log.LogInfo("[FishTest] spawned A=" + (fisherTrapA != null) + "@" + posA
                                    + " B=" + (fisherTrapB != null) + "@" + posB + " home=" + fisherHome
                                    + " coinsBefore=" + fisherCoinsBefore + " "
                                    + DescribeFisherTest());
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[FishTest] spawn failed: " + e); }
                    }
                    else if (fisherTestPhase == 2 && Time.unscaledTime > 60f)
                    {
                        fisherTestPhase = 3;
                        ProbeHooks.Log.LogInfo("[FishTest] t60 " + DescribeFisherTest());
                    }
                    else if (fisherTestPhase == 3 && Time.unscaledTime > 90f)
                    {
                        fisherTestPhase = 4;
                        ProbeHooks.Log.LogInfo("[FishTest] t90 " + DescribeFisherTest());
                    }
                }
            }
            if (!footTestDone && Environment.GetEnvironmentVariable("OMA_FOOTTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                footTestDone = true;
                try { ProbeHooks.FootTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[FootTest] failed: " + e); }
            }
            if (!layoutTestDone && Environment.GetEnvironmentVariable("OMA_LAYOUTTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                layoutTestDone = true;
                try { ProbeHooks.LayoutTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[LayoutTest] failed: " + e); }
            }
            // After 25 s, relays out the barn and logs up to the first 40 animals with species,
            // x/z position and rounded yaw.
            if (!relayoutDone && Environment.GetEnvironmentVariable("OMA_RELAYOUT") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 25f)
            {
                relayoutDone = true;
                try
                {
                    GameManager gm = GameManager.Instance;
                    if (gm != null && gm.IsServer)
                    {
                        string detail;
                        AnimalLayout.TryRelayoutBarn(gm, out detail);
                        ProbeHooks.Log.LogInfo("[Relayout] " + detail);
                        BlockAnimal[] all = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
                        for (int i = 0; i < all.Length && i < 40; i++)
                        {
                            BlockAnimal a = all[i];
                            if (a == null) continue;
                            AnimalSO so = AnimalLayout.GetAnimalSo(a);
                            Vector3 p = a.transform.position;
                            ProbeHooks.Log.LogInfo("[Relayout] animal[" + i + "] "
                                + (so != null ? so.itemName : "?") + "@(" + p.x.ToString("F2") + "," + p.z.ToString("F2")
                                + ")yaw=" + Mathf.RoundToInt(a.transform.eulerAngles.y));
                        }
                    }
                }
                catch (Exception e) { ProbeHooks.Log.LogError("[Relayout] failed: " + e); }
            }
            // Feed test. After 20 s the barn is relaid out; after 26 s up to six animals have
            // their fed flag cleared; after 75 s it counts how many are still unfed. It runs only
            // on the server.
            if (Environment.GetEnvironmentVariable("OMA_FEEDTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (feedTestPhase == 0 && Time.unscaledTime > 20f && gm != null && gm.IsServer)
                {
                    feedTestPhase = 1;
                    try
                    {
                        string relDetail;
                        AnimalLayout.TryRelayoutBarn(gm, out relDetail);
                        ProbeHooks.Log.LogInfo("[FeedTest] relayout: " + relDetail);
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[FeedTest] relayout failed: " + e); }
                }
                else if (feedTestPhase == 1 && Time.unscaledTime > 26f)
                {
                    feedTestPhase = 2;
                    // Pick up to six animals not configured for the feeder and still below
                    // harvest age, and clear their fed flag.
                    try
                    {
                        FieldInfo fIsFed = typeof(BlockAnimal).GetField("isFed",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        BlockAnimal[] all = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
                        int unconfigured = 0;
                        for (int i = 0; i < all.Length; i++)
                        {
                            BlockAnimal a = all[i];
                            if (a == null) continue;
                            AnimalSO so = AnimalLayout.GetAnimalSo(a);
                            if (so == null) continue;
                            if (AutomationStore.IsConfigured(WorkerKind.Feeder, a.transform.position, so.id)) continue;
                            // unconfigured counts every animal not configured for the feeder, before
                            // the age and six-animal filters. It shows how many such animals exist
                            // in total.
                            unconfigured++;
                            // Animals at or past daysToHarvestAfterGrowth are left out.
                            if (a.dayCounter.Value >= so.daysToHarvestAfterGrowth) continue;
                            if (feedTestAnimals.Count >= 6) continue;
                            NetworkVariable<bool> nvFed = fIsFed != null ? fIsFed.GetValue(a) as NetworkVariable<bool> : null;
                            if (nvFed == null) continue;
                            // Writing the NetworkVariable directly marks the animal unfed without
                            // any game call. Animals whose field cannot be read are skipped.
                            nvFed.Value = false;
                            feedTestAnimals.Add(a);
                        }
                        ProbeHooks.Log.LogInfo("[FeedTest] selected=" + feedTestAnimals.Count
                            + " oldGateFalse=" + unconfigured + " total=" + all.Length);
                        for (int i = 0; i < feedTestAnimals.Count; i++)
                        {
                            BlockAnimal a = feedTestAnimals[i];
                            AnimalSO so = AnimalLayout.GetAnimalSo(a);
                            Vector3 p = a.transform.position;
                            ProbeHooks.Log.LogInfo("[FeedTest] target[" + i + "] " + (so != null ? so.itemName : "?")
                                + "@(" + p.x.ToString("F2") + "," + p.z.ToString("F2") + ")");
                        }
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[FeedTest] select failed: " + e); }
                }
                else if (feedTestPhase == 2 && Time.unscaledTime > 75f)
                {
                    feedTestPhase = 3;
                    try
                    {
                        FieldInfo fIsFed = typeof(BlockAnimal).GetField("isFed",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        int still = 0;
                        for (int i = 0; i < feedTestAnimals.Count; i++)
                        {
                            BlockAnimal a = feedTestAnimals[i];
                            if (a == null) continue;
                            NetworkVariable<bool> nvFed = fIsFed != null ? fIsFed.GetValue(a) as NetworkVariable<bool> : null;
                            // still counts the selected animals whose fed flag is still false; 0
                            // means all six, or however many were selected, were fed.
                            if (nvFed != null && !nvFed.Value) still++;
                        }
                        ProbeHooks.Log.LogInfo("[FeedTest] done selected=" + feedTestAnimals.Count + " unfedLeft=" + still);
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[FeedTest] check failed: " + e); }
                }
            }
            // Orchard test. After 16 s it spawns a ripe tree, a fresh tree and a ready hive near
            // the orchard worker's home; it logs their state after 55 s and after 90 s. It runs
            // only on the server.
            if (Environment.GetEnvironmentVariable("OMA_ORCHARDTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    if (orchardTestPhase == 0 && Time.unscaledTime > 16f)
                    {
                        orchardTestPhase = 1;
                        try
                        {
                            // ToggleEmployeeStatusServerRpc flips the state, so the orchard employee
                            // is toggled only when it is not already active.
                            List<long> active = gm.GetActiveEmployees();
                            if (active == null || !active.Contains(ModEmployees.OrchardId)) gm.ToggleEmployeeStatusServerRpc(ModEmployees.OrchardId);
                            ModWorkerSpawner.SpawnMissing(gm);
                            ModWorker[] ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                            for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.OrchardId) orchardWorker = ws[i];
                            if (orchardWorker == null) { ProbeHooks.Log.LogError("[OrchardTest] orchard worker not found after SpawnMissing"); }
                            else
                            {
                                Vector3 home = orchardWorker.HomePosition;
                                TreeSO tSO = null; BlockSO hSO = null;
                                if (gm.itemDatabase != null)
                                {
                                    for (int i = 0; i < gm.itemDatabase.Count; i++)
                                    {
                                        BlockSO b = gm.itemDatabase[i] as BlockSO;
                                        if (b == null || b.prefab == null) continue;
                                        // The first TreeSO whose prefab holds a BlockTree, and the
                                        // first block of any type whose prefab holds a
                                        // BlockBeeHive, are used.
                                        if (tSO == null && b is TreeSO && b.prefab.GetComponentInChildren<BlockTree>(true) != null) tSO = (TreeSO)b;
                                        if (hSO == null && b.prefab.GetComponentInChildren<BlockBeeHive>(true) != null) hSO = b;
                                    }
                                }
                                ProbeHooks.Log.LogInfo("[OrchardTest] worker home=" + home + " coins=" + ModEmployees.GetCoins(gm)
                                    + " treeSO=" + (tSO != null ? tSO.itemName + "#" + tSO.id : "null")
                                    + " hiveSO=" + (hSO != null ? hSO.itemName + "#" + hSO.id : "null"));
                                if (tSO != null)
                                {
                                    orchardTreeA = SpawnTestTree(tSO, GroundUnder(home + new Vector3(2.2f, 0f, 0.8f)), "OMA_TestTreeA");
                                    orchardTreeB = SpawnTestTree(tSO, GroundUnder(home + new Vector3(2.2f, 0f, -1.2f)), "OMA_TestTreeB");
                                    if (orchardTreeA != null)
                                    {
                                        // Tree A is made ready to harvest: its day counter is at
                                        // the harvest day, it has at least one harvest left, and
                                        // it is unwatered.
                                        SetNvInt(orchardTreeA, "dayCounter", tSO.daysToHarvestAfterGrowth);
                                        SetNvInt(orchardTreeA, "currentTotalHarvestAmount", Mathf.Max(1, tSO.totalHarvestAmount));
                                        SetNvBool(orchardTreeA, "isWatered", false);
                                    }
                                    if (orchardTreeB != null)
                                    {
                                        // Tree B is fresh, with day 0, no harvest and unwatered,
                                        // so only watering applies to it.
                                        SetNvInt(orchardTreeB, "dayCounter", 0);
                                        SetNvInt(orchardTreeB, "currentTotalHarvestAmount", 0);
                                        SetNvBool(orchardTreeB, "isWatered", false);
                                    }
                                }
                                if (hSO != null)
                                {
                                    orchardHive = SpawnTestHive(hSO, GroundUnder(home + new Vector3(1f, 0f, -0.2f)), "OMA_TestHive");
                                    if (orchardHive != null)
                                    {
                                        // The hive has a bee and its day counter equals
                                        // requiredDays, so it starts ready.
                                        SetNvBool(orchardHive, "hasBee", true);
                                        SetNvInt(orchardHive, "dayCounter", orchardHive.requiredDays);
                                    }
                                }
                                ProbeHooks.Log.LogInfo("[OrchardTest] spawned " + DescribeOrchardTest());
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[OrchardTest] setup failed: " + e); }
                    }
                    else if (orchardTestPhase == 1 && Time.unscaledTime > 55f)
                    {
                        orchardTestPhase = 2;
                        ProbeHooks.Log.LogInfo("[OrchardTest] mid " + DescribeOrchardTest());
                    }
                    else if (orchardTestPhase == 2 && Time.unscaledTime > 90f)
                    {
                        orchardTestPhase = 3;
                        ProbeHooks.Log.LogInfo("[OrchardTest] final " + DescribeOrchardTest());
                    }
                }
            }
            // Bag test for a full worker inventory. After 16 s it finds or spawns the orchard
            // worker; after 20 s it fills its inventory; after 24 s it spawns a ripe tree; it logs
            // the tree and inventories after 45, 75 and 100 s. It runs only on the server.
            if (Environment.GetEnvironmentVariable("OMA_BAGTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    if (bagTestPhase == 0 && Time.unscaledTime > 16f)
                    {
                        bagTestPhase = 1;
                        try
                        {
                            bool hasOrchard = false;
                            ModWorker[] ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                            // The last worker with the orchard id is kept. SpawnMissing is tried
                            // only when none was found.
                            for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.OrchardId) { orchardWorker = ws[i]; hasOrchard = true; }
                            if (!hasOrchard)
                            {
                                gm.ToggleEmployeeStatusServerRpc(ModEmployees.OrchardId);
                                ModWorkerSpawner.SpawnMissing(gm);
                                ws = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                                for (int i = 0; i < ws.Length; i++) if (ws[i] != null && ws[i].EmployeeId == ModEmployees.OrchardId) orchardWorker = ws[i];
                            }
                            ProbeHooks.Log.LogInfo("[BagTest] worker=" + (orchardWorker != null) + " coins=" + ModEmployees.GetCoins(gm));
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[BagTest] setup failed: " + e); }
                    }
                    else if (bagTestPhase == 1 && Time.unscaledTime > 20f)
                    {
                        bagTestPhase = 2;
                        try
                        {
                            if (orchardWorker != null)
                            {
                                FieldInfo invField = typeof(ModWorker).GetField("_inventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                                WorkerInventory inv = invField != null ? invField.GetValue(orchardWorker) as WorkerInventory : null;
                                int added = 0;
                                if (inv != null && gm.itemDatabase != null)
                                {
                                    HashSet<ItemSO> seen = new HashSet<ItemSO>();
                                    // Adds one unit of each distinct non-seed, non-block,
                                    // non-animal item until no free slot is left or the database
                                    // ends. Only items that CanAdd accepts are added.
                                    for (int i = 0; i < gm.itemDatabase.Count && inv.FreeSlots > 0; i++)
                                    {
                                        ItemSO it = gm.itemDatabase[i];
                                        if (it == null || it is SeedSO || it is BlockSO || it is AnimalSO) continue;
                                        if (!seen.Add(it)) continue;
                                        if (inv.CanAdd(it, 1, 0))
                                        {
                                            inv.Add(it, 1, 0, 0);
                                            added++;
                                        }
                                    }
                                }
                                ProbeHooks.Log.LogInfo("[BagTest] fill added=" + added + " free=" + (inv != null ? inv.FreeSlots : -1) + " " + WorkerInv(orchardWorker));
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[BagTest] fill failed: " + e); }
                    }
                    else if (bagTestPhase == 2 && Time.unscaledTime > 24f)
                    {
                        bagTestPhase = 3;
                        try
                        {
                            if (orchardWorker != null)
                            {
                                TreeSO tSO = null;
                                if (gm.itemDatabase != null)
                                {
                                    for (int i = 0; i < gm.itemDatabase.Count; i++)
                                    {
                                        TreeSO cand = gm.itemDatabase[i] as TreeSO;
                                        if (cand != null && cand.prefab != null && cand.prefab.GetComponentInChildren<BlockTree>(true) != null) { tSO = cand; break; }
                                    }
                                }
                                Vector3 home = orchardWorker.HomePosition;
                                if (tSO != null)
                                {
                                    bagTestTree = SpawnTestTree(tSO, GroundUnder(home + new Vector3(2.2f, 0f, 0.8f)), "OMA_BagTestTree");
                                    if (bagTestTree != null)
                                    {
                                        // The tree is ripe and watered, so the only thing keeping
                                        // the worker from harvesting is its full bag.
                                        SetNvInt(bagTestTree, "dayCounter", tSO.daysToHarvestAfterGrowth);
                                        SetNvInt(bagTestTree, "currentTotalHarvestAmount", Mathf.Max(1, tSO.totalHarvestAmount));
                                        SetNvBool(bagTestTree, "isWatered", true);
                                    }
                                    ProbeHooks.Log.LogInfo("[BagTest] tree spawned=" + (bagTestTree != null) + " total=" + (bagTestTree != null ? GetNvInt(bagTestTree, "currentTotalHarvestAmount") : -1) + " " + DescribeWorkerInventories());
                                }
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[BagTest] tree failed: " + e); }
                    }
                    else if (bagTestPhase == 3 && Time.unscaledTime > 45f)
                    {
                        bagTestPhase = 4;
                        // The tree's remaining harvest is logged at each checkpoint, with -1 when
                        // no tree was spawned.
                        int treeTotal = bagTestTree != null ? GetNvInt(bagTestTree, "currentTotalHarvestAmount") : -1;
                        ProbeHooks.Log.LogInfo("[BagTest] t45 treeTotal=" + treeTotal + " " + DescribeWorkerInventories());
                    }
                    else if (bagTestPhase == 4 && Time.unscaledTime > 75f)
                    {
                        bagTestPhase = 5;
                        int treeTotal = bagTestTree != null ? GetNvInt(bagTestTree, "currentTotalHarvestAmount") : -1;
                        ProbeHooks.Log.LogInfo("[BagTest] t75 treeTotal=" + treeTotal + " " + DescribeWorkerInventories());
                    }
                    else if (bagTestPhase == 5 && Time.unscaledTime > 100f)
                    {
                        bagTestPhase = 6;
                        int treeTotal = bagTestTree != null ? GetNvInt(bagTestTree, "currentTotalHarvestAmount") : -1;
                        ProbeHooks.Log.LogInfo("[BagTest] t100 treeTotal=" + treeTotal + " " + DescribeWorkerInventories());
                    }
                }
            }
            // Slaughter mode test. After 18 s it switches one meat species to mode 1; after 85 s
            // it compares the animal counts. It runs only on the server.
            if (Environment.GetEnvironmentVariable("OMA_SLAUGHTERTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    if (slaughterTestPhase == 0 && Time.unscaledTime > 18f)
                    {
                        slaughterTestPhase = 1;
                        try
                        {
                            BlockAnimal[] all = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
                            slaughterBefore = all.Length;
                            // prefer one already past grow age
                            BlockAnimal pick = null;
                            AnimalSO pickSo = null;
                            for (int i = 0; i < all.Length; i++)
                            {
                                BlockAnimal a = all[i];
                                if (a == null || a.knife == null) continue;
                                AnimalSO so = AnimalLayout.GetAnimalSo(a);
                                if (so == null || so.meats == null || so.meats.Count == 0) continue;
                                // First pass: an animal with a knife and meats that has already
                                // reached daysToGrowth.
                                if (a.dayCounter.Value < so.daysToGrowth) continue;
                                pick = a; pickSo = so;
                                break;
                            }
                            if (pick == null)
                            {
                                for (int i = 0; i < all.Length; i++)
                                {
                                    BlockAnimal a = all[i];
                                    if (a == null || a.knife == null) continue;
                                    AnimalSO so = AnimalLayout.GetAnimalSo(a);
                                    if (so == null || so.meats == null || so.meats.Count == 0) continue;
                                    pick = a; pickSo = so;
                                    // force growth so slaughtering is reachable quickly
                                    a.dayCounter.Value = Mathf.Max(a.dayCounter.Value, so.daysToGrowth);
                                    break;
                                }
                            }
                            if (pick == null || pickSo == null)
                            {
                                ProbeHooks.Log.LogWarning("[SlaughterTest] no slaughterable animal found");
                            }
                            else
                            {
                                // Mode 1 is set for the whole species, not only the picked animal,
                                // so sameSpecies counts every animal of that kind.
                                AutomationStore.SetAnimalMode(pickSo.id, 1);
                                slaughterSpecies = pickSo.id;
                                ProbeHooks.Log.LogInfo("[SlaughterTest] mode=slaughter species="
                                    + pickSo.itemName + "#" + pickSo.id + " day=" + pick.dayCounter.Value
                                    + " grow=" + pickSo.daysToGrowth + " animals=" + all.Length
                                    + " coins=" + ModEmployees.GetCoins(gm));
                            }
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[SlaughterTest] setup failed: " + e); }
                    }
                    else if (slaughterTestPhase == 1 && Time.unscaledTime > 85f)
                    {
                        slaughterTestPhase = 2;
                        try
                        {
                            BlockAnimal[] all = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
                            int sameSpecies = 0;
                            for (int i = 0; i < all.Length; i++)
                            {
                                BlockAnimal a = all[i];
                                if (a == null) continue;
                                AnimalSO so = AnimalLayout.GetAnimalSo(a);
                                if (so != null && so.id == slaughterSpecies) sameSpecies++;
                            }
                            ProbeHooks.Log.LogInfo("[SlaughterTest] done animals=" + all.Length + " (was " + slaughterBefore
                                + ") sameSpecies=" + sameSpecies + " " + DescribeWorkerInventories());
                        }
                        catch (Exception e) { ProbeHooks.Log.LogError("[SlaughterTest] check failed: " + e); }
                    }
                }
            }
            // Disables workers after 18 s, logs their positions and speeds after 25 s and then
            // re-enables them, and logs again after 34 s. Each change is saved right away.
            if (Environment.GetEnvironmentVariable("OMA_WORKTOGGLE") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (workTogglePhase == 0 && Time.unscaledTime > 18f)
                {
                    workTogglePhase = 1;
                    AutomationStore.Config.workersEnabled = false;
                    AutomationStore.Save();
                    ProbeHooks.Log.LogInfo("[WorkToggle] workersEnabled=false workers=" + DescribeWorkers());
                }
                else if (workTogglePhase == 1 && Time.unscaledTime > 25f)
                {
                    workTogglePhase = 2;
                    ProbeHooks.Log.LogInfo("[WorkToggle] while OFF workers=" + DescribeWorkers());
                    AutomationStore.Config.workersEnabled = true;
                    AutomationStore.Save();
                    ProbeHooks.Log.LogInfo("[WorkToggle] workersEnabled=true");
                }
                else if (workTogglePhase == 2 && Time.unscaledTime > 34f)
                {
                    workTogglePhase = 3;
                    ProbeHooks.Log.LogInfo("[WorkToggle] after ON workers=" + DescribeWorkers());
                }
            }
            if (!lowCoinsDone && Environment.GetEnvironmentVariable("OMA_LOWCOINS") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 44f)
            {
                lowCoinsDone = true;
                try
                {
                    GameManager gm = GameManager.Instance;
                    if (gm != null)
                    {
                        int now = ModEmployees.GetCoins(gm);
                        // Subtracts the current balance, so coins end at 0 whatever they were.
                        gm.IncrementCoinsServer(-now, TransactionType.Other, "lowcoins test");
                        ProbeHooks.Log.LogInfo("[LowCoins] coins " + now + " -> 0");
                    }
                }
                catch (Exception e) { ProbeHooks.Log.LogError("[LowCoins] failed: " + e); }
            }
            // Shares vendorDone with the vendor block below, so when both switches are set only
            // StoresLog runs.
            if (!vendorDone && Environment.GetEnvironmentVariable("OMA_STORES") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                vendorDone = true;
                try { ProbeHooks.StoresLog(); } catch (Exception e) { ProbeHooks.Log.LogError("[Stores] failed: " + e); }
            }
            if (!vendorDone && Environment.GetEnvironmentVariable("OMA_VENDOR") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                vendorDone = true;
                try { ProbeHooks.VendorLog(); } catch (Exception e) { ProbeHooks.Log.LogError("[Vendor] failed: " + e); }
            }
            if (!chestTestDone && Environment.GetEnvironmentVariable("OMA_CHESTTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 20f)
            {
                chestTestDone = true;
                try { ChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[ChestTest] failed: " + e); }
            }
            // Wheel test: setup after 20 s, finish 1.5 s later measured from setup.
            if (Environment.GetEnvironmentVariable("OMA_WHEELTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (wheelTestPhase == 0 && Time.unscaledTime > 20f)
                {
                    wheelTestPhase = 1;
                    wheelTestTimer = Time.unscaledTime;
                    try { WheelTestSetup(); } catch (Exception e) { ProbeHooks.Log.LogError("[WheelTest] setup failed: " + e); }
                }
                else if (wheelTestPhase == 1 && Time.unscaledTime > wheelTestTimer + 1.5f)
                {
                    wheelTestPhase = 2;
                    try { WheelTestFinish(); } catch (Exception e) { ProbeHooks.Log.LogError("[WheelTest] finish failed: " + e); }
                }
            }
            // Worker chest test: setup after 20 s, finish 10 s after setup returns. The original
            // destination is then written back.
            if (Environment.GetEnvironmentVariable("OMA_WORKERCHESTTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (workerChestPhase == 0 && Time.unscaledTime > 20f)
                {
                    workerChestPhase = 1;
                    try { SetupWorkerChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[WorkerChestTest] setup failed: " + e); }
                    workerChestTimer = Time.unscaledTime;
                }
                else if (workerChestPhase == 1 && Time.unscaledTime > workerChestTimer + 10f)
                {
                    workerChestPhase = 2;
                    try { FinishWorkerChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[WorkerChestTest] finish failed: " + e); }
                    if (workerChestTestOriginalDest >= 0) AutomationStore.Config.destination = workerChestTestOriginalDest;
                }
            }
            if (!boxedTestDone && Environment.GetEnvironmentVariable("OMA_BOXEDTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 20f)
            {
                boxedTestDone = true;
                try { BoxedChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[BoxedTest] failed: " + e); }
            }
            // Setup after 20 s; the finish runs once, 16 s after setup.
            if (Environment.GetEnvironmentVariable("OMA_RESTOCKCHESTTEST") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (!restockChestTestDone && Time.unscaledTime > 20f)
                {
                    restockChestTestDone = true;
                    try { SetupRestockChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[RestockChestTest] setup failed: " + e); }
                    restockChestTestStart = Time.unscaledTime;
                }
                else if (restockChestTestDone && restockChestTestStart > 0f && restockChestTestFinishLogged == 0 && Time.unscaledTime > restockChestTestStart + 16f)
                {
                    restockChestTestFinishLogged = 1;
                    try { FinishRestockChestTest(); } catch (Exception e) { ProbeHooks.Log.LogError("[RestockChestTest] finish failed: " + e); }
                }
            }
            if (!chestCheckDone && Environment.GetEnvironmentVariable("OMA_CHESTCHECK") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam" && Time.unscaledTime > 16f)
            {
                chestCheckDone = true;
                try { ChestCheck(); } catch (Exception e) { ProbeHooks.Log.LogError("[ChestCheck] failed: " + e); }
            }
            // Camera at fixed world coordinates for a view of a fixed spot. A screenshot is taken
            // after 19 s and the camera is destroyed after 21 s.
            if (Environment.GetEnvironmentVariable("OMA_CHESTVIEW") == "1"
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (chestViewPhase == 0 && Time.unscaledTime > 16f)
                {
                    chestViewPhase = 1;
                    chestShotCam = CreateShotCam(new Vector3(44.5f, 2.6f, 148.6f), new Vector3(46.5f, 1.5f, 145f), 42);
                    ProbeHooks.Log.LogInfo("[ChestView] camera created");
                }
                else if (chestViewPhase == 1 && Time.unscaledTime > 19f)
                {
                    chestViewPhase = 2;
                    string path = System.IO.Path.Combine(Application.persistentDataPath, "chest_view_store.png");
                    ScreenCapture.CaptureScreenshot(path);
                    ProbeHooks.Log.LogInfo("[ChestView] saved " + path);
                }
                else if (chestViewPhase == 2 && Time.unscaledTime > 21f)
                {
                    chestViewPhase = 3;
                    if (chestShotCam != null) Destroy(chestShotCam);
                }
            }
            // Runs only after ChestTest has placed a chest. The camera sits 0.4 m along x, 1.55 m
            // up and 2.5 m along z from the chest and looks at a point 0.9 m above it. It captures
            // after 25 s and removes the camera after 27 s.
            if (Environment.GetEnvironmentVariable("OMA_CHESTICONSHOT") == "1"
                && chestTestDone && chestShotTarget != null
                && cur != "MainMenu" && cur != "PreStartup" && cur != "StartupSteam")
            {
                if (chestIconShotPhase == 0 && Time.unscaledTime > 22f)
                {
                    chestIconShotPhase = 1;
                    Vector3 p = chestShotTarget.transform.position;
                    chestShotCam = CreateShotCam(p + new Vector3(0.4f, 1.55f, 2.5f), p + new Vector3(0f, 0.9f, 0f), 42);
                    ProbeHooks.Log.LogInfo("[ChestView] icon camera created at " + p);
                }
                else if (chestIconShotPhase == 1 && Time.unscaledTime > 25f)
                {
                    chestIconShotPhase = 2;
                    string path = System.IO.Path.Combine(Application.persistentDataPath, "chest_icon_view.png");
                    ScreenCapture.CaptureScreenshot(path);
                    ProbeHooks.Log.LogInfo("[ChestView] icon saved " + path);
                }
                else if (chestIconShotPhase == 2 && Time.unscaledTime > 27f)
                {
                    chestIconShotPhase = 3;
                    if (chestShotCam != null) Destroy(chestShotCam);
                }
            }
            // On the main menu after 1.5 s, switches the locale to the OMA_LANG code, trimmed and
            // matched case-insensitively. This runs once, even when no locale matches.
            string forced = Environment.GetEnvironmentVariable("OMA_LANG");
            if (!localeEnvDone && !string.IsNullOrEmpty(forced)
                && SceneManager.GetActiveScene().name == "MainMenu" && Time.unscaledTime > 1.5f)
            {
                localeEnvDone = true;
                try
                {
                    List<Locale> locales = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.Locales;
                    StringBuilder avail = new StringBuilder();
                    for (int i = 0; i < locales.Count; i++) { if (i > 0) avail.Append(","); avail.Append(locales[i].Identifier.Code); }
                    ProbeHooks.Log.LogInfo("[Auto] available locales=[" + avail + "] want=" + forced);
                    for (int i = 0; i < locales.Count; i++)
                    {
                        if (string.Equals(locales[i].Identifier.Code, forced.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = locales[i];
                            ProbeHooks.Log.LogInfo("[Auto] selected locale=" + locales[i].Identifier.Code);
                            break;
                        }
                    }
                }
                catch (Exception e) { ProbeHooks.Log.LogError("[Auto] locale switch failed: " + e); }
            }
            // On the main menu after 3 s, starts the slot from OMA_SLOT (default slot1). It
            // prefers MainMenu.StartSlot, and otherwise sets the slot and loads the first map's
            // scene.
            if (!autoStartDone && Environment.GetEnvironmentVariable("OMA_AUTOSTART") == "1")
            {
                if (SceneManager.GetActiveScene().name == "MainMenu" && Time.unscaledTime > 3f)
                {
                    autoStartDone = true;
                    try
                    {
                        MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
                        // This return leaves Update, but this is the last block, so no other
                        // scenario is skipped.
                        if (menu == null) { ProbeHooks.Log.LogError("[Auto] no MainMenu"); return; }
                        string slot = Environment.GetEnvironmentVariable("OMA_SLOT");
                        if (string.IsNullOrEmpty(slot)) slot = "slot1";
                        SaveManager sm = SaveManager.Instance;
                        MethodInfo mStart = typeof(MainMenu).GetMethod("StartSlot",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        // hasSave is only logged; the slot is started either way.
                        bool hasSave = sm != null && sm.HasSaveFile(slot);
                        ProbeHooks.Log.LogInfo("[Auto] StartSlot slot=" + slot + " invoker=" + (mStart != null) + " hasSave=" + hasSave);
                        if (mStart != null)
                        {
                            mStart.Invoke(menu, new object[] { slot });
                        }
                        else
                        {
                            // No StartSlot: load the first map's scene directly.
                            FieldInfo fMaps = typeof(MainMenu).GetField("maps",
                                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            System.Collections.IList maps = fMaps != null ? fMaps.GetValue(menu) as System.Collections.IList : null;
                            string sceneName = null;
                            if (maps != null && maps.Count > 0)
                            {
                                // Reads sceneName from the first entry of the menu's maps list
                                // through reflection. The slot is set before loading, and with no
                                // scene name only an error is logged.
                                object m0 = maps[0];
                                FieldInfo fScene = m0.GetType().GetField("sceneName",
                                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                                sceneName = fScene != null ? fScene.GetValue(m0) as string : null;
                            }
                            SaveManager.Instance.SetCurrentSlot(slot);
                            if (!string.IsNullOrEmpty(sceneName))
                            {
                                MethodInfo mLoad = typeof(MainMenu).GetMethod("LoadSceneAsync",
                                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                                ProbeHooks.Log.LogInfo("[Auto] LoadSceneAsync(" + sceneName + ") invoker=" + (mLoad != null));
                                mLoad?.Invoke(menu, new object[] { sceneName });
                            }
                            else { ProbeHooks.Log.LogError("[Auto] no sceneName"); }
                        }
                    }
                    catch (Exception e) { ProbeHooks.Log.LogError("[Auto] failed: " + e); }
                }
            }
        }

        /// <summary>
        /// Handles at most one debug key per frame. Branches are checked in the order F6, F9, F11,
        /// F12, F10 and each earlier one returns, so when two keys go down in the same frame only
        /// the first in that order acts.
        /// </summary>
        private void HandleKeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // F6 adds 10000 coins, but only on the server. On a client the key is consumed with no
            // effect.
            if (kb.f6Key.wasPressedThisFrame)
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.IsServer)
                {
                    gm.IncrementCoinsServer(10000, TransactionType.Other, "other");
                }
                return;
            }
            if (kb.f9Key.wasPressedThisFrame)
            {
                ProbeHooks.TickLog();
                return;
            }
            if (kb.f11Key.wasPressedThisFrame)
            {
                // Passes three literal label candidates to TryClickLocalized.
                ProbeHooks.TryClickLocalized("開始", "开始", "Start");
                return;
            }
            if (kb.f12Key.wasPressedThisFrame)
            {
                // F12 calls PlaySolo directly when a MainMenu exists, and otherwise only logs.
                MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
                if (menu != null)
                {
                    ProbeHooks.Log.LogInfo("[Probe] calling MainMenu.PlaySolo()");
                    menu.PlaySolo();
                    return;
                }
                ProbeHooks.Log.LogInfo("[Probe] MainMenu not found for F12");
                return;
            }
            if (kb.f10Key.wasPressedThisFrame)
            {
                // StartSlot is invoked on slot1 only if found. A throw from the invoked method is
                // caught and logged.
                MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
                if (menu != null)
                {
                    MethodInfo mStart = typeof(MainMenu).GetMethod("StartSlot",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    ProbeHooks.Log.LogInfo("[Probe] invoking MainMenu.StartSlot(slot1), method=" + (mStart != null));
                    try { mStart?.Invoke(menu, new object[] { "slot1" }); }
                    catch (Exception e) { ProbeHooks.Log.LogError("[Probe] StartSlot threw: " + e); }
                }
            }
        }

        // Ground point under the given position (raycast from 5 m above).
        private static Vector3 GroundUnder(Vector3 around)
        {
            // Casts from 5 m above the point for 14 m, so it finds ground from 5 m above to 9 m
            // below it, ignoring triggers. With no hit, the input point is returned unchanged.
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(around.x, around.y + 5f, around.z), Vector3.down, out hit, 14f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point;
            return around;
        }
        /// <summary>
        /// Writes a non-public instance NetworkVariable&lt;int&gt; field by name. A missing field
        /// logs a warning; a field of another type is ignored silently.
        /// </summary>
        private static void SetNvInt(object obj, string field, int value)
        {
            if (obj == null) return;
            FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null) { ProbeHooks.Log.LogWarning("[Test] missing field " + field + " on " + obj.GetType().Name); return; }
            Unity.Netcode.NetworkVariable<int> nv = f.GetValue(obj) as Unity.Netcode.NetworkVariable<int>;
            if (nv != null) nv.Value = value;
        }
        /// <summary>
        /// Reads a non-public instance NetworkVariable&lt;int&gt;, returning -999 when the object,
        /// field or type does not match, so logs can tell a failed read from a real 0.
        /// </summary>
        private static int GetNvInt(object obj, string field)
        {
            if (obj == null) return -999;
            FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            Unity.Netcode.NetworkVariable<int> nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<int> : null;
            return nv == null ? -999 : nv.Value;
        }
        /// <summary>
        /// Bool counterpart of SetNvInt, with the same warning on a missing field and the same
        /// silent skip on a type mismatch.
        /// </summary>
        private static void SetNvBool(object obj, string field, bool value)
        {
            if (obj == null) return;
            FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null) { ProbeHooks.Log.LogWarning("[Test] missing field " + field + " on " + obj.GetType().Name); return; }
            Unity.Netcode.NetworkVariable<bool> nv = f.GetValue(obj) as Unity.Netcode.NetworkVariable<bool>;
            if (nv != null) nv.Value = value;
        }
        /// <summary>
        /// Returns false both for a failed lookup and for a false value, so it cannot tell the two
        /// apart.
        /// </summary>
        private static bool GetNvBool(object obj, string field)
        {
            if (obj == null) return false;
            FieldInfo f = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            Unity.Netcode.NetworkVariable<bool> nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<bool> : null;
            return nv != null && nv.Value;
        }
        /// <summary>
        /// Instantiates the tree prefab at pos under a fixed name. BlockTree and NetworkObject are
        /// taken from the root, or else from the first child, including inactive ones, and the
        /// object is spawned if it is not spawned yet. Returns null when the definition or prefab
        /// is missing, or when no BlockTree is found.
        /// </summary>
        private static BlockTree SpawnTestTree(TreeSO so, Vector3 pos, string name)
        {
            if (so == null || so.prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(so.prefab, pos, Quaternion.identity);
            go.name = name;
            BlockTree bt = go.GetComponent<BlockTree>();
            if (bt == null) bt = go.GetComponentInChildren<BlockTree>(true);
            Unity.Netcode.NetworkObject no = go.GetComponent<Unity.Netcode.NetworkObject>();
            if (no == null) no = go.GetComponentInChildren<Unity.Netcode.NetworkObject>(true);
            if (no != null && !no.IsSpawned) no.Spawn(false);
            ProbeHooks.Log.LogInfo("[OrchardTest] spawn tree " + name + " at " + pos + " block=" + (bt != null) + " net=" + (no != null));
            return bt;
        }
        /// <summary>
        /// Same instantiate, name, find and spawn sequence as SpawnTestTree, returning the
        /// BlockBeeHive.
        /// </summary>
        private static BlockBeeHive SpawnTestHive(BlockSO so, Vector3 pos, string name)
        {
            if (so == null || so.prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(so.prefab, pos, Quaternion.identity);
            go.name = name;
            BlockBeeHive bh = go.GetComponent<BlockBeeHive>();
            if (bh == null) bh = go.GetComponentInChildren<BlockBeeHive>(true);
            Unity.Netcode.NetworkObject no = go.GetComponent<Unity.Netcode.NetworkObject>();
            if (no == null) no = go.GetComponentInChildren<Unity.Netcode.NetworkObject>(true);
            if (no != null && !no.IsSpawned) no.Spawn(false);
            ProbeHooks.Log.LogInfo("[OrchardTest] spawn hive " + name + " at " + pos + " block=" + (bh != null) + " net=" + (no != null));
            return bh;
        }
        /// <summary>
        /// Same spawn sequence, then loads the trap. harvestCount is set to maxHarvest when
        /// finalHarvest is true and to 0 otherwise, and the non-public currentFish variable is set
        /// to fishId. Both writes happen after Spawn.
        /// </summary>
        private static BlockFishTrap SpawnTestFishTrap(BlockSO so, Vector3 pos, string name, bool finalHarvest, long fishId)
        {
            if (so == null || so.prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(so.prefab, pos, Quaternion.identity);
            go.name = name;
            BlockFishTrap bt = go.GetComponent<BlockFishTrap>();
            if (bt == null) bt = go.GetComponentInChildren<BlockFishTrap>(true);
            Unity.Netcode.NetworkObject no = go.GetComponent<Unity.Netcode.NetworkObject>();
            if (no == null) no = go.GetComponentInChildren<Unity.Netcode.NetworkObject>(true);
            if (no != null && !no.IsSpawned) no.Spawn(false);
            if (bt != null)
            {
                bt.harvestCount.Value = finalHarvest ? bt.maxHarvest : 0;
                FieldInfo fCurrent = typeof(BlockFishTrap).GetField("currentFish", BindingFlags.Instance | BindingFlags.NonPublic);
                Unity.Netcode.NetworkVariable<long> cur = fCurrent != null ? fCurrent.GetValue(bt) as Unity.Netcode.NetworkVariable<long> : null;
                if (cur != null) cur.Value = fishId;
            }
            ProbeHooks.Log.LogInfo("[FishTest] spawn trap " + name + " at " + pos + " block=" + (bt != null) + " net=" + (no != null)
                + " max=" + (bt != null ? bt.maxHarvest : -1) + " final=" + finalHarvest + " fish=" + fishId);
            return bt;
        }
        private string DescribeFisherTest()
        {
            StringBuilder sb = new StringBuilder();
            GameManager gm = GameManager.Instance;
            int coins = gm != null ? ModEmployees.GetCoins(gm) : -1;
            // The delta is reported only when fisherCoinsBefore is positive, and is 0 otherwise.
            // For example, 1200 coins before and 1350 now gives 150.
            sb.Append("coins=").Append(coins).Append(" delta=").Append(fisherCoinsBefore > 0 ? coins - fisherCoinsBefore : 0);
            BlockFishTrap[] traps = UnityEngine.Object.FindObjectsOfType<BlockFishTrap>();
            sb.Append(" traps=").Append(traps.Length).Append(" near={");
            FieldInfo fCur = typeof(BlockFishTrap).GetField("currentFish", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < traps.Length; i++)
            {
                BlockFishTrap t = traps[i];
                if (t == null) continue;
                // Only traps within 15 m of fisherHome are detailed, but the traps count includes
                // every trap in the scene.
                if (Vector3.Distance(t.transform.position, fisherHome) > 15f) continue;
                long cf = -1;
                Unity.Netcode.NetworkVariable<long> nv = fCur != null ? fCur.GetValue(t) as Unity.Netcode.NetworkVariable<long> : null;
                if (nv != null) cf = nv.Value;
                sb.Append("[").Append(t.name).Append("@(").Append(t.transform.position.x.ToString("F1")).Append(",")
                    .Append(t.transform.position.y.ToString("F1")).Append(",").Append(t.transform.position.z.ToString("F1"))
                    .Append(") harvest=").Append(t.harvestCount.Value).Append("/").Append(t.maxHarvest).Append(" fish=").Append(cf).Append("] ");
            }
            sb.Append("} workers=").Append(DescribeWorkerInventories());
            return sb.ToString();
        }
        /// <summary>
        /// Reads a worker's non-public _inventory and returns its summary. Returns "?" for a null
        /// worker and "null" when the field is missing or empty.
        /// </summary>
        private static string WorkerInv(ModWorker w)
        {
            if (w == null) return "?";
            FieldInfo fInv = typeof(ModWorker).GetField("_inventory", BindingFlags.Instance | BindingFlags.NonPublic);
            WorkerInventory inv = fInv != null ? fInv.GetValue(w) as WorkerInventory : null;
            if (inv == null) return "null";
            return inv.Summary();
        }
        /// <summary>
        /// One entry per ModWorker giving its title (or object name), inventory summary and x/z
        /// position, joined with semicolons. It is the empty string when there are no workers.
        /// </summary>
        private static string DescribeWorkerInventories()
        {
            ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < workers.Length; i++)
            {
                ModWorker w = workers[i];
                if (w == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(w.EmployeeSO != null ? w.EmployeeSO.title : w.name).Append(" inv=").Append(WorkerInv(w))
                    .Append(" @(").Append(w.transform.position.x.ToString("F1")).Append(",").Append(w.transform.position.z.ToString("F1")).Append(")");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reports tree A's day, remaining harvest and watered flag, tree B's day and watered flag,
        /// and the hive's bee flag and day, followed by all worker inventories. Parts whose object
        /// was never spawned are left out.
        /// </summary>
        private string DescribeOrchardTest()
        {
            StringBuilder sb = new StringBuilder();
            FieldInfo fDay = typeof(BlockTree).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo fTot = typeof(BlockTree).GetField("currentTotalHarvestAmount", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo fWat = typeof(BlockTree).GetField("isWatered", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo fHas = typeof(BlockBeeHive).GetField("hasBee", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo fHiveDay = typeof(BlockBeeHive).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (orchardTreeA != null)
            {
                Unity.Netcode.NetworkVariable<int> d = fDay.GetValue(orchardTreeA) as Unity.Netcode.NetworkVariable<int>;
                Unity.Netcode.NetworkVariable<int> t = fTot.GetValue(orchardTreeA) as Unity.Netcode.NetworkVariable<int>;
                Unity.Netcode.NetworkVariable<bool> w = fWat.GetValue(orchardTreeA) as Unity.Netcode.NetworkVariable<bool>;
                sb.Append("treeA(day=").Append(d != null ? d.Value : -1).Append(",total=").Append(t != null ? t.Value : -1).Append(",watered=").Append(w != null && w.Value).Append(") ");
            }
            if (orchardTreeB != null)
            {
                Unity.Netcode.NetworkVariable<int> d = fDay.GetValue(orchardTreeB) as Unity.Netcode.NetworkVariable<int>;
                Unity.Netcode.NetworkVariable<bool> w = fWat.GetValue(orchardTreeB) as Unity.Netcode.NetworkVariable<bool>;
                sb.Append("treeB(day=").Append(d != null ? d.Value : -1).Append(",watered=").Append(w != null && w.Value).Append(") ");
            }
            if (orchardHive != null)
            {
                Unity.Netcode.NetworkVariable<bool> h = fHas.GetValue(orchardHive) as Unity.Netcode.NetworkVariable<bool>;
                Unity.Netcode.NetworkVariable<int> d = fHiveDay.GetValue(orchardHive) as Unity.Netcode.NetworkVariable<int>;
                sb.Append("hive(hasBee=").Append(h != null && h.Value).Append(",day=").Append(d != null ? d.Value : -1).Append(") ");
            }
            sb.Append("workers=").Append(DescribeWorkerInventories());
            return sb.ToString();
        }
    }
}
