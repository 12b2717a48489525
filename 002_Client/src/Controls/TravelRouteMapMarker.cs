/*
 * Places a 16x16 map marker for an NPC. It stores the NPC's current quest in Tag and builds its
 * hint from the map description plus a suffix that depends on whether the route is discovered.
 */
using System.Drawing;
using System.Security.Cryptography;
using Client.Scenes.Views;
using Client.Envir;
using Library.SystemModels;
using Shared.Rendering;

namespace Client.Controls
{
    public sealed class TravelRouteMapMarker : DXControl
    {
        public bool Discovered { get; }

        public TravelRouteMapMarker(NPCInfo npc, bool discovered)
        {
            Discovered = discovered;
            Size = new Size(16, 16);
            Border = false;
            DrawTexture = false;
            BackColour = Color.Transparent;
            Tag = npc.CurrentQuest;
            Hint = "Teleport · " + npc.Region.Map.Description +
                (discovered ? " · ruta descubierta" : " · habla con el guía para descubrirla");
        }

        /// <summary>
        /// Draws the same shared texture whether or not the route is discovered.
        /// </summary>
        protected override void DrawControl() =>
            PresentTexture(TravelRouteArtwork.Minimap.Texture, Parent, DisplayArea, Color.White, this);
    }
}
