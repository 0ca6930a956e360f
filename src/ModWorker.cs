/*
 * Drives one automated worker on the server through a small state machine that Update advances
 * every frame. Idle scans for work, Moving walks to a reachable stand point, Working performs the
 * chosen action after a short delay, and Waiting parks the worker near its configuration sign.
 * Each worker kind has its own pick routine, which records an action code and a target and then
 * calls MoveTo. Grower targets inside a greenhouse area are reached by disabling the NavMeshAgent
 * and sliding the transform directly. Produce goes into a per-worker backpack, later unloaded onto
 * shelf stacks, cellar chests or the cellar floor, and purchases take coins through GameManager.
 * Targets that fail are ignored for a while through an instance-id timer table, and a coin
 * shortage pauses picking through a retry time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace OldMarketAutomation {
/// <summary>
/// One instance per automated worker. Update does nothing until Initialize has supplied a
/// controller with an agent, and it runs only when GameManager reports the server. All world
/// changes, coin spending and backpack edits therefore happen on the server.
/// </summary>
public class ModWorker : MonoBehaviour {
    /// <summary>
    /// Idle rescans once _scanDelay runs out. Moving covers both NavMeshAgent walking and the
    /// off-mesh greenhouse phases. Working lasts 0.55 s before DoAction fires. Waiting keeps the
    /// worker at the sign while it still rescans on the same _scanDelay timer.
    /// </summary>
    private enum State {
        Idle,
        Moving,
        Working,
        Waiting
    }

    private WorkerKind _kind;
    private NavMeshAgent _agent;
    private State _state;
    /// <summary>
    /// _waitTarget is the point GoWaitAtSign walked to. _waitIdle becomes true once the worker
    /// stands there with the idle animation playing, so later scans neither re-path nor replay the
    /// animation and arrival log.
    /// </summary>
    private Vector3 _waitTarget;
    private bool _waitIdle;
    /// <summary>
    /// The wait spot is cached once found and reused from then on. _waitSpotScanAt holds a failed
    /// search back for at least 2 s, because each search runs up to 144 navmesh samples and path
    /// checks.
    /// </summary>
    private bool _hasWaitSpot;
    private Vector3 _waitSpot;
    private float _waitSpotScanAt;
    /// <summary>
    /// Off-mesh greenhouse movement. _offMeshPhase is 0 when unused, 1 while walking on the navmesh
    /// to the entry, 2 while sliding inside to the stand point, and 3 while sliding back to the
    /// entry. _offMeshInside is true from the moment the entry is reached and the agent is disabled
    /// until the worker is warped back.
    /// </summary>
    private bool _offMeshInside;
    private int _offMeshPhase;
    private Vector3 _offMeshEntry;
    private Vector3 _offMeshStand;
    /// <summary>
    /// The greenhouse area the worker is currently inside. MoveTo compares it with a new target's
    /// area to decide whether to slide straight there or return to the entry first.
    /// </summary>
    private long _offMeshAreaId;
    /// <summary>
    /// Seconds spent in an off-mesh slide. It is kept apart from _stuckTime because phases 2 and 3
    /// have their own limits of 8 s and 12 s.
    /// </summary>
    private float _offMeshStuck;
    /// <summary>
    /// Time in the current state. Working compares it against 0.55 s before acting.
    /// </summary>
    private float _stateTime;
    /// <summary>
    /// Countdown to the next TryPickTarget. Shorter values (0.1–0.3 s) follow finished or aborted
    /// actions. 0.5 s is used while idling or waiting.
    /// </summary>
    private float _scanDelay;
    private Vector3 _targetPos;
    /// <summary>
    /// Together with _standPos, _hasActionTarget and _actionRange, these describe the reach check
    /// that InActionReach runs on arrival and again just before the action fires.
    /// </summary>
    private Vector3 _actionTargetPos;
    private Vector3 _standPos;
    private bool _hasActionTarget;
    private float _actionRange = 2.4f;
    /// <summary>
    /// Whether arrival must also pass a line-of-sight raycast to the target. FindStandPoint clears
    /// it when the best reachable stand point has no clear line, and off-mesh moves always clear
    /// it.
    /// </summary>
    private bool _standLos = true;
    /// <summary>
    /// Cooldown for unload and animal-restock searches. Those targets are coordinates rather than
    /// scene objects, so they cannot go into the skip table. While Time.time is below this value,
    /// TryStartUnload, TryStartCellarUnload and TryPickFeederRestock return false at once.
    /// </summary>
    private float _spotRetryAt;
    private BlockDirt _dirt;
    private BlockAnimal _animal;
    /// <summary>
    /// Action code, with 0 meaning none. Grower: 1 water, 2 harvest, 5 plant, 7 till, 8 sprinkler.
    /// Feeder: 3 feed, 4 collect product, 6 buy animal, 8 slaughter, 15 pick up ground meat.
    /// Orchard: 10 water tree, 11 harvest tree, 12 hive. Fisher: 13 trap. Any kind: 9 unload. Code
    /// 8 means different things for grower and feeder, so every dispatch tests _kind before the
    /// code, except for 9.
    /// </summary>
    private int _action;
    private RestockerState _originalStartState;
    /// <summary>
    /// Counts down in Update. Warn logs only when it is zero and then sets it to 10 s, so each
    /// worker logs at most one general warning every 10 s.
    /// </summary>
    private float _warnCooldown;
    /// <summary>
    /// _moneyRetryAt pauses target picking until that time after a coin shortage. _moneyWarnAt
    /// throttles the shortage log separately. Both are set by WarnMoney.
    /// </summary>
    private float _moneyRetryAt;
    private float _moneyWarnAt;
    /// <summary>
    /// Time spent in Moving without arriving. It is reset on every new move, and exceeding 6 s on
    /// the navmesh, or 8 s on the way to a greenhouse entry, skips the target.
    /// </summary>
    private float _stuckTime;
    /// <summary>
    /// The seed species and area chosen by TryPickGrowerPlant. DoGrowerAction checks them again on
    /// arrival, because the assignment may change while the worker walks.
    /// </summary>
    private long _plantSpecies;
    private AreaDef _plantArea;
    private AreaDef _restockArea;
    private long _restockSpecies;
    /// <summary>
    /// Feeder restock spot and facing from AnimalLayout. It is only a position, so
    /// ActionTargetPosition returns it directly and CurrentActionTargetObject reports no object.
    /// </summary>
    private Vector3 _restockSpot;
    private float _restockYaw;
    /// <summary>
    /// Wild Dirt to till, with its area and the first species assigned there. DoGrowerTill checks
    /// again that the species is still assigned before tilling.
    /// </summary>
    private Dirt _tillTarget;
    private AreaDef _tillArea;
    private long _tillSpecies;
    private BlockSprinkler _sprinkler;
    /// <summary>
    /// Unload plan set by TryStartUnload or TryStartCellarUnload. It is either an existing stack to
    /// top up (_unloadItem), a chest, or a spot plus product for new stacks. _unloadOnStand,
    /// _unloadInFreezer and _unloadPriceTagYaw are recorded with the plan.
    /// </summary>
    private Item _unloadItem;
    private ItemSO _unloadProduct;
    private BlockChest _unloadChest;
    private Vector3 _unloadSpot;
    private bool _unloadOnStand;
    private bool _unloadInFreezer;
    private float _unloadPriceTagYaw;
    /// <summary>
    /// Cellar scatter settings. New stacks land at random within _unloadSpread metres of
    /// _unloadSpot and are clamped inside the recorded freezer zone bounds when _unloadHasZone is
    /// set.
    /// </summary>
    private bool _unloadScatter;
    private float _unloadSpread = 0.85f;
    private bool _unloadHasZone;
    private Vector3 _unloadZoneMin;
    private Vector3 _unloadZoneMax;
    /// <summary>
    /// Logs the chosen cellar entrance anchor only the first time per worker.
    /// </summary>
    private bool _cellarEntranceLogged;
    /// <summary>
    /// Slaughters left on the current knife. It carries over between slaughters, so a knife is
    /// bought or taken from stock only when this reaches 0.
    /// </summary>
    private int _knifeUses;
    private BlockTree _treeTarget;
    private BlockBeeHive _hiveTarget;
    private Item _groundItem;
    private BlockFishTrap _fisherTrap;
    /// <summary>
    /// TryPickTarget zeroes _pickAttempts and sets _inPick for one pick pass. MoveTo aborts any
    /// third attempt in the same pass, so one scan never runs more than two stand-point searches.
    /// </summary>
    private int _pickAttempts;
    private bool _inPick;
    /// <summary>
    /// One reused NavMeshPath for every reachability test in this worker. This avoids allocating a
    /// path per candidate, and its contents are only valid right after each CalculatePath call.
    /// </summary>
    private readonly NavMeshPath _reachPath = new NavMeshPath();
    /// <summary>
    /// Maps a GameObject instance id to the Time.time until which that object is ignored by every
    /// picker. Entries are removed lazily once expired.
    /// </summary>
    private readonly Dictionary<int, float> _skipTargetUntil = new Dictionary<int, float>();
    private readonly WorkerInventory _inventory = new WorkerInventory();
    /// <summary>
    /// Static, so the "no free freezer spot" debug log is throttled across all workers together.
    /// </summary>
    private static float _dbgFreezerAt;
    /// <summary>
    /// Lazily built set of every meat item id, shared by all workers and never rebuilt after the
    /// first call.
    /// </summary>
    private static HashSet<long> _meatItemIds;

    /// <summary>
    /// Reflection handles to non-public game fields, resolved once per type. If a field is not
    /// found, the handle is null, the Nv* helpers return null, and callers skip that object instead
    /// of throwing.
    /// </summary>
    private static readonly FieldInfo DirtSeedField = typeof(BlockDirt).GetField("currentSeed", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo DirtDayField = typeof(BlockDirt).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo DirtWateredField = typeof(BlockDirt).GetField("isWatered", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo AnimalFedField = typeof(BlockAnimal).GetField("isFed", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo AnimalSoField = typeof(BlockAnimal).GetField("animalSO", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo HarvestHealthField = typeof(Harvestable).GetField("currentHealth", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TreeSoField = typeof(BlockTree).GetField("treeSO", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TreeDayField = typeof(BlockTree).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TreeTotalField = typeof(BlockTree).GetField("currentTotalHarvestAmount", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TreeHarvestField = typeof(BlockTree).GetField("harvestCount", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TreeWateredField = typeof(BlockTree).GetField("isWatered", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo HiveHasBeeField = typeof(BlockBeeHive).GetField("hasBee", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo HiveDayField = typeof(BlockBeeHive).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo HiveHarvestField = typeof(BlockBeeHive).GetField("harvestCount", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo FishCurrentField = typeof(BlockFishTrap).GetField("currentFish", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Read once at type load. Setting OMA_REACHDBG to "1" logs path and stand-point failures, and
    /// OMA_STANDLOG does the same for every chosen stand point.
    /// </summary>
    private static readonly bool ReachDebug = Environment.GetEnvironmentVariable("OMA_REACHDBG") == "1";
    private static readonly bool StandLog = Environment.GetEnvironmentVariable("OMA_STANDLOG") == "1";

    public long EmployeeId { get; private set; }
    public EmployeeSO EmployeeSO { get; private set; }
    public RestockerController Controller { get; private set; }
    /// <summary>
    /// The fallback anchor for the wait spot when the sign for this kind is missing. A zero vector
    /// counts as unset.
    /// </summary>
    public Vector3 HomePosition { get; set; }

    /// <summary>
    /// Defaults used until ReadAnimationNames replaces them with names read from the controller's
    /// states.
    /// </summary>
    private string _idleAnim = "Idle";
    private string _walkAnim = "Walk";
    private string _workAnim = "Work";

    /// <summary>
    /// Must be called before the worker does anything. Three fixed employee ids map to Feeder,
    /// Grower and Orchard, and any other id becomes Fisher. The agent is taken from the controller
    /// and may be null, in which case Update stays inactive. The first scan happens 0.5 s later.
    /// </summary>
    public void Initialize(EmployeeSO so, RestockerController rc, RestockerState originalStart = null) {
        EmployeeSO = so;
        EmployeeId = so.id;
        Controller = rc;
        _originalStartState = originalStart;
        _kind = so.id == ModEmployees.FeederId ? WorkerKind.Feeder
            : so.id == ModEmployees.GrowerId ? WorkerKind.Grower
            : so.id == ModEmployees.OrchardId ? WorkerKind.Orchard
            : WorkerKind.Fisher;
        _agent = rc != null ? rc.agent : null;
        name = "ModWorker_" + so.title;
        ReadAnimationNames();

        // 开局明确使用无负重的闲置动画,避免静止时带着负重动画
        if (Controller != null) Controller.ChangeAnimationState(_idleAnim, 0f);
        _state = State.Idle;
        _scanDelay = 0.5f;
    }

    /// <summary>
    /// Returns the result of _inventory.Clone(). RestoreInventory takes such a snapshot and adds
    /// its stacks back.
    /// </summary>
    public WorkerInventory SnapshotInventory() => _inventory.Clone();

    /// <summary>
    /// Adds up the stack count and the summed amounts, with negative amounts counted as 0, before
    /// clearing, only for the log line. An empty backpack returns early without logging.
    /// </summary>
    public void ClearInventory(string reason = null) {
        if (_inventory == null || _inventory.IsEmpty) return;
        int stacks = _inventory.Stacks.Count;
        int amount = 0;
        for (int i = 0; i < _inventory.Stacks.Count; i++) {
            var st = _inventory.Stacks[i];
            if (st != null) amount += Mathf.Max(0, st.amount);
        }
        _inventory.Clear();
        string title = EmployeeSO != null ? EmployeeSO.title : name;
        string why = string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")";
        Plugin.Log.LogInfo(string.Format("[{0}] cleared own backpack: {1} stacks / {2} items{3}", title, stacks, amount, why));
    }

    /// <summary>
    /// Finds every ModWorker, including inactive ones, and clears each non-empty backpack. It
    /// returns how many were cleared. An exception stops the loop and returns the count reached so
    /// far.
    /// </summary>
    public static int ClearAllInventories(string reason) {
        int n = 0;
        try {
            var workers = UnityEngine.Object.FindObjectsOfType<ModWorker>(true);
            for (int i = 0; i < workers.Length; i++) {
                var w = workers[i];
                if (w == null || w._inventory == null || w._inventory.IsEmpty) continue;
                w.ClearInventory(reason);
                n++;
            }
        } catch (Exception ex) {
            Plugin.Log.LogWarning("[Day] ClearAllInventories failed: " + ex);
        }
        return n;
    }

    /// <summary>
    /// Adds each valid snapshot stack to the current backpack rather than replacing it, so existing
    /// contents stay. Stacks with no item or amount of 0 or less are skipped. A stack the backpack
    /// refuses is logged and dropped.
    /// </summary>
    public void RestoreInventory(WorkerInventory source) {
        if (source == null) return;
        for (int i = 0; i < source.Stacks.Count; i++) {
            var st = source.Stacks[i];
            if (st == null || st.so == null || st.amount <= 0) continue;
            if (!_inventory.Add(st.so, st.amount, st.cost, st.dayCounter)) {
                string title = EmployeeSO != null ? EmployeeSO.title : "worker";
                Plugin.Log.LogWarning(string.Format("[{0}] restore inventory failed: {1} x{2}", title, st.so.itemName, st.amount));
            }
        }
        string t = EmployeeSO != null ? EmployeeSO.title : "worker";
        if (!_inventory.IsEmpty) Plugin.Log.LogInfo("[" + t + "] restored inventory " + _inventory.Summary());
    }

    /// <summary>
    /// Fallback order: idle comes from the start state's idleAnimation, else "Idle". Walk comes
    /// from the start state, then from the restock-target state's walkAnimation, then "Walk". Work
    /// comes from the restock-target state's putAnimation, else "Work". The start state passed to
    /// Initialize takes precedence over the controller's startingState.
    /// </summary>
    private void ReadAnimationNames() {
        if (Controller == null) return;
        var start = _originalStartState != null ? _originalStartState : Controller.startingState;
        _idleAnim = ReadString(start, "idleAnimation", "");
        _walkAnim = ReadString(start, "walkAnimation", "");
        if (string.IsNullOrEmpty(_idleAnim)) _idleAnim = "Idle";
        if (string.IsNullOrEmpty(_walkAnim)) _walkAnim = ReadString(Controller.stateRestockTarget, "walkAnimation", "");
        if (string.IsNullOrEmpty(_walkAnim)) _walkAnim = "Walk";
        _workAnim = ReadString(Controller.stateRestockTarget, "putAnimation", "Work");
        try {
            var t = EmployeeSO != null ? EmployeeSO.title : "worker";
            var anim = Controller.GetComponent<Animator>();
            var avatar = anim != null && anim.avatar != null ? anim.avatar.name : "null";
            Plugin.Log.LogInfo("[Anim] " + t + " idle=" + _idleAnim + " walk=" + _walkAnim + " work=" + _workAnim
                + " (start=" + (start != null ? start.GetType().Name : "null") + ", avatar=" + avatar + ")");
        } catch { }
    }

    /// <summary>
    /// Reads a public or non-public instance field by name. A null object, a missing field, a
    /// non-string value or an empty string all return the fallback.
    /// </summary>
    private static string ReadString(object obj, string field, string fallback) {
        if (obj == null) return fallback;
        var fi = obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (fi == null) return fallback;
        var v = fi.GetValue(obj) as string;
        return string.IsNullOrEmpty(v) ? fallback : v;
    }

    // ---- 字段缓存工具 ----
    private static Unity.Netcode.NetworkVariable<long> NvLong(object obj, FieldInfo fi) => fi != null ? fi.GetValue(obj) as Unity.Netcode.NetworkVariable<long> : null;
    /// <summary>
    /// These three helpers return null both when the FieldInfo is missing and when the field holds
    /// some other type. Every caller treats null as "skip this object".
    /// </summary>
    private static Unity.Netcode.NetworkVariable<int> NvInt(object obj, FieldInfo fi) => fi != null ? fi.GetValue(obj) as Unity.Netcode.NetworkVariable<int> : null;
    private static Unity.Netcode.NetworkVariable<bool> NvBool(object obj, FieldInfo fi) => fi != null ? fi.GetValue(obj) as Unity.Netcode.NetworkVariable<bool> : null;

    /// <summary>
    /// Runs only on the server, with an agent and controller present. When workers are disabled in
    /// the config, it leaves any greenhouse, drops every target and path, and idles on the spot,
    /// then returns before any timer advances.
    /// </summary>
    void Update() {
        var gm = GameManager.Instance;
        if (gm == null || !gm.IsServer) return;
        if (_agent == null || Controller == null) return;

        // The reset happens only if something is active, so a worker that is already idle does not
        // replay the idle animation every frame while disabled.
        if (!AutomationStore.Config.workersEnabled) {
            // 关工: 先从离网区域退回入口
            if (_offMeshInside || _offMeshPhase != 0) EscapeOffMeshToEntry();
            // 同时清掉当前目标和寻路残留,停在原地闲置
            if (_state != State.Idle || _action != 0 || (_agent != null && _agent.hasPath)) {
                _state = State.Idle;
                _action = 0;
                _dirt = null; _plantArea = null; _animal = null; _tillTarget = null; _tillArea = null;
                _sprinkler = null; _restockArea = null; _restockSpecies = 0; _restockYaw = 0f;
                _unloadItem = null; _unloadProduct = null; _unloadChest = null;
                _treeTarget = null; _hiveTarget = null; _groundItem = null; _fisherTrap = null;
                _waitTarget = Vector3.zero; _waitIdle = false;
                if (_agent != null && _agent.hasPath) _agent.ResetPath();
                Controller.ChangeAnimationState(_idleAnim, 0.1f);
            }
            // 下次开工后很快重新扫描
            _scanDelay = 0.5f;
            return;
        }

        // Timers advance only while workers are enabled, so time spent disabled does not count
        // toward stuck limits.
        float dt = Time.deltaTime;
        if (_scanDelay > 0f) _scanDelay -= dt;
        if (_warnCooldown > 0f) _warnCooldown -= dt;
        _stateTime += dt;

        switch (_state) {
        // An idle worker just waits for the scan countdown. TryPickTarget either starts a move or
        // sends the worker to wait.
        case State.Idle:
            if (_scanDelay <= 0f) TryPickTarget();
            break;
        // Phase 1 has its own 8 s limit inside UpdateOffMeshToEntry, and phases 2 and 3 have
        // theirs inside UpdateOffMeshDirect. Only a plain navmesh move uses the 6 s limit here,
        // which skips the target for 45 s and rescans after 0.3 s.
        case State.Moving:
            _stuckTime += dt;
            if (_offMeshPhase == 1) {
                UpdateOffMeshToEntry();
            } else if (_offMeshPhase == 2 || _offMeshPhase == 3) {
                UpdateOffMeshDirect(dt);
            } else if (Arrived()) {
                _stateTime = 0f;
                _state = State.Working;
                Controller.ChangeAnimationState(_workAnim, 0.05f);
            } else if (_stuckTime > 6f) {
                if (ReachDebug) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] path blocked (kind=" + _kind + ", action=" + _action + "); skipping current target.");
                MarkActionTargetSkipped();
                AbortCurrentAction();
                _scanDelay = 0.3f;
            }
            break;
        // The 0.55 s wait lets the work animation play before the effect. State is cleared whether
        // or not DoAction succeeded, so a failed action simply leads to a fresh scan 0.15 s later.
        case State.Working:
            if (_stateTime >= 0.55f) {
                DoAction();
                ClearActionState();
                _state = State.Idle;
                _scanDelay = 0.15f;
                Controller.ChangeAnimationState(_idleAnim, 0.05f);
            }
            break;
        // TryPickTarget may have started a new move and left Waiting. UpdateWaiting runs only if
        // the worker is still waiting, so it cannot undo the new move.
        case State.Waiting:
            if (_scanDelay <= 0f) {
                TryPickTarget();
            }
            if (_state == State.Waiting) UpdateWaiting(dt);
            break;
        }
    }

    /// <summary>
    /// Drops all target references and the reach data. It does not touch the off-mesh fields or the
    /// state machine, so callers set those themselves.
    /// </summary>
    private void ClearActionState() {
        _dirt = null; _plantArea = null; _animal = null; _tillTarget = null; _tillArea = null; _tillSpecies = 0;
        _sprinkler = null;
        _unloadItem = null; _unloadProduct = null; _unloadChest = null; _unloadScatter = false;
        _restockArea = null; _restockSpecies = 0; _restockYaw = 0f;
        _treeTarget = null; _hiveTarget = null; _groundItem = null; _fisherTrap = null;
        _action = 0; _standPos = Vector3.zero; _standLos = true; _hasActionTarget = false;
    }

    /// <summary>
    /// Leaves the greenhouse first, so the agent is re-enabled and warped to the entry before the
    /// path is reset. The 0.3 s rescan delay prevents an immediate retry of a target that was just
    /// skipped.
    /// </summary>
    private void AbortCurrentAction() {
        if (_offMeshInside || _offMeshPhase != 0) EscapeOffMeshToEntry();
        if (_agent != null && _agent.hasPath) _agent.ResetPath();
        ClearActionState();
        _waitIdle = false;
        _state = State.Idle;
        _stateTime = 0f;
        _stuckTime = 0f;
        _scanDelay = 0.3f;
        Controller.ChangeAnimationState(_idleAnim, 0.05f);
    }

    /// <summary>
    /// Orchard workers share the farm sign with growers. Every kind other than Feeder, Grower and
    /// Orchard uses the fisher sign. Any exception while reading SignManager counts as no sign.
    /// </summary>
    private Transform WaitSignForKind() {
        try {
            switch (_kind) {
                case WorkerKind.Feeder: return SignManager.BarnSign != null ? SignManager.BarnSign.transform : null;
                case WorkerKind.Grower:
                case WorkerKind.Orchard: return SignManager.FarmSign != null ? SignManager.FarmSign.transform : null;
                default: return SignManager.FisherSign != null ? SignManager.FisherSign.transform : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Searches 9 rings from 1.0 m to 5.0 m in 0.5 m steps, 16 angles each, around the sign or the
    /// home position. A point must be on the navmesh within 1.2 m, no more than 2.5 m above or
    /// below the anchor, at least 0.6 m from it, and reachable by a path ending within 0.8 m. The
    /// first ring with any valid point wins, taking the point closest to the anchor.
    /// </summary>
    private bool TryGetWaitPoint(out Vector3 wait) {
        if (_hasWaitSpot) {
            wait = _waitSpot;
            return true;
        }
        wait = transform.position;
        if (_agent == null) return false;
        // A failed search keeps the attempt time, so it is retried no sooner than 2 s later.
        if (Time.time < _waitSpotScanAt) return false;
        _waitSpotScanAt = Time.time + 2f;
        var signTr = WaitSignForKind();
        Vector3 anchor = signTr != null ? signTr.position : HomePosition;
        // A zero anchor means there is neither a sign nor a home position, so there is nowhere to
        // wait.
        if (anchor == Vector3.zero) return false;

        Vector3 from = transform.position;
        NavMeshHit selfHit;
        // The path start is snapped to the navmesh within 4 m. Otherwise the raw position is used
        // and the paths may fail.
        if (NavMesh.SamplePosition(transform.position, out selfHit, 4f, NavMesh.AllAreas)) from = selfHit.position;

        bool found = false;
        float best = float.MaxValue;
        for (int ring = 0; ring < 9; ring++) {
            float radius = 1.0f + ring * 0.5f;
            for (int step = 0; step < 16; step++) {
                float ang = step * Mathf.PI * 2f / 16f;
                Vector3 raw = anchor + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 1.2f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - anchor.y) > 2.5f) continue;
                float d = HorizontalDistance(hit.position, anchor);
                if (d < 0.6f) continue;
                if (!NavMesh.CalculatePath(from, hit.position, NavMesh.AllAreas, _reachPath)) continue;
                if (_reachPath.status == NavMeshPathStatus.PathInvalid) continue;
                if (_reachPath.corners.Length == 0) continue;
                if (HorizontalDistance(_reachPath.corners[_reachPath.corners.Length - 1], hit.position) > 0.8f) continue;
                found = true;
                if (d < best) {
                    best = d;
                    wait = hit.position;
                }
            }
            // Rings grow outward, so the first ring with a hit gives the closest usable distance.
            // For example, if ring index 2 (radius 2.0 m) has a hit, the larger rings are never
            // sampled.
            if (found) break;
        }
        if (found) {
            _hasWaitSpot = true;
            _waitSpot = wait;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Four outcomes: a worker inside a greenhouse first slides back out; with no wait point it
    /// idles where it stands; within 0.8 m of the point it idles in Waiting; otherwise it walks
    /// there. Every path sets a 0.5 s rescan, so waiting workers keep polling for work.
    /// </summary>
    private void GoWaitAtSign() {
        // 没活干: 走到配置牌旁等活干;找不到等待点就原地闲置
        if (_offMeshInside) {
            StartOffMeshReturn();
            return;
        }
        Vector3 wait;
        if (!TryGetWaitPoint(out wait)) {
            _state = State.Idle;
            _waitIdle = false;
            _waitTarget = Vector3.zero;
            _scanDelay = 0.5f;
            if (_agent != null && _agent.enabled && _agent.hasPath) _agent.ResetPath();
            Controller.ChangeAnimationState(_idleAnim, 0.05f);
            return;
        }
        _waitTarget = wait;
        if (_agent == null || !_agent.enabled) {
            _state = State.Waiting;
            _waitIdle = true;
            _scanDelay = 0.5f;
            Controller.ChangeAnimationState(_idleAnim, 0.05f);
            return;
        }
        // 0.8 m counts as already there, which avoids re-pathing over tiny distances on each
        // rescan.
        if (HorizontalDistance(transform.position, wait) <= 0.8f) {
            if (_agent.hasPath) _agent.ResetPath();
            if (_state != State.Waiting || !_waitIdle)
                Controller.ChangeAnimationState(_idleAnim, 0.05f);
            _state = State.Waiting;
            _waitIdle = true;
            _scanDelay = 0.5f;
            _stuckTime = 0f;
            return;
        }
        // A new destination is set only on entering Waiting, after having stood idle (and since
        // drifted beyond 0.8 m), or when the path was lost. Otherwise the walk in progress is
        // kept, so the 0.5 s rescans do not restart pathfinding.
        bool firstOrLost = _state != State.Waiting || _waitIdle || !_agent.enabled || (!_agent.hasPath && !_agent.pathPending);
        if (_state != State.Waiting)
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] no work in range - heading to config sign to wait (" + wait + ")");
        _state = State.Waiting;
        _scanDelay = 0.5f;
        if (firstOrLost) {
            _waitIdle = false;
            _stuckTime = 0f;
            _agent.isStopped = false;
            _agent.SetDestination(wait);
            Controller.ChangeAnimationState(_walkAnim, 0.1f);
        }
    }

    /// <summary>
    /// Arrival here is loose: no path, or 0.6 m remaining, counts once no path is pending. The
    /// agent is then stopped and its velocity cleared so it does not drift. A walk that has not
    /// arrived after 8 s gives up and idles.
    /// </summary>
    private void UpdateWaiting(float dt) {
        if (_agent == null || !_agent.enabled) {
            _state = State.Idle;
            _scanDelay = 0.5f;
            return;
        }
        bool arrived = !_agent.pathPending && (!_agent.hasPath || _agent.remainingDistance <= 0.6f);
        if (arrived) {
            if (_agent.hasPath) _agent.ResetPath();
            if (_agent.velocity.sqrMagnitude > 0.01f) _agent.velocity = Vector3.zero;
            _stuckTime = 0f;
            if (!_waitIdle) {
                _waitIdle = true;
                Controller.ChangeAnimationState(_idleAnim, 0.1f);
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] waiting at config sign (" + transform.position + ")");
            }
        } else {
            _stuckTime += dt;
            if (_stuckTime > 8f) {
                _agent.ResetPath(); _agent.velocity = Vector3.zero;
                _state = State.Idle;
                _waitIdle = false;
                _stuckTime = 0f;
                _scanDelay = 0.5f;
                Controller.ChangeAnimationState(_idleAnim, 0.1f);
            }
        }
    }

    /// <summary>
    /// Warps back to the entry only when the worker actually passed it (inside, or sliding in phase
    /// 2 or 3) and an entry is known. In phase 1 the agent is still on the navmesh, so dropping the
    /// path is enough. All off-mesh fields are reset either way.
    /// </summary>
    private void EscapeOffMeshToEntry() {
        bool entryValid = _agent != null && _offMeshEntry != Vector3.zero;
        bool hasCompletedEntry = _offMeshInside || _offMeshPhase == 2 || _offMeshPhase == 3;
        if (entryValid && hasCompletedEntry) {
            if (!_agent.enabled) _agent.enabled = true;
            transform.position = _offMeshEntry;
            _agent.Warp(_offMeshEntry);
            _agent.isStopped = false;
            if (_agent.hasPath) _agent.ResetPath();
        } else if (_agent != null && _agent.hasPath) {
            _agent.ResetPath();
        }
        _offMeshInside = false;
        _offMeshPhase = 0;
        _offMeshStuck = 0f;
        _offMeshAreaId = 0;
    }

    /// <summary>
    /// Only growers use greenhouses. The area at the destination must exist and have isGreenhouse
    /// set.
    /// </summary>
    private bool TryGetGreenhouseArea(Vector3 dest, out AreaDef area) {
        area = null;
        if (_kind != WorkerKind.Grower) return false;
        area = AutomationStore.FindAreaAt(WorkerKind.Grower, dest);
        return area != null && area.isGreenhouse;
    }

    /// <summary>
    /// Tries five probes: the area centre and the midpoints of its four sides at centre height.
    /// Each is snapped to the navmesh within 15 m and kept only if the worker can reach it with a
    /// path ending within 0.8 m. The reachable probe nearest the centre becomes the entry. If the
    /// worker is not within 4 m of the navmesh, this fails at once.
    /// </summary>
    private bool FindOffMeshEntry(AreaDef area, out Vector3 entry) {
        entry = Vector3.zero;
        if (area == null) return false;
        NavMeshHit selfHit;
        if (!NavMesh.SamplePosition(transform.position, out selfHit, 4f, NavMesh.AllAreas)) return false;

        Vector3 c = area.center;
        Vector3[] probes = new Vector3[] {
            c,
            new Vector3(area.min.x, c.y, c.z),
            new Vector3(area.max.x, c.y, c.z),
            new Vector3(c.x, c.y, area.min.z),
            new Vector3(c.x, c.y, area.max.z)
        };
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < probes.Length; i++) {
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(probes[i], out hit, 15f, NavMesh.AllAreas)) continue;
            if (!NavMesh.CalculatePath(selfHit.position, hit.position, NavMesh.AllAreas, _reachPath)) continue;
            if (_reachPath.corners.Length == 0) continue;
            if (HorizontalDistance(_reachPath.corners[_reachPath.corners.Length - 1], hit.position) > 0.8f) continue;
            float dist = HorizontalDistance(hit.position, c);
            if (dist < best) {
                best = dist;
                entry = hit.position;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Moves 0.85 m from the target toward the area centre, keeping 0.2 m inside the area bounds.
    /// If clamping leaves the point less than 0.3 m from the target, the worker stands on the
    /// target itself. A target at the exact centre uses +z as the direction.
    /// </summary>
    private Vector3 GetDirectStandPoint(AreaDef area, Vector3 target) {
        Vector3 stand = target;
        if (area == null) return stand;
        Vector3 toCenter = new Vector3(area.center.x - target.x, 0f, area.center.z - target.z);
        if (toCenter.sqrMagnitude < 0.01f) toCenter = Vector3.forward;
        toCenter.Normalize();
        Vector3 cand = target + toCenter * 0.85f;
        cand.x = Mathf.Clamp(cand.x, area.min.x + 0.2f, area.max.x - 0.2f);
        cand.z = Mathf.Clamp(cand.z, area.min.z + 0.2f, area.max.z - 0.2f);
        cand.y = target.y;
        if (HorizontalDistance(cand, target) >= 0.3f) stand = cand;
        return stand;
    }

    /// <summary>
    /// Used when the worker is already inside the same greenhouse. No navmesh is involved, so it
    /// goes straight to phase 2. Line of sight is switched off because the slide ends exactly on
    /// the stand point.
    /// </summary>
    private bool StartOffMeshDirect(Vector3 dest, float range, AreaDef area) {
        _offMeshStand = GetDirectStandPoint(area, dest);
        _actionTargetPos = dest;
        _standPos = _offMeshStand;
        _actionRange = range;
        _hasActionTarget = true;
        _standLos = false;
        _offMeshPhase = 2;
        _offMeshStuck = 0f;
        _state = State.Moving;
        _stateTime = 0f;
        _stuckTime = 0f;
        _waitIdle = false;
        Controller.ChangeAnimationState(_walkAnim, 0.1f);
        return true;
    }

    /// <summary>
    /// Fails only if no reachable entry exists, and MoveTo then tries an ordinary navmesh move. On
    /// success the agent walks to the entry (phase 1) while the stand point inside is already
    /// stored for phase 2.
    /// </summary>
    private bool StartOffMeshToArea(Vector3 dest, float range, AreaDef area) {
        Vector3 entry;
        if (!FindOffMeshEntry(area, out entry)) return false;
        _offMeshInside = false;
        _offMeshPhase = 1;
        _offMeshEntry = entry;
        _offMeshStand = GetDirectStandPoint(area, dest);
        _offMeshAreaId = area.areaId;
        _offMeshStuck = 0f;
        _actionTargetPos = dest;
        _standPos = _offMeshStand;
        _actionRange = range;
        _hasActionTarget = true;
        _standLos = false;
        _targetPos = entry;
        if (_agent != null) {
            _agent.isStopped = false;
            _agent.SetDestination(entry);
        }
        _stuckTime = 0f;
        _state = State.Moving;
        _stateTime = 0f;
        _waitIdle = false;
        Controller.ChangeAnimationState(_walkAnim, 0.1f);
        return true;
    }

    /// <summary>
    /// Reaching the entry counts either within 0.8 m or when the agent reports 0.6 m or less
    /// remaining. The agent is then disabled so the transform can move freely through the
    /// non-navmesh greenhouse floor, and the worker is snapped onto the entry.
    /// </summary>
    private void UpdateOffMeshToEntry() {
        if (_agent == null) { AbortCurrentAction(); return; }
        bool arrived = HorizontalDistance(transform.position, _offMeshEntry) <= 0.8f;
        if (!_agent.pathPending && _agent.hasPath && _agent.remainingDistance <= 0.6f) arrived = true;
        if (!arrived) {
            // _stuckTime is advanced by Update's Moving case before this runs, so this is 8 s of
            // walking toward the entry.
            if (_stuckTime > 8f) {
                MarkActionTargetSkipped();
                AbortCurrentAction();
                _scanDelay = 0.3f;
            }
            return;
        }
        if (_agent.hasPath) _agent.ResetPath();
        if (_agent.enabled) _agent.enabled = false;
        transform.position = _offMeshEntry;
        _offMeshInside = true;
        _offMeshPhase = 2;
        _offMeshStuck = 0f;
        _stuckTime = 0f;
        Controller.ChangeAnimationState(_walkAnim, 0.1f);
    }

    /// <summary>
    /// Speed is the agent speed clamped to 2.0–6.5 m/s, or 3.5 without an agent. For example, at
    /// speed 3.5 and a 0.02 s frame the worker moves 0.07 m. Height is held at the current y and
    /// only x/z are chased. Turning eases toward the motion direction at 8×dt per frame.
    /// </summary>
    private void UpdateOffMeshDirect(float dt) {
        float speed = _agent != null ? Mathf.Clamp(_agent.speed, 2.0f, 6.5f) : 3.5f;
        if (_offMeshPhase == 2) {
            Vector3 dest = new Vector3(_standPos.x, transform.position.y, _standPos.z);
            Vector3 delta = dest - transform.position;
            float dist = delta.magnitude;
            // Within 0.12 m the worker snaps onto the stand point and goes straight to Working.
            // Arrived() is skipped because it needs the disabled agent.
            if (dist <= 0.12f) {
                transform.position = new Vector3(_standPos.x, transform.position.y, _standPos.z);
                _offMeshStuck = 0f;
                _state = State.Working;
                _stateTime = 0f;
                _stuckTime = 0f;
                Controller.ChangeAnimationState(_workAnim, 0.05f);
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, dest, speed * dt);
            if (delta.sqrMagnitude > 0.0001f) {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta, Vector3.up), Mathf.Clamp01(8f * dt));
            }
            _offMeshStuck += dt;
            // An inward slide that takes over 8 s marks the target skipped and aborts.
            // AbortCurrentAction then warps the worker back to the entry.
            if (_offMeshStuck > 8f) {
                if (ReachDebug) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] offmesh direct move stuck; skipping target.");
                MarkActionTargetSkipped();
                AbortCurrentAction();
                _scanDelay = 0.3f;
            }
        } else {
            Vector3 dest = new Vector3(_offMeshEntry.x, transform.position.y, _offMeshEntry.z);
            Vector3 delta = dest - transform.position;
            float dist = delta.magnitude;
            // Phase 3 ends on the entry point, where FinishOffMeshReturn re-enables the agent.
            if (dist <= 0.12f) {
                transform.position = _offMeshEntry;
                FinishOffMeshReturn();
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, dest, speed * dt);
            if (delta.sqrMagnitude > 0.0001f) {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta, Vector3.up), Mathf.Clamp01(8f * dt));
            }
            _offMeshStuck += dt;
            // An outward slide gets 12 s before the worker is warped to the entry anyway.
            if (_offMeshStuck > 12f) {
                EscapeOffMeshToEntry();
                ClearActionState();
                _state = State.Idle;
                _stuckTime = 0f;
                _scanDelay = 0.3f;
                Controller.ChangeAnimationState(_idleAnim, 0.05f);
            }
        }
    }

    /// <summary>
    /// Leaving drops the current target. The worker rescans once back at the entry, because the
    /// target outside this greenhouse needs a fresh navmesh stand point. If the worker is not
    /// inside, only the phase is reset.
    /// </summary>
    private void StartOffMeshReturn() {
        if (!_offMeshInside) {
            _offMeshPhase = 0;
            return;
        }
        ClearActionState();
        _offMeshPhase = 3;
        _offMeshStuck = 0f;
        _stuckTime = 0f;
        _state = State.Moving;
        _stateTime = 0f;
        _waitIdle = false;
        Controller.ChangeAnimationState(_walkAnim, 0.1f);
    }

    /// <summary>
    /// Warp is needed because the transform moved while the agent was disabled, and the agent must
    /// be placed back on the navmesh at the entry. The 0.1 s rescan picks the next target almost at
    /// once.
    /// </summary>
    private void FinishOffMeshReturn() {
        if (_agent != null) {
            if (!_agent.enabled) _agent.enabled = true;
            if (_offMeshEntry != Vector3.zero) {
                transform.position = _offMeshEntry;
                _agent.Warp(_offMeshEntry);
            }
            _agent.isStopped = false;
            if (_agent.hasPath) _agent.ResetPath();
        }
        _offMeshInside = false;
        _offMeshPhase = 0;
        _offMeshAreaId = 0;
        _offMeshStuck = 0f;
        ClearActionState();
        _state = State.Idle;
        _stateTime = 0f;
        _stuckTime = 0f;
        _scanDelay = 0.1f;
        Controller.ChangeAnimationState(_idleAnim, 0.05f);
    }

    /// <summary>
    /// Ignores height, so stacked floors and slopes do not affect reach or arrival distances.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b) {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Gives the world position of the current target by kind and action code. The restock spot is
    /// returned as a stored coordinate. Every other case returns false when its target reference is
    /// null.
    /// </summary>
    private bool ActionTargetPosition(out Vector3 pos) {
        pos = transform.position;
        if (_kind == WorkerKind.Grower) {
            if (_action == 7) {
                if (_tillTarget == null) return false;
                pos = _tillTarget.transform.position;
                return true;
            }
            if (_action == 8) {
                if (_sprinkler == null) return false;
                pos = _sprinkler.transform.position;
                return true;
            }
            if (_dirt == null) return false;
            pos = _dirt.transform.position;
            return true;
        }
        if (_kind == WorkerKind.Feeder) {
            if (_action == 15) {
                if (_groundItem == null) return false;
                pos = _groundItem.transform.position;
                return true;
            }
            if (_action == 6) {
                pos = _restockSpot;
                return true;
            }
            if (_animal == null) return false;
            pos = _animal.transform.position;
            return true;
        }
        if (_kind == WorkerKind.Orchard) {
            if (_action == 12) {
                if (_hiveTarget == null) return false;
                pos = _hiveTarget.transform.position;
                return true;
            }
            if (_treeTarget == null) return false;
            pos = _treeTarget.transform.position;
            return true;
        }
        if (_fisherTrap == null) return false;
        pos = _fisherTrap.transform.position;
        return true;
    }

    /// <summary>
    /// Unloading is checked before kind, so every kind reaches 1.8 m to a chest and 2.4 m to a
    /// stack or spot. Otherwise growers reach 2.6 m, feeders 2.4 m (2.2 m for ground meat), orchard
    /// workers 2.8 m and fishers 2.6 m.
    /// </summary>
    private float ActionReachRange() {
        if (_action == 9) return _unloadChest != null ? 1.8f : 2.4f;
        if (_kind == WorkerKind.Grower) return 2.6f;
        if (_kind == WorkerKind.Feeder) {
            if (_action == 15) return 2.2f;
            return 2.4f;
        }
        if (_kind == WorkerKind.Orchard) return 2.8f;
        return 2.6f;
    }

    /// <summary>
    /// Casts from 1.2 m above the worker to 0.4 m above the target. A hit within 0.8 m of the end
    /// point still counts as visible, so the target's own colliders do not block it. A physics
    /// exception counts as visible.
    /// </summary>
    private bool HasLineOfSight(Vector3 from, Vector3 target) {
        Vector3 eye = from + Vector3.up * 1.2f;
        Vector3 end = target + Vector3.up * 0.4f;
        try {
            RaycastHit hit;
            if (Physics.Linecast(eye, end, out hit, ~0, QueryTriggerInteraction.Ignore)) {
                return Vector3.Distance(hit.point, end) <= 0.8f;
            }
            return true;
        } catch { return true; }
    }

    /// <summary>
    /// The worker must be within 0.9 m of its planned stand point, within range plus 0.3 m of the
    /// target horizontally, and within 2.5 m vertically. With range 2.4, standing 2.6 m away passes
    /// (limit 2.7) and 2.8 m fails. Line of sight is checked only when the stand point was chosen
    /// with it, and never for unloading.
    /// </summary>
    private bool InActionReach() {
        if (!_hasActionTarget) return false;
        if (HorizontalDistance(transform.position, _standPos) > 0.9f) return false;
        if (HorizontalDistance(transform.position, _actionTargetPos) > _actionRange + 0.3f) return false;
        if (Mathf.Abs(transform.position.y - _actionTargetPos.y) > 2.5f) return false;
        if (_standLos && _action != 9 && !HasLineOfSight(transform.position, _actionTargetPos)) return false;
        return true;
    }

    /// <summary>
    /// Returns the scene object that a skip mark should attach to. A restock spot has none, and for
    /// unloading only an existing stack does.
    /// </summary>
    private GameObject CurrentActionTargetObject() {
        if (_action == 9) return _unloadItem != null ? _unloadItem.gameObject : null;
        if (_kind == WorkerKind.Grower) {
            if (_action == 7) return _tillTarget != null ? _tillTarget.gameObject : null;
            if (_action == 8) return _sprinkler != null ? _sprinkler.gameObject : null;
            return _dirt != null ? _dirt.gameObject : null;
        }
        if (_kind == WorkerKind.Feeder) {
            if (_action == 15) return _groundItem != null ? _groundItem.gameObject : null;
            if (_action == 6) return null; // 补货点只是一个坐标,不是场景对象
            return _animal != null ? _animal.gameObject : null;
        }
        if (_kind == WorkerKind.Orchard) {
            if (_action == 12) return _hiveTarget != null ? _hiveTarget.gameObject : null;
            return _treeTarget != null ? _treeTarget.gameObject : null;
        }
        return _fisherTrap != null ? _fisherTrap.gameObject : null;
    }

    /// <summary>
    /// An expired entry is removed when it is looked up, so the table only shrinks as skipped
    /// objects get checked again.
    /// </summary>
    private bool IsTargetSkipped(GameObject go) {
        if (go == null) return false;
        int id = go.GetInstanceID();
        float until;
        if (!_skipTargetUntil.TryGetValue(id, out until)) return false;
        if (Time.time >= until) {
            _skipTargetUntil.Remove(id);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Objects are skipped for 45 s. Unload or restock without an object instead blocks the whole
    /// search for 8 s through _spotRetryAt.
    /// </summary>
    private void MarkActionTargetSkipped() {
        var go = CurrentActionTargetObject();
        if (go != null) _skipTargetUntil[go.GetInstanceID()] = Time.time + 45f;
        else if (_action == 9 || _action == 6) _spotRetryAt = Time.time + 8f; // 卸货/补货 没有场景对象,靠冷却重试
    }

    // ---- 移动 ----
    private static void SpendCoins(GameManager gm, int delta, string desc) {
        // Callers pass a negative delta to spend. Zero is ignored, so free items log no
        // transaction.
        if (gm == null || delta == 0) return;
        gm.IncrementCoinsServer(delta, TransactionType.Purchase, desc);
    }

    /// <summary>
    /// First tries to stay put: if the worker is already within range, within 2.5 m vertically, has
    /// line of sight (not needed for unloading) and is within 2 m of the navmesh, its snapped
    /// position is used. Otherwise it rings the target and keeps the nearest reachable candidate.
    /// Candidates without line of sight are accepted, but then _standLos is false, so arrival skips
    /// the raycast.
    /// </summary>
    private bool FindStandPoint(Vector3 target, float range, out Vector3 stand) {
        stand = transform.position;
        if (_agent == null) return false;

        NavMeshHit selfDirect;
        if ((_action == 9 || HasLineOfSight(transform.position, target))
            && HorizontalDistance(transform.position, target) <= range
            && Mathf.Abs(transform.position.y - target.y) <= 2.5f
            && NavMesh.SamplePosition(transform.position, out selfDirect, 2f, NavMesh.AllAreas)) {
            stand = selfDirect.position;
            _standLos = true;
            return true;
        }
        NavMeshHit start;
        if (!NavMesh.SamplePosition(transform.position, out start, 2f, NavMesh.AllAreas)) {
            if (ReachDebug) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] stand search: self not on navmesh at " + transform.position);
            return false;
        }

        // 在目标周围由近到远的圆环上找站位, 只采纳真正可达的格子,
        // 取离目标最近的一个
        float maxR = Mathf.Max(0.8f, range + 0.25f);
        // Rings sit at 45%, 75% and 100% of maxR, where maxR is range plus 0.25 with at least 0.8.
        // For range 2.4 this gives maxR 2.65 and rings at about 1.19, 1.99 and 2.65 m. The ri = -1
        // pass probes the target position itself with radius 0.
        float[] rings = new float[] { maxR * 0.45f, maxR * 0.75f, maxR };
        bool found = false;
        float bestDist = float.MaxValue;
        Vector3 bestPos = Vector3.zero;
        bool bestLos = false;
        int sampledCount = 0, pathedCount = 0;

        for (int ri = -1; ri < rings.Length; ri++) {
            float r = ri < 0 ? 0f : rings[ri];
            // 已找到可达站位时, 不再向明显更远的环扩张
            if (found && r > bestDist + 1.0f) break;
            int steps = ri < 0 ? 1 : 10;
            for (int step = 0; step < steps; step++) {
                float ang = step * Mathf.PI * 2f / 10f;
                Vector3 raw = target + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(raw, out hit, 0.9f, NavMesh.AllAreas)) continue;
                float dh = HorizontalDistance(hit.position, target);
                if (dh > range + 0.25f) continue;
                if (Mathf.Abs(hit.position.y - target.y) > 2.5f) continue;
                // 已有更近的候选时, 无需再对它做昂贵的寻路校验
                if (found && dh >= bestDist - 0.05f) continue;
                sampledCount++;
                NavMeshPath path = _reachPath;
                if (!NavMesh.CalculatePath(start.position, hit.position, NavMesh.AllAreas, path)) continue;
                if (path.corners.Length == 0) continue;
                // A path that ends more than 0.8 m short of the candidate means the agent would
                // stop somewhere else, so the candidate counts as unreachable.
                if (HorizontalDistance(path.corners[path.corners.Length - 1], hit.position) > 0.8f) continue;
                pathedCount++;
                bool los = _action == 9 || HasLineOfSight(hit.position, target);
                if (!found || dh < bestDist - 0.05f) {
                    found = true; bestDist = dh; bestPos = hit.position; bestLos = los;
                }
            }
        }

        if (!found) {
            if (ReachDebug) Plugin.Log.LogInfo("[ReachDbg] target=" + target + " action=" + _action + " self=" + transform.position + " start=" + start.position + " range=" + range + " sample=" + sampledCount + " path=" + pathedCount);
            return false;
        }
        stand = bestPos;
        _standLos = bestLos;
        return true;
    }

    /// <summary>
    /// Sets _standLos as a side effect through FindStandPoint and discards the stand point.
    /// </summary>
    private bool CanReach(Vector3 target, float range) {
        Vector3 stand;
        return FindStandPoint(target, range, out stand);
    }

    /// <summary>
    /// Without an agent, arrival is immediate. Otherwise the path must be computed, the reach check
    /// must pass, and at most 0.6 m of path may remain.
    /// </summary>
    private bool Arrived() {
        if (_agent == null) return true;
        if (_agent.pathPending) return false;
        if (!InActionReach()) return false;
        if (_agent.hasPath && _agent.remainingDistance > 0.6f) return false;
        return true;
    }

    /// <summary>
    /// Starts the walk to a target, or skips and aborts it and returns false. Greenhouse targets
    /// for growers go off-mesh: slide directly if already in that greenhouse, return first if in
    /// another, otherwise walk to an entry. If no entry is found, the ordinary navmesh search
    /// follows, and the attempt is then counted twice. Any target outside the greenhouse the worker
    /// is in makes it leave first. Returning true in that case does not mean the target will be
    /// worked, since the return clears it.
    /// </summary>
    private bool MoveTo(Vector3 dest) {
        if (_agent == null) return false;

        AreaDef greenhouseArea;
        if (_kind == WorkerKind.Grower && TryGetGreenhouseArea(dest, out greenhouseArea)) {
            // A third MoveTo within one pick pass skips that target rather than running another
            // expensive search.
            if (_inPick && _pickAttempts >= 2) {
                MarkActionTargetSkipped();
                AbortCurrentAction();
                return false;
            }
            _pickAttempts++;
            float greenRange = ActionReachRange();
            if (_offMeshInside && _offMeshAreaId == greenhouseArea.areaId) return StartOffMeshDirect(dest, greenRange, greenhouseArea);
            if (_offMeshInside) {
                StartOffMeshReturn();
                return true;
            }
            if (StartOffMeshToArea(dest, greenRange, greenhouseArea)) return true;
        } else if (_offMeshInside) {
            // 目标不在当前温室里: 先折返入口
            StartOffMeshReturn();
            return true;
        }

        if (_inPick && _pickAttempts >= 2) {
            MarkActionTargetSkipped();
            AbortCurrentAction();
            return false;
        }
        _pickAttempts++;
        float range = ActionReachRange();
        Vector3 stand;
        if (!FindStandPoint(dest, range, out stand)) {
            // If no navmesh stand point exists near a grower target that lies in any grower area,
            // an off-mesh entry into that area is tried before giving up.
            if (_kind == WorkerKind.Grower) {
                AreaDef offmeshArea = AutomationStore.FindAreaAt(WorkerKind.Grower, dest);
                if (offmeshArea != null && !_offMeshInside && StartOffMeshToArea(dest, range, offmeshArea)) return true;
            }
            if (ReachDebug) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] no reachable stand point (kind=" + _kind + ", action=" + _action + ") near " + dest + "; skipping target.");
            MarkActionTargetSkipped();
            AbortCurrentAction();
            return false;
        }
        float standDist = HorizontalDistance(stand, dest);
        // Reject any stand point farther than the range plus 0.25 m margin used by the ring
        // search.
        if (standDist > range + 0.25f) {
            if (ReachDebug) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] target out of reach (kind=" + _kind + ", action=" + _action + ", standD=" + standDist.ToString("0.0") + ", range=" + range.ToString("0.0") + "); skipping target " + dest + ".");
            MarkActionTargetSkipped();
            AbortCurrentAction();
            return false;
        }
        _actionTargetPos = dest;
        _standPos = stand;
        _actionRange = range;
        _hasActionTarget = true;
        // Records the reach data that Arrived and DoAction check, then walks the agent to the
        // stand point rather than onto the target.
        _targetPos = stand;
        _waitIdle = false;
        if (StandLog) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] stand=" + stand.ToString("F1") + " target=" + dest.ToString("F1") + " d=" + HorizontalDistance(stand, dest).ToString("0.0") + " kind=" + _kind + " action=" + _action + " los=" + _standLos);
        _agent.isStopped = false;
        _agent.SetDestination(stand);
        _stuckTime = 0f;
        _state = State.Moving;
        _stateTime = 0f;
        Controller.ChangeAnimationState(_walkAnim, 0.1f);
        return true;
    }

    /// <summary>
    /// While a coin retry is pending, no work is picked. An idle worker goes to wait, and the next
    /// scan is set to the remaining retry time, at least 0.05 s. Otherwise one pick pass runs with
    /// the MoveTo attempt limit. The finally clears _inPick even if a picker throws.
    /// </summary>
    private void TryPickTarget() {
        var gm = GameManager.Instance;
        if (gm == null || ItemRegistry.Instance == null) return;
        if (Time.time < _moneyRetryAt) {
            // 金币不够时暂停,等重试时间到了再挑活
            float retryDelay = Mathf.Max(0.05f, _moneyRetryAt - Time.time);
            if (_state == State.Idle) GoWaitAtSign();
            _scanDelay = retryDelay;
            return;
        }
        // 限制本轮挑选中 MoveTo 的尝试次数, 避免反复寻路
        _pickAttempts = 0;
        _inPick = true;
        try {
            if (_kind == WorkerKind.Grower) PickGrowerTarget();
            else if (_kind == WorkerKind.Feeder) PickFeederTarget();
            else if (_kind == WorkerKind.Orchard) PickOrchardTarget();
            else PickFisherTarget();
        } finally {
            _inPick = false;
        }
    }

    /// <summary>
    /// Priority: nearest mature crop that fits the backpack; unloading when mature crops exist but
    /// none fit; a sprinkler covering dry plots; the nearest dry plot; tilling; planting;
    /// unloading; waiting. Only plots with a valid seed and inside a grower area are counted for
    /// harvest and watering. The plot list is taken once and shared with sync, till and plant.
    /// </summary>
    private void PickGrowerTarget() {
        bool harvest = AutomationStore.Config.farmAutoHarvest;
        // 每轮挑选统一取一次块列表, 避免下面多处各自整图扫描
        var dirts = WorldScan.Find<BlockDirt>(1.5f);
        SyncGrowerPlantedCrops(dirts);
        bool hasConfig = AutomationStore.HasAnyAssignment(WorkerKind.Grower);
        BlockDirt harvestTarget = null;
        float harvestDist = float.MaxValue;
        BlockDirt waterTarget = null;
        float waterDist = float.MaxValue;
        var waterPlots = new List<BlockDirt>();
        Vector3 pos = transform.position;
        bool hasFullyGrown = false;

        for (int i = 0; i < dirts.Length; i++) {
            BlockDirt d = dirts[i];
            if (d == null) continue;
            if (IsTargetSkipped(d.gameObject)) continue;
            var siNv = NvLong(d, DirtSeedField);
            if (siNv == null) continue;
            long si = siNv.Value;
            if (si == -1) continue;
            SeedSO seed = GameManager.Instance.GetItemById(si) as SeedSO;
            if (seed == null) continue;
            if (AutomationStore.FindAreaAt(WorkerKind.Grower, d.transform.position) == null) continue;
            var dNv = NvInt(d, DirtDayField);
            if (dNv == null) continue;
            float dist = Vector3.Distance(pos, d.transform.position);

            // Maturity is considered only with farm auto-harvest on. With it off, mature plots can
            // still be watered but are never harvested.
            if (dNv.Value >= seed.daysToFullGrowth && harvest) {
                hasFullyGrown = true;
                var prod = seed.productSO;
                if (prod != null) {
                    // Unit cost in integer steps: basePrice / pack amount / harvestAmount, at
                    // least 1. For example 120 / 4 / 5 = 6, while 10 / 4 / 5 gives 0 and is raised
                    // to 1.
                    int unitPrice = Mathf.Max(1, seed.basePrice / Mathf.Max(1, seed.amount) / Mathf.Max(1, seed.harvestAmount));
                    if (_inventory.CanAdd(prod, seed.harvestAmount, unitPrice)) {
                        if (dist < harvestDist) { harvestDist = dist; harvestTarget = d; }
                    }
                }
            }
            var watered = NvBool(d, DirtWateredField);
            if (watered != null && !watered.Value) {
                waterPlots.Add(d);
                if (dist < waterDist) { waterDist = dist; waterTarget = d; }
            }
        }

        // MoveTo's result is not needed here. When it fails it has already skipped the plot and
        // reset the worker.
        if (harvestTarget != null) {
            _dirt = harvestTarget;
            _action = 2; // harvest
            MoveTo(harvestTarget.transform.position);
        } else if (hasFullyGrown && !_inventory.IsEmpty && TryStartUnload()) {
            // 背包装不下成熟作物: 先回去卸货
        } else if (TryPickGrowerSprinkler(waterPlots)) {
            // watering sprinkler located
        } else if (waterTarget != null) {
            _dirt = waterTarget;
            _action = 1; // water
            MoveTo(waterTarget.transform.position);
        } else if (TryPickGrowerTill(hasConfig, dirts) || TryPickGrowerPlant(hasConfig, dirts) || TryStartUnload()) {
            // started till / plant / unload
        } else if (Time.time < _moneyRetryAt) {
            // 金币不够买种子: 去等待点,到重试时间再扫描
            float retryDelay = Mathf.Max(0.05f, _moneyRetryAt - Time.time);
            GoWaitAtSign();
            _scanDelay = retryDelay;
        } else {
            GoWaitAtSign();
        }
    }

    // 把玩家手动种在已配置农场区里的作物同步进该区的分配数量(每区最多 16 格);
    // 区已满时先去掉区内已没有对应作物的旧分配
    private void SyncGrowerPlantedCrops(BlockDirt[] blocks) {
        // For each seeded plot in an unlocked grower area whose species IsAssigned does not report
        // for that area: when the area total is already 16, remove whole assignments whose species
        // no longer grows anywhere in the area, stopping once the total is below 16; then add one
        // count for the new species if there is room. For example, with A:10 (none planted) and
        // B:6 and a new species C, A is removed and C:1 is added. The store is saved once at the
        // end.
        if (blocks == null || blocks.Length == 0) return;
        GameManager gm = GameManager.Instance;
        if (gm == null) return;
        bool changed = false;
        const float eps = 0.1f;
        for (int i = 0; i < blocks.Length; i++) {
            BlockDirt d = blocks[i];
            if (d == null) continue;
            var siNv = NvLong(d, DirtSeedField);
            if (siNv == null) continue;
            long seed = siNv.Value;
            if (seed == -1) continue;
            AreaDef area = AutomationStore.FindAreaAt(WorkerKind.Grower, d.transform.position);
            if (area == null || !area.IsUnlocked(gm)) continue;
            if (AutomationStore.IsAssigned(WorkerKind.Grower, area.areaId, seed)) continue;

            if (AutomationStore.TotalCount(WorkerKind.Grower, area.areaId) >= 16) {
                var oldAssignments = AutomationStore.GetAssignments(WorkerKind.Grower, area.areaId);
                if (oldAssignments != null)
                    for (int ai = 0; ai < oldAssignments.Count; ai++) {
                        var old = oldAssignments[ai];
                        if (old == null || old.count <= 0) continue;
                        if (AutomationStore.TotalCount(WorkerKind.Grower, area.areaId) < 16) break;
                        bool existsOld = false;
                        for (int k = 0; k < blocks.Length; k++) {
                            BlockDirt od = blocks[k];
                            if (od == null) continue;
                            if (!AutomationStore.Contains(area, od.transform.position, eps)) continue;
                            var otherSeedNv = NvLong(od, DirtSeedField);
                            if (otherSeedNv != null && otherSeedNv.Value == old.itemId) { existsOld = true; break; }
                        }
                        if (!existsOld) {
                            AutomationStore.ChangeCount(WorkerKind.Grower, area.areaId, old.itemId, -old.count);
                            if (AutomationStore.TotalCount(WorkerKind.Grower, area.areaId) < 16) break;
                        }
                    }
            }
            if (AutomationStore.TotalCount(WorkerKind.Grower, area.areaId) < 16) {
                AutomationStore.ChangeCount(WorkerKind.Grower, area.areaId, seed, 1);
                changed = true;
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] synced planted crop " + NameOf(gm.GetItemById(seed)) + " into area " + area.label + " at " + d.transform.position);
            }
        }
        if (changed) AutomationStore.Save();
    }

    // 有未浇水的地块落在洒水器半径内时, 去开启最近的那个洒水器
    private bool TryPickGrowerSprinkler(List<BlockDirt> waterPlots) {
        // Only sprinklers whose radius (at least 0.1) reaches at least one dry plot are
        // considered, with 3D distance. The nearest one wins. If the move fails, the sprinkler
        // fields are reset so the next picker in the chain starts clean.
        if (waterPlots == null || waterPlots.Count == 0) return false;
        var sprinklers = WorldScan.Find<BlockSprinkler>(1.5f);
        if (sprinklers == null || sprinklers.Length == 0) return false;
        BlockSprinkler best = null;
        float bestDist = float.MaxValue;
        Vector3 pos = transform.position;
        for (int i = 0; i < sprinklers.Length; i++) {
            var s = sprinklers[i];
            if (s == null) continue;
            if (IsTargetSkipped(s.gameObject)) continue;
            float radius = Mathf.Max(0.1f, s.radius);
            float rad2 = radius * radius;
            Vector3 sp = s.transform.position;
            bool covers = false;
            for (int j = 0; j < waterPlots.Count; j++) {
                var d = waterPlots[j];
                if (d == null) continue;
                if ((d.transform.position - sp).sqrMagnitude <= rad2) { covers = true; break; }
            }
            if (!covers) continue;
            float dist = Vector3.Distance(pos, sp);
            if (dist < bestDist) {
                bestDist = dist;
                best = s;
            }
        }
        if (best == null) return false;
        _sprinkler = best;
        _action = 8; // 开启洒水器
        _dirt = null;
        if (MoveTo(best.transform.position)) return true;
        _sprinkler = null;
        _action = 0;
        return false;
    }

    // 配置区内地块数不足目标时, 先把野地(Dirt)开垦成可种植的地块(BlockDirt)
    private bool TryPickGrowerTill(bool hasConfig, BlockDirt[] dirts) {
        // For each unlocked area with assignments, the target plot count is the sum of assigned
        // counts, and the current count is every BlockDirt inside the area, seeded or not. Only
        // areas short of plots look for wild Dirt to till. The first assigned species is stored so
        // DoGrowerTill can check the area is still configured. The nearest tillable Dirt across
        // all short areas is chosen.
        if (!hasConfig) return false;
        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        var areas = AutomationStore.GetAreas(WorkerKind.Grower);
        if (areas == null || areas.Count == 0) return false;
        // 没传就自己取(带短时缓存),传进来就复用上面同一次快照
        if (dirts == null) dirts = WorldScan.Find<BlockDirt>(1.5f);

        var wildDirts = WorldScan.Find<Dirt>(1.5f);
        if (wildDirts == null || wildDirts.Length == 0) return false;

        AreaDef bestArea = null;
        Dirt bestDirt = null;
        long bestSpecies = 0;
        float bestDist = float.MaxValue;
        Vector3 pos = transform.position;

        for (int ai = 0; ai < areas.Count; ai++) {
            var a = areas[ai];
            if (a == null || !a.IsUnlocked(gm)) continue;
            var assign = AutomationStore.GetAssignments(WorkerKind.Grower, a.areaId);
            if (assign == null || assign.Count == 0) continue;

            int targetCount = 0;
            long species = 0;
            for (int j = 0; j < assign.Count; j++) {
                var e = assign[j];
                if (e == null || e.count <= 0) continue;
                targetCount += e.count;
                if (species == 0) species = e.itemId;
            }
            if (targetCount <= 0) continue;
            int current = 0;
            for (int j = 0; j < dirts.Length; j++) {
                var d = dirts[j];
                if (d == null) continue;
                if (AutomationStore.Contains(a, d.transform.position, 0.1f)) current++;
            }
            if (current >= targetCount) continue;

            var t = FindTillable(a, dirts, wildDirts);
            if (t == null) continue;
            float dist = Vector3.Distance(pos, t.transform.position);
            if (dist < bestDist) {
                bestDist = dist;
                bestDirt = t;
                bestArea = a;
                bestSpecies = species;
            }
        }

        if (bestDirt == null) return false;
        _tillTarget = bestDirt;
        _tillArea = bestArea;
        _tillSpecies = bestSpecies;
        _action = 7; // 开垦
        _dirt = null;
        if (MoveTo(bestDirt.transform.position)) return true;
        _tillTarget = null; _tillArea = null; _tillSpecies = 0;
        _action = 0;
        return false;
    }

    /// <summary>
    /// Reads the private health NetworkVariable. A missing field reads as not alive, so such Dirt
    /// is never tilled.
    /// </summary>
    private static bool IsHarvestableAlive(Harvestable h) {
        if (h == null) return false;
        var hpNv = HarvestHealthField != null ? HarvestHealthField.GetValue(h) as Unity.Netcode.NetworkVariable<int> : null;
        if (hpNv == null) return false;
        return hpNv.Value > 0;
    }

    private static void SetHarvestDead(Harvestable h) {
        if (h == null || HarvestHealthField == null) return;
        var hpNv = HarvestHealthField.GetValue(h) as Unity.Netcode.NetworkVariable<int>;
        if (hpNv != null) hpNv.Value = 0;
    }

    /// <summary>
    /// Returns the nearest living wild Dirt inside the area that is not skipped and has no
    /// BlockDirt within 0.8 m horizontally (0.64 is 0.8 squared).
    /// </summary>
    private Dirt FindTillable(AreaDef area, BlockDirt[] dirts, Dirt[] all) {
        if (area == null || all == null) return null;
        Dirt best = null;
        float bestDist = float.MaxValue;
        Vector3 pos = transform.position;
        for (int i = 0; i < all.Length; i++) {
            var d = all[i];
            if (d == null) continue;
            if (IsTargetSkipped(d.gameObject)) continue;
            if (!IsHarvestableAlive(d)) continue;
            Vector3 p = d.transform.position;
            if (!AutomationStore.Contains(area, p, 0.1f)) continue;
            // 排除已被田块占据的格子
            bool occupied = false;
            for (int j = 0; j < dirts.Length; j++) {
                var bd = dirts[j];
                if (bd == null) continue;
                Vector3 bp = bd.transform.position;
                float dx = bp.x - p.x, dz = bp.z - p.z;
                if (dx * dx + dz * dz < 0.64f) { occupied = true; break; }
            }
            if (occupied) continue;
            float dist = Vector3.Distance(pos, p);
            if (dist < bestDist) {
                bestDist = dist;
                best = d;
            }
        }
        return best;
    }

    // 配置区内某作物数量不足时, 找区内最近的空地块种下;
    // 库存里没有种子且金币不足时跳过并提示
    private bool TryPickGrowerPlant(bool hasConfig, BlockDirt[] dirts) {
        // For each assigned species short of its count in an area, finds the nearest empty plot
        // (seed -1) in that area. A species with no seed in stock and too few coins is skipped
        // with WarnMoney, which also sets the coin retry. The nearest empty plot across all area
        // and species pairs wins, and ties keep the first found.
        if (!hasConfig) return false;
        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        var areas = AutomationStore.GetAreas(WorkerKind.Grower);
        if (areas == null || areas.Count == 0) return false;
        // 没传就自己取(带短时缓存),传进来就复用上面同一次快照
        if (dirts == null) dirts = WorldScan.Find<BlockDirt>(1.5f);

        BlockDirt bestDirt = null;
        float bestDist = float.MaxValue;
        AreaDef bestArea = null;
        long bestSpecies = 0;
        Vector3 pos = transform.position;

        for (int ai = 0; ai < areas.Count; ai++) {
            var a = areas[ai];
            if (a == null || !a.IsUnlocked(gm)) continue;
            var assign = AutomationStore.GetAssignments(WorkerKind.Grower, a.areaId);
            if (assign == null) continue;
            for (int i = 0; i < assign.Count; i++) {
                var e = assign[i];
                if (e == null || e.count <= 0) continue;
                var seed = gm.GetItemById(e.itemId) as SeedSO;
                if (seed == null) continue;
                int current = 0;
                for (int j = 0; j < dirts.Length; j++) {
                    var d = dirts[j];
                    if (d == null) continue;
                    if (!AutomationStore.Contains(a, d.transform.position, 0.1f)) continue;
                    var sNv = NvLong(d, DirtSeedField);
                    if (sNv == null) continue;
                    if (sNv.Value == e.itemId) current++;
                }
                if (current >= e.count) continue;
                // 区内最近的空地块
                BlockDirt emptyPlot = null;
                float emptyDist = float.MaxValue;
                for (int j = 0; j < dirts.Length; j++) {
                    var d = dirts[j];
                    if (d == null) continue;
                    if (IsTargetSkipped(d.gameObject)) continue;
                    if (!AutomationStore.Contains(a, d.transform.position, 0.1f)) continue;
                    var sNv = NvLong(d, DirtSeedField);
                    if (sNv == null) continue;
                    if (sNv.Value != -1) continue;
                    float dist = Vector3.Distance(pos, d.transform.position);
                    if (dist < emptyDist) { emptyDist = dist; emptyPlot = d; }
                }
                if (emptyPlot == null) continue;
                bool fromStock = HasStock(seed);
                int price = GetSeedUnitPrice(seed);
                if (!fromStock && ModEmployees.GetCoins(gm) < price) {
                    WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(seed) + "（需要 " + price + " C），暂停补种。");
                    continue;
                }
                if (emptyDist < bestDist) {
                    bestDist = emptyDist;
                    bestDirt = emptyPlot;
                    bestArea = a;
                    bestSpecies = e.itemId;
                }
            }
        }

        if (bestDirt == null) return false;
        _dirt = bestDirt;
        _action = 5; // plant
        _plantSpecies = bestSpecies;
        _plantArea = bestArea;
        if (MoveTo(bestDirt.transform.position)) return true;
        _dirt = null;
        _action = 0;
        _plantSpecies = 0;
        _plantArea = null;
        return false;
    }

    /// <summary>
    /// A species counts as managed only when the barn targets give it a count above 0. Id 0 is
    /// never managed.
    /// </summary>
    private static bool IsFeederSpeciesManaged(long speciesId) {
        if (speciesId == 0) return false;
        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        var targets = AnimalLayout.GetBarnTargets(gm);
        int c;
        return targets != null && targets.TryGetValue(speciesId, out c) && c > 0;
    }

    // ---- 畜牧 ----
    // 肉品 id 集合: 用来识别散落在地面上的肉
    private static HashSet<long> GetMeatItemIds(GameManager gm) {
        // Collects the ids of every meat listed by any AnimalSO in the item database. The first
        // result is kept for all later calls, even when it is empty.
        if (_meatItemIds != null) return _meatItemIds;
        var set = new HashSet<long>();
        if (gm != null && gm.itemDatabase != null) {
            for (int i = 0; i < gm.itemDatabase.Count; i++) {
                var a = gm.itemDatabase[i] as AnimalSO;
                if (a == null || a.meats == null) continue;
                for (int j = 0; j < a.meats.Count; j++) {
                    var m = a.meats[j];
                    if (m == null || m.id == 0) continue;
                    set.Add(m.id);
                }
            }
        }
        _meatItemIds = set;
        return set;
    }

    // 捡起 30m 内地上散落的肉(不在货架、冰柜里,也不在补货流程中), 优先于喂养/宰杀
    private bool TryPickFeederGroundTarget() {
        GameManager gm = GameManager.Instance;
        ItemRegistry reg = ItemRegistry.Instance;
        if (gm == null || reg == null) return false;
        var meatIds = GetMeatItemIds(gm);
        if (meatIds.Count == 0) return false;
        var all = reg.GetAll();
        if (all == null) return false;
        Vector3 pos = transform.position;
        Item best = null;
        float bestDist = float.MaxValue;
        bool hasPending = false;
        for (int i = 0; i < all.Count; i++) {
            var it = all[i];
            if (it == null || it.itemSO == null) continue;
            if (IsTargetSkipped(it.gameObject)) continue;
            if (!meatIds.Contains(it.itemSO.id)) continue;
            if (it.amount.Value <= 0) continue;
            if (it.onStand.Value) continue; // 在售商品
            if (it.IsInFreezer()) continue; // 已经在冰柜里
            if (it.IsRestockSource() || it.IsRestockTarget()) continue;
            float d = Vector3.Distance(pos, it.transform.position);
            if (d > 30f) continue;
            hasPending = true;
            // 背包放不下这批肉就别去捡了
            if (!_inventory.CanAdd(it.itemSO, it.amount.Value, it.cost)) continue;
            if (d < bestDist) { bestDist = d; best = it; }
        }
        if (best != null) {
            _groundItem = best;
            _action = 15; // 搬运地面肉
            if (MoveTo(best.transform.position)) {
                return true;
            }
            _groundItem = null;
            _action = 0;
        }
        if (hasPending && !_inventory.IsEmpty && TryStartUnload()) return true;
        return false;
    }

    /// <summary>
    /// Priority: ground meat (only with barn auto-harvest); feeding; slaughter; product collection;
    /// unloading when space blocked a harvest; buying missing animals; unloading; waiting. Meat
    /// animals (mode 1 with meats) are fed while young and slaughtered once grown. Other animals
    /// are fed until daysToHarvestAfterGrowth and then collected. When any barn target is
    /// configured, only species with a positive target are handled.
    /// </summary>
    private void PickFeederTarget() {
        bool hasConfig = AutomationStore.HasAnyAssignment(WorkerKind.Feeder);
        bool barnHarvest = AutomationStore.Config.barnAutoHarvest;
        if (barnHarvest && TryPickFeederGroundTarget()) return;
        var animals = WorldScan.Find<BlockAnimal>(1.5f);
        BlockAnimal feedT = null, knifeT = null, harvestT = null;
        float feedD = float.MaxValue, knifeD = float.MaxValue, harvestD = float.MaxValue;
        bool blockedBySpace = false;
        Vector3 pos = transform.position;

        for (int i = 0; i < animals.Length; i++) {
            BlockAnimal a = animals[i];
            if (a == null) continue;
            if (IsTargetSkipped(a.gameObject)) continue;
            AnimalSO so = GetAnimalSO(a);
            if (so == null) continue;
            if (hasConfig && !IsFeederSpeciesManaged(so.id)) continue;
            float d = Vector3.Distance(pos, a.transform.position);
            bool meatAnimal = AutomationStore.GetAnimalMode(so.id) == 1 && so.meats != null && so.meats.Count > 0;

            if (meatAnimal) {
                if (a.dayCounter.Value < so.daysToGrowth) {
                    var fedNv = NvBool(a, AnimalFedField);
                    if (fedNv != null && !fedNv.Value && d < feedD) { feedD = d; feedT = a; }
                } else if (barnHarvest) {
                    if (!CanStoreMeats(so)) {
                        blockedBySpace = true;
                    } else if (d < knifeD) {
                        knifeD = d;
                        knifeT = a;
                    }
                }
            } else {
                if (a.dayCounter.Value >= so.daysToHarvestAfterGrowth) {
                    if (barnHarvest && so.productSO != null) {
                        int hc = a.harvestCount.Value;
                        // Unit cost is basePrice / (harvestCount + 1) / product amount, at least
                        // 1. For example 200 / 2 / 4 = 25, so products get cheaper with each
                        // harvest.
                        int unitPrice = Mathf.Max(1, so.basePrice / (hc + 1) / Mathf.Max(1, so.productSO.amount));
                        if (!_inventory.CanAdd(so.productSO, so.productSO.amount, unitPrice)) {
                            blockedBySpace = true;
                        } else if (d < harvestD) {
                            harvestD = d;
                            harvestT = a;
                        }
                    }
                } else {
                    var fedNv = NvBool(a, AnimalFedField);
                    if (fedNv != null && !fedNv.Value && d < feedD) { feedD = d; feedT = a; }
                }
            }
        }

        // Feeding needs feed in stock, or enough coins for one unit. Otherwise the feed target is
        // dropped here, and the slaughter and collection targets may still be picked in this pass.
        if (feedT != null && !HasFeedStock(feedT)) {
            ToolSO feed = feedT.feed;
            GameManager gm = GameManager.Instance;
            if (feed == null || gm == null) { Warn("[" + EmployeeSO.title + "] 没有可用的饲料（" + (feed != null ? feed.itemName : null) + "），暂停喂养。"); feedT = null; }
            else { int unit = GetFeedUnitPrice(feed); if (ModEmployees.GetCoins(gm) < unit) { WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(feed) + "（需要 " + unit + " C），暂停喂养。"); feedT = null; } }
        }
        if (knifeT != null && knifeT.knife == null) {
            Warn("[" + EmployeeSO.title + "] 无法宰杀：动物没有对应的刀具。");
            knifeT = null;
        }
        if (knifeT != null) {
            ToolSO knife = knifeT.knife;
            // With knife uses left, no purchase is needed. Otherwise stock or enough coins must
            // cover a new knife.
            if (_knifeUses <= 0 && !CanUseKnife(knife)) {
                WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(knife) + "（需要 " + GetKnifePrice(knife) + " C），暂停宰杀。");
                knifeT = null;
            }
        }

        if (feedT != null) {
            _animal = feedT;
            _action = 3; // feed
            MoveTo(feedT.transform.position);
        } else if (knifeT != null) {
            _animal = knifeT;
            _action = 8; // 宰杀
            MoveTo(knifeT.transform.position);
        } else if (harvestT != null) {
            _animal = harvestT;
            _action = 4; // 收取畜产品
            MoveTo(harvestT.transform.position);
        } else if (blockedBySpace && !_inventory.IsEmpty && TryStartUnload()) {
            // 背包里的东西放下去,下次循环再去处理动物
        } else if (TryPickFeederRestock(hasConfig) || TryStartUnload()) {
            // 开始补购动物入栏或卸货
        } else {
            GoWaitAtSign();
        }
    }

    // 自动买动物入栏: 畜棚内某物种数量低于目标则在畜棚里找空位,走过去购入
    private bool TryPickFeederRestock(bool hasConfig) {
        // Animals are counted per species inside the barn domain and compared with the barn-wide
        // targets. Species with the largest footprint are placed first. A species is skipped if
        // unaffordable or if no dense spot is free. The first species whose spot can be walked to
        // becomes action 6.
        if (!hasConfig) return false;
        // 刚因找不到放置点失败过就短暂冷却
        if (Time.time < _spotRetryAt) return false;

        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        BarnDomain domain;
        if (!AnimalLayout.TryGetBarnDomain(gm, out domain)) return false; // 整个畜棚都没解锁 -> 不补货

        // 目标按整个畜棚统一统计
        var targets = AnimalLayout.GetBarnTargets(gm);
        if (targets.Count == 0) return false;

        BlockAnimal[] allAnimals = WorldScan.Find<BlockAnimal>(1.5f);
        Dictionary<long, int> existingBySpecies = new Dictionary<long, int>();
        for (int i = 0; i < allAnimals.Length; i++) {
            BlockAnimal a = allAnimals[i];
            if (a == null) continue;
            if (!AnimalLayout.InDomain(domain, a.transform.position)) continue;
            AnimalSO so = GetAnimalSO(a);
            if (so == null) continue;
            int c;
            existingBySpecies.TryGetValue(so.id, out c);
            existingBySpecies[so.id] = c + 1;
        }

        // 占地大的物种先放
        var ordered = new List<KeyValuePair<long, int>>(targets);
        // The comparison is reversed (y against x), so the order is descending by footprint area.
        ordered.Sort((x, y) =>
            AnimalLayout.FootprintArea(gm.GetItemById(y.Key) as AnimalSO)
                .CompareTo(AnimalLayout.FootprintArea(gm.GetItemById(x.Key) as AnimalSO)));

        for (int ti = 0; ti < ordered.Count; ti++) {
            long speciesId = ordered[ti].Key;
            int target = ordered[ti].Value;
            int existing = 0;
            existingBySpecies.TryGetValue(speciesId, out existing);
            if (existing >= target) continue;

            AnimalSO so = gm.GetItemById(speciesId) as AnimalSO;
            if (so == null || so.prefab == null) continue;

            int price = GetAnimalPrice(so);
            if (ModEmployees.GetCoins(gm) < price) {
                WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法补充 " + NameOf(so) + "（需要 " + price + " C）。");
                continue;
            }

            Vector3 spot;
            float yaw;
            if (!AnimalLayout.TryFindDenseSpot(domain, so, out spot, out yaw)) {
                Warn("[" + EmployeeSO.title + "] 畜棚区域没有可用的动物放置位置，跳过。");
                continue;
            }

            _animal = null;
            _action = 6; // 购买动物入栏
            _restockArea = null;
            _restockSpecies = speciesId;
            _restockSpot = spot;
            _restockYaw = yaw;
            if (MoveTo(spot)) return true;
            // A failed MoveTo on a restock spot sets the 8 s _spotRetryAt. Checking it here stops
            // the loop so the other species do not each repeat the search.
            if (Time.time < _spotRetryAt) return false; // 本轮没找到可走的位置,多种物种时不反复重算
        }
        return false;
    }

    /// <summary>
    /// Reads the private animalSO field. A missing field handle yields null, and the animal is
    /// skipped.
    /// </summary>
    private static AnimalSO GetAnimalSO(BlockAnimal b) {
        if (AnimalSoField == null) return null;
        return AnimalSoField.GetValue(b) as AnimalSO;
    }

    /// <summary>
    /// True if any registry item of the animal's feed has an amount above 0, wherever it lies.
    /// </summary>
    private static bool HasFeedStock(BlockAnimal b) {
        if (b == null || b.feed == null) return false;
        var list = ItemRegistry.Instance.GetBySO(b.feed);
        for (int i = 0; i < list.Count; i++) {
            var it = list[i];
            if (it != null && it.amount.Value > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Prefers freezer stock (score = amount) over any other (amount + 1000), and the smallest
    /// stack within each group. For example, a freezer stack of 5 scores 5 and beats a shelf stack
    /// of 2 scoring 1002. Exactly one unit is removed.
    /// </summary>
    private static bool ConsumeOneFeed(BlockAnimal b) {
        if (b == null || b.feed == null) return false;
        var list = ItemRegistry.Instance.GetBySO(b.feed);
        Item best = null;
        int bestScore = int.MaxValue;
        for (int i = 0; i < list.Count; i++) {
            var it = list[i];
            if (it == null || it.amount.Value <= 0) continue;
            int score = it.IsInFreezer() ? it.amount.Value : it.amount.Value + 1000;
            if (score < bestScore) {
                bestScore = score;
                best = it;
            }
        }
        if (best == null) return false;
        best.amount.Value = best.amount.Value - 1;
        return true;
    }

    /// <summary>
    /// Per-worker 10 s throttle. Warnings inside the window are dropped, not queued.
    /// </summary>
    private void Warn(string message) {
        if (_warnCooldown > 0f) return;
        Plugin.Log.LogWarning(message);
        _warnCooldown = 10f;
    }

    /// <summary>
    /// Tries the localized name, then itemName, then "#" plus the id. Localization exceptions fall
    /// through to the next choice.
    /// </summary>
    private static string NameOf(ItemSO so) {
        if (so == null) return "?";
        try {
            var n = so.GetLocalizedName();
            if (!string.IsNullOrEmpty(n)) return n;
        } catch { }
        if (!string.IsNullOrEmpty(so.itemName)) return so.itemName;
        return "#" + so.id;
    }

    /// <summary>
    /// True if any registry item of this SO has an amount above 0.
    /// </summary>
    private static bool HasStock(ItemSO so) {
        if (so == null || ItemRegistry.Instance == null) return false;
        var list = ItemRegistry.Instance.GetBySO(so);
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++) {
            Item it = list[i];
            if (it != null && it.amount.Value > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Score = amount, plus 100000 for items on a stand, minus 50 for items in a freezer. The
    /// lowest score loses one unit, so goods for sale are used last. For example, a loose stack of
    /// 30 scores 30 and a freezer stack of 60 scores 10, so the freezer stack is used.
    /// </summary>
    private static bool ConsumeOneStock(ItemSO so) {
        if (so == null || ItemRegistry.Instance == null) return false;
        var list = ItemRegistry.Instance.GetBySO(so);
        if (list == null) return false;
        Item best = null;
        int bestScore = int.MaxValue;
        for (int i = 0; i < list.Count; i++) {
            Item it = list[i];
            if (it == null || it.amount.Value <= 0) continue;
            int score = it.amount.Value;
            if (it.onStand.Value) score += 100000;
            if (it.IsInFreezer()) score -= 50;
            if (score < bestScore) {
                bestScore = score;
                best = it;
            }
        }
        if (best == null) return false;
        best.amount.Value = best.amount.Value - 1;
        return true;
    }

    /// <summary>
    /// Uses the price of the first Purchasable in the scene selling this animal. Without one, or on
    /// an exception, it uses basePrice with a minimum of 1.
    /// </summary>
    private static int GetAnimalPrice(AnimalSO so) {
        if (so == null) return 0;
        try {
            var purchasables = WorldScan.Find<Purchasable>(1.5f);
            for (int i = 0; i < purchasables.Length; i++) {
                if (purchasables[i] != null && purchasables[i].itemSO == so) return purchasables[i].GetPrice();
            }
        } catch { }
        return Mathf.Max(1, so.basePrice);
    }

    // 单粒种子估价(整包价 / 包内数量,向上取整)
    private static int GetSeedUnitPrice(SeedSO seed) {
        if (seed == null) return 0;
        // For example, a pack priced 25 with 4 seeds costs 7 per seed (6.25 rounded up). A
        // negative base price counts as 0.
        return Mathf.CeilToInt((float)Mathf.Max(0, seed.basePrice) / Mathf.Max(1, seed.amount));
    }

    /// <summary>
    /// Items that are not ProductSO, products without a season, a missing GameManager or a season
    /// lookup error all count as in season. Orchard picking uses this only for watering.
    /// </summary>
    private static bool IsInSeason(ItemSO product) {
        var ps = product as ProductSO;
        if (ps == null || ps.season == null) return true;
        GameManager gm = GameManager.Instance;
        if (gm == null) return true;
        try {
            return ps.season == gm.GetCurrentSeason();
        } catch { return true; }
    }

    // 库存里有种子就用库存,没有才花金币买一粒
    private bool ConsumeOrBuySeed(SeedSO seed) {
        // Buying only spends coins for one seed and creates no item. A shortage calls WarnMoney,
        // which pauses picking for 5 s.
        if (seed == null) return false;
        if (ConsumeOneStock(seed)) return true;
        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        int cost = GetSeedUnitPrice(seed);
        if (ModEmployees.GetCoins(gm) < cost) {
            WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(seed) + "（需要 " + cost + " C），暂停补种。");
            return false;
        }
        if (cost > 0) {
            SpendCoins(gm, -cost, NameOf(seed));
        }
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] bought " + NameOf(seed) + " for " + cost + " C (seed auto purchase for planting)");
        return true;
    }

    // 整包价: 优先取场景里商品的售价
    private static int GetFeedPackPrice(ItemSO feed) {
        // Pack price from a scene Purchasable when one sells the item, else basePrice, never below
        // 0. Knife pricing uses the same routine.
        if (feed == null) return 0;
        try {
            var purchasables = WorldScan.Find<Purchasable>(1.5f);
            for (int i = 0; i < purchasables.Length; i++) {
                if (purchasables[i] != null && purchasables[i].itemSO == feed)
                    return Mathf.Max(0, purchasables[i].GetPrice());
            }
        } catch { }
        return Mathf.Max(0, feed.basePrice);
    }

    // 单件估价(整包价 / 包内数量,向上取整)
    private static int GetFeedUnitPrice(ItemSO feed) {
        if (feed == null) return 0;
        // For example, a 50-coin pack of 8 costs 7 per unit (6.25 rounded up).
        return Mathf.CeilToInt((float)GetFeedPackPrice(feed) / Mathf.Max(1, feed.amount));
    }

    // 金币不足时 5 秒后重试: 挣到钱后自动恢复工作
    private void WarnMoney(string message) {
        // The retry time moves forward on every call. Only the log is throttled, to one message
        // per 5 s.
        _moneyRetryAt = Time.time + 5f;
        if (Time.time < _moneyWarnAt) return;
        _moneyWarnAt = Time.time + 5f;
        Plugin.Log.LogWarning(message + "（5 秒后重试）");
    }

    /// <summary>
    /// Reach is checked again at the moment of acting. If the worker slid away or was pushed, the
    /// target is skipped for 45 s and nothing happens. Unloading is dispatched before kind, because
    /// code 9 is shared by every kind.
    /// </summary>
    private void DoAction() {
        if (_action == 0) return;
        if (!InActionReach()) {
            MarkActionTargetSkipped();
            return;
        }
        if (_action == 9) {
            DoUnload();
            return;
        }
        if (_kind == WorkerKind.Grower) DoGrowerAction();
        else if (_kind == WorkerKind.Feeder) DoFeederAction();
        else if (_kind == WorkerKind.Orchard) DoOrchardAction();
        else DoFisherAction();
    }

    // ---- 种植服务 ----
    private void DoGrowerAction() {
        // Tilling and sprinkler use are handled first. Planting, watering and harvesting all need
        // the plot's seed field.
        if (_action == 7) {
            DoGrowerTill();
            return;
        }
        if (_action == 8) {
            BlockSprinkler s = _sprinkler;
            if (s == null) return;
            // Waters every seeded, dry plot inside a grower area within the sprinkler's radius,
            // then runs the sprinkler's own water RPC only if at least one plot was watered.
            // Exceptions are logged, and the worker moves on.
            try {
                Vector3 sp = s.transform.position;
                float range = Mathf.Max(0.1f, s.radius);
                float r2 = range * range;
                int watered = 0;
                var dirts = WorldScan.Find<BlockDirt>(1.5f);
                if (dirts != null) {
                    for (int i = 0; i < dirts.Length; i++) {
                        BlockDirt d = dirts[i];
                        if (d == null) continue;
                        var sd = NvLong(d, DirtSeedField);
                        if (sd == null || sd.Value == -1) continue;
                        if (AutomationStore.FindAreaAt(WorkerKind.Grower, d.transform.position) == null) continue;
                        var wNv = NvBool(d, DirtWateredField);
                        if (wNv == null || wNv.Value) continue;
                        if ((d.transform.position - sp).sqrMagnitude > r2) continue;
                        d.WaterServerRpc(d.transform.position, false);
                        watered++;
                    }
                }
                if (watered > 0) {
                    s.WaterServerRpc();
                    Plugin.Log.LogInfo("[" + EmployeeSO.title + "] used sprinkler at " + sp + " (radius=" + range.ToString("0.0") + ", watered " + watered + " plots)");
                } else {
                    // 半径内没有未浇土地: 别留着反复重选,暂时跳过这个洒水器
                    _skipTargetUntil[s.gameObject.GetInstanceID()] = Time.time + 15f;
                    Plugin.Log.LogWarning("[" + EmployeeSO.title + "] sprinkler at " + sp + " watered 0 plots (radius=" + range.ToString("0.0") + ")");
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[" + EmployeeSO.title + "] sprinkler failed: " + ex.Message);
            }
            return;
        }
        var plot = _dirt;
        if (plot == null) return;
        var seedNv = NvLong(plot, DirtSeedField);
        if (seedNv == null) return;

        // Every condition is checked again on arrival: the plot must still be empty, the area
        // unlocked and the species still assigned. The seed is consumed or bought only after these
        // pass, and it is then written with the day counter reset to 0.
        if (_action == 5) {
            // plant
            if (seedNv.Value != -1) return;
            var area = _plantArea != null ? _plantArea : AutomationStore.FindAreaAt(WorkerKind.Grower, plot.transform.position);
            if (area == null || !area.IsUnlocked(GameManager.Instance) || !AutomationStore.IsAssigned(WorkerKind.Grower, area.areaId, _plantSpecies)) return;
            var seed = GameManager.Instance.GetItemById(_plantSpecies) as SeedSO;
            if (seed == null) return;
            if (!ConsumeOrBuySeed(seed)) return;
            seedNv.Value = seed.id;
            var dayNv = NvInt(plot, DirtDayField);
            if (dayNv != null) dayNv.Value = 0;
            InvokePrivate(plot, "PlantEffectsClientRpc");
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] planted " + NameOf(seed) + " at " + plot.transform.position + " (area " + area.label + ")");
        } else {
            var seed = GameManager.Instance.GetItemById(seedNv.Value) as SeedSO;
            if (seed == null) return;
            if (_action == 1) {
                // water
                var wNv = NvBool(plot, DirtWateredField);
                if (wNv != null && !wNv.Value) {
                    plot.WaterServerRpc(plot.transform.position, false);
                    Plugin.Log.LogInfo("[" + EmployeeSO.title + "] watered plot at " + plot.transform.position);
                }
            } else if (_action == 2) {
                // harvest
                if (!AutomationStore.Config.farmAutoHarvest) return;
                var dayNv = NvInt(plot, DirtDayField);
                if (dayNv == null || dayNv.Value < seed.daysToFullGrowth) return;
                int unitPrice = Mathf.Max(1, seed.basePrice / Mathf.Max(1, seed.amount) / Mathf.Max(1, seed.harvestAmount));
                int total = seed.harvestAmount;
                var prod = seed.productSO;
                var speciesNv = NvLong(plot, DirtSeedField);
                if (prod == null) return;
                // 先落到工人背包,回去再卸货
                if (!_inventory.Add(prod, total, unitPrice, 0)) {
                    Warn("[" + EmployeeSO.title + "] 背包已满，暂停收获 " + NameOf(prod) + "。");
                    return;
                }
                if (speciesNv != null) {
                    if (Plugin.Settings.AutoReplant.Value && ConsumeOrBuySeed(seed)) {
                        speciesNv.Value = seed.id;
                        dayNv.Value = 0;
                        InvokePrivate(plot, "PlantEffectsClientRpc");
                        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] auto-replanted " + NameOf(seed) + " at " + plot.transform.position);
                    } else {
                        speciesNv.Value = -1;
                        dayNv.Value = 0;
                    }
                }
                InvokePrivate(plot, "HarvestEffectsClientRpc");
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] harvested " + prod.itemName + " x" + total + " at " + plot.transform.position);
            }
        }
    }

    // 配置区内把野地(Dirt)开垦成地块: 直接调用游戏自己的 Harvestable.OnHarvestServer
    private void DoGrowerTill() {
        // Checks again that the area is unlocked, the species is still assigned and the Dirt is
        // still alive. If a plot already lies within 0.8 m, the Dirt is only marked dead. The
        // BlockDirt cache is invalidated after tilling so the next scan counts the new plot.
        Dirt t = _tillTarget;
        AreaDef area = _tillArea;
        if (t == null || area == null) return;
        GameManager gm = GameManager.Instance;
        if (gm == null || !area.IsUnlocked(gm)) return;
        if (!AutomationStore.IsAssigned(WorkerKind.Grower, area.areaId, _tillSpecies)) return;
        if (!IsHarvestableAlive(t)) return;
        // 落点 0.8m 内已有 BlockDirt -> 不重复开垦
        Vector3 p = t.transform.position;
        var existing = WorldScan.Find<BlockDirt>(1.5f);
        if (existing != null) {
            for (int i = 0; i < existing.Length; i++) {
                var bd = existing[i];
                if (bd == null) continue;
                Vector3 bp = bd.transform.position;
                float dx = bp.x - p.x, dz = bp.z - p.z;
                if (dx * dx + dz * dz < 0.64f) {
                    SetHarvestDead(t);
                    return;
                }
            }
        }
        // 先置为已开垦,防止别的工人同时再开垦一次
        SetHarvestDead(t);
        try {
            t.OnHarvestServer(0UL);
            WorldScan.Invalidate<BlockDirt>();
        } catch (Exception ex) {
            Plugin.Log.LogWarning("[" + EmployeeSO.title + "] 开垦失败: " + ex.Message);
            return;
        }
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] tilled land at " + p + " (area " + area.label + ")");
    }

    // ---- 畜牧服务 ----
    private void DoFeederAction() {
        // Ground pickup, restock and slaughter have their own methods. Feeding and collection
        // share the animal lookup below.
        if (_action == 15) {
            DoFeederPickupGround();
            return;
        }
        if (_action == 6) {
            DoFeederRestock();
            return;
        }
        if (_action == 8) {
            DoFeederSlaughter();
            return;
        }
        BlockAnimal a = _animal;
        if (a == null) return;
        AnimalSO so = GetAnimalSO(a);
        if (so == null) return;

        // An animal already fed is left alone. Without feed in stock, one unit is bought, which
        // spends coins only. A shortage or missing feed triggers the 5 s coin retry.
        if (_action == 3) {
            var fedNv = NvBool(a, AnimalFedField);
            if (fedNv != null && fedNv.Value) return;
            if (!ConsumeOneFeed(a)) {
                ToolSO feed = a.feed;
                GameManager gm = GameManager.Instance;
                if (feed == null || gm == null) { WarnMoney("[" + EmployeeSO.title + "] 没有可用的饲料，暂停喂养。"); return; }
                int unit = GetFeedUnitPrice(feed);
                if (ModEmployees.GetCoins(gm) < unit) { WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(feed) + "（需要 " + unit + " C），暂停喂养。"); return; }
                if (unit > 0) { SpendCoins(gm, -unit, NameOf(feed)); }
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] bought " + NameOf(feed) + " for " + unit + " C (feed auto purchase for feeding)");
            }
            a.FeedServerRpc(a.transform.position);
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] fed animal at " + a.transform.position);
        } else if (_action == 4) {
            // 收取畜产品
            if (!AutomationStore.Config.barnAutoHarvest) return;
            if (a.dayCounter.Value < so.daysToHarvestAfterGrowth) return;
            int hc = a.harvestCount.Value;
            int averagePrice = Mathf.Max(1, so.basePrice / (hc + 1) / Mathf.Max(1, so.productSO.amount));
            var prod = so.productSO;
            if (prod == null) return;
            // 先落到工人背包,回去再卸货
            if (!_inventory.Add(prod, so.productSO.amount, averagePrice, 0)) {
                Warn("[" + EmployeeSO.title + "] 背包已满，暂停收获 " + NameOf(prod) + "。");
                return;
            }
            // 计时退回成年那天,等下一次可收获
            a.dayCounter.Value = so.daysToGrowth;
            a.harvestCount.Value = hc + 1;
            InvokePrivate(a, "HarvestEffectsClientRpc");
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] harvested " + prod.itemName + " x" + so.productSO.amount + " at " + a.transform.position);
        }
    }

    // 把地上散的肉收进工人背包,再移除地上的物品
    private void DoFeederPickupGround() {
        // _groundItem is cleared first so the reference does not outlive this attempt. The item's
        // cost and rot counter travel with it into the backpack. The item is removed only after
        // the add succeeds, by despawning the network object or destroying the plain object.
        Item it = _groundItem;
        _groundItem = null;
        if (it == null || it.itemSO == null || it.amount.Value <= 0) return;
        ItemSO so = it.itemSO;
        int amount = it.amount.Value;
        int cost = it.cost;
        int rot = it.dayCounter.Value;
        Vector3 p = it.transform.position;
        if (!_inventory.Add(so, amount, cost, rot)) {
            Warn("[" + EmployeeSO.title + "] 背包空间不足，暂停拾取 " + NameOf(so) + "。");
            return;
        }
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] picked up " + NameOf(so) + " x" + amount + " from ground at " + p + " (" + _inventory.Summary() + ")");
        try {
            var nobj = it.GetComponent<Unity.Netcode.NetworkObject>();
            if (nobj != null && nobj.IsSpawned) nobj.Despawn(true);
            else UnityEngine.Object.Destroy(it.gameObject);
        } catch { }
    }

    // 补购一头动物入栏: 实例化动物预制件并生成网络对象, 再扣金币
    private void DoFeederRestock() {
        // The dense spot is searched again on arrival, so the animal may appear at a different
        // free spot than the one walked to. Coins are charged only after the spawn. A prefab
        // without a NetworkObject is destroyed and nothing is charged.
        GameManager gm = GameManager.Instance;
        if (gm == null) return;
        AnimalSO so = gm.GetItemById(_restockSpecies) as AnimalSO;
        if (so == null || so.prefab == null) return;

        // 到达后再校验一次畜棚和目标数(途中玩家可能改了配置)
        BarnDomain domain;
        if (!AnimalLayout.TryGetBarnDomain(gm, out domain)) return; // 畜棚区没了: 放弃
        var targets = AnimalLayout.GetBarnTargets(gm);
        int target;
        if (!targets.TryGetValue(_restockSpecies, out target)) return; // 不再需要这个物种: 放弃
        if (AnimalLayout.CountExistingInDomain(domain, so) >= target) return;

        int price = GetAnimalPrice(so);
        if (ModEmployees.GetCoins(gm) < price) {
            WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法补充 " + NameOf(so) + "（需要 " + price + " C）。");
            return;
        }
        Vector3 pos;
        float yaw;
        if (!AnimalLayout.TryFindDenseSpot(domain, so, out pos, out yaw)) {
            Warn("[" + EmployeeSO.title + "] 畜棚区域找不到空位放置 " + NameOf(so) + "。");
            return;
        }

        Vector3 spawn = pos;
        var go = UnityEngine.Object.Instantiate(so.prefab, spawn, Quaternion.Euler(0f, yaw, 0f));
        go.name = "OMA_Animal_" + so.itemName;
        var nobj = go.GetComponent<Unity.Netcode.NetworkObject>();
        if (nobj == null) { UnityEngine.Object.Destroy(go); return; }
        nobj.Spawn(false);
        WorldScan.Invalidate<BlockAnimal>();
        BlockAnimal newAnimal = go.GetComponent<BlockAnimal>();
        if (newAnimal == null) newAnimal = go.GetComponentInChildren<BlockAnimal>(true);
        if (newAnimal != null) {
            newAnimal.dayCounter.Value = 0;
            newAnimal.harvestCount.Value = 0;
        }
        if (price > 0) SpendCoins(gm, -price, NameOf(so));
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] bought " + NameOf(so) + " x1 for " + price + " C at " + spawn + " yaw=" + yaw + " (barn " + domain.label + ")");
    }

    // 一次宰杀产出的肉是否全部放得下: 在背包副本上逐份试加,
    // 任意一份放不下就返回 false
    private bool CanStoreMeats(AnimalSO animalSo) {
        // Trial adds go to the Clone() result, so the real backpack is unchanged. Each meat's unit
        // cost is basePrice / meat kinds / meat amount, at least 1. For example 300 / 2 / 3 = 50.
        // An animal with no meats always fits.
        if (animalSo == null) return false;
        if (animalSo.meats == null || animalSo.meats.Count == 0) return true;
        WorkerInventory sim = _inventory.Clone();
        int count = animalSo.meats.Count;
        for (int i = 0; i < count; i++) {
            var meat = animalSo.meats[i];
            if (meat == null) continue;
            int amount = Mathf.Max(1, meat.amount);
            int price = Mathf.Max(1, animalSo.basePrice / Mathf.Max(1, count) / amount);
            if (!sim.Add(meat, amount, price, 0)) return false;
        }
        return true;
    }

    private static int GetKnifePrice(ToolSO knife) {
        if (knife == null) return 0;
        return GetFeedPackPrice(knife); // 与饲料同一套整包价
    }

    /// <summary>
    /// Checked in order: remaining uses, knife in stock, free knife, then enough coins.
    /// </summary>
    private bool CanUseKnife(ToolSO knife) {
        if (knife == null) return false;
        if (_knifeUses > 0) return true;
        if (HasStock(knife)) return true;
        int price = GetKnifePrice(knife);
        if (price <= 0) return true;
        GameManager gm = GameManager.Instance;
        return gm != null && ModEmployees.GetCoins(gm) >= price;
    }

    /// <summary>
    /// A knife from stock or a purchase gives max(1, knife.amount) uses, and one use is spent per
    /// call. For example, amount 5 gives 5 uses, leaving 4 after this slaughter.
    /// </summary>
    private bool ConsumeKnifeUse(ToolSO knife) {
        if (knife == null) return false;
        if (_knifeUses <= 0) {
            if (HasStock(knife)) {
                ConsumeOneStock(knife);
                _knifeUses = Mathf.Max(1, knife.amount);
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] took " + NameOf(knife) + " from stock for slaughter (uses=" + _knifeUses + ")");
            } else {
                int price = GetKnifePrice(knife);
                GameManager gm = GameManager.Instance;
                if (gm == null || ModEmployees.GetCoins(gm) < price) {
                    WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买 " + NameOf(knife) + "（需要 " + price + " C），暂停宰杀。");
                    return false;
                }
                if (price > 0) SpendCoins(gm, -price, NameOf(knife));
                _knifeUses = Mathf.Max(1, knife.amount);
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] bought " + NameOf(knife) + " for " + price + " C (slaughter tool, uses=" + _knifeUses + ")");
            }
        }
        _knifeUses--;
        return true;
    }

    /// <summary>
    /// Repeats the picker's checks before killing: auto-harvest on, meats defined, animal grown,
    /// knife known and meats fit. The knife use is taken last, so a refused slaughter never spends
    /// one. The animal is then despawned and the BlockAnimal cache invalidated.
    /// </summary>
    private void DoFeederSlaughter() {
        BlockAnimal a = _animal;
        if (a == null) return;
        if (!AutomationStore.Config.barnAutoHarvest) return;
        AnimalSO so = GetAnimalSO(a);
        if (so == null || so.meats == null || so.meats.Count == 0) return;
        if (a.dayCounter.Value < so.daysToGrowth) return;
        ToolSO knife = a.knife;
        if (knife == null) {
            Warn("[" + EmployeeSO.title + "] 无法宰杀：动物没有对应的刀具。");
            return;
        }
        // 肉放不下就别杀, 让工人先去卸货腾位
        if (!CanStoreMeats(so)) {
            Warn("[" + EmployeeSO.title + "] 背包空间不足，暂停宰杀 " + NameOf(so) + "。");
            return;
        }
        if (!ConsumeKnifeUse(knife)) return;

        int meatCount = so.meats.Count;
        for (int i = 0; i < meatCount; i++) {
            var meat = so.meats[i];
            if (meat == null) continue;
            int amount = Mathf.Max(1, meat.amount);
            int meatPrice = Mathf.Max(1, so.basePrice / Mathf.Max(1, meatCount) / amount);
            _inventory.Add(meat, amount, meatPrice, 0);
        }
        InvokePrivate(a, "ButcherEffectsClientRpc");
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] slaughtered " + NameOf(so) + " at " + a.transform.position + " (meats=" + meatCount + ", knifeUsesLeft=" + _knifeUses + ")");

        var nobj = a.GetComponent<Unity.Netcode.NetworkObject>();
        if (nobj != null) nobj.Despawn(true);
        else UnityEngine.Object.Destroy(a.gameObject);
        WorldScan.Invalidate<BlockAnimal>();
    }

    // ---- 入库 / 卸货 ----
    private bool TryStartUnload() {
        // With the cellar as destination, the cellar routine takes over. Otherwise non-full stacks
        // of carried items on a stand are topped up first, as DoUnload does, and the nearer stack
        // wins. Only when none exists does it look for a new shelf spot per carried stack.
        ItemRegistry registry = ItemRegistry.Instance;
        if (registry == null || _inventory.IsEmpty) return false;
        // 刚找不到空位时,短冷却内直接跳过整轮扫描
        if (Time.time < _spotRetryAt) return false;
        var all = registry.GetAll();
        // 目的地是地窖时走地窖卸货
        bool wantCellar = AutomationStore.EffectiveDestination == HarvestDestination.Cellar;
        if (wantCellar) return TryStartCellarUnload();

        // 先找货架上同种且未满的现成堆
        Item bestTarget = null;
        float bestDist = float.MaxValue;
        for (int si = 0; si < _inventory.Stacks.Count; si++) {
            var st = _inventory.Stacks[si];
            if (st == null || st.so == null) continue;
            int cap = Mathf.Max(1, st.so.amount);
            for (int i = 0; i < all.Count; i++) {
                Item it = all[i];
                if (it == null || it.itemSO != st.so) continue;
                if (IsTargetSkipped(it.gameObject)) continue;
                // A stack at or above one pack amount (at least 1) is treated as full. Negative
                // amounts are excluded.
                if (it.amount.Value < 0 || it.amount.Value >= cap) continue;
                bool freezer = it.IsInFreezer();
                bool stand = it.onStand.Value && !freezer;
                if (!stand) continue;
                float d = Vector3.Distance(transform.position, it.transform.position);
                if (d < bestDist) {
                    bestDist = d;
                    bestTarget = it;
                }
            }
        }
        if (bestTarget != null) {
            _unloadItem = bestTarget;
            _unloadProduct = null;
            _action = 9; // unload
            // Only the best stack is tried. If MoveTo fails, the stack is skipped for 45 s and
            // this pass ends without trying other stacks.
            if (MoveTo(bestTarget.transform.position)) return true;
            return false;
        }

        for (int si = 0; si < _inventory.Stacks.Count; si++) {
            var st = _inventory.Stacks[si];
            if (st == null || st.so == null) continue;
            if (wantCellar) {
                Vector3 dropSpot;
                if (TryFindFreezerSpot(st.so, out dropSpot)) {
                    _unloadItem = null;
                    _unloadProduct = st.so;
                    _unloadSpot = dropSpot;
                    _unloadOnStand = false;
                    _unloadInFreezer = true;
                    _unloadPriceTagYaw = 0f;
                    _action = 9;
                    if (MoveTo(dropSpot)) return true;
                    // 冷却中直接放弃本轮,避免各类空位点分别重算一遍
                    if (Time.time < _spotRetryAt) return false;
                }
            } else {
                Vector3 standSpot;
                float priceTagYaw;
                if (TryFindStandSpot(st.so, out standSpot, out priceTagYaw)) {
                    _unloadItem = null;
                    _unloadProduct = st.so;
                    _unloadSpot = standSpot;
                    _unloadOnStand = true;
                    _unloadInFreezer = false;
                    _unloadPriceTagYaw = priceTagYaw;
                    _action = 9;
                    if (MoveTo(standSpot)) return true;
                    if (Time.time < _spotRetryAt) return false;
                }
            }
        }
        Warn(wantCellar
            ? "[" + EmployeeSO.title + "] 地窖冷库里找不到可摆放的空位，暂缓卸货。"
            : "[" + EmployeeSO.title + "] 房间里找不到可摆放商品的货架，暂缓卸货。");
        return false;
    }

    private void DoUnload() {
        // Cellar unloads go to the chest or scatter routine. Otherwise two passes run: top up
        // existing stand stacks, then build new stacks on free shelf spots until the backpack is
        // empty or no spot is left.
        GameManager gm = GameManager.Instance;
        if (gm == null || _inventory.IsEmpty) return;

        bool wantCellar = AutomationStore.EffectiveDestination == HarvestDestination.Cellar;
        if (wantCellar) {
            if (_unloadChest != null) DoUnloadCellarChest(gm);
            else DoUnloadCellarScatter(gm);
            return;
        }

        int placed = 0;
        int groundStacks = 0;

        // 1. 先补满已有的同种未满堆
        ItemRegistry reg = ItemRegistry.Instance;
        if (reg != null) {
            var all = reg.GetAll();
            // Iterating backwards lets RemoveAt drop emptied stacks without skipping the next one.
            for (int si = _inventory.Stacks.Count - 1; si >= 0; si--) {
                WorkerInventory.Stack st = _inventory.Stacks[si];
                if (st == null || st.so == null) continue;
                int cap = Mathf.Max(1, st.so.amount);
                for (int i = 0; i < all.Count && st.amount > 0; i++) {
                    Item it = all[i];
                    if (it == null || it.itemSO != st.so) continue;
                    bool freezer = it.IsInFreezer();
                    bool stand = it.onStand.Value && !freezer;
                    if (wantCellar ? !freezer : !stand) continue;
                    int space = cap - Mathf.Max(0, it.amount.Value);
                    if (space <= 0) continue;
                    int add = Mathf.Min(space, st.amount);
                    it.amount.Value = Mathf.Max(0, it.amount.Value) + add;
                    st.amount -= add;
                    placed += add;
                }
                if (st.amount <= 0) _inventory.RemoveAt(si);
            }
        }

        // 2. 背包里剩下的在空位上新建物品堆
        int guard = 0;
        // Each loop places one new stack and then restarts the search, so the spot just filled is
        // no longer free. The loop stops when no stack finds a spot, or after 100 stacks.
        while (!_inventory.IsEmpty && guard++ < 100) {
            bool moved = false;
            for (int si = 0; si < _inventory.Stacks.Count; si++) {
                WorkerInventory.Stack st = _inventory.Stacks[si];
                if (st == null || st.so == null) continue;
                Vector3 spot;
                float priceTagYaw = 0f;
                bool onStand = false;
                bool inFreezer = false;
                bool found;
                if (wantCellar) {
                    found = TryFindFreezerSpot(st.so, out spot);
                    inFreezer = true;
                } else {
                    found = TryFindStandSpot(st.so, out spot, out priceTagYaw);
                    onStand = true;
                }
                if (!found) continue;
                // 一个新堆最多放一整份(= 物品的 amount),也不超过背包里剩余数量
                int count = Mathf.Min(Mathf.Max(1, st.so.amount), st.amount);
                GameObject go = UnityEngine.Object.Instantiate(gm.item, spot, Quaternion.identity);
                if (go == null) continue;
                var nv = go.GetComponent<Unity.Netcode.NetworkObject>();
                if (nv == null) {
                    UnityEngine.Object.Destroy(go);
                    Warn("[" + EmployeeSO.title + "] 新建物品堆叠失败（缺少 NetworkObject）。");
                    return;
                }
                nv.Spawn(false);
                Item gi = go.GetComponent<Item>();
                if (gi == null) {
                    if (nv.IsSpawned) nv.Despawn(true);
                    else UnityEngine.Object.Destroy(go);
                    return;
                }
                gi.ServerSetupItem(st.so.id, false, count, st.cost, st.dayCounter, onStand, inFreezer, priceTagYaw);
                st.amount -= count;
                placed += count;
                groundStacks++;
                if (st.amount <= 0) _inventory.RemoveAt(si);
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] unloaded " + st.so.itemName + " x" + count + " to new " + (inFreezer ? "freezer" : "shelf") + " stack at " + spot + " (" + _inventory.Summary() + ")");
                moved = true;
                break;
            }
            if (!moved) break;
        }

        if (!_inventory.IsEmpty) {
            Warn(wantCellar
                ? "[" + EmployeeSO.title + "] 地窖冷库里已没有可摆放的空位，暂缓卸货。"
                : "[" + EmployeeSO.title + "] 房间里已没有可摆放商品的货架空位，暂缓卸货。");
            return;
        }
        if (placed > 0) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] unload complete: " + placed + " items (" + groundStacks + " new stacks) (" + _inventory.Summary() + ")");
    }

    // ---- 地窖冷库卸货 ----
    // 先找能装下该类商品的存储箱, 没有箱子的类别再走到冷库里的落点散放
    private bool TryStartCellarUnload() {
        // Uses the freezer zone nearest the worker. Each carried item type first looks for a
        // worker chest that can take its full backpack count. The first type with such a chest
        // gets a chest unload, with 0.55 m scatter for any overflow. Otherwise an anchor is chosen
        // per stack for scatter unloading: 0.85 m spread next to matching items and 0.35 m at an
        // entrance.
        if (Time.time < _spotRetryAt) return false;
        Bounds zone;
        if (!TryGetNearestFreezerBounds(transform.position, out zone)) {
            Warn("[" + EmployeeSO.title + "] 地窖冷库里找不到入口定位点，暂缓卸货。");
            return false;
        }
        // 箱子优先
        for (int si = 0; si < _inventory.Stacks.Count; si++) {
            WorkerInventory.Stack st = _inventory.Stacks[si];
            if (st == null || st.so == null) continue;
            int typeTotal = _inventory.CountOf(st.so);
            if (typeTotal <= 0) typeTotal = st.amount;
            BlockChest box = ModStorageChest.FindWorkerChest(st.so, typeTotal, transform.position, zone);
            if (box == null) continue;
            Vector3 anchor = ModStorageChest.FindChestDropAnchor(box, zone);
            _unloadItem = null;
            _unloadProduct = st.so;
            _unloadChest = box;
            _unloadSpot = anchor;
            _unloadOnStand = false;
            _unloadInFreezer = true;
            _unloadPriceTagYaw = 0f;
            _unloadScatter = true;
            _unloadSpread = 0.55f;
            _unloadHasZone = true;
            _unloadZoneMin = zone.min;
            _unloadZoneMax = zone.max;
            _action = 9;
            if (MoveTo(box.transform.position)) return true;
            if (Time.time < _spotRetryAt) return false;
        }
        for (int si = 0; si < _inventory.Stacks.Count; si++) {
            WorkerInventory.Stack st = _inventory.Stacks[si];
            if (st == null || st.so == null) continue;
            Vector3 anchor;
            Bounds outZone;
            bool foundSame;
            if (!TryFindCellarAnchor(st.so, out anchor, out outZone, out foundSame)) {
                Warn("[" + EmployeeSO.title + "] 地窖冷库里找不到入口定位点，暂缓卸货。");
                return false;
            }
            _unloadItem = null;
            _unloadProduct = st.so;
            _unloadChest = null;
            _unloadSpot = anchor;
            _unloadOnStand = false;
            _unloadInFreezer = true;
            _unloadPriceTagYaw = 0f;
            _unloadScatter = true;
            _unloadSpread = foundSame ? 0.85f : 0.35f;
            _unloadHasZone = true;
            _unloadZoneMin = outZone.min;
            _unloadZoneMax = outZone.max;
            _action = 9;
            if (MoveTo(anchor)) return true;
            if (Time.time < _spotRetryAt) return false;
        }
        Warn("[" + EmployeeSO.title + "] 地窖冷库里找不到入口定位点，暂缓卸货。");
        return false;
    }

    // 地窖落点(按优先级):
    // 1) 地窖里已有同种商品 -> 贴近它
    // 2) 附近没有门时找楼梯入口
    // 3) 附近有门 -> 从门所在边向区域内偏移一段
    // 4) 都没有 -> 冰柜区中心
    // 高度: 从区域顶部向下找朝上的地面
    private bool TryFindCellarAnchor(ItemSO so, out Vector3 anchor, out Bounds zone, out bool foundSame) {
        // Door-like objects are only considered within 3 m of the zone in XZ and 1 m vertically,
        // and the one nearest a zone edge is chosen. The stair entrance is tried whenever no door
        // lies within 3 m of an edge.
        anchor = Vector3.zero;
        foundSame = false;
        if (!TryGetNearestFreezerBounds(transform.position, out zone)) return false;
        ItemRegistry reg = ItemRegistry.Instance;

        // 1) 地窖里已有同种商品 -> 贴近它
        if (reg != null && so != null) {
            var all = reg.GetAll();
            Item nearest = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < all.Count; i++) {
                Item it = all[i];
                if (it == null || it.itemSO != so) continue;
                if (!it.IsInFreezer()) continue;
                if (IsTargetSkipped(it.gameObject)) continue;
                float d = Vector3.Distance(transform.position, it.transform.position);
                if (d < bestDist) { bestDist = d; nearest = it; }
            }
            if (nearest != null) {
                anchor = nearest.transform.position;
                foundSame = true;
                return true;
            }
        }

        // 找区域附近名字带 door/entrance 的部件
        Transform door = null;
        float doorDist = float.MaxValue;
        try {
            var tfs = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            for (int i = 0; i < tfs.Length; i++) {
                Transform t = tfs[i];
                if (t == null) continue;
                if (!t.gameObject.activeInHierarchy) continue;
                string nm = t.name ?? "";
                if (nm.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0
                    && nm.IndexOf("entrance", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Vector3 p = t.position;
                if (p.x < zone.min.x - 3f || p.x > zone.max.x + 3f) continue;
                if (p.z < zone.min.z - 3f || p.z > zone.max.z + 3f) continue;
                if (p.y < zone.min.y - 1f || p.y > zone.max.y + 1f) continue;
                float d = DistanceToBoundsEdgeXZ(zone, p);
                if (d < doorDist) { doorDist = d; door = t; }
            }
        } catch { }

        // 2) 门不近(<3m)时先试楼梯入口
        if ((door == null || doorDist >= 3f) && TryFindStairEntry(zone, out anchor)) {
            if (!_cellarEntranceLogged) {
                _cellarEntranceLogged = true;
                Plugin.Log.LogInfo("[" + EmployeeSO.title + "] cellar entrance anchor=" + anchor + " (entry=stair, zoneMin=" + zone.min + ", zoneMax=" + zone.max + ")");
            }
            return true;
        }

        float floorRefY;
        if (door != null && doorDist < 3f) {
            // 3) 门近 -> 把门坐标夹进区域, 再从门所在的边往里偏 0.9m
            anchor = door.position;
            anchor.x = Mathf.Clamp(anchor.x, zone.min.x + 0.8f, zone.max.x - 0.8f);
            anchor.z = Mathf.Clamp(anchor.z, zone.min.z + 0.8f, zone.max.z - 0.8f);
            // Finds which zone edge the door is nearest and steps 0.9 m inward from it. For
            // example, a door 0.2 m outside min.x is clamped to min.x + 0.8 and then moved to
            // min.x + 1.7.
            float toMinX = Mathf.Abs(door.position.x - zone.min.x);
            float toMaxX = Mathf.Abs(door.position.x - zone.max.x);
            float toMinZ = Mathf.Abs(door.position.z - zone.min.z);
            float toMaxZ = Mathf.Abs(door.position.z - zone.max.z);
            float bestEdge = Mathf.Min(Mathf.Min(toMinX, toMaxX), Mathf.Min(toMinZ, toMaxZ));
            if (bestEdge == toMinX) anchor.x += 0.9f;
            else if (bestEdge == toMaxX) anchor.x -= 0.9f;
            else if (bestEdge == toMinZ) anchor.z += 0.9f;
            else anchor.z -= 0.9f;
            anchor.x = Mathf.Clamp(anchor.x, zone.min.x + 0.8f, zone.max.x - 0.8f);
            anchor.z = Mathf.Clamp(anchor.z, zone.min.z + 0.8f, zone.max.z - 0.8f);
            // 取门部件渲染包围盒的最低面当地面参考
            float doorBottomY = float.MaxValue;
            try {
                var rends = door.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++) if (rends[i] != null) doorBottomY = Mathf.Min(doorBottomY, rends[i].bounds.min.y);
            } catch { }
            // The door's lowest renderer edge stands in for the floor height. With no renderers,
            // the zone top is used, which lets any upward-facing hit count.
            floorRefY = doorBottomY < float.MaxValue ? doorBottomY : zone.max.y;
        } else {
            // 4) 兜底: 冰柜区中心
            anchor = new Vector3(zone.center.x, zone.max.y, zone.center.z);
            floorRefY = zone.max.y;
        }

        // 从区域顶部向下射线, 取朝上法线、且不高于参考面 0.35m 的最高命中点
        Vector3 rayStart = new Vector3(anchor.x, zone.max.y, anchor.z);
        // Takes the highest upward-facing hit (normal y of at least 0.5) no more than 0.35 m above
        // the reference height. If there is none, the first hit of a longer ray is used, and
        // without that a point 2 m above the zone bottom.
        float realHitY = float.NaN;
        try {
            var hits = Physics.RaycastAll(rayStart, Vector3.down, zone.size.y + 4f, ~0, QueryTriggerInteraction.Ignore);
            float ceiling = floorRefY + 0.35f;
            for (int i = 0; i < hits.Length; i++) {
                RaycastHit hit = hits[i];
                if (hit.normal.y < 0.5f) continue; // 朝上的法线才算能站的地面
                if (hit.point.y > ceiling) continue;
                if (float.IsNaN(realHitY) || hit.point.y > realHitY) realHitY = hit.point.y;
            }
        } catch { }
        if (float.IsNaN(realHitY)) {
            RaycastHit ground;
            if (Physics.Raycast(rayStart, Vector3.down, out ground, zone.size.y + 8f, ~0, QueryTriggerInteraction.Ignore)) realHitY = ground.point.y;
            else realHitY = zone.min.y + 2f;
        }
        anchor = new Vector3(anchor.x, realHitY, anchor.z);
        if (!_cellarEntranceLogged) {
            _cellarEntranceLogged = true;
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] cellar entrance anchor=" + anchor + " (door=" + (door != null ? door.name : "none") + ", doorRefY=" + floorRefY.ToString("0.00") + ", zoneMin=" + zone.min + ", zoneMax=" + zone.max + ")");
        }
        return true;
    }

    // 楼梯入口: 名字带 stair 的部件下找 top/bottom 子部件,
    // 从顶步中心沿 底->顶 方向取几个候选点, 向下射线确认落在顶步上
    private static bool TryFindStairEntry(Bounds zone, out Vector3 point) {
        // For each active object named with "stair" within 4 m of the zone, child objects named
        // "bottom" and "top" give the stair direction. Candidates lie 0.5, 0.2 and 0 m past the
        // top step's centre, clamped 0.5 m inside the zone. A downward hit must land between 0.1 m
        // below the top step's centre and 0.3 m above its top.
        point = Vector3.zero;
        try {
            var tfs = UnityEngine.Object.FindObjectsOfType<Transform>(false);
            for (int i = 0; i < tfs.Length; i++) {
                Transform t = tfs[i];
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                string nm = (t.name ?? "").ToLowerInvariant();
                if (nm.IndexOf("stair") < 0) continue;
                Vector3 p = t.position;
                if (p.x < zone.min.x - 4f || p.x > zone.max.x + 4f) continue;
                if (p.z < zone.min.z - 4f || p.z > zone.max.z + 4f) continue;
                Transform bottom = null;
                Transform top = null;
                for (int k = 0; k < t.childCount; k++) {
                    Transform child = t.GetChild(k);
                    if (child == null || !child.gameObject.activeInHierarchy) continue;
                    string cn = (child.name ?? "").ToLowerInvariant();
                    if (cn.IndexOf("bottom") >= 0) bottom = child;
                    if (cn.IndexOf("top") >= 0) top = child;
                }
                if (bottom == null || top == null) continue;
                Bounds bb, tb;
                if (!TryGetRenderBounds(bottom, out bb) || !TryGetRenderBounds(top, out tb)) continue;
                // 方向 = 顶步中心相对底座中心, 压扁到水平面
                Vector3 dir = tb.center - bb.center;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                bool found = false;
                float[] extras = new float[] { 0.5f, 0.2f, 0f };
                for (int e = 0; e < extras.Length; e++) {
                    Vector3 cand = tb.center + dir * extras[e];
                    cand.x = Mathf.Clamp(cand.x, zone.min.x + 0.5f, zone.max.x - 0.5f);
                    cand.z = Mathf.Clamp(cand.z, zone.min.z + 0.5f, zone.max.z - 0.5f);
                    RaycastHit hit;
                    if (Physics.Raycast(new Vector3(cand.x, tb.max.y + 1f, cand.z), Vector3.down, out hit, zone.size.y + 8f, ~0, QueryTriggerInteraction.Ignore)
                        && hit.point.y <= tb.max.y + 0.3f && hit.point.y >= tb.center.y - 0.1f) {
                        point = new Vector3(cand.x, hit.point.y, cand.z);
                        found = true;
                        break;
                    }
                }
                if (found) return true;
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// Union of all child renderer bounds. False if there are none or an exception occurs.
    /// </summary>
    private static bool TryGetRenderBounds(Transform t, out Bounds b) {
        b = new Bounds(t.position, Vector3.zero);
        bool any = false;
        try {
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++) {
                if (rs[i] == null) continue;
                if (!any) { b = rs[i].bounds; any = true; }
                else b.Encapsulate(rs[i].bounds);
            }
        } catch { return false; }
        return any;
    }

    /// <summary>
    /// Distance to the nearest of the four edge lines, measured on one axis at a time. For example,
    /// a point 0.4 m past max.x and 2 m from the z edges gives 0.4.
    /// </summary>
    private static float DistanceToBoundsEdgeXZ(Bounds b, Vector3 p) {
        float dx = Mathf.Min(Mathf.Abs(p.x - b.min.x), Mathf.Abs(p.x - b.max.x));
        float dz = Mathf.Min(Mathf.Abs(p.z - b.min.z), Mathf.Abs(p.z - b.max.z));
        return Mathf.Min(dx, dz);
    }

    /// <summary>
    /// Each object tagged "Freezer" becomes the union of its child colliders. Objects without
    /// colliders are ignored. ClosestPoint gives 0 for a point inside a zone, so the zone the
    /// worker stands in always wins. An undefined tag makes the lookup throw, and that counts as no
    /// zone.
    /// </summary>
    private static bool TryGetNearestFreezerBounds(Vector3 near, out Bounds bounds) {
        bounds = default(Bounds);
        GameObject[] zones;
        try {
            zones = GameObject.FindGameObjectsWithTag("Freezer");
        } catch { return false; }
        if (zones == null || zones.Length == 0) return false;
        bool found = false;
        float bestDist = float.MaxValue;
        for (int i = 0; i < zones.Length; i++) {
            GameObject z = zones[i];
            if (z == null) continue;
            Bounds b = new Bounds(z.transform.position, Vector3.zero);
            bool any = false;
            Collider[] cols = z.GetComponentsInChildren<Collider>(true);
            for (int j = 0; j < cols.Length; j++) {
                Collider c = cols[j];
                if (c == null) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            if (!any) continue;
            float d = Vector3.Distance(near, b.ClosestPoint(near));
            if (!found || d < bestDist) { bestDist = d; bounds = b; found = true; }
        }
        return found;
    }

    // 把背包里该类商品存进目标箱子; 箱子装不下的剩余部分改为散放
    private void DoUnloadCellarChest(GameManager gm) {
        // Missing chest or product data falls back to scattering. Whatever the chest does not
        // accept is scattered next to it, using the spot and spread chosen when the unload
        // started.
        ItemSO so = _unloadProduct;
        BlockChest target = _unloadChest;
        if (gm == null || so == null || target == null) {
            DoUnloadCellarScatter(gm);
            return;
        }
        int stored = 0;
        int boxes = 0;
        for (int si = _inventory.Stacks.Count - 1; si >= 0; si--) {
            WorkerInventory.Stack st = _inventory.Stacks[si];
            if (st == null || st.so == null || st.so != so) continue;
            int gotBoxes;
            int put = ModStorageChest.DepositWorkerChest(target, so, st.amount, out gotBoxes);
            if (put > 0) {
                st.amount -= put;
                stored += put;
                boxes += gotBoxes;
                if (st.amount <= 0) _inventory.RemoveAt(si);
            }
        }
        if (stored > 0) {
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] cellar chest stored " + so.itemName + " x" + stored
                + " (" + boxes + " box/units) into chest at " + target.transform.position
                + ", chestAmount=" + target.GetStoredItemAmountVariable() + "/"
                + target.maxCapacity + " (" + _inventory.Summary() + ")");
        }
        bool left = false;
        for (int si = 0; si < _inventory.Stacks.Count; si++) {
            WorkerInventory.Stack st = _inventory.Stacks[si];
            if (st != null && st.so == so && st.amount > 0) { left = true; break; }
        }
        if (left) {
            _unloadChest = null;
            DoUnloadCellarScatter(gm);
        }
    }

    /// <summary>
    /// Places only the planned product. Each new stack holds at most one pack amount, lands at a
    /// random point within the spread circle clamped 0.35 m inside the zone, 0.18–0.42 m above the
    /// anchor height, with a random facing. The guard caps each stack at 1000 drops.
    /// </summary>
    private void DoUnloadCellarScatter(GameManager gm) {
        ItemSO so = _unloadProduct;
        if (so == null) return;
        int placed = 0;
        int groundStacks = 0;
        for (int si = _inventory.Stacks.Count - 1; si >= 0; si--) {
            WorkerInventory.Stack st = _inventory.Stacks[si];
            if (st == null || st.so == null || st.so != so) continue;
            int cap = Mathf.Max(1, st.so.amount);
            int guard = 0;
            while (st.amount > 0 && guard++ < 1000) {
                int count = Mathf.Min(cap, st.amount);
                Vector3 dropPos = _unloadSpot;
                if (_unloadHasZone) {
                    // 在落点周围随机散开, 并夹在冷库区域内
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * _unloadSpread;
                    float px = Mathf.Clamp(_unloadSpot.x + offset.x, _unloadZoneMin.x + 0.35f, _unloadZoneMax.x - 0.35f);
                    float pz = Mathf.Clamp(_unloadSpot.z + offset.y, _unloadZoneMin.z + 0.35f, _unloadZoneMax.z - 0.35f);
                    dropPos = new Vector3(px, _unloadSpot.y + UnityEngine.Random.Range(0.18f, 0.42f), pz);
                }
                float yaw = UnityEngine.Random.Range(0f, 360f);
                GameObject go = UnityEngine.Object.Instantiate(gm.item, dropPos, Quaternion.Euler(0f, yaw, 0f));
                if (go == null) return;
                var nv = go.GetComponent<Unity.Netcode.NetworkObject>();
                if (nv == null) {
                    UnityEngine.Object.Destroy(go);
                    Warn("[" + EmployeeSO.title + "] 新建物品堆叠失败（缺少 NetworkObject）。");
                    return;
                }
                nv.Spawn(false);
                Item gi = go.GetComponent<Item>();
                if (gi == null) {
                    if (nv.IsSpawned) nv.Despawn(true);
                    else UnityEngine.Object.Destroy(go);
                    return;
                }
                gi.ServerSetupItem(st.so.id, true, count, st.cost, st.dayCounter, false, true, 0f);
                st.amount -= count;
                placed += count;
                groundStacks++;
                if (st.amount <= 0) _inventory.RemoveAt(si);
            }
        }
        if (placed > 0) Plugin.Log.LogInfo("[" + EmployeeSO.title + "] cellar scatter-unloaded " + so.itemName + " x" + placed + " (" + groundStacks + " stacks) at " + _unloadSpot + " (" + _inventory.Summary() + ")");
    }

    /// <summary>
    /// A spot is taken if any registered item lies within 2 m vertically and closer than
    /// minItemDistance horizontally. It is also taken if a collider overlaps a 0.4 × 0.2 × 0.4 m
    /// box spanning 0.15 to 0.35 m above the point.
    /// </summary>
    private bool IsFreeDropSpot(Vector3 p, float minItemDistance) {
        ItemRegistry reg = ItemRegistry.Instance;
        if (reg != null) {
            var all = reg.GetAll();
            for (int i = 0; i < all.Count; i++) {
                Item it = all[i];
                if (it == null) continue;
                Vector3 d = it.transform.position - p;
                if (Mathf.Abs(d.y) >= 2f) continue;
                if (new Vector2(d.x, d.z).magnitude < minItemDistance) return false;
            }
        }
        // 落点上方有碰撞体占用就不算空位
        if (Physics.CheckBox(p + Vector3.up * 0.25f, new Vector3(0.2f, 0.1f, 0.2f), Quaternion.identity, ~0, QueryTriggerInteraction.Ignore)) return false;
        return true;
    }

    // 冰柜区域: 按碰撞包围盒铺候选点, 往下打射线找真实地面, 取离工人最近的空位
    private bool TryFindFreezerSpot(ItemSO product, out Vector3 spot) {
        // Lays a 0.8 m grid, inset 0.5 m, over every freezer zone and casts down from the zone's
        // centre height. A hit counts only if it lies 0.25 m inside the zone in XZ and between 0.6
        // m below its bottom and its top. Candidates are tried nearest first, in 3D, with 0.7 m
        // spacing to existing items.
        spot = Vector3.zero;
        GameObject[] zones;
        try {
            zones = GameObject.FindGameObjectsWithTag("Freezer");
        } catch { return false; }
        if (zones == null || zones.Length == 0) return false;
        var cands = new List<Vector3>();
        for (int k = 0; k < zones.Length; k++) {
            GameObject z = zones[k];
            if (z == null) continue;
            Bounds b = new Bounds(z.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in z.GetComponentsInChildren<Collider>(true)) {
                if (c == null) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            if (!any) continue;
            float stepX = 0.8f, stepZ = 0.8f;
            float maxX = b.max.x - 0.5f, maxZ = b.max.z - 0.5f;
            for (float x = b.min.x + 0.5f; x <= maxX + 0.001f; x += stepX) {
                for (float zz = b.min.z + 0.5f; zz <= maxZ + 0.001f; zz += stepZ) {
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(x, b.center.y, zz), Vector3.down, out hit, b.size.y + 6f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 p = hit.point;
                    if (p.x < b.min.x + 0.25f || p.x > b.max.x - 0.25f || p.z < b.min.z + 0.25f || p.z > b.max.z - 0.25f) continue;
                    if (p.y < b.min.y - 0.6f || p.y > b.max.y) continue;
                    // 地面再抬一点点
                    cands.Add(p + Vector3.up * 0.04f);
                }
            }
        }
        Vector3 me = transform.position;
        cands.Sort((a, c) => Vector3.SqrMagnitude(a - me).CompareTo(Vector3.SqrMagnitude(c - me)));
        for (int i = 0; i < cands.Count; i++) {
            if (!IsFreeDropSpot(cands[i], 0.7f)) continue;
            spot = cands[i];
            return true;
        }
        // Uses unscaled time and a shared static, so the log appears at most every 5 s for all
        // workers, even when the game is paused.
        if (Time.unscaledTime > _dbgFreezerAt) { _dbgFreezerAt = Time.unscaledTime + 5f; Plugin.Log.LogInfo("[UnloadDbg] freezer zones=" + zones.Length + " groundCandidates=" + cands.Count + " (no free spot)"); }
        return false;
    }

    // 货架(blockSO.isStand 的方块): 在台面上按 0.4m 网格铺候选格,
    // 取离工人最近的空格, 价签朝向取货架自身的朝向
    private bool TryFindStandSpot(ItemSO product, out Vector3 spot, out float priceTagYaw) {
        // Every block with isStand gets a 0.4 m grid inset 0.3 m over its collider bounds.
        // Triggers and disabled colliders are ignored. A cell counts only if a downward ray from
        // 0.3 m above the top hits within 0.12 m of the top, so cells that are blocked or empty
        // are dropped. Cells are tried nearest first in XZ with 0.45 m spacing, and the price tag
        // takes the block's yaw.
        spot = Vector3.zero;
        priceTagYaw = 0f;
        var cands = new List<Vector4>();
        foreach (Block blk in WorldScan.Find<Block>(1.5f)) {
            if (blk == null || blk.blockSO == null) continue;
            if (!blk.blockSO.isStand) continue;
            Bounds b = new Bounds(blk.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in blk.GetComponentsInChildren<Collider>(true)) {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            if (!any) continue;
            float yaw = blk.transform.rotation.eulerAngles.y;
            float stepX = 0.4f, stepZ = 0.4f;
            float maxX = b.max.x - 0.3f, maxZ = b.max.z - 0.3f;
            for (float x = b.min.x + 0.3f; x <= maxX + 0.001f; x += stepX) {
                for (float z = b.min.z + 0.3f; z <= maxZ + 0.001f; z += stepZ) {
                    Vector3 p = new Vector3(x, b.max.y + 0.04f, z);
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(x, b.max.y + 0.3f, z), Vector3.down, out hit, 0.8f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hit.point.y - b.max.y) > 0.12f) continue;
                    cands.Add(new Vector4(p.x, p.y, p.z, yaw));
                }
            }
        }
        Vector3 me = transform.position;
        cands.Sort((a, c) => {
            float da = (a.x - me.x) * (a.x - me.x) + (a.z - me.z) * (a.z - me.z);
            float db = (c.x - me.x) * (c.x - me.x) + (c.z - me.z) * (c.z - me.z);
            return da.CompareTo(db);
        });
        for (int i = 0; i < cands.Count; i++) {
            Vector3 c = new Vector3(cands[i].x, cands[i].y, cands[i].z);
            if (!IsFreeDropSpot(c, 0.45f)) continue;
            spot = c;
            priceTagYaw = cands[i].w;
            return true;
        }
        return false;
    }

    // ---- 果园 ----
    private static TreeSO GetTreeSO(BlockTree t) {
        // Reads the private treeSO field. A null tree or missing field returns null.
        if (TreeSoField == null || t == null) return null;
        return TreeSoField.GetValue(t) as TreeSO;
    }

    // ---- 蜂巢 ----
    // 蜂巢收获份数: 检测半径内有 3 棵以上的树收两份、6 棵以上收三份, 否则一份
    private static bool TryGetHiveYield(BlockBeeHive h, out int count, out int cost) {
        // Counts non-trigger colliders whose object carries BlockTree within the detection radius,
        // which is at least 0.5 m. Unit cost is basePrice / (past harvests + 1) / portions, at
        // least 1. For example 90 / 3 / 3 = 10.
        count = 1;
        cost = 0;
        if (h == null || h.output == null) return false;
        var cols = Physics.OverlapSphere(h.transform.position, Mathf.Max(0.5f, h.treeDetectionRadius));
        int honeyTrees = 0;
        if (cols != null) {
            for (int i = 0; i < cols.Length; i++) {
                var cc = cols[i];
                if (cc == null || cc.isTrigger) continue;
                if (cc.GetComponent<BlockTree>() != null) honeyTrees++;
            }
        }
        count = honeyTrees >= 6 ? 3 : (honeyTrees >= 3 ? 2 : 1);
        var harvestNv = NvInt(h, HiveHarvestField);
        int pastHarvests = harvestNv != null ? harvestNv.Value : 0;
        var bs = h.blockSO;
        if (bs == null) return false;
        cost = Mathf.Max(1, bs.basePrice / (pastHarvests + 1) / Mathf.Max(1, count));
        return true;
    }

    private void PickOrchardTarget() {
        // Priority: the nearest ready tree that fits; the nearest ready hive that fits; unloading
        // when ready produce did not fit; watering a dry, in-season tree that is not ready;
        // unloading; waiting. With orchard auto-harvest off, ready trees are neither harvested nor
        // watered.
        bool harvest = AutomationStore.Config.orchardAutoHarvest;
        var trees = WorldScan.Find<BlockTree>(1.5f);
        var hives = WorldScan.Find<BlockBeeHive>(1.5f);
        BlockTree harvestT = null;
        float harvestD = float.MaxValue;
        BlockTree waterT = null;
        float waterD = float.MaxValue;
        BlockBeeHive hiveT = null;
        float hiveD = float.MaxValue;
        Vector3 pos = transform.position;
        bool hasHarvestable = false;

        for (int i = 0; i < trees.Length; i++) {
            BlockTree t = trees[i];
            if (t == null) continue;
            if (IsTargetSkipped(t.gameObject)) continue;
            TreeSO so = GetTreeSO(t);
            if (so == null) continue;
            var dNv = NvInt(t, TreeDayField);
            var totalNv = NvInt(t, TreeTotalField);
            if (dNv == null || totalNv == null) continue;
            float d = Vector3.Distance(pos, t.transform.position);
            if (dNv.Value >= so.daysToHarvestAfterGrowth && totalNv.Value > 0) {
                if (harvest && so.productSO != null) {
                    var harvestNv = NvInt(t, TreeHarvestField);
                    int hc = harvestNv != null ? harvestNv.Value : 0;
                    // Unit cost basePrice / (harvestCount + 1) / totalHarvestAmount, at least 1.
                    // For example 120 / 1 / 10 = 12.
                    int unitPrice = Mathf.Max(1, so.basePrice / (hc + 1) / Mathf.Max(1, so.totalHarvestAmount));
                    if (!_inventory.CanAdd(so.productSO, so.harvestAmount, unitPrice)) {
                        hasHarvestable = true;
                        continue;
                    }
                    if (d < harvestD) { harvestD = d; harvestT = t; }
                    continue;
                }
            } else {
                var wNv = NvBool(t, TreeWateredField);
                if (wNv != null && !wNv.Value && IsInSeason(so.productSO) && d < waterD) { waterD = d; waterT = t; }
            }
        }

        for (int i = 0; i < hives.Length; i++) {
            BlockBeeHive h = hives[i];
            if (h == null || h.output == null) continue;
            if (IsTargetSkipped(h.gameObject)) continue;
            var beeNv = NvBool(h, HiveHasBeeField);
            var dayNv = NvInt(h, HiveDayField);
            if (beeNv == null || !beeNv.Value || dayNv == null || dayNv.Value < h.requiredDays) continue;
            int amount, price;
            if (!harvest || !TryGetHiveYield(h, out amount, out price)) continue;
            float d = Vector3.Distance(pos, h.transform.position);
            // A hive yields amount separate portions of output.amount units each, so space is
            // checked for all portions together.
            if (!_inventory.CanAddRepeated(h.output, amount, h.output.amount, price)) { hasHarvestable = true; continue; }
            if (d < hiveD) { hiveD = d; hiveT = h; }
        }

        if (harvestT != null) {
            _treeTarget = harvestT;
            _action = 11; // 收获
            MoveTo(harvestT.transform.position);
        } else if (hiveT != null) {
            _hiveTarget = hiveT;
            _action = 12; // 收取蜂蜜
            MoveTo(hiveT.transform.position);
        } else if (hasHarvestable && !_inventory.IsEmpty && TryStartUnload()) {
            // 背包满了,先回去卸下
        } else if (waterT != null) {
            _treeTarget = waterT;
            _action = 10; // 浇水
            MoveTo(waterT.transform.position);
        } else if (TryStartUnload()) {
            // 卸货
        } else {
            GoWaitAtSign();
        }
    }

    private void DoOrchardAction() {
        // A tree that is already watered, or whose field is missing, is left alone.
        if (_action == 10) {
            BlockTree t = _treeTarget;
            if (t == null) return;
            var wNv = NvBool(t, TreeWateredField);
            if (wNv == null || wNv.Value) return;
            t.WaterServerRpc(t.transform.position, false);
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] watered tree at " + t.transform.position);
            return;
        }
        if (_action == 11) {
            BlockTree t = _treeTarget;
            if (t == null) return;
            if (!AutomationStore.Config.orchardAutoHarvest) return;
            TreeSO so = GetTreeSO(t);
            if (so == null || so.productSO == null) return;
            var dayNv = NvInt(t, TreeDayField);
            var totalNv = NvInt(t, TreeTotalField);
            if (dayNv == null || totalNv == null) return;
            if (dayNv.Value < so.daysToHarvestAfterGrowth || totalNv.Value <= 0) return;
            var treeHarvestNv = NvInt(t, TreeHarvestField);
            int hc = treeHarvestNv != null ? treeHarvestNv.Value : 0;
            int unitPrice = Mathf.Max(1, so.basePrice / (hc + 1) / Mathf.Max(1, so.totalHarvestAmount));
            int amount = so.harvestAmount;
            // 先落到工人背包,回去再卸货
            if (!_inventory.Add(so.productSO, amount, unitPrice, 0)) {
                Warn("[" + EmployeeSO.title + "] 背包空间不足，暂停收获 " + NameOf(so.productSO) + "。");
                return;
            }
            // Each visit takes harvestAmount from the remaining total. For example, a total of 10
            // with harvestAmount 4 goes 10 → 6 → 2, and the next visit empties it. Only when it
            // empties does the day counter reset to daysToFullGrowth and the harvest count go up.
            int remaining = totalNv.Value - amount;
            if (remaining <= 0) {
                totalNv.Value = 0;
                dayNv.Value = so.daysToFullGrowth;
                if (treeHarvestNv != null) treeHarvestNv.Value = hc + 1;
            } else {
                totalNv.Value = remaining;
            }
            InvokePrivate(t, "HarvestEffectsClientRpc");
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] harvested " + NameOf(so.productSO) + " x" + amount + " from tree at " + t.transform.position);
        } else if (_action == 12) {
            BlockBeeHive h = _hiveTarget;
            if (h == null || h.output == null) return;
            if (!AutomationStore.Config.orchardAutoHarvest) return;
            var beeNv = NvBool(h, HiveHasBeeField);
            var dayNv = NvInt(h, HiveDayField);
            if (beeNv == null || !beeNv.Value || dayNv == null || dayNv.Value < h.requiredDays) return;
            int amount, price;
            if (!TryGetHiveYield(h, out amount, out price)) return;
            if (!_inventory.CanAddRepeated(h.output, amount, h.output.amount, price)) {
                Warn("[" + EmployeeSO.title + "] 背包空间不足，暂停收获 " + NameOf(h.output) + "。");
                return;
            }
            // 按收获份数逐份加入背包
            for (int i = 0; i < amount; i++) {
                _inventory.Add(h.output, h.output.amount, price, 0);
            }
            dayNv.Value = 0;
            var hvNv = NvInt(h, HiveHarvestField);
            if (hvNv != null) hvNv.Value = hvNv.Value + 1;
            InvokePrivate(h, "HarvestEffectsClientRpc");
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] harvested " + NameOf(h.output) + " x" + (amount * h.output.amount) + " from beehive at " + h.transform.position);
        }
    }

    // ---- 渔场 ----
    // 鱼笼用满次数后, 付一个新鱼笼的钱在原位换上新笼
    private static int GetFishTrapPrice(BlockSO trapSo) {
        // Uses the price of the first scene Purchasable selling this trap, else basePrice, never
        // below 0.
        if (trapSo == null) return 0;
        try {
            var list = WorldScan.Find<Purchasable>(1.5f);
            for (int i = 0; i < list.Length; i++) {
                if (list[i] != null && list[i].itemSO == trapSo) return list[i].GetPrice();
            }
        } catch { }
        return Mathf.Max(0, trapSo.basePrice);
    }

    private void PickFisherTarget() {
        // With fisher auto-harvest off, the worker only waits. Otherwise it picks the nearest trap
        // holding fish whose catch fits the backpack. A trap at its harvest limit is picked only
        // if a replacement is affordable. If nothing is picked, a backpack blocked by fish is
        // unloaded first, then any backpack, and otherwise the worker waits.
        if (!AutomationStore.Config.fisherAutoHarvest) { GoWaitAtSign(); return; }
        GameManager gm = GameManager.Instance;
        if (gm == null) return;
        var traps = WorldScan.Find<BlockFishTrap>(1.5f);
        BlockFishTrap bestT = null;
        float bestD = float.MaxValue;
        bool fishPending = false;
        Vector3 pos = transform.position;
        for (int i = 0; i < traps.Length; i++) {
            BlockFishTrap f = traps[i];
            if (f == null) continue;
            if (IsTargetSkipped(f.gameObject)) continue;
            var nv = NvLong(f, FishCurrentField);
            if (nv == null) continue;
            long fish = nv.Value;
            if (fish == -1) continue;
            ItemSO fishSo = gm.GetItemById(fish);
            if (fishSo == null) continue;
            BlockSO trapSo = f.blockSO;
            if (trapSo == null) continue;
            // Fish unit cost is the trap's basePrice spread over its harvests, at least 1. For
            // example 100 / 5 = 20.
            int price = Mathf.Max(1, trapSo.basePrice / Mathf.Max(1, f.maxHarvest));
            int amount = Mathf.Max(1, fishSo.amount);
            float d = Vector3.Distance(pos, f.transform.position);
            if (!_inventory.CanAdd(fishSo, amount, price)) { fishPending = true; continue; }
            if (f.harvestCount.Value >= f.maxHarvest) {
                int trapCost = GetFishTrapPrice(trapSo);
                if (ModEmployees.GetCoins(gm) < trapCost) {
                    WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买新鱼笼（需要 " + trapCost + " C），跳过该鱼笼。");
                    continue;
                }
            }
            if (d < bestD) { bestD = d; bestT = f; }
        }
        if (bestT != null) {
            _fisherTrap = bestT;
            _action = 13;
            if (MoveTo(bestT.transform.position)) { return; }
        }
        // 背包放不下鱼时先回去卸货
        if (fishPending && !_inventory.IsEmpty && TryStartUnload()) return;
        if (TryStartUnload()) return;
        GoWaitAtSign();
    }

    private void DoFisherAction() {
        // Every condition is checked again on arrival. A trap below its limit just gets its
        // harvest count raised. A trap at its limit is replaced: the new trap is spawned before
        // the fish are taken, so a failed spawn leaves the old trap and its fish in place. Coins
        // are charged only after the old trap is removed. For example, with maxHarvest 5, the
        // sixth visit replaces the trap.
        BlockFishTrap f = _fisherTrap;
        if (f == null) return;
        if (!AutomationStore.Config.fisherAutoHarvest) return;
        GameManager gm = GameManager.Instance;
        if (gm == null) return;
        BlockSO trapSo = f.blockSO;
        if (trapSo == null) return;
        var fishNv = NvLong(f, FishCurrentField);
        if (fishNv == null || fishNv.Value == -1) return;
        ItemSO fishSo = gm.GetItemById(fishNv.Value);
        if (fishSo == null) return;
        int price = Mathf.Max(1, trapSo.basePrice / Mathf.Max(1, f.maxHarvest));
        int amount = Mathf.Max(1, fishSo.amount);
        if (!_inventory.CanAdd(fishSo, amount, price)) {
            Warn("[" + EmployeeSO.title + "] 背包空间不足，暂停收获 " + NameOf(fishSo) + "。");
            return;
        }
        bool isMaxed = f.harvestCount.Value >= f.maxHarvest;
        int trapCost = isMaxed ? GetFishTrapPrice(trapSo) : 0;
        if (isMaxed && ModEmployees.GetCoins(gm) < trapCost) {
            WarnMoney("[" + EmployeeSO.title + "] 金币不足，无法购买新鱼笼（需要 " + trapCost + " C），暂停收获。");
            return;
        }

        // 先在旧笼原位生成新笼: 生成成功才收鱼并移除旧笼,
        // 生成失败时旧笼保留
        Vector3 at = f.transform.position;
        Quaternion rot = f.transform.rotation;
        GameObject replacement = null;
        if (isMaxed) {
            try {
                replacement = UnityEngine.Object.Instantiate(trapSo.prefab, at, rot);
                var nv = replacement != null ? replacement.GetComponent<Unity.Netcode.NetworkObject>() : null;
                if (nv == null) {
                    if (replacement != null) UnityEngine.Object.Destroy(replacement);
                    replacement = null;
                } else {
                    nv.Spawn(false);
                    var freshTrap = replacement.GetComponentInChildren<BlockFishTrap>(true);
                    if (freshTrap != null) {
                        // The new trap starts empty, with no harvests and no fish, whatever its
                        // prefab defaults are.
                        freshTrap.harvestCount.Value = 0;
                        var fishAtSpawn = NvLong(freshTrap, FishCurrentField);
                        if (fishAtSpawn != null) fishAtSpawn.Value = -1;
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[" + EmployeeSO.title + "] failed to spawn replacement fish trap: " + ex.Message);
                replacement = null;
            }
            if (replacement == null) {
                Warn("[" + EmployeeSO.title + "] 无法生成新的鱼笼，旧鱼笼已保留，暂停收获。");
                return;
            }
        }

        _inventory.Add(fishSo, amount, price, 0);
        InvokePrivate(f, "HarvestEffectsClientRpc");
        fishNv.Value = -1;
        Plugin.Log.LogInfo("[" + EmployeeSO.title + "] harvested " + NameOf(fishSo) + " x" + amount + " from fish trap at " + at);

        if (isMaxed) {
            try {
                var oldNv = f.GetComponent<Unity.Netcode.NetworkObject>();
                if (oldNv != null && oldNv.IsSpawned) oldNv.Despawn(true);
                else UnityEngine.Object.Destroy(f.gameObject);
            } catch { }
            if (trapCost > 0) SpendCoins(gm, -trapCost, NameOf(trapSo));
            Plugin.Log.LogInfo("[" + EmployeeSO.title + "] bought & placed new " + NameOf(trapSo) + " for " + trapCost + " C at " + at);
        } else {
            f.harvestCount.Value = f.harvestCount.Value + 1;
        }
    }

    // ---- 背包收尾 ----
    // 工人对象被销毁时, 把背包里剩下的东西丢在脚下, 不让它们丢失
    void OnDestroy() {
        // Runs only on the server. Each remaining stack is spawned at the worker's feet with its
        // cost and rot counter. The backpack itself is left as it is.
        if (_inventory == null || _inventory.IsEmpty) return;
        try {
            var gm = GameManager.Instance;
            if (gm == null || !gm.IsServer) return;
            Vector3 p = transform.position;
            for (int i = 0; i < _inventory.Stacks.Count; i++) {
                var st = _inventory.Stacks[i];
                if (st == null || st.so == null || st.amount <= 0) continue;
                gm.SpawnItemAtPositionServerRpc(st.so.id, p, true, st.amount, st.cost, st.dayCounter);
            }
            Plugin.Log.LogInfo("[" + name + "] dropped carried inventory on destroy (" + _inventory.Stacks.Count + " stacks)");
        } catch { }
    }

    // ---- 工具 ----
    private static void InvokePrivate(object obj, string method) {
        // Calls a public or non-public parameterless instance method by name. A missing method or
        // any exception is ignored, so effects are optional.
        try {
            var m = obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (m != null) m.Invoke(obj, null);
        } catch { }
    }

    private static void Deliver(ItemSO product, int amount, int cost, Vector3 dropPos) {
        // Fills existing non-full stacks on the destination side first, then on the other side.
        // Anything left over is spawned at the drop position with day counter 0. For example, 12
        // units with one shelf stack holding 7 of 10 puts 3 there, and the other 9 go to freezer
        // stacks or the ground.
        if (product == null || amount <= 0) return;
        ItemRegistry reg = ItemRegistry.Instance;
        if (reg == null) return;
        int remaining = amount;
        int cap = Mathf.Max(1, product.amount);
        var dest = AutomationStore.EffectiveDestination;
        // 先塞满目的地一侧的现成堆,剩余再补到另一侧
        if (dest == HarvestDestination.Cellar) {
            FillStorage(reg, product, ref remaining, cap, true);
            FillStorage(reg, product, ref remaining, cap, false);
        } else {
            FillStorage(reg, product, ref remaining, cap, false);
            FillStorage(reg, product, ref remaining, cap, true);
        }
        if (remaining > 0) {
            GameManager gm = GameManager.Instance;
            if (gm != null) {
                gm.SpawnItemAtPositionServerRpc(product.id, dropPos, true, remaining, cost, 0);
                Plugin.Log.LogInfo("[Deliver] " + product.itemName + " x" + remaining + " dropped at " + dropPos + " (dest=" + dest + ", no storage capacity)");
            }
        }
    }

    private static void FillStorage(ItemRegistry registry, ItemSO product, ref int remaining, int cap, bool freezer) {
        // The freezer flag selects items in a freezer, otherwise items on a stand. Each stack is
        // filled up to one pack amount.
        if (remaining <= 0) return;
        var all = registry.GetAll();
        for (int i = 0; i < all.Count && remaining > 0; i++) {
            Item it = all[i];
            if (it == null || it.itemSO != product) continue;
            if (freezer ? !it.IsInFreezer() : !it.onStand.Value) continue;
            if (it.amount.Value < 0 || it.amount.Value >= cap) continue;
            int space = cap - Mathf.Max(0, it.amount.Value);
            int add = Mathf.Min(remaining, space);
            if (add <= 0) continue;
            it.amount.Value = it.amount.Value + add;
            remaining -= add;
        }
    }
}

}
