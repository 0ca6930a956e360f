/*
 * Keeps per-save-slot mod state in a JSON file inside the slot folder, which is found by reading
 * the game's SaveManager through reflection. OnWorldLoaded reads that file and hands its config to
 * AutomationStore. It also rebuilds each worker's stacks into a dictionary keyed by employee id.
 * RestoreInventoryFor later takes one entry out of that dictionary and applies it when a worker
 * asks. OnGameSaved snapshots every ModWorker in the scene and overwrites the file. Both entry
 * points catch every exception and log it, so a broken file does not abort a load or a save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;

namespace OldMarketAutomation
{
    /// <summary>
    /// One carried stack in JSON form. The item is kept only by its numeric id and is turned back
    /// into an ItemSO on load, so a stack whose id no longer resolves is dropped with a warning.
    /// </summary>
    [Serializable]
    public class ModSaveStack
    {
        public long itemId;
        public int amount;
        public int cost;
        public int dayCounter;
    }

    /// <summary>
    /// Per-save sidecar storage. Each save slot folder under <c>Application.persistentDataPath</c>
    /// gets a small JSON file holding the automation config and the workers' carried inventories.
    /// Only the host writes this sidecar.
    /// </summary>
    [Serializable]
    public class ModSaveWorker
    {
        /// <summary>
        /// Matched against ModWorker.EmployeeId on restore. If two entries share an id, the later
        /// one replaces the earlier in PendingInventories.
        /// </summary>
        public long employeeId;
        public List<ModSaveStack> stacks = new List<ModSaveStack>();
    }

    [Serializable]
    public class ModSaveData
    {
        public int version = 1;
        public AutomationConfig config = new AutomationConfig();
        public List<ModSaveWorker> workers = new List<ModSaveWorker>();
    }

    public static class ModSave
    {
        private const string FileName = "OldMarketAutomation.save.json";

        /// <summary>Current slot name from the game's private field, falling back to "slot1".</summary>
        public static string CurrentSlot
        {
            // A missing SaveManager, a missing field, an empty value or any exception all fall
            // back to "slot1".
            get
            {
                try
                {
                    SaveManager sm = SaveManager.Instance;
                    if (sm != null && CurrentSlotField != null)
                    {
                        string s = CurrentSlotField.GetValue(sm) as string;
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
                catch
                {
                    // ignore
                }
                return "slot1";
            }
        }

        /// <summary>
        /// Recomputed on each access, so it follows whichever slot is current at the moment of the
        /// call.
        /// </summary>
        public static string SaveDir => Path.Combine(UnityEngine.Application.persistentDataPath, CurrentSlot);

        public static string SidecarPath => Path.Combine(SaveDir, FileName);

        /// <summary>
        /// Called after the world finished loading. Replaces the in memory config with the sidecar
        /// version when present and pre-fills the restored inventories for workers as they spawn or sync.
        /// </summary>
        public static void OnWorldLoaded()
        {
            try
            {
                // Cleared first so inventories from a previously loaded world never leak into this
                // one, even if this load fails or finds no file.
                PendingInventories.Clear();

                GameManager gm = GameManager.Instance;
                // Without a GameManager, item ids can't be resolved, so the method returns with
                // the config untouched and ModSync is not notified.
                if (gm == null) return;

                string path = SidecarPath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // A file whose content is the JSON literal null deserializes to null and is
                    // treated as default data.
                    ModSaveData data = JsonConvert.DeserializeObject<ModSaveData>(json) ?? new ModSaveData();
                    if (data.config != null)
                    {
                        // A sidecar with no config object falls back to the global config on disk.
                        AutomationStore.ReplaceConfig(data.config);
                    }
                    else
                    {
                        AutomationStore.ReloadFromDisk();
                    }

                    if (data.workers != null)
                    {
                        for (int i = 0; i < data.workers.Count; i++)
                        {
                            ModSaveWorker mw = data.workers[i];
                            if (mw == null) continue;
                            WorkerInventory inv = new WorkerInventory();
                            int restored = 0;
                            if (mw.stacks != null)
                            {
                                for (int j = 0; j < mw.stacks.Count; j++)
                                {
                                    ModSaveStack s = mw.stacks[j];
                                    // Stacks with zero or negative amounts are skipped rather than
                                    // added.
                                    if (s == null || s.amount <= 0) continue;
                                    ItemSO so = gm.GetItemById(s.itemId);
                                    if (so == null)
                                    {
                                        Plugin.Log.LogWarning(
                                            $"[Save] unknown item {s.itemId} in worker {mw.employeeId} inventory");
                                        continue;
                                    }
                                    // When Add returns false the stack is dropped, but the worker
                                    // still gets an entry holding whatever stacks did fit.
                                    if (inv.Add(so, s.amount, s.cost, s.dayCounter))
                                    {
                                        restored += s.amount;
                                    }
                                    else
                                    {
                                        Plugin.Log.LogWarning(
                                            $"[Save] inventory overflow while restoring {so.itemName} x{s.amount} for worker {mw.employeeId}");
                                    }
                                }
                            }
                            // Stored even when empty, so a worker whose stacks were all skipped
                            // still receives an empty inventory on restore.
                            PendingInventories[mw.employeeId] = inv;
                        }
                    }
                    // Workers respawned by the load itself are already in the scene: restore them now.
                    foreach (ModWorker w in UnityEngine.Object.FindObjectsOfType<ModWorker>(true)) RestoreInventoryFor(w);
                    Plugin.Log.LogInfo($"[Save] loaded sidecar {path} (workers={(data.workers?.Count ?? 0)})");
                }
                else
                {
                    AutomationStore.ReloadFromDisk();
                    Plugin.Log.LogInfo("[Save] no mod sidecar in slot " + ModSave.CurrentSlot + ", using global config");
                }

                // Runs on both success paths, after the config has been replaced or reloaded, but
                // not after an exception.
                ModSync.OnConfigLoaded();
            }
            catch (Exception ex)
            {
                // Entries already placed in PendingInventories before the failure stay there and
                // can still be restored.
                Plugin.Log.LogWarning("[Save] load sidecar failed: " + (ex == null ? null : ex.ToString()));
                try
                {
                    AutomationStore.ReloadFromDisk();
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Writes the sidecar on the host. Skips clients.
        /// </summary>
        public static void OnGameSaved()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                // Only the server writes, so a client never overwrites the slot's file with its
                // own view.
                if (gm == null || !gm.IsServer) return;

                // The live config object from AutomationStore is serialized as it is at save time.
                ModSaveData data = new ModSaveData
                {
                    config = AutomationStore.Config
                };

                // Passing true also finds inactive workers, so their inventories are saved too.
                ModWorker[] workers = UnityEngine.Object.FindObjectsOfType<ModWorker>(true);
                for (int i = 0; i < workers.Length; i++)
                {
                    ModWorker w = workers[i];
                    if (w == null) continue;
                    ModSaveWorker mw = new ModSaveWorker { employeeId = w.EmployeeId };
                    WorkerInventory inv = w.SnapshotInventory();
                    if (inv != null)
                    {
                        for (int j = 0; j < inv.Stacks.Count; j++)
                        {
                            WorkerInventory.Stack s = inv.Stacks[j];
                            // Empty stacks and stacks without an item are left out, which matches
                            // the load side skipping non-positive amounts.
                            if (s == null || s.so == null || s.amount <= 0) continue;
                            mw.stacks.Add(new ModSaveStack
                            {
                                itemId = s.so.id,
                                amount = s.amount,
                                cost = s.cost,
                                dayCounter = s.dayCounter
                            });
                        }
                    }
                    data.workers.Add(mw);
                }

                // Creates the slot folder if it is missing and does nothing if it already exists.
                Directory.CreateDirectory(SaveDir);
                string path = SidecarPath;
                // Replaces the whole file, so workers that no longer exist drop out of the save.
                File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
                Plugin.Log.LogInfo($"[Save] wrote sidecar {path} (workers={data.workers.Count})");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Save] write sidecar failed: " + (ex == null ? null : ex.ToString()));
            }
        }

        /// <summary>Applies any pending restored inventory to a worker if we have one on file.</summary>
        public static void RestoreInventoryFor(ModWorker worker)
        {
            if (worker == null) return;
            WorkerInventory inv;
            // Each entry is used once. It is removed before being applied, so a later call for the
            // same worker does nothing.
            if (!PendingInventories.TryGetValue(worker.EmployeeId, out inv)) return;

            PendingInventories.Remove(worker.EmployeeId);
            worker.RestoreInventory(inv);
        }

        private static readonly Dictionary<long, WorkerInventory> PendingInventories = new Dictionary<long, WorkerInventory>();

        /// <summary>
        /// Looked up once. If the field doesn't exist this is null, and CurrentSlot then falls back
        /// to "slot1".
        /// </summary>
        private static readonly System.Reflection.FieldInfo CurrentSlotField =
            typeof(SaveManager).GetField("currentSlot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }
}
