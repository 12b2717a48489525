/*
 * Names the three gem workshop modes: cutting, combining and socketing.
 */
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public enum GemWorkshopMode { Cutting, Combining, Socketing }
}
