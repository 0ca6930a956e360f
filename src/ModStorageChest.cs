/*
 * Adds a custom storage chest to a Unity Netcode game and keeps host and clients agreeing on which
 * chests are storage chests. It clones the resource_chest item definition under a new id and sells
 * it through a cloned shop stand. A chest of this kind holds many boxes of one item type up to
 * Capacity. The host tracks storage chests by network object id and builds a "capacity|id,id"
 * string with BuildServerChestList, which ApplyClientChestList reads on clients. Hooks read and
 * write the chest's private stored-item network variables through reflection. They return true for
 * chests they leave alone and false once they have handled or refused an action.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace OldMarketAutomation
{
    /// <summary>
    /// All state is static, so one set of chest ids, icons and seller flags exists per process;
    /// OnSceneLoaded and OnWorldLoadStarted are the only places that reset parts of it.
    /// </summary>
    public static class ModStorageChest
    {
        /// <summary>
        /// Item id of the cloned chest definition; it is matched against BlockSO ids, saved chest
        /// data and placement requests.
        /// </summary>
        public const long StorageChestId = 9100000000000000101L;
        /// <summary>
        /// EnsureRegistered accepts a BlockSO as template if it has this id or the name below
        /// (case-insensitive); TryInstallSeller matches only the name.
        /// </summary>
        private const long TemplateId = 1770119030688L;
        private const string TemplateItemName = "resource_chest";
        /// <summary>
        /// Finding a Purchasable with this exact name is how TryInstallSeller knows the seller
        /// already exists in the scene.
        /// </summary>
        private const string SellerName = "OMA Storage Chest Seller";

        /// <summary>
        /// Cached clone; once set, later EnsureRegistered calls reuse it instead of cloning again,
        /// and re-add it to a database that lacks it.
        /// </summary>
        private static BlockSO _so;
        /// <summary>
        /// Network object ids of spawned storage chests known on the server; BuildServerChestList
        /// serialises this set and IsStorageChestInstance checks it on the server.
        /// </summary>
        private static readonly HashSet<ulong> ServerChests = new HashSet<ulong>();
        /// <summary>
        /// Ids received from the server; ApplyClientChestList replaces the whole set each time, and
        /// IsStorageChestInstance uses it on non-server peers.
        /// </summary>
        private static readonly HashSet<ulong> ClientChests = new HashSet<ulong>();
        /// <summary>
        /// Capacity last received from the server; stays 50 until the first list arrives.
        /// </summary>
        private static int _clientCapacity = 50;
        /// <summary>
        /// -1 means Tick has not read the capacity yet, so the first reading is only recorded and
        /// does not count as a change.
        /// </summary>
        private static int _lastServerCapacity = -1;
        /// <summary>
        /// One floating sprite per chest showing the stored item.
        /// </summary>
        private sealed class IconState
        {
            public GameObject go;
            public SpriteRenderer sr;
            public long itemId;
        }

        private const string IconName = "OMA Storage Chest Icon";
        /// <summary>
        /// Keyed by chest; entries whose chest or icon object has been destroyed are pruned by
        /// UpdateIconBillboards.
        /// </summary>
        private static readonly Dictionary<BlockChest, IconState> Icons =
            new Dictionary<BlockChest, IconState>();
        /// <summary>
        /// Unscaled time after which Tick runs its next once-per-second pass; setting it to zero
        /// makes the next Tick run the pass at once.
        /// </summary>
        private static float _nextChestRefresh;

        /// <summary>
        /// Once true, Tick stops retrying registration and seller installation until OnSceneLoaded
        /// clears it.
        /// </summary>
        private static bool _sellerInstalled;
        private static float _nextSellerCheck;

        /// <summary>
        /// Keeps the missing-template warning to a single log line per process; nothing resets it.
        /// </summary>
        private static bool _warnedNoTemplate;
        /// <summary>
        /// Limits template component logging to once per scene, since OnSceneLoaded clears it.
        /// </summary>
        private static bool _loggedTemplateComponents;

        /// <summary>
        /// Private BlockChest members are reached by reflection; if a name is not found the
        /// FieldInfo or MethodInfo is null, and the helpers below then return -1, null or do
        /// nothing.
        /// </summary>
        private static readonly FieldInfo StoredItemIdField =
            typeof(BlockChest).GetField("storedItemID", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo StoredAmountField =
            typeof(BlockChest).GetField("storedItemAmount", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo LocalPlayerInventoryField =
            typeof(BlockChest).GetField("localPlayerInventory", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo UpdateResourceMethod =
            typeof(BlockChest).GetMethod("UpdateResource", BindingFlags.NonPublic | BindingFlags.Instance);

        public static long StorageChest { get { return StorageChestId; } }

        /// <summary>
        /// A pure client (listening but not server) uses the capacity the server sent; the server,
        /// a host and offline play read the config. Both paths clamp to 1..9999, so a configured 0
        /// becomes 1 and 20000 becomes 9999.
        /// </summary>
        public static int Capacity
        {
            get
            {
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsListening && !nm.IsServer)
                {
                    return Mathf.Clamp(_clientCapacity, 1, 9999);
                }

                // Default used when settings or the config entry are absent, or when reading them
                // throws.
                var n = 50;
                try
                {
                    if (Plugin.Settings != null && Plugin.Settings.StorageChestCapacity != null)
                    {
                        n = Plugin.Settings.StorageChestCapacity.Value;
                    }
                }
                catch { }
                return Mathf.Clamp(n, 1, 9999);
            }
        }

        public static bool IsStorageChestSO(ItemSO so)
        {
            return so != null && so.id == StorageChestId;
        }

        public static BlockSO GetStorageChestSO()
        {
            return _so;
        }

        /// <summary>
        /// Call this often. Icon rotation runs on every call, while the rest runs at most once per
        /// second of unscaled time, so it keeps working while the game's time scale is zero.
        /// </summary>
        public static void Tick()
        {
            try
            {
                UpdateIconBillboards();

                if (Time.unscaledTime < _nextChestRefresh) return;
                _nextChestRefresh = Time.unscaledTime + 1.0f;
                RefreshChests();

                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsServer && nm.IsListening)
                {
                    // The server compares the current capacity with the last one seen. Going from
                    // -1 to 50 only records it; a later change from 50 to 80 calls
                    // ModSync.OnChestsChanged, so a config edit gets handed on.
                    int cap = Capacity;
                    if (_lastServerCapacity != cap)
                    {
                        bool changed = _lastServerCapacity >= 0;
                        _lastServerCapacity = cap;
                        if (changed)
                        {
                            try { ModSync.OnChestsChanged(); } catch { }
                        }
                    }
                }

                // After the seller exists, the per-second pass ends here and no longer calls
                // EnsureRegistered.
                if (_sellerInstalled) return;
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                // Menu and startup scenes have no shop to clone, so registration and seller
                // installation wait for a gameplay scene with a GameManager.
                if (string.IsNullOrEmpty(scene) || scene == "MainMenu" || scene == "PreStartup" || scene == "StartupSteam") return;
                if (GameManager.Instance == null) return;

                EnsureRegistered();
                TryInstallSeller();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] tick failed: " + e.Message);
            }
        }

        /// <summary>
        /// A new scene needs its own seller, so the installed flag and timers are cleared and the
        /// next Tick runs the full pass at once. Server chest ids are kept here; OnWorldLoadStarted
        /// clears them.
        /// </summary>
        public static void OnSceneLoaded()
        {
            _sellerInstalled = false;
            _nextSellerCheck = 0;
            _nextChestRefresh = 0;
            _loggedTemplateComponents = false;
            ClearIcons();
            // Failures are ignored because Tick and OnWorldLoaded call EnsureRegistered again.
            try { EnsureRegistered(); } catch { }
        }

        public static void OnWorldLoaded()
        {
            try
            {
                EnsureRegistered();
                TryInstallSeller();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] world loaded hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Saved chests are registered again as they load, through OnBlockChestLoaded, so the old
        /// id set is dropped first; ClientChests is left for the next list from the server.
        /// </summary>
        public static void OnWorldLoadStarted()
        {
            ServerChests.Clear();
            ClearIcons();
        }

        /// <summary>
        /// Searches every BlockChest, including those on inactive objects, and re-applies capacity
        /// and the icon to storage chests. A config change or a newly received client capacity
        /// therefore reaches every chest within about a second.
        /// </summary>
        private static void RefreshChests()
        {
            BlockChest[] chests;
            try { chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true); }
            catch { return; }
            for (int i = 0; i < chests.Length; i++)
            {
                var c = chests[i];
                if (c == null) continue;
                if (!IsStorageChestInstance(c)) continue;
                ApplyCapacityToChest(c);
                UpdateIcon(c);
            }
        }

        /// <summary>
        /// Most callers run this before reading maxCapacity, so their checks use the current
        /// Capacity rather than whatever value the chest held.
        /// </summary>
        private static void ApplyCapacityToChest(BlockChest chest)
        {
            if (chest == null) return;
            chest.maxCapacity = Capacity;
        }

        /// <summary>
        /// Returns the storage chest BlockSO, creating it if needed. First choice is a BlockSO with
        /// the storage id already in the database. Next, the cached clone is re-added to a database
        /// that lacks it. Otherwise a template is cloned. It returns null when there is no
        /// GameManager, no database or no template. A database entry with the storage id that is
        /// not a BlockSO is ignored.
        /// </summary>
        public static BlockSO EnsureRegistered()
        {
            var gm = GameManager.Instance;
            if (gm == null) return null;
            var db = gm.itemDatabase;
            if (db == null) return null;

            for (int i = 0; i < db.Count; i++)
            {
                var so = db[i];
                if (so == null) continue;
                if (so.id == StorageChestId)
                {
                    var existing = so as BlockSO;
                    if (existing != null) { _so = existing; return _so; }
                }
            }

            if (_so != null && !db.Contains(_so))
            {
                db.Add(_so);
                return _so;
            }
            if (_so != null) return _so;

            // The template is looked for in the item database first, then among every loaded
            // BlockSO object, which can include definitions the database does not list.
            BlockSO template = null;
            for (int i = 0; i < db.Count; i++)
            {
                var so = db[i] as BlockSO;
                if (so == null) continue;
                if (so.id == TemplateId || string.Equals(so.itemName, TemplateItemName, StringComparison.OrdinalIgnoreCase))
                {
                    template = so;
                    break;
                }
            }

            if (template == null)
            {
                var all = Resources.FindObjectsOfTypeAll<BlockSO>();
                for (int i = 0; i < all.Length; i++)
                {
                    var so = all[i];
                    if (so == null) continue;
                    if (so.id == TemplateId || string.Equals(so.itemName, TemplateItemName, StringComparison.OrdinalIgnoreCase))
                    {
                        template = so;
                        break;
                    }
                }
            }

            if (template == null)
            {
                if (!_warnedNoTemplate)
                {
                    _warnedNoTemplate = true;
                    Plugin.Log.LogWarning("[Chest] resource_chest BlockSO template not found; storage chest unavailable");
                }
                return null;
            }

            try
            {
                // Instantiate copies the template's serialized data, so price, prefab and other
                // settings carry over and only the name, id and itemName differ. HideAndDontSave
                // keeps the clone out of the hierarchy and saved scenes, and stops Unity from
                // unloading it as an unused asset.
                var clone = UnityEngine.Object.Instantiate(template);
                clone.name = "StorageChestSO";
                clone.id = StorageChestId;
                clone.itemName = "storage_chest";
                clone.hideFlags = HideFlags.HideAndDontSave;
                db.Add(clone);
                _so = clone;

                Plugin.Log.LogInfo("[Chest] registered storage_chest id=" + StorageChestId
                    + " base=" + clone.basePrice
                    + " template=" + template.itemName + "#" + template.id
                    + " prefab=" + (clone.prefab != null ? clone.prefab.name : "null")
                    + " allowedItems=" + (template != null));
                return clone;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] register SO failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Only spawned NetworkObjects can be tracked because the id comes from them. HashSet.Add
        /// returns false for an id already present, so repeated calls for the same chest do nothing
        /// and do not call ModSync again. The method does not check that it runs on the server.
        /// </summary>
        public static void RegisterServerChest(BlockChest chest)
        {
            try
            {
                if (chest == null) return;
                var no = chest.NetworkObject;
                if (no == null || !no.IsSpawned) return;
                if (ServerChests.Add(no.NetworkObjectId))
                {
                    ApplyCapacityToChest(chest);
                    UpdateIcon(chest);
                    Plugin.Log.LogInfo("[Chest] server storage chest registered netId=" + no.NetworkObjectId
                        + " pos=" + chest.transform.position);
                    ModSync.OnChestsChanged();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] register server chest failed: " + e.Message);
            }
        }

        /// <summary>
        /// The icon is removed whatever the role. On the server, ModSync is called only if the id
        /// was actually tracked; other peers drop the id from their local set right away.
        /// </summary>
        public static void OnChestDespawned(BlockChest chest)
        {
            try
            {
                if (chest == null) return;
                RemoveIcon(chest);
                var no = chest.NetworkObject;
                if (no == null) return;
                ulong id = no.NetworkObjectId;
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsServer)
                {
                    if (ServerChests.Remove(id))
                    {
                        ModSync.OnChestsChanged();
                    }
                }
                else
                {
                    ClientChests.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses "capacity|id,id". "80|12,15" gives capacity 80 and chests {12,15}. With no bar,
        /// the whole string is read as ids and capacity stays 50. If the capacity text fails to
        /// parse, TryParse sets it to 0 and the clamp makes it 1, so "x|12" yields capacity 1. Ids
        /// that are not numbers are skipped, and an empty id part leaves the set empty.
        /// </summary>
        public static void ApplyClientChestList(string payload)
        {
            try
            {
                string s = payload ?? "";
                int cap = 50;
                int bar = s.IndexOf('|');
                if (bar >= 0)
                {
                    int.TryParse(s.Substring(0, bar), out cap);
                    s = s.Substring(bar + 1);
                }
                _clientCapacity = Mathf.Clamp(cap, 1, 9999);

                ClientChests.Clear();
                if (!string.IsNullOrEmpty(s))
                {
                    string[] parts = s.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        ulong v;
                        if (ulong.TryParse(parts[i], out v)) ClientChests.Add(v);
                    }
                }
                // Refreshing here applies the new capacity and icons at once instead of waiting
                // for Tick's next pass.
                RefreshChests();
                Plugin.Log.LogInfo("[Sync] client applied chest list (" + ClientChests.Count + " chests, capacity="
                    + _clientCapacity + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] apply client list failed: " + e.Message);
            }
        }

        /// <summary>
        /// Produces the format ApplyClientChestList reads: capacity 50 with ids 3 and 7 gives
        /// "50|3,7". With no chests it gives "50|". The set's order is unspecified, which does not
        /// matter because the receiver builds a set.
        /// </summary>
        public static string BuildServerChestList()
        {
            var sb = new StringBuilder();
            sb.Append(Capacity).Append('|');
            bool first = true;
            foreach (ulong id in ServerChests)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(id);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The blockSO id check works without networking. Otherwise the network id is looked up in
        /// ServerChests on the server (including a host) and in ClientChests elsewhere. An
        /// unspawned chest with another blockSO is never a storage chest.
        /// </summary>
        public static bool IsStorageChestInstance(BlockChest chest)
        {
            if (chest == null) return false;
            if (chest.blockSO != null && chest.blockSO.id == StorageChestId) return true;
            var no = chest.NetworkObject;
            if (no == null) return false;
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer) return ServerChests.Contains(no.NetworkObjectId);
            return ClientChests.Contains(no.NetworkObjectId);
        }

        /// <summary>
        /// -1 is also the value the rest of the code treats as "chest empty", so a missing field or
        /// a variable of an unexpected type reads as an empty chest.
        /// </summary>
        private static long ReadStoredItemId(BlockChest chest)
        {
            if (chest == null || StoredItemIdField == null) return -1;
            var nv = StoredItemIdField.GetValue(chest) as Unity.Netcode.NetworkVariable<long>;
            if (nv == null) return -1;
            return nv.Value;
        }

        public static long GetStoredItemId(BlockChest chest)
        {
            return ReadStoredItemId(chest);
        }

        /// <summary>
        /// The amount comes through the chest's own accessor, not reflection; a null chest counts
        /// as holding nothing.
        /// </summary>
        public static int GetStoredItemAmount(BlockChest chest)
        {
            if (chest == null) return 0;
            return chest.GetStoredItemAmountVariable();
        }

        /// <summary>
        /// Server-only removal of one stored box for a restocker. On success the outputs are the
        /// item id, the units per box (so.amount for a boxed item, else 1), basePrice floored at 0,
        /// and a day counter of 0. It returns false without changes when the chest is not a storage
        /// chest, holds a different item, is empty, or its variables cannot be read.
        /// </summary>
        public static bool TryTakeForRestocker(BlockChest chest, ItemSO so, out long itemId, out int unitAmount, out int cost, out int dayCounter)
        {
            itemId = -1;
            unitAmount = 0;
            cost = 0;
            dayCounter = 0;
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return false;
                if (chest == null || so == null) return false;
                if (!IsStorageChestInstance(chest)) return false;
                if (ReadStoredItemId(chest) != so.id) return false;
                int cur = chest.GetStoredItemAmountVariable();
                if (cur <= 0) return false;

                var nvAmt = GetStoredAmountVariable(chest);
                var nvId = GetStoredItemIdVariable(chest);
                if (nvAmt == null || nvId == null) return false;

                // Example: box size 10 and 3 boxes stored leaves 2 and reports unitAmount 10.
                // Taking the last box also resets the id to -1, so the chest can accept a
                // different item afterwards.
                nvAmt.Value = cur - 1;
                if (cur - 1 <= 0) nvId.Value = -1;
                // UpdateResource runs on the new values before UpdateIcon. UpdateIcon checks the
                // chest's resourcePrefabs, so it sees whatever state UpdateResource leaves them
                // in.
                InvokeUpdateResource(chest);
                ApplyCapacityToChest(chest);
                UpdateIcon(chest);

                itemId = so.id;
                unitAmount = IsBoxedItem(so) ? Mathf.Max(1, so.amount) : 1;
                cost = Mathf.Max(0, so.basePrice);
                dayCounter = 0;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] restocker take failed: " + e.Message);
                return false;
            }
        }

        private static NetworkVariable<long> GetStoredItemIdVariable(BlockChest chest)
        {
            if (chest == null || StoredItemIdField == null) return null;
            return StoredItemIdField.GetValue(chest) as NetworkVariable<long>;
        }

        private static NetworkVariable<int> GetStoredAmountVariable(BlockChest chest)
        {
            if (chest == null || StoredAmountField == null) return null;
            return StoredAmountField.GetValue(chest) as NetworkVariable<int>;
        }

        /// <summary>
        /// An item whose amount is above 1 is handled as a box of that many units, and each chest
        /// slot holds one box. Amount 12 means 12 units per box; amount 1 or 0 means single units.
        /// </summary>
        public static bool IsBoxedItem(ItemSO so)
        {
            return so != null && so.amount > 1;
        }

        private static void InvokeUpdateResource(BlockChest chest)
        {
            if (chest == null || UpdateResourceMethod == null) return;
            // An exception thrown inside UpdateResource comes back wrapped by reflection and is
            // discarded, so callers carry on to the capacity and icon steps.
            try { UpdateResourceMethod.Invoke(chest, null); }
            catch { }
        }

        /// <summary>
        /// Server-only deposit of whole boxes from a worker's units. It returns the units consumed
        /// and gives the box count through boxesStored. Example: capacity 50, 48 boxes of the same
        /// item, box size 10, 35 units available. Space is 2 and 35/10 is 3, so 2 boxes are stored
        /// and 20 is returned. With 7 units it stores nothing, and a chest holding another item
        /// refuses.
        /// </summary>
        public static int DepositWorkerChest(BlockChest chest, ItemSO so, int availableUnits, out int boxesStored)
        {
            boxesStored = 0;
            if (chest == null || so == null || availableUnits <= 0) return 0;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return 0;
            if (!IsStorageChestInstance(chest)) return 0;

            var nvId = GetStoredItemIdVariable(chest);
            var nvAmt = GetStoredAmountVariable(chest);
            if (nvId == null || nvAmt == null) return 0;

            ApplyCapacityToChest(chest);
            // Max(1, …) keeps a zero or negative maxCapacity from counting as negative space.
            int maxCap = Mathf.Max(1, chest.maxCapacity);
            long curId = nvId.Value;
            if (curId != -1 && curId != so.id) return 0;

            int curAmt = nvAmt.Value;
            int space = Mathf.Max(0, maxCap - curAmt);
            if (space <= 0) return 0;

            int unit = IsBoxedItem(so) ? Mathf.Max(1, so.amount) : 1;
            int fitBoxes = Mathf.Min(space, availableUnits / unit);
            if (fitBoxes <= 0) return 0;

            // An empty chest takes on the deposited item's id before the amount is written.
            if (curId == -1) nvId.Value = so.id;
            nvAmt.Value = curAmt + fitBoxes;
            boxesStored = fitBoxes;

            InvokeUpdateResource(chest);
            ApplyCapacityToChest(chest);
            UpdateIcon(chest);
            return fitBoxes * unit;
        }

        /// <summary>
        /// The zone is widened by 0.8 horizontally and 1.5 vertically, so a zone spanning x 0..10
        /// accepts a chest anywhere from x -0.8 to 10.8.
        /// </summary>
        public static bool IsChestInZone(BlockChest chest, Bounds zone)
        {
            if (chest == null) return false;
            var p = chest.transform.position;
            const float pad = 0.8f;
            return p.x >= zone.min.x - pad && p.x <= zone.max.x + pad &&
                   p.z >= zone.min.z - pad && p.z <= zone.max.z + pad &&
                   p.y >= zone.min.y - 1.5f && p.y <= zone.max.y + 1.5f;
        }

        /// <summary>
        /// Picks the storage chest in the zone to deliver to. Score 0 is a chest already holding
        /// this item with space left. Score 1 is an empty chest, allowed only if the worker carries
        /// at least one full box. Score 2 is a full chest of this item, so it can still be returned
        /// when nothing better exists; DepositWorkerChest then stores nothing. Ties go to the chest
        /// nearest `from`.
        /// </summary>
        public static BlockChest FindWorkerChest(ItemSO so, int workerUnits, Vector3 from, Bounds zone)
        {
            if (so == null || workerUnits <= 0) return null;
            BlockChest[] chests;
            try { chests = UnityEngine.Object.FindObjectsOfType<BlockChest>(true); }
            catch { return null; }

            BlockChest best = null;
            int bestScore = int.MaxValue;
            float bestDist = float.MaxValue;
            int unit = IsBoxedItem(so) ? Mathf.Max(1, so.amount) : 1;
            // With box size 10 and 6 units carried this is false, so empty chests are skipped and
            // only chests already holding the item qualify.
            bool canFillNew = workerUnits >= unit;
            for (int i = 0; i < chests.Length; i++)
            {
                var c = chests[i];
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                if (!IsStorageChestInstance(c)) continue;
                if (!IsChestInZone(c, zone)) continue;

                long id = ReadStoredItemId(c);
                int amt = c.GetStoredItemAmountVariable();
                int cap = Mathf.Max(1, c.maxCapacity);
                int space = Mathf.Max(0, cap - amt);

                bool sameMatch = id == so.id;
                // An empty chest needs both the -1 id and a zero amount; a chest reading -1 with
                // boxes left does not count.
                bool emptyMatch = id == -1 && amt == 0;
                int score;
                if (sameMatch) score = space > 0 ? 0 : 2;
                else if (emptyMatch && canFillNew) score = 1;
                else continue;

                float dist = Vector3.Distance(from, c.transform.position);
                if (score < bestScore || (score == bestScore && dist < bestDist))
                {
                    bestScore = score;
                    bestDist = dist;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Finds a floor point beside the chest for dropping items. It samples up to 4 rings around
        /// the chest bounds, with 12 angles 30° apart, each ring turned 15° and moved 0.3 further
        /// out than the previous one. A point is kept if a downward ray hits floor near the chest's
        /// base, and the kept point is the one closest to the chest centre. It stops after the
        /// first ring that yields any point.
        /// </summary>
        public static Vector3 FindChestDropAnchor(BlockChest chest, Bounds zone)
        {
            if (chest == null) return zone.center;
            var chestB = ComputeChestBounds(chest);
            var c = chestB.center;
            float floorY = chestB.min.y;

            // Rings start just outside the chest's larger horizontal half-size. Half-sizes 0.4 and
            // 0.3 give rings at 0.75, 1.05, 1.35 and 1.65.
            float extent = Mathf.Max(chestB.extents.x, chestB.extents.z) + 0.35f;
            Vector3 anchor = chest.transform.position;
            bool placed = false;
            float bestCenterDist = float.MaxValue;
            const int angleSteps = 12;
            for (int ring = 0; ring < 4 && !placed; ring++)
            {
                float dist = extent + ring * 0.3f;
                for (int step = 0; step < angleSteps; step++)
                {
                    float ang = (step * 30f + ring * 15f) * Mathf.Deg2Rad;
                    // Points are clamped 0.35 inside the zone, which can pull them back toward or
                    // into the chest footprint; such points are rejected by the next check.
                    float px = Mathf.Clamp(c.x + Mathf.Cos(ang) * dist, zone.min.x + 0.35f, zone.max.x - 0.35f);
                    float pz = Mathf.Clamp(c.z + Mathf.Sin(ang) * dist, zone.min.z + 0.35f, zone.max.z - 0.35f);
                    if (px >= chestB.min.x - 0.05f && px <= chestB.max.x + 0.05f &&
                        pz >= chestB.min.z - 0.05f && pz <= chestB.max.z + 0.05f) continue;
                    var origin = new Vector3(px, chestB.max.y + 0.6f, pz);
                    // The ray starts 0.6 above the chest top and reaches 6 units down, hitting
                    // every layer but ignoring triggers.
                    if (!Physics.Raycast(origin, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    // A hit more than 0.75 above or below the chest's base is a different surface,
                    // such as a shelf or lower floor, and is rejected.
                    if (Mathf.Abs(hit.point.y - floorY) > 0.75f) continue;
                    float centerDist = Vector3.Distance(new Vector3(px, floorY, pz), new Vector3(c.x, floorY, c.z));
                    if (centerDist < bestCenterDist)
                    {
                        bestCenterDist = centerDist;
                        anchor = hit.point;
                        placed = true;
                    }
                }
            }

            // When no ring yields a point, the anchor steps from the chest toward the zone centre
            // by the ring radius plus 0.1, at the chest's base height. When the chest is within
            // 0.1 of the centre horizontally, Vector3.back is used as the direction.
            if (!placed)
            {
                Vector3 dir = zone.center - chest.transform.position;
                dir.y = 0;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.back;
                dir.Normalize();
                Vector3 guess = chest.transform.position + dir * (extent + 0.1f);
                anchor = new Vector3(guess.x, floorY, guess.z);
            }
            return anchor;
        }

        /// <summary>
        /// Runs after a chest's resource changes: non-storage chests lose any icon, and storage
        /// chests get their capacity and icon refreshed.
        /// </summary>
        public static void OnChestResourceUpdated(BlockChest chest)
        {
            try
            {
                if (chest == null) return;
                if (!IsStorageChestInstance(chest))
                {
                    RemoveIcon(chest);
                    return;
                }
                ApplyCapacityToChest(chest);
                UpdateIcon(chest);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] resource hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Server handling of a request to put the held item into a chest. For non-server peers and
        /// non-storage chests it returns true and does nothing. For storage chests it always
        /// returns false, after either adding one box or refusing. The player's items are not
        /// removed here; InteractStorage reduces the stack on the sending client.
        /// </summary>
        public static bool ValidateStoragePlace(BlockChest chest, ServerRpcParams rpcParams)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return true;
                if (chest == null || !IsStorageChestInstance(chest)) return true;

                ApplyCapacityToChest(chest);

                int curAmt = chest.GetStoredItemAmountVariable();
                if (curAmt >= chest.maxCapacity) return false;

                // The sender is found by the RPC's client id; an unknown sender or one without a
                // player object is refused.
                if (!nm.ConnectedClients.TryGetValue(rpcParams.Receive.SenderClientId, out var client) ||
                    client.PlayerObject == null) return false;

                var inv = client.PlayerObject.GetComponent<PlayerInventory>();
                var currentlyHeld = inv != null ? inv.GetCurrentItemSO() : null;
                if (currentlyHeld == null) return false;

                var invSlot = inv.GetCurrentInventorySlot();
                int boxSize = IsBoxedItem(currentlyHeld)
                    ? Mathf.Max(1, currentlyHeld.amount)
                    : 1;
                // A boxed item needs a full box in the held slot: box size 10 with 7 held is
                // refused.
                if (invSlot.amount < boxSize) return false;

                long curId = ReadStoredItemId(chest);
                if (curId != -1 && currentlyHeld.id != curId) return false;

                var nvId = GetStoredItemIdVariable(chest);
                var nvAmt = GetStoredAmountVariable(chest);
                if (nvId == null || nvAmt == null) return false;

                if (curId == -1) nvId.Value = currentlyHeld.id;
                // One call stores exactly one box, whatever the box size.
                nvAmt.Value = curAmt + 1;

                InvokeUpdateResource(chest);
                ApplyCapacityToChest(chest);
                UpdateIcon(chest);

                Plugin.Log.LogInfo("[Chest] stored " + currentlyHeld.itemName + "#" + currentlyHeld.id
                    + " (need=" + boxSize + ") into chest at " + chest.transform.position
                    + " -> " + nvAmt.Value + "/" + chest.maxCapacity);
                // Returns false after a successful store as well, so a storage chest never
                // continues to the path used for other chests.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] place validation failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows the stored item's sprite above a storage chest. It does so only when the chest
        /// holds a known item with amount above 0, none of its resourcePrefabs objects is active,
        /// and the item has a sprite. In every other case any existing icon is destroyed.
        /// </summary>
        private static void UpdateIcon(BlockChest chest)
        {
            if (chest == null) return;
            var gm = GameManager.Instance;

            long itemId = ReadStoredItemId(chest);
            int amount = chest.GetStoredItemAmountVariable();
            var item = itemId != -1 && gm != null ? gm.GetItemById(itemId) : null;
            if (item == null || amount <= 0)
            {
                RemoveIcon(chest);
                return;
            }

            var visuals = chest.resourcePrefabs;
            if (visuals != null)
            {
                for (int i = 0; i < visuals.Count; i++)
                {
                    var v = visuals[i];
                    if (v != null && v.activeSelf)
                    {
                        RemoveIcon(chest);
                        return;
                    }
                }
            }

            var sprite = item.sprite;
            if (sprite == null)
            {
                RemoveIcon(chest);
                return;
            }

            IconState state;
            // A new icon object is made when there is no entry or when the previous object has
            // been destroyed.
            if (!Icons.TryGetValue(chest, out state) || state == null || state.go == null)
            {
                state = new IconState();
                state.go = new GameObject(IconName);
                state.sr = state.go.AddComponent<SpriteRenderer>();
                // A sorting order of 1000 draws the icon above sprites with lower orders in the
                // same sorting layer.
                state.sr.sortingOrder = 1000;
                Icons[chest] = state;
            }

            // Scale and position are set only when the sprite changes; later refreshes with the
            // same item leave the icon where it is.
            if (state.sr.sprite != sprite)
            {
                state.sr.sprite = sprite;
                state.itemId = item.id;

                // Scales the longest side of the sprite to 0.38 units; a sprite 0.76 wide gets
                // scale 0.5. A degenerate sprite falls back to scale 0.38.
                float maxDim = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
                const float targetSize = 0.38f;
                float scale = maxDim > 0.0001f ? (targetSize / maxDim) : targetSize;
                state.go.transform.localScale = new Vector3(scale, scale, 1f);

                var bounds = ComputeChestBounds(chest);
                // The icon centre sits half its scaled height above a point 0.08 over the chest's
                // top, so its lower edge clears the chest by 0.08.
                state.go.transform.position = new Vector3(
                    bounds.center.x,
                    bounds.max.y + 0.08f + sprite.bounds.size.y * scale * 0.5f,
                    bounds.center.z);

                UpdateIconBillboard(state);
                Plugin.Log.LogInfo("[Chest] icon shown for " + item.itemName
                    + "#" + item.id + " sprite=" + sprite.name
                    + " at " + state.go.transform.position);
            }
        }

        /// <summary>
        /// Destroys the icon object and forgets the entry; chests without an entry are ignored.
        /// </summary>
        private static void RemoveIcon(BlockChest chest)
        {
            if (chest == null) return;
            IconState st;
            if (Icons.TryGetValue(chest, out st))
            {
                if (st != null && st.go != null) UnityEngine.Object.Destroy(st.go);
                Icons.Remove(chest);
            }
        }

        /// <summary>
        /// Destroys every icon object and empties the map; used when a scene or world load starts
        /// over.
        /// </summary>
        private static void ClearIcons()
        {
            foreach (var kv in Icons)
            {
                if (kv.Value != null && kv.Value.go != null) UnityEngine.Object.Destroy(kv.Value.go);
            }
            Icons.Clear();
        }

        /// <summary>
        /// Turns each icon toward the camera. Entries whose chest or icon object has been destroyed
        /// (Unity's null check) are collected and removed after the loop, because the dictionary
        /// cannot change while it is enumerated.
        /// </summary>
        private static void UpdateIconBillboards()
        {
            if (Icons.Count == 0) return;
            List<BlockChest> dead = null;
            foreach (var kv in Icons)
            {
                var chest = kv.Key;
                var state = kv.Value;
                if (chest == null || state == null || state.go == null)
                {
                    if (dead == null) dead = new List<BlockChest>();
                    dead.Add(kv.Key);
                    continue;
                }
                UpdateIconBillboard(state);
            }
            if (dead != null)
            {
                for (int i = 0; i < dead.Count; i++)
                {
                    var c = dead[i];
                    IconState st;
                    if (Icons.TryGetValue(c, out st) && st != null && st.go != null) UnityEngine.Object.Destroy(st.go);
                    Icons.Remove(c);
                }
            }
        }

        /// <summary>
        /// Copying the camera's rotation keeps the sprite parallel to the view; nothing changes
        /// when there is no main camera.
        /// </summary>
        private static void UpdateIconBillboard(IconState state)
        {
            if (state == null || state.go == null) return;
            var cam = Camera.main;
            if (cam != null)
            {
                state.go.transform.rotation = cam.transform.rotation;
            }
        }

        /// <summary>
        /// Bounds of the chest from its enabled colliders and its renderers, including renderers on
        /// inactive children and disabled renderers, but skipping the icon sprite by name. The
        /// first found bounds replaces the zero-size start, so the pivot is not forced inside. With
        /// nothing found it uses a 0.6 × 0.5 × 0.6 box centred 0.3 above the pivot.
        /// </summary>
        private static Bounds ComputeChestBounds(BlockChest chest)
        {
            bool has = false;
            Bounds b = new Bounds(chest.transform.position, Vector3.zero);
            var cols = chest.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c == null || !c.enabled) continue;
                if (!has) { b = c.bounds; has = true; }
                else b.Encapsulate(c.bounds);
            }
            var rends = chest.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null) continue;
                if (r is SpriteRenderer && r.gameObject.name == IconName) continue;
                if (!has) { b = r.bounds; has = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!has)
            {
                b = new Bounds(chest.transform.position + Vector3.up * 0.3f, new Vector3(0.6f, 0.5f, 0.6f));
            }
            return b;
        }

        /// <summary>
        /// Local check before placing the held item. It returns false when the chest is full, when
        /// a boxed item's slot holds less than a full box, or when the chest holds a different
        /// item. It returns true for an empty chest or a matching item. It also writes the local
        /// player's inventory into the chest's private localPlayerInventory field. It does not
        /// itself check that the chest is a storage chest.
        /// </summary>
        public static bool CanInteractStorage(BlockChest chest)
        {
            try
            {
                if (chest == null) return false;
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return false;
                var inv = nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
                if (inv == null) return false;
                if (LocalPlayerInventoryField != null)
                {
                    LocalPlayerInventoryField.SetValue(chest, inv);
                }
                ApplyCapacityToChest(chest);
                var item = inv.GetCurrentItemSO();
                if (item == null) return false;
                if (chest.GetStoredItemAmountVariable() >= chest.maxCapacity) return false;
                if (IsBoxedItem(item) && inv.GetCurrentInventorySlot().amount < item.amount) return false;
                long curId = ReadStoredItemId(chest);
                if (curId == -1) return true;
                return item.id == curId;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] CanInteract failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Client-side use of a chest. It returns true (not handled) when the chest is null, there
        /// is no local player, or the chest is not a storage chest; otherwise it returns false.
        /// When allowed, it sends one place request and then reduces the held stack once per unit
        /// of a box, so a box of 10 means 10 reductions. The reductions happen without a reply from
        /// the server, and ValidateStoragePlace is what changes the chest.
        /// </summary>
        public static bool InteractStorage(BlockChest chest)
        {
            try
            {
                if (chest == null) return true;
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.LocalClient == null || nm.LocalClient.PlayerObject == null) return true;
                if (!IsStorageChestInstance(chest)) return true;
                var inv = nm.LocalClient.PlayerObject.GetComponent<PlayerInventory>();
                if (inv == null) return false;

                if (!CanInteractStorage(chest)) return false;

                var item = inv.GetCurrentItemSO();
                if (item == null) return false;

                chest.PlaceItemServerRpc(default(ServerRpcParams));
                int boxSize = IsBoxedItem(item) ? Mathf.Max(1, item.amount) : 1;
                for (int i = 0; i < boxSize; i++) inv.ReduceCurrentItemAmount();
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] interact hook failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Server handling of a take request on a storage chest. It gives the sender one full box
        /// of the stored item, then lowers the count by one and clears the id when the chest
        /// empties. It returns false whether or not anything was given; non-server peers and
        /// non-storage chests get true.
        /// </summary>
        public static bool HandleTakeStorage(BlockChest chest, ServerRpcParams rpcParams)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return true;
                if (chest == null || !IsStorageChestInstance(chest)) return true;

                long curId = ReadStoredItemId(chest);
                int curAmt = chest.GetStoredItemAmountVariable();
                if (curId == -1 || curAmt <= 0) return false;

                var gm = GameManager.Instance;
                var item = gm != null ? gm.GetItemById(curId) : null;
                if (item == null) return false;

                if (!nm.ConnectedClients.TryGetValue(rpcParams.Receive.SenderClientId, out var client) ||
                    client.PlayerObject == null) return false;
                var inv = client.PlayerObject.GetComponent<PlayerInventory>();
                if (inv == null) return false;

                int boxSize = IsBoxedItem(item) ? Mathf.Max(1, item.amount) : 1;
                // The box is handed over before the count is lowered; an exception in between
                // leaves the chest count unchanged.
                inv.GiveItemServerRpc(curId, boxSize, 0, 0);

                var nvAmt = GetStoredAmountVariable(chest);
                var nvId = GetStoredItemIdVariable(chest);
                if (nvAmt != null) nvAmt.Value = curAmt - 1;
                if (curAmt - 1 <= 0 && nvId != null) nvId.Value = -1;

                InvokeUpdateResource(chest);
                ApplyCapacityToChest(chest);
                UpdateIcon(chest);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] take hook failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs when a chest is rebuilt from saved data. Only data whose itemId is the storage id
        /// is handled. Setting blockSO to the registered clone makes IsStorageChestInstance
        /// recognise the chest directly. RegisterServerChest then adds its id and triggers a
        /// ModSync call.
        /// </summary>
        public static void OnBlockChestLoaded(BlockChest chest, BlockData data)
        {
            try
            {
                if (chest == null) return;
                var cd = data as BlockDataChest;
                if (cd == null) return;
                if (cd.itemId != StorageChestId) return;

                var so = EnsureRegistered();
                if (so != null) chest.blockSO = so;

                ApplyCapacityToChest(chest);
                UpdateIcon(chest);
                RegisterServerChest(chest);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] LoadBlockServer postfix failed: " + e.Message);
            }
        }

        /// <summary>
        /// Server placement of a storage chest. It returns false for other item ids and on
        /// non-server peers, leaving them to the caller. For the storage id it always returns true,
        /// even when spawning fails, so the caller treats the request as handled whether or not a
        /// chest appeared.
        /// </summary>
        public static bool TryPlaceChestServer(long itemId, Vector3 position, Quaternion rotation)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return false;
            if (itemId != StorageChestId) return false;

            try
            {
                var so = EnsureRegistered();
                if (so == null)
                {
                    Plugin.Log.LogWarning("[Chest] place failed: storage chest SO not registered");
                    return true;
                }
                if (so.prefab == null)
                {
                    Plugin.Log.LogWarning("[Chest] place failed: prefab null");
                    return true;
                }

                // The prefab comes from the cloned definition, so it is the resource chest's
                // prefab; blockSO is set to the clone before Spawn.
                var go = UnityEngine.Object.Instantiate(so.prefab, position, rotation);
                var block = go.GetComponent<Block>();
                if (block != null) block.blockSO = so;

                var no = go.GetComponent<NetworkObject>();
                // Without a NetworkObject the instance cannot be spawned over the network, so it
                // is destroyed instead of being left as a local-only object.
                if (no == null)
                {
                    UnityEngine.Object.Destroy(go);
                    Plugin.Log.LogWarning("[Chest] place failed: prefab has no NetworkObject");
                    return true;
                }
                no.Spawn();

                var gm = GameManager.Instance;
                if (gm != null)
                {
                    gm.FinishTutorialServerRpc(so.isStand ? 1711893427237L : 1711893556607L);
                }

                // GetComponent can return null here, and RegisterServerChest then does nothing.
                RegisterServerChest(go.GetComponent<BlockChest>());
                Plugin.Log.LogInfo("[Chest] placed storage chest at " + position);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] place failed: " + e);
                return true;
            }
        }

        /// <summary>
        /// Adds a shop stand for the storage chest once per scene. An existing object named
        /// SellerName ends the search. Otherwise the first Purchasable selling resource_chest is
        /// cloned under the same parent and moved to a free spot beside it. Every Purchasable in
        /// the clone is then switched to the storage chest at price multiplier 1. If no such
        /// template exists the flag stays false and Tick tries again a second later.
        /// </summary>
        private static void TryInstallSeller()
        {
            if (_sellerInstalled) return;
            if (GameManager.Instance == null) return;

            var so = EnsureRegistered();
            if (so == null) return;

            Purchasable[] purs;
            try { purs = UnityEngine.Object.FindObjectsOfType<Purchasable>(true); }
            catch { return; }

            for (int i = 0; i < purs.Length; i++)
            {
                var p = purs[i];
                if (p != null && p.name == SellerName)
                {
                    _sellerInstalled = true;
                    return;
                }
            }

            Purchasable template = null;
            for (int i = 0; i < purs.Length; i++)
            {
                var p = purs[i];
                if (p == null) continue;
                if (p.itemSO == null) continue;
                if (string.Equals(p.itemSO.itemName, TemplateItemName, StringComparison.OrdinalIgnoreCase))
                {
                    template = p;
                    break;
                }
            }
            if (template == null) return;

            if (!_loggedTemplateComponents)
            {
                _loggedTemplateComponents = true;
                LogTemplateComponents(template);
            }

            var templateBounds = ComputeBounds(template.gameObject);

            Vector3 chosen;
            // The clone is placed even when no clear spot was found; FindSellerSpot then gives its
            // fallback position, and the result is only logged.
            bool sawClear = FindSellerSpot(template, templateBounds, out chosen);

            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Chest] instantiate seller failed: " + e);
                return;
            }
            clone.name = SellerName;
            clone.transform.position = chosen;
            clone.transform.rotation = template.transform.rotation;

            var newPurs = clone.GetComponentsInChildren<Purchasable>(true);
            for (int i = 0; i < newPurs.Length; i++)
            {
                var p = newPurs[i];
                if (p == null) continue;
                p.itemSO = so;
                p.priceMultiplier = 1f;
                p.networkAudio = false;
            }

            _sellerInstalled = true;
            Plugin.Log.LogInfo("[Chest] seller installed at " + chosen
                + " next to " + template.name + " (" + template.transform.position + ")"
                + " so=" + so.itemName + "#" + so.id
                + " purs=" + newPurs.Length
                + " clearSpot=" + sawClear);
        }

        /// <summary>
        /// Diagnostic log of the template's component type names and hierarchy path; any failure is
        /// ignored.
        /// </summary>
        private static void LogTemplateComponents(Purchasable template)
        {
            try
            {
                var comps = template.GetComponentsInChildren<Component>(true);
                var sb = new StringBuilder();
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    if (c == null) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(c.GetType().Name);
                }
                Plugin.Log.LogInfo("[Chest] seller template " + template.name + " path=" + GetPath(template.transform) + " comps=[" + sb.ToString() + "]");
            }
            catch { }
        }

        /// <summary>
        /// Walks up the parents and prepends each name, so a leaf under Root/Shop gives
        /// "Root/Shop/Leaf".
        /// </summary>
        private static string GetPath(Transform t)
        {
            var sb = new StringBuilder();
            while (t != null)
            {
                if (sb.Length > 0) sb.Insert(0, "/");
                sb.Insert(0, t.name);
                t = t.parent;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Like ComputeChestBounds, but skips disabled renderers and all sprite renderers, and
        /// falls back to a 0.6 cube centred on the pivot.
        /// </summary>
        private static Bounds ComputeBounds(GameObject go)
        {
            bool has = false;
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            var cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c == null || !c.enabled) continue;
                if (!has) { b = c.bounds; has = true; }
                else b.Encapsulate(c.bounds);
            }
            var rends = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null || !r.enabled) continue;
                if (r is SpriteRenderer) continue;
                if (!has) { b = r.bounds; has = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!has)
            {
                b = new Bounds(go.transform.position, new Vector3(0.6f, 0.6f, 0.6f));
            }
            return b;
        }

        /// <summary>
        /// Grid search in the template's horizontal frame for the nearest clear spot. The forward
        /// distance a runs outward in 0.01 steps. For each a, the sideways offset b runs from 0
        /// outward in 0.01 steps, trying +b before -b. The first a row with any clear spot wins,
        /// and within it the smallest |b|; the strict comparison keeps +b on a tie. It returns
        /// false with a straight-ahead fallback when nothing is clear.
        /// </summary>
        private static bool FindSellerSpot(Purchasable template, Bounds bounds, out Vector3 chosen)
        {
            const float depth = 2.2f;
            const float aStep = 0.01f;
            const float width = 1.2f;
            const float bStep = 0.01f;

            Vector3 tmpl = template.transform.position;
            // Directions are flattened onto the ground plane; a template facing straight up or
            // down falls back to world forward or right.
            Vector3 forward = template.transform.forward; forward.y = 0;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 right = template.transform.right; right.y = 0;
            if (right.sqrMagnitude < 0.0001f) right = Vector3.right;
            right.Normalize();

            float baseY = bounds.min.y;

            // Setting the OMA_CHESTDEBUG environment variable to "1" logs the bounds and the
            // reason each rejected spot failed.
            bool debug = Environment.GetEnvironmentVariable("OMA_CHESTDEBUG") == "1";
            if (debug)
            {
                Plugin.Log.LogInfo("[Chest] template bounds size=" + bounds.size
                    + " extents=" + bounds.extents
                    + " min=" + bounds.min + " max=" + bounds.max
                    + " pos=" + tmpl);
            }

            // Renderers within 6 units of the template are collected once and shared by every
            // IsSpotClear call. The search covers active objects only and leaves out disabled and
            // sprite renderers.
            var nearbyRenderers = new List<Renderer>();
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<Renderer>();
                float radius = 6f;
                for (int i = 0; i < all.Length; i++)
                {
                    var rend = all[i];
                    if (rend == null || !rend.enabled) continue;
                    if (rend is SpriteRenderer) continue;
                    if ((rend.bounds.center - tmpl).sqrMagnitude >= radius * radius) continue;
                    nearbyRenderers.Add(rend);
                }
            }
            catch { }

            // Half-size of the axis-aligned template bounds along each direction. Forward (0,0,1)
            // with z half-size 0.5 gives 0.5.
            float forwardExtent = Mathf.Abs(forward.x) * bounds.extents.x + Mathf.Abs(forward.z) * bounds.extents.z;
            float rightExtent = Mathf.Abs(right.x) * bounds.extents.x + Mathf.Abs(right.z) * bounds.extents.z;

            // Continuing that example, a starts at 1.02 and ends at max(2.2, 2.22) = 2.22.
            // Sideways, b reaches at least 1.2, or twice the right half-size plus 0.8 if that is
            // larger.
            float aStart = forwardExtent * 2f + 0.02f;
            float aEnd = Mathf.Max(depth, aStart + 1.2f);
            float bEnd = Mathf.Max(width, rightExtent * 2f + 0.8f);

            bool found = false;
            float bestA = float.MaxValue;
            float bestAbsB = float.MaxValue;
            float bestB = 0f;

            // The 0.001 slack lets the last step be tried despite float rounding as the loop adds
            // 0.01 repeatedly.
            for (float ai = aStart; ai <= aEnd + 0.001f; ai += aStep)
            {
                for (float bAbs = 0f; bAbs <= bEnd + 0.001f; bAbs += bStep)
                {
                    int sides = bAbs < 0.001f ? 1 : 2;
                    for (int sc = 0; sc < sides; sc++)
                    {
                        float bi = sc == 0 ? bAbs : -bAbs;
                        float x = tmpl.x + forward.x * ai + right.x * bi;
                        float z = tmpl.z + forward.z * ai + right.z * bi;
                        var spot = new Vector3(x, tmpl.y, z);
                        if (!IsSpotClear(template, spot, bounds, baseY, nearbyRenderers, debug)) continue;

                        if (ai < bestA - 0.001f || (Mathf.Abs(ai - bestA) <= 0.001f && Mathf.Abs(bi) < bestAbsB))
                        {
                            found = true;
                            bestA = ai;
                            bestAbsB = Mathf.Abs(bi);
                            bestB = bi;
                            chosen = spot;
                        }
                    }
                }
                // Rows are tried nearest first, so the first row containing a clear spot already
                // holds the smallest forward distance.
                if (found) break;
            }

            if (found)
            {
                chosen = new Vector3(
                    tmpl.x + forward.x * bestA + right.x * bestB,
                    tmpl.y,
                    tmpl.z + forward.z * bestA + right.z * bestB);
                if (debug) Plugin.Log.LogInfo("[Chest] spot chosen a=" + bestA.ToString("F3") + " b=" + bestB.ToString("F3") + " f=" + forward + " r=" + right);
                return true;
            }

            // The fallback lies straight ahead at the first row distance, with no sideways shift.
            chosen = new Vector3(
                tmpl.x + forward.x * aStart,
                tmpl.y,
                tmpl.z + forward.z * aStart);
            return false;
        }

        /// <summary>
        /// Decides whether a copy of the template would fit at pos. A test box of 95% of the
        /// template's half-sizes (at least 0.12 tall) stands on baseY. It needs floor under it
        /// within 0.18 of baseY, and it must not overlap the template bounds. No collider or small
        /// nearby renderer may intrude, apart from the template, the floor's hierarchy, low objects
        /// and anything named like "Pickaxe". Any exception counts as not clear.
        /// </summary>
        private static bool IsSpotClear(Purchasable template, Vector3 pos, Bounds templateBounds, float baseY, List<Renderer> rends, bool debug)
        {
            try
            {
                var halfExt = new Vector3(
                    Mathf.Max(0.01f, templateBounds.extents.x * 0.95f),
                    Mathf.Max(0.12f, templateBounds.extents.y * 0.95f),
                    Mathf.Max(0.01f, templateBounds.extents.z * 0.95f));
                var testCenter = new Vector3(pos.x, baseY + halfExt.y, pos.z);

                // For a half-height of 0.3 the ray starts 1.1 above baseY and travels 1.3, ending
                // 0.2 below it; the hit collider becomes the floor that later checks ignore.
                if (!Physics.Raycast(testCenter + Vector3.up * (halfExt.y + 0.5f), Vector3.down, out var groundHit,
                    halfExt.y + 1f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (debug) Plugin.Log.LogInfo("[Chest] spot fail at " + pos + ": no floor");
                    return false;
                }
                if (Mathf.Abs(groundHit.point.y - baseY) > 0.18f)
                {
                    if (debug) Plugin.Log.LogInfo("[Chest] spot fail at " + pos + ": floorY=" + groundHit.point.y.ToString("F3") + " baseY=" + baseY.ToString("F3") + " floor=" + groundHit.collider?.name);
                    return false;
                }
                var floorTransform = groundHit.collider != null ? groundHit.collider.transform : null;

                // Anything whose top is at most 0.06 above the template's base, such as floor
                // tiles or rugs, does not block a spot.
                float floorMaxY = baseY + 0.06f;
                var testBounds = new Bounds(testCenter, halfExt * 2f);
                if (testBounds.Intersects(templateBounds))
                {
                    if (debug) Plugin.Log.LogInfo("[Chest] spot fail at " + pos + ": overlaps material chest");
                    return false;
                }

                var cols = Physics.OverlapBox(testCenter, halfExt, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                for (int ci = 0; ci < cols.Length; ci++)
                {
                    var c = cols[ci];
                    if (c == null) continue;
                    var ct = c.transform;
                    if (ct == template.transform || ct.IsChildOf(template.transform)) continue;
                    // The floor's parents and children are skipped as well as the floor collider
                    // itself, so a floor made of several parts does not block its own spots.
                    if (floorTransform != null && (ct == floorTransform || ct.IsChildOf(floorTransform) || floorTransform.IsChildOf(ct))) continue;
                    if (c.bounds.max.y <= floorMaxY) continue;
                    string colName = ct.gameObject.name ?? "";
                    if (colName.IndexOf("Pickaxe", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (debug) Plugin.Log.LogInfo("[Chest] spot fail at " + pos + ": collider " + c.name + " maxY=" + c.bounds.max.y.ToString("F3") + " minY=" + floorMaxY.ToString("F3") + " bounds=" + c.bounds.min + ".." + c.bounds.max + " path=" + GetPath(ct));
                    return false;
                }

                if (rends != null)
                {
                    for (int ri = 0; ri < rends.Count; ri++)
                    {
                        var rend = rends[ri];
                        if (rend == null || !rend.enabled) continue;
                        if (rend is SpriteRenderer) continue;
                        var rt = rend.transform;
                        if (rt == template.transform || rt.IsChildOf(template.transform)) continue;
                        if (floorTransform != null && (rt == floorTransform || rt.IsChildOf(floorTransform) || floorTransform.IsChildOf(rt))) continue;
                        if (rend.bounds.max.y <= floorMaxY) continue;
                        var sz = rend.bounds.size;
                        // Renderers larger than 2 units along any axis are ignored; only smaller
                        // objects can block a spot through this check.
                        if (sz.x > 2f || sz.z > 2f || sz.y > 2f) continue;
                        string rendName = rt.gameObject.name ?? "";
                        if (rendName.IndexOf("Pickaxe", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (!rend.bounds.Intersects(testBounds)) continue;
                        if (debug) Plugin.Log.LogInfo("[Chest] spot fail at " + pos + ": renderer " + rend.name
                            + " maxY=" + rend.bounds.max.y.ToString("F3") + " bounds=" + rend.bounds.min.ToString() + ".." + rend.bounds.max.ToString()
                            + " path=" + GetPath(rt));
                        return false;
                    }
                }

                return true;
            }
            catch { return false; }
        }

    }
}
