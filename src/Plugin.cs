/*
 * Hooks the game through Harmony patches that mostly forward to the mod's helper classes. Menu and
 * game-manager startup inject the modded employees, and world load and save drive the mod's own
 * save data and storage-chest state. Sleep and next-day clear worker backpacks, and missing
 * workers are then spawned after active employees are checked. Block-chest and restocker hooks let
 * the storage chest act as a restock source. Most hooks wrap their call in try/catch, and prefixes
 * that fail return true so the original game method still runs. Load sets
 * ModWorkerSpawner.SuppressChargeOnce, which stays set until CheckActiveEmployees finishes and
 * clears it in a finally block.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace OldMarketAutomation
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(MainMenu), "Start")]
        [HarmonyPostfix]
        static void MainMenuStartPostfix()
        {
            // The compatibility check runs both here and in GameManager.Awake, so it happens
            // whichever of the two runs first.
            PatchApplier.EnsureBrcCompat();
            ProbeHooks.Log.LogInfo("[Trace] MainMenu.Start executed");
        }

        [HarmonyPatch(typeof(MainMenu), "Update")]
        [HarmonyPostfix]
        static void MainMenuUpdatePostfix() { MainMenuTrace.Tick(); }

        [HarmonyPatch(typeof(GameManager), "Awake")]
        [HarmonyPostfix]
        static void GameManagerAwakePostfix()
        {
            // EnsureInjected is also called from world load, the employee panel refresh and the
            // client visual setup, so the modded employee entries are in place whichever hook runs
            // first.
            PatchApplier.EnsureBrcCompat();
            ModEmployees.EnsureInjected();
        }

        [HarmonyPatch(typeof(GameManager), "LoadWorldServer")]
        [HarmonyPrefix]
        static void LoadWorldServerPrefix()
        {
            // Order matters: employees are injected and the chest registered before the original
            // load reads save data, and a failure in chest registration is swallowed so the world
            // still loads.
            ModEmployees.EnsureInjected();
            ModStorageChest.OnWorldLoadStarted();
            try { ModStorageChest.EnsureRegistered(); } catch { }
            // The previous world's areas go, so this world's are built on first use.
            AutomationStore.InvalidateAreas();
            // Do not charge here — GetSave() runs over and over. Only once at a fresh day start.
            ModWorkerSpawner.SuppressChargeOnce = true;
        }

        [HarmonyPatch(typeof(GameManager), "LoadWorldServer")]
        [HarmonyPostfix]
        static void LoadWorldServerPostfix()
        {
            // Runs after the load completes, so the mod's save data and chest state are restored
            // on top of the vanilla world.
            ModSave.OnWorldLoaded();
            ModStorageChest.OnWorldLoaded();
        }

        [HarmonyPatch(typeof(SaveManager), "SaveGame")]
        [HarmonyPostfix]
        static void SaveGamePostfix(bool __result)
        {
            // __result is the value SaveGame returned, so mod data is written only when the
            // vanilla save reported success.
            if (__result) ModSave.OnGameSaved();
        }

        // Hourly backpacks reset "before sleep" — must run before NextDayServer so restockers see empty bags.
        [HarmonyPatch(typeof(GameManager), "SleepServerRpc")]
        [HarmonyPrefix]
        static void SleepServerRpcPrefix()
        {
            try
            {
                // ClearAllInventories returns how many backpacks it emptied; a count of zero logs
                // nothing, and an exception is logged as a warning instead of interrupting sleep.
                int cleared = ModWorker.ClearAllInventories("day end");
                if (cleared > 0)
                    Plugin.Log.LogInfo($"[Day] cleared {cleared} worker backpack(s) before sleep");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Day] clear before sleep failed: {ex}");
            }
        }

        // Next day may rerun work loops — a second pass clears leftovers (e.g. restocker re-pick).
        [HarmonyPatch(typeof(GameManager), "NextDayServer")]
        [HarmonyPrefix]
        static void NextDayServerPrefix()
        {
            try
            {
                // Same pattern as the sleep hook, with a different reason tag passed to the clear
                // call.
                int cleared = ModWorker.ClearAllInventories("day start");
                if (cleared > 0)
                    Plugin.Log.LogInfo($"[Day] cleared {cleared} worker backpack(s) at day start");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Day] clear at day start failed: {ex}");
            }
        }

        // Runs in NextDayServer after CheckActiveEmployees — spawn workers once here (not in JSON load),
        // otherwise logic toggle + NextDayServerClientRpc deactivates the bot (not in employeeActives).
        [HarmonyPatch(typeof(GameManager), "CheckActiveEmployees")]
        [HarmonyPostfix]
        static void CheckActiveEmployeesPostfix(GameManager __instance)
        {
            // The finally block resets the flag set in the load prefix even when spawning throws,
            // so an exception still propagates but the charge is not left suppressed for later
            // calls.
            try { ModWorkerSpawner.SpawnMissing(__instance); }
            finally { ModWorkerSpawner.SuppressChargeOnce = false; }
        }

        [HarmonyPatch(typeof(UIManager), "UpdateEmployeePanel")]
        [HarmonyPrefix]
        static void UpdateEmployeePanelPrefix()
        {
            // The prefix makes sure modded entries exist before the panel is built, and the
            // postfix below then adjusts the buttons the panel created.
            ModEmployees.EnsureInjected();
        }

        [HarmonyPatch(typeof(UIManager), "UpdateEmployeePanel")]
        [HarmonyPostfix]
        static void UpdateEmployeePanelPostfix(UIManager __instance)
        {
            FixEmployeePanel(__instance);
        }

        [HarmonyPatch(typeof(EmployeeSO), "GetLocalizedName")]
        [HarmonyPostfix]
        static void GetLocalizedNamePostfix(EmployeeSO __instance, ref string __result)
        {
            // Return raw title. BRC-loc breaks on modded ids (request by key).
            if (ModEmployees.IsMod(__instance))
                __result = __instance.title;
        }

        static void UpdateItemDatabasePostfix()
        {
            // Registers the chest again each time this runs after an item database update; errors
            // are ignored.
            try { ModStorageChest.EnsureRegistered(); } catch { }
        }

        static void GetItemLocalizedNamePostfix(ItemSO __instance, ref string __result)
        {
            // Replaces the display name only for the chest's item asset, reading it from the mod's
            // localization key.
            try { if (ModStorageChest.IsStorageChestSO(__instance)) __result = ModLoc.T("storage_chest.name"); }
            catch { }
        }

        static bool BlockChestCanInteractPrefix(BlockChest __instance, ref bool __result)
        {
            // As a Harmony prefix, returning false skips the original CanInteract and uses
            // __result; non-chest blocks, or a thrown error, return true and keep the vanilla
            // behavior.
            try
            {
                if (!ModStorageChest.IsStorageChestInstance(__instance)) return true;
                __result = ModStorageChest.CanInteractStorage(__instance);
                return false;
            }
            catch { return true; }
        }

        static void BlockChestLoadBlockServerPostfix(BlockChest __instance, BlockData data)
        {
            // These lifecycle postfixes keep the mod's chest tracking in step with block load,
            // network despawn and resource updates, and their errors are swallowed.
            try { ModStorageChest.OnBlockChestLoaded(__instance, data); } catch { }
        }

        static void BlockChestOnNetworkDespawnPostfix(BlockChest __instance)
        {
            try { ModStorageChest.OnChestDespawned(__instance); } catch { }
        }

        static void BlockChestUpdateResourcePostfix(BlockChest __instance)
        {
            try { ModStorageChest.OnChestResourceUpdated(__instance); }
            catch { }
        }

        static bool BlockChestPlaceItemServerRpcPrefix(BlockChest __instance, ServerRpcParams serverRpcParams)
        {
            try
            {
                // ValidateStoragePlace decides whether the vanilla place RPC runs; an exception
                // falls back to running it.
                bool run = ModStorageChest.ValidateStoragePlace(__instance, serverRpcParams);
                // !run: deposit is done (storage) or rejected — do not run vanilla shelf logic.
                return run;
            }
            catch { return true; }
        }

        // SetPosition path: TryTakeItemFromBlock reads interactFunction then executes it.
        static bool BlockChestInteractPrefix(BlockChest __instance)
        {
            try { return ModStorageChest.InteractStorage(__instance); }
            catch { return true; }
        }

        static bool BlockChestTakeItemServerRpcPrefix(BlockChest __instance, ServerRpcParams serverRpcParams)
        {
            try
            {
                bool run = ModStorageChest.HandleTakeStorage(__instance, serverRpcParams);
                // !run: take from bag is done (or rejected) — do not run vanilla pull.
                return run;
            }
            catch { return true; }
        }

        static bool PlaceBlockServerRpcPrefix(long itemId, Vector3 position, Quaternion rotation, int dayCounter)
        {
            // TryPlaceChestServer returns true when it places the chest itself, and that result is
            // inverted so the vanilla PlaceBlockServerRpc is skipped; otherwise, or on error, the
            // original placement runs.
            try { return !ModStorageChest.TryPlaceChestServer(itemId, position, rotation); }
            catch { return true; }
        }

        static bool RestockerWaitOnUpdatePrefix(RestockerWait __instance)
        {
            // Each restocker hook hands control to RestockerChestSource and uses its bool result
            // directly as the run-original flag; on error the vanilla AI step runs.
            try { return RestockerChestSource.WaitOnUpdate(__instance); }
            catch { return true; }
        }

        static bool RestockerTakeSourceOnUpdatePrefix(RestockerTakeSource __instance)
        {
            try { return RestockerChestSource.TakeSourceOnUpdate(__instance); }
            catch { return true; }
        }

        static bool RestockerControllerTakeSourcePrefix(RestockerController __instance)
        {
            try { return RestockerChestSource.TakeSource(__instance); }
            catch { return true; }
        }

        static void RestockerControllerClearItemsPrefix(RestockerController __instance)
        {
            // ClearItems and OnDespawn return nothing, so these two hooks only add chest-source
            // cleanup and cannot stop the original.
            try { RestockerChestSource.ClearItems(__instance); }
            catch { }
        }

        static void RestockerControllerDespawnPostfix(RestockerController __instance)
        {
            try { RestockerChestSource.OnDespawn(__instance); }
            catch { }
        }

        /// <summary>
        /// Resolved once by reflection; it is null if the non-public field is not found, and the
        /// prefix below then does nothing.
        /// </summary>
        static readonly FieldInfo RestockerEmployeeIdField = typeof(RestockerController)
            .GetField("employeeId", BindingFlags.Instance | BindingFlags.NonPublic);

        // Client-side NetworkVariable callback does not run in a local / LAN session.
        // Invoke the original visual setup directly after employeeId is synced.
        static void RestockerControllerUpdateEmployeePrefix(RestockerController __instance)
        {
            try
            {
                if (__instance == null) return;
                var idVar = RestockerEmployeeIdField != null
                    ? RestockerEmployeeIdField.GetValue(__instance) as NetworkVariable<long> : null;
                if (idVar == null) return;
                long id = idVar.Value;
                // Only modded ids get the extra visuals; vanilla employees keep the normal setup.
                if (!ModEmployees.IsModId(id)) return;

                var gm = GameManager.Instance;
                if (gm == null) return;
                // Injection runs before the lookup so the modded entries can be found by id.
                ModEmployees.EnsureInjected();
                var so = gm.GetEmployeeById(id);
                if (so == null) return;

                // Donor models are attached before the mesh child for so.meshIndex is ensured;
                // collisions are then turned off, and an Animator, if present, plays at double
                // speed.
                ModEmployees.AttachDonorModels(__instance, so.meshIndex);
                ModEmployees.EnsureMeshChildAt(__instance, so.meshIndex);
                ModWorkerSpawner.DisableWorkerCollisions(__instance.gameObject);
                var anim = __instance.GetComponent<Animator>();
                if (anim != null)
                    anim.speed = 2f;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Employees] client visual patch failed: {ex.Message}");
            }
        }

        // Suppress only the notification (skip ClientRpc); add/subtract stock stays vanilla.
        static bool GameManagerShowNotificationClientRpcPrefix(string text, bool playAudio, float duration, bool isPurchase)
        {
            // SuppressNotice is a one-shot flag reset on first use, so only the next notification
            // goes through BroadcastNotice with the ClientRpc skipped; while the flag is off, the
            // ClientRpc runs normally.
            if (!ModSync.SuppressNotice) return true;
            ModSync.SuppressNotice = false;
            try { ModSync.BroadcastNotice(text, playAudio, duration, isPurchase); } catch { }
            return false;
        }

        static bool BrcSkipBlockChestPrefix(BlockChest __0, ref bool __result)
        {
            // For the storage chest this forces __result to true and skips the original; any other
            // block, or a null instance, runs the original unchanged. The original is static, so its
            // chest comes as the first argument; Harmony's __instance would always be null there.
            if (__0 == null || !ModStorageChest.IsStorageChestInstance(__0)) return true;
            __result = true;
            return false;
        }

        // Non-products only hide the price tag panel; products run the original method.
        static bool ItemUpdatePriceTagVisibilityPrefix(Item __instance)
        {
            try
            {
                // Null items and caught exceptions both return false, which skips the original;
                // for non-products the object hidden is the price tag's parent panel, not the tag
                // itself.
                if (__instance == null) return false;
                if (__instance.itemSO is ProductSO) return true;
                if (__instance.priceTag != null)
                {
                    var panel = __instance.priceTag.transform.parent;
                    if (panel != null) panel.gameObject.SetActive(false);
                }
                return false;
            }
            catch { return false; }
        }

        private static void FixEmployeePanel(UIManager ui)
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null || ui == null || ui.listEmployees == null) return;
                var db = gm.employeeDatabase;
                if (db == null) return;

                // Button i in listEmployees is paired with database entry i, and the minimum of
                // both counts keeps the index in range, so 12 entries and 10 buttons check only
                // the first 10.
                int n = Mathf.Min(db.Count, ui.listEmployees.childCount);
                for (int i = 0; i < n; i++)
                {
                    var so = db[i];
                    if (!ModEmployees.IsMod(so)) continue;

                    var btn = ui.listEmployees.GetChild(i).GetComponent<ListButton>();
                    if (btn == null) continue;

                    if (btn.textSubtitle != null)
                    {
                        // Modded entries show their description as the subtitle, and their title
                        // is aligned top-left.
                        btn.textSubtitle.gameObject.SetActive(true);
                        btn.textSubtitle.text = so.desc;
                    }
                    if (btn.textTitle != null)
                        btn.textTitle.alignment = TextAlignmentOptions.TopLeft;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FixEmployeePanel failed: " + e);
            }
        }
    }

    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.oldmarket.automation";
        public const string PluginName = "Old Market Automation";
        public const string PluginVersion = "1.3.9";

        /// <summary>
        /// These statics are set in Awake so patches and helper classes can reach the plugin,
        /// logger and settings; they are null until Awake runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ModConfig Settings;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Settings = new ModConfig(Config);

            // A single Harmony instance keyed by the plugin Guid is used for all patches, and
            // probe hooks are installed after the patches are applied.
            var harmony = new Harmony(Guid);
            PatchApplier.ApplyAll(harmony);
            ProbeHooks.Install();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded. FeederId={ModEmployees.FeederId}, GrowerId={ModEmployees.GrowerId}");
        }
    }
}
