/*
 * Describes a work area by its bounds, worker kind and unlock source, and reports whether the
 * player can use it.
 */
using UnityEngine;

namespace OldMarketAutomation
{
    public class AreaDef
    {
        public long areaId;
        public string label;
        public WorkerKind kind;
        public ExpansionSO expansion;
        public bool baseUnlocked;
        public bool isBase;
        public bool isGreenhouse;
        public Vector3 center;
        public Vector3 min, max;

        /// <summary>
        /// Ground footprint from x and z only; min (0,0,2) and max (4,3,7) give (4,5).
        /// </summary>
        public Vector2 Size => new Vector2(max.x - min.x, max.z - min.z);

        public bool IsUnlocked(GameManager gm)
        {
            if (baseUnlocked) return true;
            // Without a base unlock, a missing manager or expansion means locked, and so does any
            // exception from the game's check.
            if (gm == null || expansion == null) return false;
            try { return gm.IsExpansionUnlocked(expansion); }
            catch { return false; }
        }
    }
}
