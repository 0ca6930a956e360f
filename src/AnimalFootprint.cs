/*
 * Holds an animal's placement box: its size, centre offset, local rotation and the layers used for
 * placement checks.
 */
using UnityEngine;

namespace OldMarketAutomation
{
    public class AnimalFootprint
    {
        public bool ok;
        public Vector3 size;
        public Vector3 centerOffset;
        public Quaternion localRot = Quaternion.identity;
        public LayerMask placementMask;
        /// <summary>
        /// Zero unless ok is set; otherwise width times depth with height ignored, so a size of
        /// 2×1×3 gives 6.
        /// </summary>
        public float Area { get { return !ok ? 0f : size.x * size.z; } }
    }
}
