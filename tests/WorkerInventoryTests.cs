/*
 * Checks that a worker backpack filled to its stack limit refuses more, both through CanAdd and
 * Add, without changing its count.
 */
using OldMarketAutomation;
using UnityEngine;
using Xunit;

public class WorkerInventoryTests
{
    [Fact]
    public void FullBackpackRefusesAndAddsNothing()
    {
        var so = ScriptableObject.CreateInstance<ItemSO>();
        so.amount = 2;
        so.stackSize = 1;
        var inv = new WorkerInventory();
        Assert.True(inv.Add(so, 2 * WorkerInventory.MaxStacks, 5, 0));
        Assert.False(inv.CanAdd(so, 1, 5));
        Assert.False(inv.Add(so, 1, 5, 0));
        Assert.Equal(2 * WorkerInventory.MaxStacks, inv.CountOf(so));
    }
}
