/*
 * Adds four extra hireable employees to the game's employee database and gives them appearance
 * models. EnsureInjected picks a template entry (a Restocker if there is one) and runs
 * PrepareModels, which collects labourer models from a checkout employee prefab and works out
 * default mesh indices. It then adds an EmployeeSO, built from config values and the template, for
 * each of the four fixed ids not yet present. Donor models are not part of the shared prefab, so
 * AttachDonorModels and EnsureMeshChildAt must be applied to each spawned RestockerController.
 * GetCoins reads the game's private coin counter by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace OldMarketAutomation
{
    public static class ModEmployees
    {
        /// <summary>
        /// Fixed ids let IsModId recognise injected entries and let EnsureInjected skip any that
        /// are already in the database.
        /// </summary>
        public const long FeederId = 910000000000000001L;
        public const long GrowerId = 910000000000000002L;
        public const long OrchardId = 910000000000000003L;
        public const long FisherId = 910000000000000004L;
        /// <summary>
        /// Shared by all four injected entries, so only the id tells them apart.
        /// </summary>
        public const EmployeeType ModEmployeeType = (EmployeeType)3;

        /// <summary>
        /// Looked up on first use and looked up again on later calls while it is still null.
        /// </summary>
        private static FieldInfo _coinsField;

        // 员工模型补完：首次见到员工数据库时，从收银员预制体的 meshes 子物体中收集搬运员（Labourer）模型，
        // 之后在每个生成的员工实例上按需追加为额外 mesh 子物体（见 AttachDonorModels）。
        private static bool _modelsPrepared;
        /// <summary>
        /// The child count of the template prefab's mesh root, which is where appended donor clones
        /// start. It stays 0 until PrepareModels gets that far, and callers then assume 2.
        /// </summary>
        private static int _baseMeshCount;
        /// <summary>
        /// Limits repeated PrepareModels warnings to one every five seconds.
        /// </summary>
        private static float _lastPrepareLogAt;

        public static bool IsModId(long id)
        {
            return id == FeederId || id == GrowerId || id == OrchardId || id == FisherId;
        }

        public static bool IsMod(EmployeeSO so)
        {
            return so != null && IsModId(so.id);
        }

        public static int GetCoins(GameManager gm)
        {
            if (gm == null) return 0;
            // Reads the private "coins" field as a NetworkVariable<int>. It returns 0 if the
            // manager is null, the field is missing, or the value is not of that type.
            if (_coinsField == null) _coinsField = typeof(GameManager).GetField("coins", BindingFlags.Instance | BindingFlags.NonPublic);
            var coinsVar = _coinsField != null ? _coinsField.GetValue(gm) as NetworkVariable<int> : null;
            return coinsVar != null ? coinsVar.Value : 0;
        }

        public static void EnsureInjected()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            var db = gm.employeeDatabase;
            if (db == null || db.Count == 0) return;

            // Existing ids are collected first, so repeated calls add each employee at most once.
            var hasFeeder = false; var hasGrower = false; var hasOrchard = false; var hasFisher = false;
            foreach (var so in db)
            {
                if (so == null) continue;
                if (so.id == FeederId) hasFeeder = true;
                else if (so.id == GrowerId) hasGrower = true;
                else if (so.id == OrchardId) hasOrchard = true;
                else if (so.id == FisherId) hasFisher = true;
            }

            EmployeeSO template = null;
            // Prefers the first Restocker as the template and otherwise takes the first non-null
            // entry. With no usable entry, nothing is injected.
            foreach (var so in db)
            {
                if (so != null && so.employeeType == EmployeeType.Restocker) { template = so; break; }
            }
            if (template == null)
            {
                foreach (var so in db)
                {
                    if (so != null) { template = so; break; }
                }
            }
            if (template == null) return;

            // Must run before the Create calls below, because it sets the default mesh fields they
            // read.
            PrepareModels(db, template);

            // Returns only after PrepareModels, so model preparation keeps being retried even when
            // all four entries already exist.
            if (hasFeeder && hasGrower && hasOrchard && hasFisher) return;
            var cfg = Plugin.Settings;

            if (!hasFeeder)
            {
                int mesh = cfg.FeederMeshIndex.Value;
                // For example, config -1 with _feederDefaultMesh 4 gives 4. If the default is
                // still -1, the template's meshIndex is used instead.
                if (mesh < 0) mesh = _feederDefaultMesh >= 0 ? _feederDefaultMesh : template.meshIndex;
                db.Add(Create(template, FeederId, Localized(cfg.FeederName.Value, "employee.feeder"), Localized(cfg.FeederDesc.Value, "employee.feeder.desc"), cfg.FeederPrice.Value, cfg.FeederSpawn.Value, mesh, cfg.FeederAnimationSpeed.Value));
            }

            if (!hasGrower)
            {
                int mesh = cfg.GrowerMeshIndex.Value;
                if (mesh < 0) mesh = _growerDefaultMesh >= 0 ? _growerDefaultMesh : template.meshIndex;
                db.Add(Create(template, GrowerId, Localized(cfg.GrowerName.Value, "employee.grower"), Localized(cfg.GrowerDesc.Value, "employee.grower.desc"), cfg.GrowerPrice.Value, cfg.GrowerSpawn.Value, mesh, cfg.GrowerAnimationSpeed.Value));
            }

            if (!hasOrchard)
            {
                int mesh = cfg.OrchardMeshIndex.Value;
                if (mesh < 0) mesh = _orchardDefaultMesh >= 0 ? _orchardDefaultMesh : template.meshIndex;
                db.Add(Create(template, OrchardId, Localized(cfg.OrchardName.Value, "employee.orchard"), Localized(cfg.OrchardDesc.Value, "employee.orchard.desc"), cfg.OrchardPrice.Value, cfg.OrchardSpawn.Value, mesh, cfg.OrchardAnimationSpeed.Value));
            }

            if (!hasFisher)
            {
                int mesh = cfg.FisherMeshIndex.Value;
                if (mesh < 0) mesh = _fisherDefaultMesh >= 0 ? _fisherDefaultMesh : template.meshIndex;
                db.Add(Create(template, FisherId, Localized(cfg.FisherName.Value, "employee.fisher"), Localized(cfg.FisherDesc.Value, "employee.fisher.desc"), cfg.FisherPrice.Value, cfg.FisherSpawn.Value, mesh, cfg.FisherAnimationSpeed.Value));
            }
        }

        private static void PrepareModels(List<EmployeeSO> db, EmployeeSO template)
        {
            if (_modelsPrepared) return;
            try
            {
                // Cleared on every attempt, so a retry after a partial or failed run never holds
                // donors twice.
                _donorModels.Clear();
                if (template.prefab == null) return;
                var tmplCtrl = template.prefab.GetComponent<RestockerController>();
                if (tmplCtrl == null || tmplCtrl.meshes == null) return;

                // 搬运员（Labourer）：收银员预制体 meshes 下名称含 "labourer" 的子物体。
                Transform labourerRoot = null;
                // Takes the mesh root of the first checkout employee prefab that has one. Only
                // children whose lowercase name contains "labourer" become donors.
                foreach (var so in db)
                {
                    if (so == null || so.prefab == null) continue;
                    if (so.employeeType != EmployeeType.CheckoutEmployee) continue;
                    var checkout = so.prefab.GetComponent<CheckoutEmployee>();
                    if (checkout != null && checkout.meshes != null) { labourerRoot = checkout.meshes.transform; break; }
                }
                if (labourerRoot != null)
                {
                    for (int i = 0; i < labourerRoot.childCount; i++)
                    {
                        var child = labourerRoot.GetChild(i);
                        if (child.name.ToLowerInvariant().Contains("labourer")) _donorModels.Add(child.gameObject);
                    }
                }

                var refRoot = tmplCtrl.meshes.transform;
                int count = refRoot.childCount;
                _baseMeshCount = count;

                // 回退模型：模板之外第一个非 Monk 的原版模型。
                int fallbackMesh = -1;
                // The first original model index that is not the template's own and whose name
                // lacks "monk". It stays -1 if there is none.
                for (int i = 0; i < count; i++)
                {
                    var child = refRoot.GetChild(i);
                    if (i != template.meshIndex && !child.name.ToLowerInvariant().Contains("monk")) { fallbackMesh = i; break; }
                }

                // With 4 original models and 3 donors, the defaults are 4, 5, 6 and 4: the fisher
                // shares the feeder's clone. With only 2 donors, the orchard falls back to
                // fallbackMesh.
                if (_donorModels.Count >= 2)
                {
                    _feederDefaultMesh = count;
                    _growerDefaultMesh = count + 1;
                    _orchardDefaultMesh = _donorModels.Count >= 3 ? count + 2 : fallbackMesh;
                    _fisherDefaultMesh = _feederDefaultMesh;
                    Plugin.Log.LogInfo(string.Format("[Employees] donor models ready: {0}, default mesh indices {1}/{2}/{3}/{4} (attached per spawned instance).",
                        string.Join("/", _donorModels.ConvertAll(go => go.name).ToArray()), _feederDefaultMesh, _growerDefaultMesh, _orchardDefaultMesh, _fisherDefaultMesh));
                    // Only a run that finds at least two donors marks preparation as done.
                    // Otherwise every default is fallbackMesh and the next EnsureInjected call
                    // tries again.
                    _modelsPrepared = true;
                }
                else
                {
                    _feederDefaultMesh = fallbackMesh;
                    _growerDefaultMesh = fallbackMesh;
                    _orchardDefaultMesh = fallbackMesh;
                    _fisherDefaultMesh = fallbackMesh;
                    if (Time.unscaledTime - _lastPrepareLogAt > 5f)
                    {
                        _lastPrepareLogAt = Time.unscaledTime;
                        Plugin.Log.LogWarning("[Employees] no labourer donor found yet; will retry when employee database/template is ready.");
                    }
                }
            }
            catch (Exception e)
            {
                // An exception also leaves _modelsPrepared false, so the next call retries.
                if (Time.unscaledTime - _lastPrepareLogAt > 5f)
                {
                    _lastPrepareLogAt = Time.unscaledTime;
                    Plugin.Log.LogWarning("[Employees] PrepareModels failed: " + e);
                }
            }
        }

        // 给已实例化的员工补上 donor 模型子物体，直到 meshIndex 对应的子物体存在。
        // 追加的子物体保持 inactive，由原版切换 mesh 时激活。
        public static void AttachDonorModels(RestockerController rc, int meshIndex)
        {
            // Does nothing until PrepareModels has found donors.
            if (rc == null || rc.meshes == null || _donorModels.Count == 0) return;
            try
            {
                var root = rc.meshes.transform;
                int baseLen = _baseMeshCount > 0 ? _baseMeshCount : 2;
                int attached = 0;
                // Appends donors in order until a child exists at meshIndex. With baseLen 4, 4
                // children and meshIndex 5, it adds OMA_Labourer_01 at index 4 and OMA_Labourer_02
                // at index 5. A meshIndex past the last donor stops once all donors are attached.
                for (int i = 0; i < _donorModels.Count && root.childCount <= meshIndex; i++)
                {
                    AttachClone(_donorModels[i], root, "OMA_Labourer_0" + (root.childCount - baseLen + 1));
                    attached++;
                }
                if (attached > 0)
                    Plugin.Log.LogInfo(string.Format("[Employees] attached {0} donor model(s) to {1}: children={2}", attached, rc.name, root.childCount));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Employees] AttachDonorModels failed: " + e.Message);
            }
        }

        // 确保对应的 donor 子物体位于 meshIndex 所指的兄弟序号上。
        public static void EnsureMeshChildAt(RestockerController rc, int meshIndex)
        {
            if (rc == null || rc.meshes == null) return;
            int baseLen = _baseMeshCount > 0 ? _baseMeshCount : 2;
            // Indices below the original model count refer to original models, which are never
            // reordered.
            if (meshIndex < baseLen) return;
            try
            {
                var root = rc.meshes.transform;
                // Uses the same naming as AttachDonorModels: baseLen 4 and meshIndex 6 expect
                // "OMA_Labourer_03". If no child has that name, nothing moves, and errors are
                // swallowed silently.
                string expected = "OMA_Labourer_0" + (meshIndex - baseLen + 1);
                for (int i = 0; i < root.childCount; i++)
                {
                    var child = root.GetChild(i);
                    if (child.name == expected)
                    {
                        // Moves the match only when it is out of place and meshIndex is a valid
                        // sibling index.
                        if (i != meshIndex && meshIndex < root.childCount) child.SetSiblingIndex(meshIndex);
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        private static void AttachClone(GameObject source, Transform parent, string name)
        {
            // The clone ends up with the donor's local position, rotation and scale under the new
            // parent, and it is left inactive.
            var go = UnityEngine.Object.Instantiate(source, parent, false);
            go.name = name;
            var t = source.transform;
            go.transform.localPosition = t.localPosition;
            go.transform.localRotation = t.localRotation;
            go.transform.localScale = t.localScale;
            go.SetActive(false);
        }

        private static string Localized(string configured, string key)
        {
            // Returns ModLoc.T(key) when ModLoc.MatchesAny(key, configured) is true, and otherwise
            // returns the configured text unchanged.
            return ModLoc.MatchesAny(key, configured) ? ModLoc.T(key) : configured;
        }

        private static EmployeeSO Create(EmployeeSO template, long id, string title, string desc, int price, string spawn, int meshIndex, float animationSpeed)
        {
            // Every entry shares the template's prefab and initial rotation. Only id, texts,
            // price, speed, mesh and spawn position differ.
            var so = ScriptableObject.CreateInstance<EmployeeSO>();
            so.name = "ModEmployee_" + id;
            so.id = id;
            so.title = title;
            so.desc = desc;
            // Negative prices become 0, for example -50 gives 0. A non-positive speed or negative
            // mesh index takes the template's value.
            so.price = Math.Max(0, price);
            so.animationSpeed = animationSpeed > 0f ? animationSpeed : template.animationSpeed;
            so.prefab = template.prefab;
            so.meshIndex = meshIndex >= 0 ? meshIndex : template.meshIndex;
            so.initialPosition = ParsePosition(spawn, template.initialPosition);
            so.initialRotation = template.initialRotation;
            so.employeeType = ModEmployeeType;
            Plugin.Log.LogInfo(string.Format("Injected {0} (id={1}, price={2}, mesh={3}, pos={4})", title, id, so.price, so.meshIndex, so.initialPosition));
            return so;
        }

        public static Vector3 ParsePosition(string text, Vector3 fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Splits on commas or semicolons and drops empty pieces, so "1,,2;3" gives (1,2,3). "1
            // 2 3" is one piece and returns the fallback. Invariant culture means "0.5" parses,
            // while "0,5" would be split into two parts.
            var parts = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) return fallback;
            float x, y, z;
            if (float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return new Vector3(x, y, z);
            }
            return fallback;
        }

        /// <summary>
        /// Start at -1, so EnsureInjected uses the template's mesh until PrepareModels assigns
        /// them.
        /// </summary>
        private static int _feederDefaultMesh = -1;
        private static int _growerDefaultMesh = -1;
        private static int _orchardDefaultMesh = -1;
        private static int _fisherDefaultMesh = -1;

        /// <summary>
        /// Children of a checkout employee prefab's mesh root, which are cloned onto spawned
        /// instances by AttachClone. The list is rebuilt on each PrepareModels attempt.
        /// </summary>
        private static readonly List<GameObject> _donorModels = new List<GameObject>();
    }
}
