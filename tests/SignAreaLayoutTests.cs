/*
 * Exercises the automation plug-in's signs, area scan, animal layout and panel end to end. Each
 * test loads a fresh world through World.Load and may advance simulated frames. It then drives
 * signs, the panel, AutomationStore counts or AnimalLayout and checks the resulting game state.
 * The tests share static state in AutomationPanel, AutomationStore and the cursor. Each one
 * therefore begins with a load, which resets the automation config and, without reload, wipes the
 * save slot.
 */
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;
using OldMarketAutomation;
using UnityEngine;
using Xunit;

public class SignAreaLayoutTests
{
    [Fact]
    public void SignsToggleTheirPanelWhichFreezesAndRestoresTheCursor()
    {
        World.Load(new WorldSave());
        // Fifteen frames of 0.1 s advance 1.5 s of simulated time before the signs are looked up.
        World.Frames(15);
        Assert.NotNull(SignManager.FarmSign);
        // Locking the cursor first lets the test see opening the panel free it, and closing put
        // back the Locked state.
        Cursor.lockState = CursorLockMode.Locked;
        // Passing true includes inactive children, so the interactable is found even if its object
        // is disabled.
        SignManager.BarnSign.GetComponentInChildren<ModSignInteractable>(true).Interact();
        Assert.True(AutomationPanel.IsVisible);
        Assert.Equal(WorkerKind.Feeder, AutomationPanel.CurrentKind);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // A second sign used while the panel is open switches the shown kind; only the kind is
        // checked here.
        SignManager.FarmSign.GetComponentInChildren<ModSignInteractable>(true).Interact();
        Assert.Equal(WorkerKind.Grower, AutomationPanel.CurrentKind);
        // Toggling the kind already shown closes the panel, which is what returns the cursor to
        // Locked.
        AutomationPanel.Toggle(WorkerKind.Grower);
        Assert.False(AutomationPanel.IsVisible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void ScanGroupsFarBlocksApartAndWritesThePlan()
    {
        var save = new WorldSave();
        // Fields at x 28 and 30 lie 2 apart and should group into one area, while the field at 90
        // forms a second Grower area.
        save.blocks.Add(GameContent.At(GameContent.Field, 28f, 0f));
        save.blocks.Add(GameContent.At(GameContent.Field, 30f, 0f));
        save.blocks.Add(GameContent.At(GameContent.Field, 90f, 0f));
        // The cow gives the Feeder a station; no block gives the Fisher one, so its lookup fails.
        save.blocks.Add(GameContent.At(GameContent.Cow, -3f, 0f));
        World.Load(save);
        var areas = AreaScanner.Scan();
        Assert.Equal(2, areas.FindAll(a => a.Kind == WorkerKind.Grower).Count);
        // Find returns the first Grower area in list order, which is expected to be the pair at 28
        // and 30.
        Assert.Equal(2, areas.Find(a => a.Kind == WorkerKind.Grower).Count);
        // The scan writes its plan as JSON under the BepInEx config path; only an "areas" key is
        // checked.
        Assert.Contains("\"areas\"", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "OldMarketAutomation_plan.json")));
        Assert.True(AreaScanner.TryGetStation(WorkerKind.Feeder, out _));
        Assert.False(AreaScanner.TryGetStation(WorkerKind.Fisher, out _));
    }

    [Fact]
    public void AWorldWithoutGroundsLoadedAfterAnotherPlacesItsWorkersAtItsScannedClusters()
    {
        var hired = new WorldSave { coins = 5000, employees = { ModEmployees.FeederId, ModEmployees.GrowerId } };
        World.Load(hired);
        // The save holds no blocks, yet a Feeder area exists and the hired feeder starts within 1
        // unit of its center.
        Vector3 barn = AutomationStore.GetAreas(WorkerKind.Feeder)[0].center;
        Assert.True(Vector3.Distance(barn, World.Worker(ModEmployees.FeederId).transform.position) < 1f);

        // The same save object gains blocks at z 40 and is loaded again without grounds. Because
        // reload is false, the slot and automation file are wiped, so areas come from the new
        // scan.
        foreach (float x in new[] { 48f, 50f, 90f }) hired.blocks.Add(GameContent.At(GameContent.Field, x, 40f));
        foreach (float x in new[] { -3f, 3f }) hired.blocks.Add(GameContent.At(GameContent.Cow, x, 40f));
        World.Load(hired, grounds: false);
        // The feeder lands at x 0, midway between the cows at -3 and 3. The grower lands at x 49,
        // midway between the fields at 48 and 50, with the field at 90 a separate cluster.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 40f), World.Worker(ModEmployees.FeederId).transform.position) < 1f);
        Assert.True(Vector3.Distance(new Vector3(49f, 0f, 40f), World.Worker(ModEmployees.GrowerId).transform.position) < 1f);
    }

    [Fact]
    public void LayoutCountsExistingAnimalsAndPlansTheMissingOnes()
    {
        var save = new WorldSave();
        save.blocks.Add(GameContent.At(GameContent.Cow, -13f, 0f));
        GameManager gm = World.Load(save);
        AreaDef barn = AutomationStore.GetAreas(WorkerKind.Feeder)[0];
        // One cow with no count assigned yields no assignments.
        Assert.False(AnimalLayout.GetStatus(barn, gm).hasAssignments);

        // Target 3 with one cow present: existingTotal is 1 and two placements are planned, still
        // within the barn's room.
        AutomationStore.ChangeCount(WorkerKind.Feeder, barn.areaId, GameContent.Cow, 3);
        AnimalConfigStatus status = AnimalLayout.GetStatus(barn, gm);
        Assert.Equal(1, status.existingTotal);
        Assert.Equal(2, status.planned.Count);
        Assert.False(status.over);

        // ChangeCount adds to the count: 3 + 500 = 503. Satisfied plus missing must sum to that
        // total once the barn is over capacity.
        AutomationStore.ChangeCount(WorkerKind.Feeder, barn.areaId, GameContent.Cow, 500);
        status = AnimalLayout.GetStatus(barn, gm);
        Assert.True(status.over);
        Assert.Equal(503, status.satisfied + status.missingTotal);
    }

    /// <summary>
    /// Builds a box collider 1 unit tall centred between the bounds, spanning exactly min to max on
    /// x and z and resting on y 0 to 1.
    /// </summary>
    private static void Shed(float minX, float maxX, float minZ, float maxZ)
    {
        GameObject shed = new GameObject("Shed", typeof(BoxCollider));
        shed.transform.position = new Vector3((minX + maxX) / 2f, 0.5f, (minZ + maxZ) / 2f);
        shed.GetComponent<BoxCollider>().size = new Vector3(maxX - minX, 1f, maxZ - minZ);
    }

    [Fact]
    public void RelayoutMovesNoAnimalOntoOneThatCannotMove()
    {
        // The same scene runs twice. The second pass swaps the corner cow's animalSO by reflection
        // for one without a prefab, so its footprint cannot be measured.
        foreach (bool unreadable in new[] { false, true })
        {
            var save = new WorldSave();
            save.blocks.Add(GameContent.At(GameContent.Cow, -10f, 2f)); // planned first
            save.blocks.Add(GameContent.At(GameContent.Cow, -15.4f, -5.4f));
            GameManager gm = World.Load(save);
            World.Frames(16); // the scans cached before the load have aged out
            AreaDef barn = AutomationStore.GetAreas(WorkerKind.Feeder)[0];
            // A shed fills the barn but for the corner where the second cow stands: room for one.
            Shed(barn.min.x + 1.1f, barn.max.x, barn.min.z, barn.max.z);
            // The two sheds overlap everywhere except a 1.1 by 1.1 corner at the barn's min x and
            // min z, which is picked to hold the cow at -15.4, -5.4.
            Shed(barn.min.x, barn.max.x, barn.min.z + 1.1f, barn.max.z);
            BlockAnimal[] cows = Object.FindObjectsOfType<BlockAnimal>();
            if (unreadable) typeof(BlockAnimal).GetField("animalSO", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(cows.First(c => c.transform.position.x < -15f), new AnimalSO { id = 999, itemName = "goat" }); // no prefab: no footprint
            // The out result is ignored. The test only requires the two cows to stay more than 1
            // unit apart afterwards, so the movable cow was not put onto the corner one.
            AnimalLayout.TryRelayoutBarn(gm, out _);
            Assert.True(Vector3.Distance(cows[0].transform.position, cows[1].transform.position) > 1f);
        }
    }

    [Fact]
    public void TheBarnTabListsFiveSpeciesAboveTheModeButtons()
    {
        GameManager gm = World.Load(new WorldSave());
        // Four AnimalSO entries with ids 900 to 903 are added before the panel opens; five species
        // cards are then expected.
        for (int i = 0; i < 4; i++) gm.itemDatabase.Add(new AnimalSO { id = 900 + i, itemName = "animal" + i });
        AutomationPanel.Open(WorkerKind.Feeder);
        // Negating anchoredPosition.y turns a downward offset into a distance from the top for the
        // modes heading, found by its localized text.
        float heading = -((RectTransform)Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().First(t => t.text == ModLoc.T("panel.modes.title")).transform).anchoredPosition.y;
        RectTransform[] cards = Object.FindObjectsOfType<SpeciesDragCard>().Select(c => (RectTransform)c.transform).ToArray();
        Assert.Equal(5, cards.Length);
        // Each card's distance plus its height is treated as its bottom edge, which must not pass
        // below the heading.
        Assert.All(cards, c => Assert.True(-c.anchoredPosition.y + c.sizeDelta.y <= heading));
        AutomationPanel.Close();
    }

    [Fact]
    public void DraggingASeedOntoAnAreaCardAssignsItAndAFullAreaRefuses()
    {
        World.Load(new WorldSave());
        AutomationPanel.Open(WorkerKind.Grower);
        long area = AutomationStore.GetAreas(WorkerKind.Grower)[0].areaId;
        // Fifteen seeds are assigned before two drags. The total must end at 16, so the first drop
        // adds one and the second is refused as full.
        AutomationStore.ChangeCount(WorkerKind.Grower, area, GameContent.WheatSeed, 15);
        for (int i = 0; i < 2; i++)
        {
            // Cards are looked up inside the loop, so each drag uses the cards present after the
            // previous drop.
            SpeciesDragCard seed = Object.FindObjectsOfType<SpeciesDragCard>().First(c => c.itemId == GameContent.WheatSeed);
            AreaDropCard target = Object.FindObjectsOfType<AreaDropCard>().First(c => c.area.areaId == area);
            var rt = (RectTransform)target.transform;
            // Shifts the anchored position from the pivot to the card's center. For example, pivot
            // (0, 1) with size (200, 80) adds (100, -40).
            var drop = new PointerEventData(null) { position = rt.anchoredPosition + new Vector2((0.5f - rt.pivot.x) * rt.sizeDelta.x, (0.5f - rt.pivot.y) * rt.sizeDelta.y) };
            seed.OnBeginDrag(drop);
            seed.OnEndDrag(drop);
        }
        Assert.Equal(16, AutomationStore.GetCount(WorkerKind.Grower, area, GameContent.WheatSeed));
        AutomationPanel.Close();
    }
}
