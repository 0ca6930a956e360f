/*
 * Holds one area's kind, label, center point, count and min and max corners.
 */
using UnityEngine;

namespace OldMarketAutomation
{
    public class AreaInfo
    {
        public WorkerKind Kind;
        public string Label;
        public Vector3 Center;
        public int Count;
        public Vector3 Min, Max;
    }
}
