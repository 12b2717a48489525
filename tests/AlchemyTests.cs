/*
 * Checks the alchemy dialog's recipe list, how it reserves herbs from the bag, the conditions that
 * allow a craft, and the life of a brew. All of it runs against a fake bag, gold amount and
 * context flag held in this class's fields. Each test fills the bag with Put, sets gold or context
 * where needed, then builds a dialog with Dialog(). The dialog's callbacks read those fields and
 * write each craft or cancel request into sent as a string. Tests then change the fields under a
 * live dialog and call Reconcile or Process so the dialog sees the change; xUnit makes a new
 * instance per test, so the fields start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Client.Scenes.Views;
using Client.UserModels;
using Library;
using Library.Network.ServerPackets;
using Xunit;

namespace Tests;

public class AlchemyTests
{
    /// <summary>
    /// Item id of every stack Put creates, so each bag slot holds the herb the selected recipe
    /// consumes.
    /// </summary>
    private const int Meadowleaf = 300;
    /// <summary>
    /// Maps each slot to its stack; the dialog reads it through its two lookup callbacks. Replacing
    /// an entry with a new instance id stands for a different stack lying in that slot.
    /// </summary>
    private readonly Dictionary<int, AlchemyInventoryItem> bag = new();
    private readonly List<string> sent = new();
    /// <summary>
    /// Enough for the default batches; the theory lowers it to 20000 so that a 30000 gold brew
    /// fails.
    /// </summary>
    private long gold = 100_000;
    private bool context = true;

    static AlchemyTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    private void Put(int slot, long instance, long count) => bag[slot] = new AlchemyInventoryItem(slot, instance, Meadowleaf, count, true);

    /// <summary>The dialog as the game owns it, on the Elixir of Destruction (3 Meadowleaf, 10000 gold each).</summary>
    private AlchemyDialog Dialog()
    {
        // The slot lookup yields null for empty slots. Each craft request is recorded as
        // operation, recipe id, batch and slot=count reservations, for example "craft 1
        // destruction x2: 4=6".
        AlchemyDialog dialog = new(slot => bag.TryGetValue(slot, out AlchemyInventoryItem? item) ? item : null, () => bag.Keys)
        {
            AnimationSeconds = 0,
            AvailableGold = () => gold,
            LiveContextValid = () => context,
            CraftRequested = (operation, recipe, quantity, reservations) =>
                sent.Add($"craft {operation} {recipe.Id} x{quantity}: " + string.Join(",", reservations.Select(r => $"{r.Slot}={r.Count}"))),
            CraftCancelled = operation => sent.Add($"cancel {operation}"),
        };
        // Recipes are loaded before SelectRecipe so the id has a recipe to match.
        dialog.RefreshRecipes(AlchemyBasicRecipes.Create());
        dialog.SelectRecipe("destruction");
        return dialog;
    }

    [Fact]
    public void RecipesComeFromTheDataFileAndLearnedScrolls()
    {
        AlchemyRecipeView[] basics = AlchemyBasicRecipes.Create(), learned = AlchemyBasicRecipes.Create(new[] { "experience" });
        Assert.Equal(new[] { "destruction", "nature", "spirit", "life", "protection", "warding" }, basics.Select(r => r.Id));
        Assert.Equal("+100 HP máximos", basics.Single(r => r.Id == "life").Effect);
        AlchemyRecipeView experience = learned.Single(r => r.Learned);
        Assert.Equal(("experience", "+20% experiencia", 100_000L), (experience.Id, experience.Effect, experience.Gold!.Value));
    }

    [Fact]
    public void ReservationsFollowTheBagAndTheBatch()
    {
        Put(0, 1, 5);
        Put(1, 2, 10);
        AlchemyDialog dialog = Dialog();
        // SetBatch clamps to the range 1 to 99: 500 becomes 99 here, and 0 becomes 1 further down.
        dialog.Selection.SetBatch(500);
        Assert.Equal(99, dialog.Selection.Batch);
        dialog.Selection.SetBatch(3);
        // A batch of 3 on a recipe taking 3 herbs needs 9, so PlaceAvailable takes 5 from slot 0
        // and 4 from slot 1. Gold is 3 × 10000 = 30000.
        Assert.True(dialog.PlaceAvailable(0));
        Assert.Equal((9L, true, 30_000L), (dialog.Selection.Placed(0), dialog.Selection.MaterialsReady, dialog.Selection.TotalGold!.Value));

        Put(0, 1, 2);        // the first stack shrinks: its reservation is trimmed
        // Slot 0 now holds 2, so its share drops from 5 to 2 and the total from 9 to 6, below the
        // 9 needed.
        dialog.Selection.Reconcile();
        Assert.Equal((6L, false), (dialog.Selection.Placed(0), dialog.Selection.MaterialsReady));
        Put(1, 3, 10);       // another stack now lies in the second slot: its reservation goes
        dialog.Selection.Reconcile();
        // Only slot 0's 2 herbs remain reserved.
        Assert.Equal(2L, dialog.Selection.Placed(0));
        dialog.Selection.SetBatch(0);
        Assert.Equal(1, dialog.Selection.Batch);
    }

    /// <summary>
    /// Rows in order: 4 × 3 = 12 herbs wanted from a bag of 10; 3 × 10000 gold wanted from 20000;
    /// no alchemist nearby; and the one case where every condition holds.
    /// </summary>
    [Theory]
    [InlineData(4, 100_000, true, false)]   // 10 herbs for 12
    [InlineData(3, 20_000, true, false)]    // 30000 gold for 20000
    [InlineData(3, 100_000, false, false)]  // away from the alchemist
    [InlineData(3, 100_000, true, true)]
    public void CraftNeedsHerbsGoldAndTheAlchemist(int batch, long held, bool near, bool enabled)
    {
        Put(0, 1, 10);
        gold = held;
        context = near;
        AlchemyDialog dialog = Dialog();
        dialog.Selection.SetBatch(batch);
        dialog.PlaceAvailable(0);
        // The craft action's Enabled state and BeginLiveBrew agree in every row.
        Assert.Equal(enabled, dialog.Actions["craft"].Enabled);
        Assert.Equal(enabled, dialog.BeginLiveBrew());
    }

    [Fact]
    public void ABrewWaitsForTheServerThenConsumesTheSelection()
    {
        Put(4, 7, 10);
        AlchemyDialog dialog = Dialog();
        // A batch of 2 reserves 6 of the 10 herbs in slot 4, which gives the reservation 4=6 in
        // the request.
        dialog.Selection.SetBatch(2);
        dialog.PlaceAvailable(0);
        Assert.True(dialog.BeginLiveBrew());
        // A second brew started while the first is running is refused and sends nothing.
        Assert.False(dialog.BeginLiveBrew());
        Assert.Equal(new[] { "craft 1 destruction x2: 4=6" }, sent);

        // With 7 seconds of animation set, Process leaves the brew waiting for the server's result
        // rather than completing it.
        dialog.AnimationSeconds = 7;
        dialog.Process();
        Assert.Equal(AlchemyBrewState.WaitingForResult, dialog.Brew.State);
        // The result is matched to the brew by OperationId 1, the id sent in the craft request.
        dialog.ApplyLiveResult(new NPCAlchemyResult { OperationId = 1, Status = AlchemyCraftStatus.Success, Message = "Has elaborado 2" });
        Put(4, 7, 4);        // the server takes the herbs after its answer
        dialog.Process();
        // After the success the dialog stops operating, shows the server's message and holds no
        // reservation.
        Assert.Equal((false, "Has elaborado 2", 0L), (dialog.IsOperating, dialog.PreviewNotice, dialog.Selection.Placed(0)));
    }

    /// <summary>
    /// A refusal comes from the server and sends no cancel. Closing the dialog, losing the bag slot
    /// or running out of gold makes Process cancel operation 1, and the change notice is shown in
    /// every case except the close.
    /// </summary>
    [Theory]
    [InlineData("refused", "Faltan hierbas", new string[0])]
    [InlineData("close", "", new[] { "cancel 1" })]
    [InlineData("bag", "Elaboración cancelada: han cambiado los materiales o las condiciones.", new[] { "cancel 1" })]
    [InlineData("gold", "Elaboración cancelada: han cambiado los materiales o las condiciones.", new[] { "cancel 1" })]
    public void ABrewStopsOnRefusalCloseOrChange(string how, string notice, string[] cancels)
    {
        Put(0, 1, 3);
        AlchemyDialog dialog = Dialog();
        dialog.PlaceAvailable(0);
        Assert.True(dialog.BeginLiveBrew());
        dialog.AnimationSeconds = 2;
        if (how == "refused") dialog.ApplyLiveResult(new NPCAlchemyResult { OperationId = 1, Status = AlchemyCraftStatus.Refused, Message = "Faltan hierbas" });
        if (how == "close") dialog.Visible = false;
        if (how == "bag") bag.Remove(0);
        if (how == "gold") gold = 0;
        // Process is where close, bag and gold changes are found; a refusal has already ended the
        // brew before this call.
        dialog.Process();

        Assert.Equal((false, notice), (dialog.IsOperating, dialog.PreviewNotice));
        Assert.Equal(cancels, sent.Where(x => x.StartsWith("cancel")));
        dialog.ApplyLiveResult(new NPCAlchemyResult { OperationId = 1, Status = AlchemyCraftStatus.Success });
        Assert.Equal(AlchemyBrewState.Idle, dialog.Brew.State);   // a late answer changes nothing
    }
}
