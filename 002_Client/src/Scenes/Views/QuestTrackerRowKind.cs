/*
 * Names the four quest tracker row kinds: title, objective, return and separator.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.SystemModels;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public enum QuestTrackerRowKind { Title, Objective, Return, Separator }
}
