/*
 * Lets restocking workers refill empty shelves from labelled storage chests as well as freezers.
 * After the idle wait, WaitOnUpdate calls TryFindRestockSource to pick the nearest empty shelf and
 * the closer of a freezer item or a storage chest. A chest choice is recorded in PendingChests
 * under the worker's instance id. TakeSourceOnUpdate plays the take animation at that chest, and
 * TakeSource moves the stock into the worker's inventory slot on the server. ClearItems and
 * OnDespawn drop the claim; the hooks return false when they handled the call and true when they
 * did not, including after an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace OldMarketAutomation
{
    internal static class RestockerChestSource
    {
        /// <summary>
        /// Maps a worker's instance id to the chest it is walking to or taking from. An entry is
        /// the claim that keeps other workers off that chest, so every path that ends a chest trip
        /// must remove it.
        /// </summary>
        private static readonly Dictionary<int, BlockChest> PendingChests = new Dictionary<int, BlockChest>();
        private static readonly FieldInfo RcField = typeof(RestockerState).GetField("rc", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo InventorySlotField = typeof(RestockerController).GetField("inventorySlot", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo WaitTimerField = typeof(RestockerWait).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo TakeTimerField = typeof(RestockerTakeSource).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo TakeReachedField = typeof(RestockerTakeSource).GetField("hasReachedDestination", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Returns null for a null state or an unresolved field, and callers treat that as not
        /// handled.
        /// </summary>
        private static RestockerController GetRc(RestockerState state)
        {
            if (state == null || RcField == null) return null;
            return RcField.GetValue(state) as RestockerController;
        }

        /// <summary>
        /// While the timer runs, this only parks the worker: it stops, plays the idle animation and
        /// eases back to its initial rotation. Once waitTime is reached it resets the timer and
        /// searches. If a source is found it stores the job and enters the take-source state;
        /// otherwise it walks home.
        /// </summary>
        public static bool WaitOnUpdate(RestockerWait wait)
        {
            try
            {
                var rc = GetRc(wait);
                if (rc == null || rc.agent == null) return true;
                if (rc.HasReachedDestination(1f))
                {
                    rc.agent.isStopped = true;
                    rc.ChangeAnimationState(wait.idleAnimation, 0.05f);
                    rc.transform.rotation = Quaternion.Slerp(rc.transform.rotation, rc.GetInitialRotation(), 5f * Time.deltaTime);
                }
                // The timer lives in the state's own private field, so the count carries over
                // between frames.
                float timer = WaitTimerField != null ? (float)WaitTimerField.GetValue(wait) : 0f;
                timer += Time.deltaTime;
                if (WaitTimerField != null) WaitTimerField.SetValue(wait, timer);
                if (timer < wait.waitTime) return false;

                timer = 0f;
                if (WaitTimerField != null) WaitTimerField.SetValue(wait, 0f);
                if (TryFindRestockSource(rc, out var target, out var freezerSource, out var chest))
                {
                    // The freezer path uses the game's SetItems, while the chest path below sets
                    // the fields by hand because a chest has no source Item.
                    if (freezerSource != null)
                    {
                        rc.SetItems(target, freezerSource);
                        rc.SetDestination(freezerSource.transform);
                    }
                    else
                    {
                        rc.sourceItem = null;
                        rc.targetItem = target;
                        // Marking the shelf lets TryFindRestockSource skip it for other workers.
                        target.SetRestockTarget(true);
                        // The chest is claimed before the worker moves, so other workers' searches
                        // pass over it.
                        PendingChests[rc.GetInstanceID()] = chest;
                        rc.SetDestination(chest.transform);
                        Plugin.Log.LogInfo($"[RestockChest] {rc.name} -> chest@{chest.transform.position} for shelf {target.itemSO.itemName}#{target.itemSO.id}@{target.transform.position}");
                    }
                    rc.ChangeState(wait.stateTakeSource);
                }
                else if (Vector3.Distance(rc.transform.position, rc.GetInitialPosition()) > 1f)
                {
                    // There is nothing to restock and the worker is more than 1 unit from its
                    // start position; within 1 unit it stays parked.
                    rc.agent.isStopped = false;
                    rc.GoToStartPosition();
                    rc.ChangeAnimationState(wait.walkAnimation, 0.05f);
                }
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RestockChest] wait hook failed: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Distances are squared and measured from the worker, not from the shelf. A shelf with no
        /// freezer stock and no free chest is skipped without lowering bestTargetDist, so a farther
        /// shelf can still win. On true, exactly one of freezerSource or chest is set.
        /// </summary>
        private static bool TryFindRestockSource(RestockerController rc, out Item target, out Item freezerSource, out BlockChest chest)
        {
            target = null;
            freezerSource = null;
            chest = null;
            var registry = ItemRegistry.Instance;
            if (registry == null) return false;
            var allItems = registry.GetAll();
            var rcPos = rc.transform.position;
            BlockChest[] chests = null;
            // The search includes inactive chests, and those are dropped below. If the search
            // throws, chests stays null and only freezers count.
            try { chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true); } catch { }
            int rcId = rc.GetInstanceID();

            float bestTargetDist = float.PositiveInfinity;
            Item bestTarget = null;
            Item bestSource = null;
            BlockChest bestChest = null;

            for (int i = 0; i < allItems.Count; i++)
            {
                var item = allItems[i];
                if (item == null || item.itemSO == null) continue;
                // Only on-stand items with an amount of zero or less are shelves to refill.
                if (!item.onStand.Value || item.amount.Value > 0) continue;
                if (item.IsRestockTarget()) continue;
                float targetDist = (item.transform.position - rcPos).sqrMagnitude;
                if (targetDist >= bestTargetDist) continue;

                var so = item.itemSO;
                Item bestFreezer = null;
                float bestFreezerDist = float.PositiveInfinity;
                var sameSo = registry.GetBySO(so);
                if (sameSo != null)
                {
                    for (int j = 0; j < sameSo.Count; j++)
                    {
                        var source = sameSo[j];
                        // A freezer source must hold the same item, have stock and not already be
                        // another worker's source.
                        if (source == null || !source.IsInFreezer() || source.amount.Value <= 0 || source.IsRestockSource())
                            continue;
                        float d = (source.transform.position - rcPos).sqrMagnitude;
                        if (d >= bestFreezerDist) continue;
                        bestFreezerDist = d;
                        bestFreezer = source;
                    }
                }

                BlockChest bestStorage = null;
                float bestStorageDist = float.PositiveInfinity;
                if (chests != null)
                {
                    for (int c = 0; c < chests.Length; c++)
                    {
                        var storageChest = chests[c];
                        if (storageChest == null || !storageChest.gameObject.activeInHierarchy) continue;
                        if (!ModStorageChest.IsStorageChestInstance(storageChest)) continue;
                        if (ModStorageChest.GetStoredItemId(storageChest) != so.id) continue;
                        if (storageChest.GetStoredItemAmountVariable() <= 0) continue;
                        // The worker's own claim does not block a chest; only other workers'
                        // claims do.
                        if (IsChestClaimedByOther(storageChest, rcId)) continue;
                        float d = (storageChest.transform.position - rcPos).sqrMagnitude;
                        if (d >= bestStorageDist) continue;
                        bestStorageDist = d;
                        bestStorage = storageChest;
                    }
                }

                if (bestFreezer == null && bestStorage == null)
                    continue;

                // The chest wins only when it is strictly nearer. Example: a freezer at squared
                // distance 25 and a chest at 16 gives the chest, but 25 against 25 gives the
                // freezer. With no freezer, its distance stays infinite, so any chest found wins.
                if (bestStorage != null && bestStorageDist < bestFreezerDist)
                {
                    bestChest = bestStorage;
                    bestSource = null;
                }
                else
                {
                    bestSource = bestFreezer;
                    bestChest = null;
                }

                bestTarget = item;
                bestTargetDist = targetDist;
            }

            if (bestTarget == null)
                return false;

            target = bestTarget;
            freezerSource = bestSource;
            chest = bestChest;
            return true;
        }

        private static bool IsChestClaimedByOther(BlockChest chest, int rcId)
        {
            foreach (var kv in PendingChests)
            {
                if (kv.Key == rcId) continue;
                if (kv.Value == chest) return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only for workers holding a chest claim, so freezer trips return true. It waits for
        /// arrival, then faces the chest, plays the take animation, and after 2 seconds of
        /// accumulated time calls rc.TakeSource().
        /// </summary>
        public static bool TakeSourceOnUpdate(RestockerTakeSource state)
        {
            try
            {
                var rc = GetRc(state);
                if (rc == null || rc.agent == null) return true;
                if (!PendingChests.TryGetValue(rc.GetInstanceID(), out var chest)) return true;
                if (chest == null) return true;

                bool reached = rc.HasReachedDestination(1f);
                // Arrival is latched in the state's field, so the worker keeps taking even if the
                // agent later reports being more than 1 unit away.
                if (TakeReachedField != null) reached = reached || (bool)TakeReachedField.GetValue(state);
                if (!reached) return false;
                if (TakeReachedField != null) TakeReachedField.SetValue(state, true);

                Vector3 dir = chest.transform.position - rc.transform.position;
                // Zeroing the height limits the turn to yaw, so the worker does not tilt. The
                // length check avoids a look rotation from a zero vector when the worker stands on
                // the chest.
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.0001f)
                {
                    Quaternion tw = Quaternion.Euler(0f, Quaternion.LookRotation(dir.normalized).eulerAngles.y, 0f);
                    rc.transform.rotation = Quaternion.Slerp(rc.transform.rotation, tw, 5f * Time.deltaTime);
                }
                rc.agent.isStopped = true;
                rc.ChangeAnimationState(state.takeAnimation, 0.05f);

                float timer = TakeTimerField != null ? (float)TakeTimerField.GetValue(state) : 0f;
                timer += Time.deltaTime;
                if (TakeTimerField != null) TakeTimerField.SetValue(state, timer);
                if (timer >= 2f)
                    rc.TakeSource();
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RestockChest] take-state hook failed: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Acts only on the server and only for workers with a chest claim. The claim is removed
        /// first, so it is released on both success and failure. On failure the shelf's restock
        /// mark is cleared and the worker returns to its starting state.
        /// </summary>
        public static bool TakeSource(RestockerController rc)
        {
            try
            {
                if (rc == null) return true;
                int rcId = rc.GetInstanceID();
                if (!PendingChests.TryGetValue(rcId, out var chest)) return true;
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return true;

                PendingChests.Remove(rcId);
                var targetItem = rc.targetItem;
                var so = targetItem != null ? targetItem.itemSO : null;
                var inventorySlot = InventorySlotField != null
                    ? InventorySlotField.GetValue(rc) as NetworkVariable<InventorySlot>
                    : null;

                if (targetItem != null && so != null && chest != null && inventorySlot != null
                    && ModStorageChest.IsStorageChestInstance(chest)
                    && ModStorageChest.TryTakeForRestocker(
                        chest,
                        so,
                        out var itemId,
                        out var amount,
                        out var cost,
                        out var dayCounter))
                {
                    // Assigning a new value to the NetworkVariable is what replicates the stack to
                    // clients.
                    inventorySlot.Value = new InventorySlot
                    {
                        itemId = itemId,
                        amount = amount,
                        cost = cost,
                        dayCounter = dayCounter
                    };
                    rc.SetDestination(targetItem.transform);
                    rc.ChangeState(rc.stateRestockTarget);
                    Plugin.Log.LogInfo($"[RestockChest] {rc.name} took {so.itemName}#{so.id} x{amount} from chest@{chest.transform.position} for shelf@{targetItem.transform.position}");
                    return false;
                }

                if (targetItem != null)
                    targetItem.SetRestockTarget(false);
                rc.targetItem = null;
                rc.sourceItem = null;
                rc.ChangeState(rc.startingState);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RestockChest] TakeSource hook failed: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Acts only for a worker with a chest claim. It removes the claim and clears the shelf's
        /// restock mark, so the shelf can be chosen again; rc.targetItem itself stays set.
        /// </summary>
        public static void ClearItems(RestockerController rc)
        {
            try
            {
                if (rc == null) return;
                int rcId = rc.GetInstanceID();
                if (!PendingChests.TryGetValue(rcId, out _)) return;
                PendingChests.Remove(rcId);
                if (rc.targetItem != null)
                    rc.targetItem.SetRestockTarget(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RestockChest] clear hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Despawning releases the same claim, so a removed worker cannot keep a chest reserved.
        /// </summary>
        public static void OnDespawn(RestockerController rc)
        {
            ClearItems(rc);
        }
    }
}
