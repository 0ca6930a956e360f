/*
 * Binds every user setting of the four mod employees and the storage chest to a BepInEx config
 * file, with one section per employee plus StorageChest. Each Bind call reads the stored value if
 * the key exists and otherwise writes the given default, so all fields are usable as soon as the
 * constructor returns. ModEmployees reads these entries when it injects employees, and it applies
 * the fallbacks for empty spawn strings, negative mesh indices, non-positive speeds and negative
 * prices.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace OldMarketAutomation
{
    public class ModConfig
    {
        /// <summary>
        /// Price, name, description, spawn, mesh and speed follow the same pattern for each
        /// employee, and the Orchard and Fisher groups below mirror it.
        /// </summary>
        public ConfigEntry<int> FeederPrice;
        public ConfigEntry<int> GrowerPrice;
        public ConfigEntry<string> FeederName;
        public ConfigEntry<string> FeederDesc;
        public ConfigEntry<string> GrowerName;
        public ConfigEntry<string> GrowerDesc;
        public ConfigEntry<string> FeederSpawn;
        public ConfigEntry<string> GrowerSpawn;
        public ConfigEntry<int> FeederMeshIndex;
        public ConfigEntry<int> GrowerMeshIndex;
        public ConfigEntry<float> FeederAnimationSpeed;
        public ConfigEntry<float> GrowerAnimationSpeed;
        public ConfigEntry<bool> AutoReplant;
        public ConfigEntry<bool> FeedRequiresStock;

        // 果农员 / 收纳箱 / 渔夫
        public ConfigEntry<int> OrchardPrice;
        public ConfigEntry<string> OrchardName;
        public ConfigEntry<string> OrchardDesc;
        public ConfigEntry<string> OrchardSpawn;
        public ConfigEntry<int> OrchardMeshIndex;
        public ConfigEntry<float> OrchardAnimationSpeed;
        public ConfigEntry<int> StorageChestCapacity;
        public ConfigEntry<int> FisherPrice;
        public ConfigEntry<string> FisherName;
        public ConfigEntry<string> FisherDesc;
        public ConfigEntry<string> FisherSpawn;
        public ConfigEntry<int> FisherMeshIndex;
        public ConfigEntry<float> FisherAnimationSpeed;

        public ModConfig(ConfigFile cfg)
        {
            // Negative prices are clamped to 0 when ModEmployees.Create builds the employee.
            FeederPrice = cfg.Bind("Feeder", "Price", 1200, "饲养员雇佣价格（C）。");
            FeederName = cfg.Bind("Feeder", "Name", "饲养员", "显示名称。");
            FeederDesc = cfg.Bind("Feeder", "Desc", "自动喂养动物并收获畜产品", "员工面板副标题。");
            // Parsed by ModEmployees.ParsePosition as three invariant-culture floats separated by
            // commas or semicolons, for example "12.5,0,-3". An empty or malformed value keeps the
            // template's position.
            FeederSpawn = cfg.Bind("Feeder", "Spawn", "", "饲养员初始位置 \"x,y,z\"（留空则沿用模板员工初始位置）。");
            // A negative index lets EnsureInjected choose: the donor-model default prepared for
            // this employee if there is one, otherwise the template's mesh.
            FeederMeshIndex = cfg.Bind("Feeder", "MeshIndex", -1, "外观模型索引（-1 = 沿用模板）。");
            // Zero or a negative value is replaced by the template's animation speed in
            // ModEmployees.Create.
            FeederAnimationSpeed = cfg.Bind("Feeder", "AnimationSpeed", 1f, "移动/动画速度倍率。");

            GrowerPrice = cfg.Bind("Grower", "Price", 1200, "种植员雇佣价格（C）。");
            GrowerName = cfg.Bind("Grower", "Name", "种植员", "显示名称。");
            GrowerDesc = cfg.Bind("Grower", "Desc", "自动浇水并收获农作物", "员工面板副标题。");
            GrowerSpawn = cfg.Bind("Grower", "Spawn", "", "种植员初始位置 \"x,y,z\"（留空则沿用模板员工初始位置）。");
            GrowerMeshIndex = cfg.Bind("Grower", "MeshIndex", -1, "外观模型索引（-1 = 沿用模板）。");
            GrowerAnimationSpeed = cfg.Bind("Grower", "AnimationSpeed", 1f, "移动/动画速度倍率。");

            // Stored in the Grower section, next to the grower's other keys.
            AutoReplant = cfg.Bind("Grower", "AutoReplant", false, "收获后是否由种植员自动补种同一作物（默认关闭）。");
            // The key written to the file is RequiresFeedStock under Feeder, which differs from
            // the field name.
            FeedRequiresStock = cfg.Bind("Feeder", "RequiresFeedStock", true, "兼容保留：无论该值如何，喂养都优先消耗库存，无库存时自动按市价购买扣钱。");

            OrchardPrice = cfg.Bind("Orchard", "Price", 1200, "果农员雇佣价格（C）。");
            OrchardName = cfg.Bind("Orchard", "Name", "果农员", "显示名称。");
            OrchardDesc = cfg.Bind("Orchard", "Desc", "自动为果树浇水并收获果实与蜂蜜", "员工面板副标题。");
            OrchardSpawn = cfg.Bind("Orchard", "Spawn", "", "果农员初始位置 \"x,y,z\"（留空则使用果树/蜂箱附近或模板初始位置）。");
            OrchardMeshIndex = cfg.Bind("Orchard", "MeshIndex", -1, "外观模型索引（-1 = 自动使用普通工人模型）。");
            OrchardAnimationSpeed = cfg.Bind("Orchard", "AnimationSpeed", 1f, "移动/动画速度倍率。");

            // The default is 50; no lower bound is enforced in this class.
            StorageChestCapacity = cfg.Bind("StorageChest", "Capacity", 50, "收纳箱每个箱子可容纳的物品上限数量（最小 1）。");

            FisherPrice = cfg.Bind("Fisher", "Price", 1200, "渔夫雇佣价格（C）。");
            FisherName = cfg.Bind("Fisher", "Name", "渔夫", "显示名称。");
            FisherDesc = cfg.Bind("Fisher", "Desc", "自动收获鱼笼并购买补充鱼笼", "员工面板副标题。");
            FisherSpawn = cfg.Bind("Fisher", "Spawn", "", "渔夫初始位置 \"x,y,z\"（留空则使用渔具店旁或模板初始位置）。");
            FisherMeshIndex = cfg.Bind("Fisher", "MeshIndex", -1, "外观模型索引（-1 = 自动使用普通工人模型）。");
            FisherAnimationSpeed = cfg.Bind("Fisher", "AnimationSpeed", 1f, "移动/动画速度倍率。");
        }
    }
}
