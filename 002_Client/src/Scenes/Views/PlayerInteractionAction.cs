/*
 * Names six player interaction actions, Inspect through CardDuel, valued zero to five in declared
 * order.
 */
using Client.Envir;
using Library.SystemModels;
using System.Security.Cryptography;
using System.Windows.Forms;
using Client.Controls;
using Client.Scenes;
using Client.UserModels;
using Shared.Rendering;
using Library;

namespace Client.Scenes.Views
{
    internal enum PlayerInteractionAction { Inspect, InviteGroup, Trade, Message, AddFriend, CardDuel }
}
