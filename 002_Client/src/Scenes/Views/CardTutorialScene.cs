/*
 * Enumerates fourteen card tutorial steps, Welcome through Ready, numbered from zero in declared
 * order.
 */
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public enum CardTutorialScene { Welcome, Collection, Album, Deck, Board, Turn, Attack, Defense, Spell, Trap, Equip, Interchange, Limits, Ready }
}
