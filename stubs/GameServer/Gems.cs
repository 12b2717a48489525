// Stand-in server: the gem workshop and the professions. The Gem Cutter's page (DialogType
// GemWorkshop) opens the workshop, and near him the server cuts a gem from the chosen bag
// materials (the recipe's gem at the rarity their purities reach: GemCraftingRules.Resolve),
// combines three equal gems into one of the next tier, and socketing either opens a closed socket
// (a shape 0 gem) or sets a gem into an open one (the old gem is destroyed). Using a gem recipe
// scroll teaches its recipe. Each character's learned recipes and professions come from the
// settings and are sent when the game starts. Nothing is saved.
using System;
using System.Collections.Generic;
using System.Linq;
using Library;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        public List<string> GemRecipes { get; set; } = new List<string>();
        public List<ClientProfessionInfo> Professions { get; set; } = new List<ClientProfessionInfo>();
    }

    internal sealed partial class Connection
    {
        private const string NoWorkshop = "Acércate al tallador de gemas para usar el taller.";

        /// <summary>Near an NPC whose page opens the workshop.</summary>
        private bool AtGemWorkshop => Program.Objects.OfType<NPCObject>().Any(x => x.Map == _player.Map && x.Info.EntryPage?.DialogType == NPCDialogType.GemWorkshop
            && Functions.InRange(x.Location, _player.Location, Program.Settings.ChatRange));

        private void SendGemsAndProfessions()
        {
            Send(new S.GemRecipes { Recipes = _player.Character.GemRecipes.ToList() });
            Send(new S.Professions { ProfessionList = _player.Character.Professions });
        }

        /// <summary>Takes one of the bag item in <paramref name="slot"/>; the emptied slot or the shrunk stack is noted for the answer.</summary>
        private void TakeOne(int slot, List<int> cleared, List<ClientUserItem> changed)
        {
            ClientUserItem item = _player.Character.Bag[slot];
            if (--item.Count > 0) changed.Add(item);
            else
            {
                _player.Character.Bag[slot] = null;
                cleared.Add(slot);
            }
        }

        private void SocketCombine(C.NPCSocketCombine p)
        {
            ClientUserItem[] bag = _player.Character.Bag;
            List<CellLinkInfo> links = p.Materials ?? new List<CellLinkInfo>();
            ClientUserItem[] materials = links.Select(x => x?.GridType == GridType.Inventory ? Cell(GridType.Inventory, x.Slot) : null).ToArray();
            // The request must name distinct bag items that are still what the client saw (same item, same purity).
            bool same = materials.Length > 0 && materials.All(x => x != null) && links.Select(x => x.Slot).Distinct().Count() == links.Count
                && p.MaterialIndexes?.Count == links.Count && p.MaterialPurities?.Count == links.Count
                && materials.Select((x, i) => x.Index == p.MaterialIndexes[i] && x.CurrentDurability == p.MaterialPurities[i]).All(x => x);

            ItemInfo result = null;
            string refusal = !AtGemWorkshop ? NoWorkshop : !same ? "Tus materiales han cambiado. Revisa la selección." : null;
            if (refusal == null && !string.IsNullOrEmpty(p.CraftRecipeId))
            {
                GemRecipe recipe = GemCraftingRules.Find(p.CraftRecipeId);
                if (!GemCraftingRules.IsKnown(recipe, _player.Character.GemRecipes)) refusal = "No conoces esa receta.";
                else result = GemCraftingRules.Resolve(recipe, materials.Select(x => x.Info).ToList(), materials.Select(x => x.CurrentDurability).ToList(), Globals.ItemInfoList.Binding);
                if (refusal == null && result == null) refusal = "Esos materiales no sirven para la receta.";
            }
            else if (refusal == null)
            {
                if (materials.Length == 3 && materials.All(x => x.Info == materials[0].Info))
                    result = SocketRules.FindNextTier(materials[0].Info, Globals.ItemInfoList.Binding);
                if (result == null) refusal = "Hacen falta tres gemas iguales que tengan un grado superior.";
            }
            if (refusal == null && result.Index != p.ExpectedResultInfoIndex) refusal = "El resultado ha cambiado. Vuelve a confirmar.";
            if (refusal == null && !bag.Contains(null) && materials.All(x => x.Count > 1)) refusal = "Tu mochila está llena.";

            S.NPCSocketCombine answer = new S.NPCSocketCombine { OperationId = p.OperationId, Accepted = refusal == null, Message = refusal };
            if (refusal == null)
            {
                foreach (CellLinkInfo link in links) TakeOne(link.Slot, answer.ClearedSlots, answer.Items);
                int slot = Array.IndexOf(bag, null);
                ClientUserItem made = bag[slot] = Program.Slotted(Program.NewItem(result.Index, 1), slot);
                answer.Items.Add(made);
                answer.ResultSlot = slot;
                answer.Message = string.IsNullOrEmpty(p.CraftRecipeId)
                    ? $"Has combinado tres {materials[0].Info.ItemName} en {result.ItemName}."
                    : $"Has tallado {result.ItemName} (pureza media {GemCraftingRules.MeanPurity(materials.Select(x => x.Info).ToList(), materials.Select(x => x.CurrentDurability).ToList()):0.#}).";
            }
            Program.Log($"#{_id} {Who} {(string.IsNullOrEmpty(p.CraftRecipeId) ? "combines" : "cuts " + p.CraftRecipeId)} from slots {string.Join(",", links.Select(x => x?.Slot))}: {answer.Message}");
            Send(answer);
        }

        private void Socket(C.NPCSocket p)
        {
            ClientUserItem target = p.Target?.GridType == GridType.Inventory ? Cell(GridType.Inventory, p.Target.Slot) : null;
            ClientUserItem gem = p.Gem?.GridType == GridType.Inventory ? Cell(GridType.Inventory, p.Gem.Slot) : null;
            ClientItemSocket socket = target?.Sockets.FirstOrDefault(x => x.Slot == p.Socket);
            bool weapon = target?.Info.ItemType == ItemType.Weapon;
            string refusal = !AtGemWorkshop ? NoWorkshop
                : target == null || (!weapon && target.Info.ItemType != ItemType.Armour) ? "Elige un arma o una armadura."
                : gem == null || gem == target || !SocketRules.IsActive(gem.Info) ? "Elige una gema de tu mochila."
                : p.Socket < 0 || p.Socket > 2 ? "Elige uno de los tres huecos."
                : gem.Info.Shape == 0 ? (socket != null ? "Ese hueco ya está abierto." : null)
                : gem.Info.Shape != (weapon ? 1 : 2) ? (weapon ? "Esa gema es para armaduras." : "Esa gema es para armas.")
                : socket == null ? "Ese hueco está cerrado: ábrelo primero."
                : target.Sockets.FirstOrDefault(x => x.Slot != p.Socket && SocketRules.ConflictsForInsertion(x.Gem?.Info, gem.Info)) is { } conflict
                    ? SocketRules.InsertionConflictMessage(conflict.Gem.Info, gem.Info) : null;

            S.NPCSocket answer = new S.NPCSocket { OperationId = p.OperationId, Accepted = refusal == null, Message = refusal };
            if (refusal == null)
            {
                if (gem.Info.Shape == 0)
                {
                    target.Sockets.Add(new ClientItemSocket { Slot = p.Socket });
                    answer.Message = $"Has abierto el hueco {p.Socket + 1} de {target.Info.ItemName}.";
                }
                else
                {
                    answer.Message = socket.Gem == null ? $"Has engarzado {gem.Info.ItemName} en {target.Info.ItemName}."
                        : $"Has sustituido {socket.Gem.Info.ItemName} por {gem.Info.ItemName}.";
                    socket.Gem = new ClientUserItem(gem, 1) { Index = Program.NextItemIndex() };
                }
                TakeOne(p.Gem.Slot, answer.ClearedSlots, answer.Items);
                answer.Items.Add(target);
            }
            Program.Log($"#{_id} {Who} socket {p.Socket} of slot {p.Target?.Slot} with slot {p.Gem?.Slot}: {answer.Message}");
            Send(answer);
        }

        /// <summary>Using a gem recipe scroll teaches its recipe and spends the scroll; false for any other item.</summary>
        private bool LearnGemRecipe(ClientUserItem item, int slot)
        {
            GemRecipe recipe = GemCraftingRules.FindByScroll(item?.Info, Globals.GemRecipeInfoList.Binding);
            if (recipe == null) return false;
            bool known = GemCraftingRules.IsKnown(recipe, _player.Character.GemRecipes);
            if (!known)
            {
                _player.Character.GemRecipes.Add(recipe.Id);
                if (--item.Count == 0) _player.Character.Bag[slot] = null;
            }
            Program.Log($"#{_id} {Who} reads {item.Info.ItemName}: {(known ? "already known" : "learns " + recipe.Id)}");
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = slot, Count = item.Count }, Success = !known });
            Send(new S.Chat { Text = known ? $"Ya conoces la receta {recipe.Name}." : $"Has aprendido la receta {recipe.Name}.", Type = MessageType.System });
            if (!known) Send(new S.GemRecipes { Recipes = _player.Character.GemRecipes.ToList(), LearnedId = recipe.Id });
            return true;
        }
    }
}
