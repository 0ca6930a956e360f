/*
 * The worker's backpack: a few stacks of items, each remembering the unit cost and rot day counter
 * it was picked up with. Units of the same item, cost and day counter share a stack up to a stack
 * limit of stackSize boxes of the item's pack amount; a full backpack refuses what does not fit.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace OldMarketAutomation
{
    public class WorkerInventory
    {
        /// <summary>How many separate stacks the backpack holds.</summary>
        public const int MaxStacks = 8;

        public class Stack
        {
            public ItemSO so;
            public int amount;
            public int cost;
            public int dayCounter;
        }

        public readonly List<Stack> Stacks = new List<Stack>();

        public bool IsEmpty => Stacks.Count == 0;

        public int FreeSlots => MaxStacks - Stacks.Count;

        /// <summary>Units one stack of the item holds: stackSize packs of its amount, at least one pack.</summary>
        public static int StackLimit(ItemSO so) => Mathf.Max(1, so.amount) * Mathf.Max(1, so.stackSize);

        public bool CanAdd(ItemSO so, int amount, int cost, int dayCounter = 0)
        {
            if (so == null || amount <= 0) return false;
            return Clone().Add(so, amount, cost, dayCounter);
        }

        /// <summary>Whether times portions of amount units each all fit together.</summary>
        public bool CanAddRepeated(ItemSO so, int times, int amount, int cost)
        {
            if (so == null || times <= 0 || amount <= 0) return false;
            WorkerInventory sim = Clone();
            for (int i = 0; i < times; i++)
            {
                if (!sim.Add(so, amount, cost, 0)) return false;
            }
            return true;
        }

        /// <summary>Adds all units, filling matching stacks first; on failure nothing is added.</summary>
        public bool Add(ItemSO so, int amount, int cost, int dayCounter)
        {
            if (so == null || amount <= 0) return false;
            int limit = StackLimit(so);
            int free = 0;
            foreach (Stack s in Stacks)
            {
                if (s.so == so && s.cost == cost && s.dayCounter == dayCounter) free += Mathf.Max(0, limit - s.amount);
            }
            free += (MaxStacks - Stacks.Count) * limit;
            if (free < amount) return false;
            foreach (Stack s in Stacks)
            {
                if (amount == 0) break;
                if (s.so != so || s.cost != cost || s.dayCounter != dayCounter) continue;
                int put = Mathf.Min(amount, limit - s.amount);
                if (put <= 0) continue;
                s.amount += put;
                amount -= put;
            }
            while (amount > 0)
            {
                int put = Mathf.Min(amount, limit);
                Stacks.Add(new Stack { so = so, amount = put, cost = cost, dayCounter = dayCounter });
                amount -= put;
            }
            return true;
        }

        public int CountOf(ItemSO so)
        {
            int n = 0;
            foreach (Stack s in Stacks)
            {
                if (s.so == so) n += s.amount;
            }
            return n;
        }

        public void RemoveAt(int index) => Stacks.RemoveAt(index);

        public void Clear() => Stacks.Clear();

        public WorkerInventory Clone()
        {
            WorkerInventory copy = new WorkerInventory();
            foreach (Stack s in Stacks)
            {
                copy.Stacks.Add(new Stack { so = s.so, amount = s.amount, cost = s.cost, dayCounter = s.dayCounter });
            }
            return copy;
        }

        /// <summary>"name xN, …" per stack, or "empty".</summary>
        public string Summary()
        {
            if (IsEmpty) return "empty";
            StringBuilder sb = new StringBuilder();
            foreach (Stack s in Stacks)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(s.so != null ? s.so.itemName : "?").Append(" x").Append(s.amount);
            }
            return sb.ToString();
        }
    }
}
