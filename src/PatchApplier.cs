/*
 * Installs the add-on's Harmony hooks on game methods, finding each target and each hook method in
 * Patches by name through reflection. Apply logs and skips a single hook when its target, prefix
 * or postfix is missing or patching throws, so one failure does not stop the rest. ApplyAll also
 * runs the chest add-on compatibility step. That step scans loaded assemblies for the add-on's
 * CheckoutPatch type and puts a prefix on two of its prefix methods. _brcCompatApplied records
 * success, so EnsureBrcCompat tries again only while nothing has been patched.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace OldMarketAutomation
{
    internal static class PatchApplier
    {
        /// <summary>
        /// A separate log source, so patch diagnostics appear under their own name.
        /// </summary>
        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("OMAProbe");

        /// <summary>BRC bypass prefixes already installed this session.</summary>
        private static bool _brcCompatApplied;

        /// <summary>
        /// The order of calls here does not set the order in which hooks run; within each target
        /// method, the priority values decide that.
        /// </summary>
        internal static void ApplyAll(Harmony harmony)
        {
            Apply(harmony, "MainMenu.Start", typeof(MainMenu), "Start", null, "MainMenuStartPostfix");
            Apply(harmony, "MainMenu.Update", typeof(MainMenu), "Update", null, "MainMenuUpdatePostfix");
            Apply(harmony, "GameManager.Awake", typeof(GameManager), "Awake", null, "GameManagerAwakePostfix");
            Apply(harmony, "GameManager.LoadWorldServer", typeof(GameManager), "LoadWorldServer", "LoadWorldServerPrefix", "LoadWorldServerPostfix");
            Apply(harmony, "GameManager.SleepServerRpc", typeof(GameManager), "SleepServerRpc", "SleepServerRpcPrefix", null);
            Apply(harmony, "GameManager.NextDayServer", typeof(GameManager), "NextDayServer", "NextDayServerPrefix", null);
            Apply(harmony, "SaveManager.SaveGame", typeof(SaveManager), "SaveGame", null, "SaveGamePostfix");
            Apply(harmony, "GameManager.CheckActiveEmployees", typeof(GameManager), "CheckActiveEmployees", null, "CheckActiveEmployeesPostfix");
            Apply(harmony, "UIManager.UpdateEmployeePanel", typeof(UIManager), "UpdateEmployeePanel", "UpdateEmployeePanelPrefix", "UpdateEmployeePanelPostfix");
            Apply(harmony, "EmployeeSO.GetLocalizedName", typeof(EmployeeSO), "GetLocalizedName", null, "GetLocalizedNamePostfix");
            Apply(harmony, "GameManager.UpdateItemDatabase", typeof(GameManager), "UpdateItemDatabase", null, "UpdateItemDatabasePostfix");
            Apply(harmony, "ItemSO.GetLocalizedName", typeof(ItemSO), "GetLocalizedName", null, "GetItemLocalizedNamePostfix");
            // The compat prefixes installed in PatchBrcMethod use the same value, 800.
            const int NativeChestWorkerPriority = 800;
            // Chest and worker hooks run ahead of normal-priority (400) patches.
            Apply(harmony, "BlockChest.CanInteract", typeof(BlockChest), "CanInteract", "BlockChestCanInteractPrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.LoadBlockServer", typeof(BlockChest), "LoadBlockServer", null, "BlockChestLoadBlockServerPostfix", priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.OnNetworkDespawn", typeof(BlockChest), "OnNetworkDespawn", null, "BlockChestOnNetworkDespawnPostfix", priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.UpdateResource", typeof(BlockChest), "UpdateResource", null, "BlockChestUpdateResourcePostfix", priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.PlaceItemServerRpc", typeof(BlockChest), "PlaceItemServerRpc", "BlockChestPlaceItemServerRpcPrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.Interact", typeof(BlockChest), "Interact", "BlockChestInteractPrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "BlockChest.TakeItemServerRpc", typeof(BlockChest), "TakeItemServerRpc", "BlockChestTakeItemServerRpcPrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "PlayerInventory.PlaceBlockServerRpc", typeof(PlayerInventory), "PlaceBlockServerRpc", "PlaceBlockServerRpcPrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "RestockerWait.OnUpdate", typeof(RestockerWait), "OnUpdate", "RestockerWaitOnUpdatePrefix", null);
            Apply(harmony, "RestockerTakeSource.OnUpdate", typeof(RestockerTakeSource), "OnUpdate", "RestockerTakeSourceOnUpdatePrefix", null);
            Apply(harmony, "RestockerController.TakeSource", typeof(RestockerController), "TakeSource", "RestockerControllerTakeSourcePrefix", null);
            Apply(harmony, "RestockerController.ClearItems", typeof(RestockerController), "ClearItems", "RestockerControllerClearItemsPrefix", null);
            Apply(harmony, "RestockerController.OnNetworkDespawn", typeof(RestockerController), "OnNetworkDespawn", null, "RestockerControllerDespawnPostfix");
            Apply(harmony, "RestockerController.UpdateEmployee", typeof(RestockerController), "UpdateEmployee", "RestockerControllerUpdateEmployeePrefix", null, priority: NativeChestWorkerPriority);
            Apply(harmony, "Item.UpdatePriceTagVisibility", typeof(Item), "UpdatePriceTagVisibility", "ItemUpdatePriceTagVisibilityPrefix", null, priority: NativeChestWorkerPriority);
            // Bypass BetterResourceChest checkout prefixes for storage chests.
            ApplyBrcCompat(harmony);
        }

        /// <summary>Applies the BetterResourceChest compat once, on its own Harmony instance.</summary>
        public static void EnsureBrcCompat()
        {
            // Set only after at least one compat prefix was installed, so if the chest add-on was
            // not loaded during ApplyAll, a later call can still find it.
            if (_brcCompatApplied)
            {
                return;
            }

            // A new instance with its own id, so these patches are registered under a different
            // owner than the main instance's.
            ApplyBrcCompat(new Harmony("OldMarketAutomation.BrcCompat"));
        }

        private static void ApplyBrcCompat(Harmony harmony)
        {
            try
            {
                int skipped = 0;
                // Only assemblies loaded at this moment are seen; one loaded later is found only
                // on a later call.
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    Type[] types;
                    try
                    {
                        // GetTypes can throw when an assembly's dependencies fail to load; such an
                        // assembly is skipped instead of ending the scan.
                        types = assemblies[a].GetTypes();
                    }
                    catch
                    {
                        continue;
                    }
                    for (int t = 0; t < types.Length; t++)
                    {
                        Type type = types[t];
                        // Matched by full name string, so there is no compile-time reference to
                        // the other add-on.
                        if (type == null || type.FullName != "BetterResourceChest.Patches.CheckoutPatch")
                        {
                            continue;
                        }
                        // Each installed prefix adds 1, so a matching type adds 0 to 2; with both
                        // methods found, skipped becomes 2.
                        skipped += PatchBrcMethod(harmony, type, "Interact_Prefix", "BrcSkipBlockChestPrefix");
                        skipped += PatchBrcMethod(harmony, type, "PlaceItemServerRpc_Prefix", "BrcSkipBlockChestPrefix");
                    }
                }
                // With zero the flag stays false and nothing is logged, which covers the case
                // where the add-on is not installed.
                if (skipped > 0)
                {
                    _brcCompatApplied = true;
                    Log.LogInfo($"[Patch] BetterResourceChest compat: bypassed {skipped} prefix(es) for storage chests");
                }
            }
            catch (Exception ex)
            {
                // An unexpected error leaves the flag false, so EnsureBrcCompat will try again.
                Log.LogWarning("[Patch] BetterResourceChest compat failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 1 when the prefix was installed and 0 when either method is missing or patching
        /// throws; the caller adds these up.
        /// </summary>
        private static int PatchBrcMethod(Harmony harmony, Type type, string methodName, string prefixName)
        {
            try
            {
                // Only static methods, public or not, are looked up on the other add-on's type.
                MethodInfo original = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo prefix = typeof(Patches).GetMethod(prefixName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (original == null || prefix == null)
                {
                    return 0;
                }
                // Priority 800 matches the chest hooks in ApplyAll, so this prefix runs ahead of
                // normal-priority prefixes on the same method.
                harmony.Patch(original, prefix: new HarmonyMethod(prefix) { priority = 800 });
                return 1;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[Patch] BRC compat {type.Name}.{methodName} failed: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// The priority defaults to 400, the value ApplyAll's comment calls normal priority.
        /// </summary>
        private static void Apply(Harmony harmony, string label, Type type, string methodName,
            string prefixName, string postfixName, int priority = 400)
        {
            try
            {
                // Instance or static, public or not; if the name is overloaded, GetMethod throws
                // AmbiguousMatchException, which the catch below logs as a failure for this label.
                MethodInfo original = type.GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (original == null)
                {
                    Log.LogError($"[Patch] {label}: method not found");
                    return;
                }

                BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                HarmonyMethod prefix = null;
                HarmonyMethod postfix = null;
                // A missing hook method ends this label before any patching, so a target never
                // gets just half of a requested prefix/postfix pair.
                if (prefixName != null)
                {
                    MethodInfo pm = typeof(Patches).GetMethod(prefixName, f);
                    if (pm == null)
                    {
                        Log.LogError($"[Patch] {label}: prefix {prefixName} not found");
                        return;
                    }
                    prefix = new HarmonyMethod(pm) { priority = priority };
                }
                if (postfixName != null)
                {
                    MethodInfo pm = typeof(Patches).GetMethod(postfixName, f);
                    if (pm == null)
                    {
                        Log.LogError($"[Patch] {label}: postfix {postfixName} not found");
                        return;
                    }
                    postfix = new HarmonyMethod(pm) { priority = priority };
                }

                // A null prefix or postfix is allowed, so this single call covers prefix-only,
                // postfix-only and both.
                harmony.Patch(original, prefix, postfix);
                // The counts include patches from every Harmony instance on the method, so another
                // add-on's prefix shows as prefix=2; -1 means no patch info was returned.
                HarmonyLib.Patches patches = Harmony.GetPatchInfo(original);
                Log.LogInfo($"[Patch] {label}: applied ok (prefix={(patches != null ? patches.Prefixes.Count : -1)}, postfix={(patches != null ? patches.Postfixes.Count : -1)})");
            }
            catch (Exception ex)
            {
                Log.LogError($"[Patch] {label}: FAILED {ex}");
            }
        }
    }
}
