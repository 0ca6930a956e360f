/*
 * Spawns hired worker characters on the server by cloning an employee prefab and handing control
 * to a ModWorker component. SpawnMissing walks the game's active-employee list and skips ids that
 * are not mod ids or already have a live ModWorker. It checks coins and calls Spawn for the rest.
 * Spawn picks a work spot for each worker kind and snaps it to the NavMesh, then instantiates and
 * network-spawns the clone, turns off its own state machine and collisions, speeds it up, and
 * charges the hire fee unless told not to. SuppressChargeOnce is read once per SpawnMissing call
 * and passed down as Spawn's suppressCharge argument.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace OldMarketAutomation
{
    public static class ModWorkerSpawner
    {
        /// <summary>Restore-time respawns: the hire fee was paid in a previous
        /// save, so the re-spawn must not charge again.</summary>
        public static bool SuppressChargeOnce;

        /// <summary>
        /// Server-only. Re-instantiates hired mod workers that have no live instance in the scene.
        /// </summary>
        public static void SpawnMissing(GameManager gm)
        {
            // Spawning and coin changes happen only on the server, so clients and a missing
            // manager return without spawning anything.
            if (gm == null || !gm.IsServer)
            {
                return;
            }

            // Runs before the scene and the active list are read, so it comes ahead of any id
            // lookup through GetEmployeeById.
            ModEmployees.EnsureInjected();

            // Which mod ids already have a worker alive in the scene?
            var alive = new HashSet<long>();
            // The true argument includes inactive objects, so a disabled worker still counts as
            // alive and is not spawned a second time.
            foreach (var w in Object.FindObjectsOfType<ModWorker>(true))
            {
                if (w != null)
                {
                    alive.Add(w.EmployeeId);
                }
            }

            var active = gm.GetActiveEmployees();
            if (active == null)
            {
                return;
            }

            // Read once into a local so every spawn in this pass sees the same value; for example,
            // after a load with three hired mod workers, none of the three is charged.
            bool suppress = SuppressChargeOnce;
            for (int i = 0; i < active.Count; i++)
            {
                long id = active[i];
                // Vanilla employees are left to the game; only mod ids without a live worker reach
                // the spawn step.
                if (!ModEmployees.IsModId(id) || alive.Contains(id))
                {
                    continue;
                }

                var so = gm.GetEmployeeById(id);
                if (so == null)
                {
                    continue;
                }

                // load-restored workers are already paid for
                int coins = ModEmployees.GetCoins(gm);
                // Coins must cover the price: with a price of 100, 99 coins skips the worker and
                // 100 spawns it. The check is skipped when suppress is set, so a restore never
                // fails for lack of coins.
                if (!suppress && coins < so.price)
                {
                    Plugin.Log.LogWarning($"Not enough coins to spawn {so.title}: price={so.price}, coins={coins}");
                    continue;
                }

                Spawn(gm, so, suppress);
            }
        }

        /// <summary>
        /// Returns the new ModWorker, or null when the prefab is missing or lacks
        /// RestockerController/NetworkObject; coins are deducted only after the worker is fully set
        /// up.
        /// </summary>
        public static ModWorker Spawn(GameManager gm, EmployeeSO so, bool suppressCharge = false)
        {
            if (so.prefab == null)
            {
                Plugin.Log.LogError(so.title + ": EmployeeSO.prefab is null.");
                return null;
            }

            // The kind is chosen by exact id match, as in ModWorker.Initialize, and any id other
            // than the first three falls through to Fisher.
            var kind = so.id == ModEmployees.FeederId ? WorkerKind.Feeder
                     : so.id == ModEmployees.GrowerId ? WorkerKind.Grower
                     : so.id == ModEmployees.OrchardId ? WorkerKind.Orchard
                     : WorkerKind.Fisher;

            // The fisher works beside the fish vendor. If that anchor is unavailable,
            // keep the spawn/work area sensible instead of choosing a random developed cluster.
            var pos = so.initialPosition;
            if (kind == WorkerKind.Fisher)
            {
                // FindFisherStation always returns a point, so the fisher never goes through the
                // painted-area or scanner branch below.
                pos = FindFisherStation(gm, so);
                Plugin.Log.LogInfo($"{so.title}: station from fish vendor/fallback at {pos}");
            }
            else if (kind == WorkerKind.Orchard)
            {
                // The average tree and hive position can lie off the mesh, so it is accepted only
                // if NavMesh lies within 12 units; otherwise the shared fallback chain picks the
                // spot.
                if (!TryGetOrchardStation(out pos) || !NavMesh.SamplePosition(pos, out var navHit, 12f, NavMesh.AllAreas))
                {
                    pos = FindOrchardFallbackStation(gm, so);
                    Plugin.Log.LogInfo($"{so.title}: orchard station fallback at {pos}");
                }
                else
                {
                    pos = navHit.position;
                    Plugin.Log.LogInfo($"{so.title}: station from orchard trees/beehives at {pos}");
                }
            }
            else
            {
                // For growers and collectors, a painted area with a field is tried first, then any
                // painted area for this kind.
                var prefer = AutomationStore.GetPreferredArea(kind, requireField: true);
                if (prefer == null)
                {
                    prefer = AutomationStore.GetPreferredArea(kind, requireField: false);
                }
                if (prefer != null && AutomationStore.TryGetNavPoint(prefer, out var areaPoint))
                {
                    pos = areaPoint;
                    Plugin.Log.LogInfo($"{so.title}: station from automation area {prefer.label} at {areaPoint}");
                }
                else
                {
                    // Runs only when no painted area gives a nav point; if the scanner finds no
                    // station either, pos stays at so.initialPosition.
                    AreaScanner.Scan();
                    Plugin.Log.LogInfo(AreaScanner.Describe());
                    if (AreaScanner.TryGetStation(kind, out var st))
                    {
                        pos = st;
                        Plugin.Log.LogInfo($"{so.title}: station from developed area clustering at {st}");
                    }
                }
            }

            var rot = so.initialRotation;

            // Safety net: make sure the spawn point is on the NavMesh so the clone can actually move.
            if (NavMesh.SamplePosition(pos, out var hit, 8f, NavMesh.AllAreas))
            {
                // A point already on the mesh comes back essentially unchanged; a point more than
                // 8 units from NavMesh is kept as it is.
                pos = hit.position;
            }
            else
            {
                Plugin.Log.LogWarning($"{so.title}: no NavMesh within 8m of {so.initialPosition}, spawning at SO position.");
            }

            // The components are checked on the real clone, and that clone is destroyed if either
            // one is missing.
            var go = Object.Instantiate(so.prefab, pos, rot);
            go.name = "ModWorker_" + so.title;

            // Disable the subtree's colliders and make rigidbodies kinematic so the worker walks unobstructed.
            DisableWorkerCollisions(go);

            var rc = go.GetComponent<RestockerController>();
            var netObj = go.GetComponent<NetworkObject>();
            if (rc == null || netObj == null)
            {
                Plugin.Log.LogError(so.title + ": template prefab is missing RestockerController/NetworkObject.");
                Object.Destroy(go);
                return null;
            }

            // Swap in a no-op starting state before spawn so the donor's own state machine never starts;
            // the original state is handed to the ModWorker.
            var savedStartState = rc.startingState;
            // Added to the clone itself, so the no-op state lives and dies with this worker.
            var noop = go.AddComponent<NoopRestockerState>();
            rc.startingState = noop;

            // With destroyWithScene false, the networked worker is not despawned automatically
            // when the scene unloads.
            netObj.Spawn(destroyWithScene: false);

            // Attach the donor models for this employee's mesh index.
            ModEmployees.AttachDonorModels(rc, so.meshIndex);

            // keep it where the caller chose (e.g. the NavMesh-snapped pos)
            so.initialPosition = pos;
            // this wires employee/home data; base Start() no-ops thanks to the noop state.
            rc.SetupRestockerEmployee(so);
            // Disabled only after SetupRestockerEmployee has run on it; the controller stays
            // attached and is handed to ModWorker.Initialize.
            rc.enabled = false;         // our own AI drives movement (see ModWorker)
            // A second pass covers any colliders, obstacles or rigidbodies present once donor
            // models are attached and setup has run.
            DisableWorkerCollisions(go);
            // Runs after setup, so the multipliers apply to whatever agent values exist at this
            // point.
            SpeedUpWorker(rc, go);

            // Observability: which child models are active and which avatar is used.
            if (rc.meshes != null)
            {
                // Only active children of the mesh root are listed, as index:name; for example,
                // active children 0 and 3 give "0:<name>,3:<name>".
                var activeModels = new List<string>();
                for (int c = 0; c < rc.meshes.transform.childCount; c++)
                {
                    var ch = rc.meshes.transform.GetChild(c);
                    if (ch.gameObject.activeSelf)
                    {
                        activeModels.Add(c + ":" + ch.name);
                    }
                }

                string models = string.Join(",", activeModels);
                var animDbg = go.GetComponent<Animator>();
                Plugin.Log.LogInfo($"[Employees] {so.title} active models=[{models}] avatar={(animDbg != null && animDbg.avatar != null ? animDbg.avatar.name : "null")}");
            }

            var worker = go.AddComponent<ModWorker>();
            // Receives the donor's original starting state, which the clone never ran.
            worker.Initialize(so, rc, savedStartState);
            // HomePosition is the snapped spawn point, the same value written to
            // so.initialPosition above.
            worker.HomePosition = pos;

            // If inventory was saved for this worker earlier, put it back now (once everything is wired).
            ModSave.RestoreInventoryFor(worker);

            // Both paths return the same worker and differ only in whether IncrementCoinsServer
            // deducts the price.
            if (suppressCharge)
            {
                // load-time respawn: the hire fee was already paid (coins restored from save)
                Plugin.Log.LogInfo($"{so.title} spawned at {pos} (load restore: hire fee already paid, no charge).");
                return worker;
            }

            // Charging: coins are server-authoritative, so go through the GameManager server method.
            gm.IncrementCoinsServer(-so.price, TransactionType.Buy, so.title);
            Plugin.Log.LogInfo($"{so.title} spawned at {pos} (price {so.price}).");
            return worker;
        }

        /// <summary>
        /// Averages every active, non-null tree and beehive position; for example, a tree at
        /// (0,0,0) and hives at (6,0,0) and (0,0,6) give (2,0,2). With none found it returns false
        /// and zero.
        /// </summary>
        private static bool TryGetOrchardStation(out Vector3 pos)
        {
            var trees = Object.FindObjectsOfType<BlockTree>();
            var hives = Object.FindObjectsOfType<BlockBeeHive>();
            var sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < trees.Length; i++)
            {
                if (trees[i] == null)
                {
                    continue;
                }
                sum += trees[i].transform.position;
                count++;
            }
            for (int i = 0; i < hives.Length; i++)
            {
                if (hives[i] == null)
                {
                    continue;
                }
                sum += hives[i].transform.position;
                count++;
            }
            if (count == 0)
            {
                pos = Vector3.zero;
                return false;
            }
            pos = sum / count;
            return true;
        }

        /// <summary>
        /// Tries in order: the fish vendor anchor snapped within 12 units, then the EmployeeSO
        /// position snapped within 8 units, where a zero vector counts as unset, then the orchard
        /// fallback chain.
        /// </summary>
        private static Vector3 FindFisherStation(GameManager gm, EmployeeSO so)
        {
            if (SignManager.TryGetFishVendorAnchor(out var fishPos, out var fishName))
            {
                if (NavMesh.SamplePosition(fishPos, out var fishHit, 12f, NavMesh.AllAreas))
                {
                    Plugin.Log.LogInfo($"渔夫: fish vendor anchor {fishName} at {fishPos}");
                    return fishHit.position;
                }
            }
            if (so != null && so.initialPosition != Vector3.zero &&
                NavMesh.SamplePosition(so.initialPosition, out var soHit, 8f, NavMesh.AllAreas))
            {
                return soHit.position;
            }
            return FindOrchardFallbackStation(gm, so);
        }

        /// <summary>
        /// Always returns a position, trying in turn a painted grower area, a scanner station, the
        /// first player within 6 units of NavMesh, a non-zero SO position, and NavMesh within 200
        /// units of the origin.
        /// </summary>
        private static Vector3 FindOrchardFallbackStation(GameManager gm, EmployeeSO so)
        {
            // Prefer a worker area the player painted.
            var area = AutomationStore.GetPreferredArea(WorkerKind.Grower, requireField: true);
            if (area == null)
            {
                area = AutomationStore.GetPreferredArea(WorkerKind.Grower, requireField: false);
            }
            if (area != null && AutomationStore.TryGetNavPoint(area, out var areaPos))
            {
                return areaPos;
            }
            try
            {
                AreaScanner.Scan();
                if (AreaScanner.TryGetStation(WorkerKind.Grower, out var found))
                {
                    return found;
                }
            }
            catch
            {
                // The scanner is auxiliary; it must not block a worker hire.
            }

            // Inactive player inventories are included, and the first one near the mesh wins, so
            // with several players the result follows FindObjectsOfType order.
            var players = Object.FindObjectsOfType<PlayerInventory>(true);
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] == null)
                {
                    continue;
                }
                if (NavMesh.SamplePosition(players[i].transform.position, out var hit, 6f, NavMesh.AllAreas))
                {
                    return hit.position;
                }
            }

            // Returned without a NavMesh check; Spawn's final 8-unit snap is what may put it on
            // the mesh.
            if (so != null && so.initialPosition != Vector3.zero)
            {
                return so.initialPosition;
            }
            if (NavMesh.SamplePosition(Vector3.zero, out var zeroHit, 200f, NavMesh.AllAreas))
            {
                return zeroHit.position;
            }
            // Every case that reaches this line yields Vector3.zero.
            return so != null ? so.initialPosition : Vector3.zero;
        }

        /// <summary>
        /// Disables every Collider, NavMeshObstacle and Rigidbody collision in the cloned worker's
        /// subtree so it can walk without getting stuck on geometry.
        /// </summary>
        public static void DisableWorkerCollisions(GameObject go)
        {
            // Null is ignored. Inactive children are included, so parts enabled later already do
            // not collide, and repeated calls give the same result.
            if (go == null)
            {
                return;
            }
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    col.enabled = false;
                }
            }
            foreach (var obs in go.GetComponentsInChildren<NavMeshObstacle>(true))
            {
                if (obs != null)
                {
                    obs.enabled = false;
                }
            }
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb != null)
                {
                    // Made kinematic as well as non-colliding, so physics forces cannot push the
                    // worker away from the agent's path.
                    rb.detectCollisions = false;
                    rb.isKinematic = true;
                }
            }
        }

        /// <summary>
        /// Prefers the controller's agent and falls back to a NavMeshAgent on the root; if no agent
        /// is found, only the animator is changed.
        /// </summary>
        private static void SpeedUpWorker(RestockerController rc, GameObject go)
        {
            var agent = rc != null && rc.agent != null ? rc.agent : go != null ? go.GetComponent<NavMeshAgent>() : null;
            if (agent != null)
            {
                // Tiny radius and no avoidance: workers pass through each other and the player.
                agent.radius = 0.05f;
                agent.height = 1.5f;
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                agent.avoidancePriority = 0;
                // The speed is multiplied rather than set, so 3.5 becomes 8.75; a second call on
                // the same agent would raise it again.
                agent.speed *= 2.5f;
                // Acceleration is at least 24: 8 becomes max(24, 24) = 24 and 10 becomes 30.
                // Angular speed 120 becomes max(240, 720) = 720.
                agent.acceleration = Mathf.Max(agent.acceleration * 3f, 24f);
                agent.angularSpeed = Mathf.Max(agent.angularSpeed * 2f, 720f);
            }
            if (go != null)
            {
                var anim = go.GetComponent<Animator>();
                if (anim != null)
                {
                    anim.speed = 2f;
                }
            }
            Plugin.Log.LogInfo("[Employees] worker collision disabled; agent/animator sped up.");
        }
    }

    /// <summary>No-op base state so the cloned prefab's Start() doesn't dereference a null `employee`.</summary>
    public class NoopRestockerState : RestockerState
    {
        /// <summary>
        /// Adds no behaviour beyond the RestockerState base; the clone starts in this state instead
        /// of the donor's.
        /// </summary>
        public NoopRestockerState()
        {
        }
    }
}
