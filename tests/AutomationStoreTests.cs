/*
 * Exercises AutomationStore on a freshly loaded default world: item counts assigned to areas,
 * finding an area from a position, and choosing the harvest destination. Each test begins with
 * World.Load of a new WorldSave, so it reads areas and config from that loaded world.
 */
using OldMarketAutomation;
using UnityEngine;
using Xunit;

public class AutomationStoreTests
{
    [Fact]
    public void CountsAreCappedAtTheAreaAndClearingDropsTheArea()
    {
        World.Load(new WorldSave());
        long area = AutomationStore.GetAreas(WorkerKind.Grower)[0].areaId;
        // Lowering a count that is already zero leaves no assignment behind, so the kind reports
        // none.
        AutomationStore.ChangeCount(WorkerKind.Grower, area, GameContent.WheatSeed, -1);
        Assert.False(AutomationStore.HasAnyAssignment(WorkerKind.Grower));

        AutomationStore.ChangeCount(WorkerKind.Grower, area, GameContent.WheatSeed, 3);
        // The area holds 16 at most: 3 wheat already assigned, then MaxCount fills apple trees up
        // to the cap, 16 - 3 = 13 trees.
        AutomationStore.MaxCount(WorkerKind.Grower, area, GameContent.AppleTree);
        Assert.Equal(16, AutomationStore.TotalCount(WorkerKind.Grower, area));
        Assert.Equal(13, AutomationStore.GetCount(WorkerKind.Grower, area, GameContent.AppleTree));

        // Large negative changes stop at zero rather than going below, and once both counts are
        // zero the area has no assignments left.
        AutomationStore.ChangeCount(WorkerKind.Grower, area, GameContent.WheatSeed, -1000);
        AutomationStore.ChangeCount(WorkerKind.Grower, area, GameContent.AppleTree, -1000);
        Assert.Empty(AutomationStore.GetAssignments(WorkerKind.Grower, area));
        Assert.False(AutomationStore.HasAnyAssignment(WorkerKind.Grower));
    }

    [Fact]
    public void AreaLookupFindsTheFloorAroundAPositionAndNothingFarAway()
    {
        World.Load(new WorldSave());
        AreaDef area = AutomationStore.GetAreas(WorkerKind.Feeder)[0];
        // The midpoint of the area's min and max corners lies inside its bounds, while the second
        // lookup is 1000 units off on x and z.
        Vector3 inside = (area.min + area.max) * 0.5f;
        Assert.Same(area, AutomationStore.FindAreaAt(WorkerKind.Feeder, inside));
        Assert.Null(AutomationStore.FindAreaAt(WorkerKind.Feeder, inside + new Vector3(1000f, 0f, 1000f)));
    }

    [Fact]
    public void CellarIsChosenOnlyWhileUnlocked()
    {
        World.Load(new WorldSave());
        // Setting Config.destination only records the request, and EffectiveDestination still
        // reports Room for a save without the expansion.
        AutomationStore.Config.destination = (int)HarvestDestination.Cellar;
        Assert.Equal(HarvestDestination.Room, AutomationStore.EffectiveDestination);

        // With expansion 3 in the save, the same Cellar request takes effect.
        World.Load(new WorldSave { expansions = { 3 } });
        AutomationStore.Config.destination = (int)HarvestDestination.Cellar;
        Assert.Equal(HarvestDestination.Cellar, AutomationStore.EffectiveDestination);
    }
}
