// Stand-in server: the alchemist's workshop. The alchemist's page (NPCDialogType.Alchemy) opens the
// client's alchemy window; the advanced recipes the character has learned go with it. A brew
// (NPCAlchemyCraft) is checked against the recipe (AlchemyRules), the reserved herb stacks in the bag
// (exactly Amount x Quantity of each herb), the gold (AlchemyRecipe.Gold each) and the room for the
// elixirs, then runs for AlchemyRules.BrewMilliseconds; at its end everything is checked again, the
// herbs and gold are taken and the elixirs given. One brew runs at a time; a cancel before its end
// takes nothing. Reading a recipe scroll (item use) teaches its advanced recipe. Nothing is saved.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Library;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        [JsonIgnore] public readonly HashSet<string> AlchemyRecipes = new HashSet<string>(StringComparer.Ordinal);
        [JsonIgnore] public AlchemyBrew Brew;
    }

    internal sealed class AlchemyBrew
    {
        public long OperationId;
        public AlchemyRecipe Recipe;
        public int Quantity;
        public List<CellLinkInfo> Materials;
        public Timer Timer;
    }

    internal sealed partial class Connection
    {
        /// <summary>The advanced recipe the bag item at <paramref name="link"/> teaches (null = not a recipe scroll).</summary>
        private AlchemyRecipe AlchemyScroll(CellLinkInfo link) =>
            link?.GridType == GridType.Inventory ? AlchemyRules.FindByScroll(Cell(GridType.Inventory, link.Slot)?.Info) : null;

        private void LearnAlchemyRecipe(CellLinkInfo link)
        {
            ClientUserItem scroll = Cell(GridType.Inventory, link.Slot);
            AlchemyRecipe recipe = AlchemyScroll(link);
            bool learned = _player.Character.AlchemyRecipes.Add(recipe.Id);
            if (learned && --scroll.Count == 0) _player.Character.Bag[link.Slot] = null;
            Program.Log($"#{_id} {Who} reads {scroll.Info.ItemName}: {(learned ? "learns " + recipe.Id : "already known")}");
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = link.Slot, Count = scroll.Count }, Success = learned });
            SendAlchemyRecipes(learned ? $"Has aprendido la receta: {recipe.Name}." : $"Ya conoces la receta: {recipe.Name}.");
        }

        private void SendAlchemyRecipes(string message) =>
            Send(new S.AlchemyRecipes { Learned = _player.Character.AlchemyRecipes.ToList(), Message = message });

        private void AlchemyCraft(C.NPCAlchemyCraft p)
        {
            Character character = _player.Character;
            AlchemyRecipe recipe = AlchemyRules.Find(p.RecipeId);
            if (character.Brew != null)
            {
                AlchemyAnswer(p.OperationId, AlchemyCraftStatus.AlreadyRunning, "Ya hay una elaboración en marcha.");
                return;
            }
            string refusal = AlchemyCheck(recipe, p.Quantity, p.Materials);
            if (refusal != null)
            {
                AlchemyAnswer(p.OperationId, AlchemyCraftStatus.Refused, refusal);
                return;
            }

            AlchemyBrew brew = new AlchemyBrew { OperationId = p.OperationId, Recipe = recipe, Quantity = p.Quantity, Materials = p.Materials };
            character.Brew = brew;
            brew.Timer = new Timer(_ => { lock (Program.World) FinishBrew(character, brew); }, null, AlchemyRules.BrewMilliseconds, Timeout.Infinite);
            Program.Log($"#{_id} {Who} starts brewing {p.Quantity} x {recipe.Name} (operation {p.OperationId})");
        }

        private void AlchemyCancel(long operationId)
        {
            AlchemyBrew brew = _player.Character.Brew;
            if (brew == null || brew.OperationId != operationId) return;
            brew.Timer.Dispose();
            _player.Character.Brew = null;
            Program.Log($"#{_id} {Who} cancels brew {operationId}");
            AlchemyAnswer(operationId, AlchemyCraftStatus.Cancelled, "Elaboración cancelada.");
        }

        private void AlchemyAnswer(long operationId, AlchemyCraftStatus status, string message)
        {
            if (status != AlchemyCraftStatus.Success && status != AlchemyCraftStatus.Cancelled) Program.Log($"#{_id} {Who} brew {operationId}: {status}, {message}");
            Send(new S.NPCAlchemyResult { OperationId = operationId, Status = status, Message = message, Gold = _player.Character.Gold });
        }

        /// <summary>Why the brew can't be made now (null = it can).</summary>
        private string AlchemyCheck(AlchemyRecipe recipe, int quantity, List<CellLinkInfo> materials)
        {
            Character character = _player.Character;
            IEnumerable<ItemInfo> catalog = Globals.ItemInfoList.Binding;
            ItemInfo output = AlchemyRules.Output(recipe, catalog);
            if (!AlchemyRules.IsKnown(recipe, character.AlchemyRecipes) || output == null) return "No conoces esa receta.";
            if (_player.NPCPage?.DialogType != NPCDialogType.Alchemy || !Functions.InRange(_player.NPC.Location, _player.Location, Program.Settings.ChatRange))
                return "Habla primero con el alquimista.";
            if (quantity < 1 || quantity > AlchemyRules.MaximumBatch) return "Cantidad no válida.";

            Dictionary<int, long> taken = new Dictionary<int, long>();
            foreach (CellLinkInfo link in materials ?? new List<CellLinkInfo>())
            {
                ClientUserItem cell = link.GridType == GridType.Inventory ? Cell(GridType.Inventory, link.Slot) : null;
                taken.TryGetValue(link.Slot, out long already);
                if (cell == null || link.Count <= 0 || already + link.Count > cell.Count) return "Esas hierbas ya no están en la mochila.";
                taken[link.Slot] = already + link.Count;
            }
            foreach (AlchemyMaterial material in recipe.Materials)
            {
                ItemInfo herb = AlchemyRules.Material(material, catalog);
                long placed = taken.Where(x => character.Bag[x.Key].InfoIndex == herb?.Index).Sum(x => x.Value);
                if (herb == null || placed != (long)material.Amount * quantity) return $"Faltan hierbas: {material.Name} {placed}/{(long)material.Amount * quantity}.";
            }
            if (taken.Keys.Any(slot => recipe.Materials.All(m => AlchemyRules.Material(m, catalog)?.Index != character.Bag[slot].InfoIndex)))
                return "Ese material no corresponde a esta receta.";
            if (character.Gold < recipe.Gold * quantity) return "No tienes suficiente oro.";

            long room = character.Bag.Sum(x => x == null ? output.StackSize : x.InfoIndex == output.Index ? output.StackSize - x.Count : 0);
            return room < quantity ? "No te queda sitio en la mochila." : null;
        }

        private void FinishBrew(Character character, AlchemyBrew brew)
        {
            if (character.Brew != brew) return;
            character.Brew = null;
            brew.Timer.Dispose();
            if (_player?.Character != character) return;

            string refusal = AlchemyCheck(brew.Recipe, brew.Quantity, brew.Materials);
            if (refusal != null)
            {
                AlchemyAnswer(brew.OperationId, AlchemyCraftStatus.Refused, refusal);
                return;
            }

            ClientUserItem[] bag = character.Bag;
            foreach (CellLinkInfo link in brew.Materials)
                if ((bag[link.Slot].Count -= link.Count) == 0) bag[link.Slot] = null;
            List<S.ItemChanged> herbs = brew.Materials.Select(x => x.Slot).Distinct()
                .Select(slot => new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = slot, Count = bag[slot]?.Count ?? 0 }, Success = true }).ToList();
            character.Gold -= brew.Recipe.Gold * brew.Quantity;

            ItemInfo output = AlchemyRules.Output(brew.Recipe, Globals.ItemInfoList.Binding);
            List<ClientUserItem> given = new List<ClientUserItem>();
            for (long left = brew.Quantity; left > 0;)
            {
                ClientUserItem stack = bag.FirstOrDefault(x => x != null && x.InfoIndex == output.Index && x.Count < output.StackSize);
                int free = Array.IndexOf(bag, null);
                if (stack == null) stack = bag[free] = Program.Slotted(Program.NewItem(output.Index, 0), free);
                long count = Math.Min(left, output.StackSize - stack.Count);
                stack.Count += count;
                left -= count;
                if (!given.Contains(stack)) given.Add(stack);
            }

            Program.Log($"#{_id} {Who} brewed {brew.Quantity} x {output.ItemName} for {brew.Recipe.Gold * brew.Quantity} gold");
            AlchemyAnswer(brew.OperationId, AlchemyCraftStatus.Success, $"Has elaborado {brew.Quantity} × {output.ItemName}.");
            herbs.ForEach(Send);
            foreach (ClientUserItem stack in given)
                Send(new S.ItemAcquired { Item = stack });
        }
    }
}
