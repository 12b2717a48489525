using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.SystemModels;
using Shared.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using C = Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The map around the user and the objects on it. No map files ship (their format is nowhere in
    /// the code), so every map is an open walkable grid of <see cref="OpenGridSize"/> cells. The
    /// user stands at the centre; left-click an NPC to call it, right-click a player for its menu,
    /// hold the left button on the ground to walk towards the mouse, the right button to run.
    /// </summary>
    public sealed class MapControl : DXControl
    {
        public const int CellWidth = 48, CellHeight = 32;
        public static readonly Size OpenGridSize = new Size(100, 100);

        /// <summary>Cells between the screen's left/top edge and the user's cell.</summary>
        public static int OffSetX, OffSetY;
        public static int PixelOffsetX, PixelOffsetY;

        private MapInfo _mapInfo;
        /// <summary>The map shown; setting it loads the map's falling cherry petals (SakuraPetals finds the trees in its cells).</summary>
        public MapInfo MapInfo
        {
            get => _mapInfo;
            set
            {
                _mapInfo = value;
                Petals.Load(Cells, CEnvir.Now);
            }
        }
        /// <summary>The map's cells; no map files ship, so the open grid's cells hold no images (and no trees).</summary>
        public Cell[,] Cells { get; } = new Cell[OpenGridSize.Width, OpenGridSize.Height];
        public SakuraPetals Petals { get; } = new SakuraPetals();
        public Size MapSize { get; } = OpenGridSize;
        public List<MapObject> Objects { get; } = new List<MapObject>();
        public UserObject User => MapObject.User;
        /// <summary>The map in cells.</summary>
        public int Width => MapSize.Width;
        public int Height => MapSize.Height;
        /// <summary>Effects on map cells (MirEffect.MapTarget puts them here) and the weather's emitters.</summary>
        public List<MirEffect> Effects { get; } = new List<MirEffect>();
        public List<ParticleEmitter> WeatherEffects { get; } = new List<ParticleEmitter>();
        public string Weather { get; private set; } = "Clear";

        private MouseButtons Held;

        public MapControl(MapInfo mapInfo)
        {
            MapInfo = mapInfo;
            DrawTexture = false;
            BackColour = Color.FromArgb(34, 52, 30);
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            OffSetX = nValue.Width / 2 / CellWidth;
            OffSetY = nValue.Height / 2 / CellHeight;
        }

        public void AddObject(MapObject ob)
        {
            RemoveObject(ob.ObjectID);
            Objects.Add(ob);
        }

        public void RemoveObject(uint objectID)
        {
            MapObject ob = FindObject(objectID);
            if (ob == null || ob == User) return;
            Objects.Remove(ob);
            ob.Dispose();
        }

        public MapObject FindObject(uint objectID) => Objects.FirstOrDefault(x => x.ObjectID == objectID);

        public bool ValidCell(Point location) => location.X >= 0 && location.Y >= 0 && location.X < MapSize.Width && location.Y < MapSize.Height;

        /// <summary>Whether the user can move <paramref name="distance"/> cells that way: each cell on the map and, with <paramref name="checkObjects"/>, free of living players, monsters and NPCs.</summary>
        public bool CanMove(MirDirection direction, int distance, bool checkObjects)
        {
            for (int i = 1; i <= distance; i++)
            {
                Point cell = Functions.Move(User.CurrentLocation, direction, i);
                if (!ValidCell(cell)) return false;
                if (checkObjects && Occupied(cell)) return false;
            }
            return true;
        }

        /// <summary>Whether a living player, monster or NPC other than the user stands on the cell.</summary>
        public bool Occupied(Point cell) => Objects.Any(x => x != User && x.Race != ObjectType.Item && !x.Dead && x.CurrentLocation == cell);

        public Point CellAt(Point screen) => new Point(
            (screen.X - DisplayArea.X - PixelOffsetX) / CellWidth - OffSetX + User.CurrentLocation.X,
            (screen.Y - DisplayArea.Y - PixelOffsetY) / CellHeight - OffSetY + User.CurrentLocation.Y);

        /// <summary>The server's weather by name: its emitters replace the current ones (Tornado = an extreme cyclone; the other kinds have no emitter).</summary>
        public void SetWeather(string weather)
        {
            Weather = weather ?? "Clear";
            WeatherEffects.Clear();
            switch (Weather)
            {
                case "BloodRain": WeatherEffects.Add(new Models.Particles.BloodRain(Point.Empty)); break;
                case "SandStorm": WeatherEffects.Add(new Models.Particles.SandStorm(Point.Empty)); break;
                case "Cyclone": WeatherEffects.Add(new Models.Particles.Cyclone(Point.Empty)); break;
                case "Tornado": WeatherEffects.Add(new Models.Particles.Cyclone(Point.Empty, true)); break;
            }
        }

        public override void Process()
        {
            base.Process();
            if (User == null) return;

            foreach (ParticleEmitter emitter in WeatherEffects.ToArray()) emitter.Process();
            WeatherEffects.RemoveAll(x => x is Models.Particles.Tornado { IsFinished: true } && !x.HasParticles);
            foreach (MirEffect effect in Effects.ToArray()) effect.Process();
            foreach (MapObject ob in Objects.ToArray())
                foreach (MirEffect effect in ob.Effects.ToArray()) effect.Process();

            MapObject.MouseObject = MouseControl == this ? Objects.Where(x => x.MouseOver(CEnvir.MouseLocation)).OrderBy(x => x.Race == ObjectType.Item).ThenByDescending(x => x.CurrentLocation.Y).FirstOrDefault() : null;

            if ((Control.MouseButtons & Held) == 0) Held = MouseButtons.None;
            if (Held == MouseButtons.None || MapObject.MouseObject != null && MapObject.MouseObject != User) return;
            Point cell = CellAt(CEnvir.MouseLocation);
            if (cell == User.CurrentLocation) return;
            MirDirection direction = Functions.DirectionFromPoint(User.CurrentLocation, cell);
            int steps = Held == MouseButtons.Right && Functions.Distance(User.CurrentLocation, cell) > 1 && CanMove(direction, 2, true) ? 2 : 1;
            User.AttemptAction(new ObjectAction(MirAction.Moving, direction, Functions.Move(User.CurrentLocation, direction, steps), steps));
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e == null || User == null) return;
            Held = e.Button;

            switch (MapObject.MouseObject)
            {
                case NPCObject npc when e.Button == MouseButtons.Left:
                    GameScene.Game.NPCID = npc.ObjectID;
                    CEnvir.Enqueue(new C.NPCCall { ObjectID = npc.ObjectID });
                    Held = MouseButtons.None;
                    break;
                case PlayerObject player when player != User && e.Button == MouseButtons.Right:
                    MapObject.TargetObject = player;
                    GameScene.Game.PlayerInteractionMenu.ShowFor(player, e.Location);
                    Held = MouseButtons.None;
                    break;
                case MapObject ob when ob != User:
                    MapObject.TargetObject = ob;
                    Held = MouseButtons.None;
                    break;
            }
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Held = MouseButtons.None;
        }

        protected override void DrawControl()
        {
            RenderingPipelineManager.FillRectangle(DisplayArea, BackColour);
            if (User == null) return;

            // A checkerboard of the grid's cells, so the ground shows movement.
            int left = User.CurrentLocation.X - OffSetX, top = User.CurrentLocation.Y - OffSetY;
            for (int y = Math.Max(0, top); y <= Math.Min(MapSize.Height - 1, top + Size.Height / CellHeight + 1); y++)
            for (int x = Math.Max(0, left); x <= Math.Min(MapSize.Width - 1, left + Size.Width / CellWidth + 1); x++)
                RenderingPipelineManager.FillRectangle(new Rectangle(DisplayArea.X + (x - left) * CellWidth + PixelOffsetX, DisplayArea.Y + (y - top) * CellHeight + PixelOffsetY, CellWidth, CellHeight),
                    (x + y) % 2 == 0 ? Color.FromArgb(58, 84, 48) : Color.FromArgb(52, 76, 43));
            // Screen position of cell (0,0), where the petal layer measures its trees from.
            float originX = DisplayArea.X - left * CellWidth + PixelOffsetX, originY = DisplayArea.Y - top * CellHeight + PixelOffsetY;
            Petals.DrawGround(originX, originY, Size);

            foreach (MapObject ob in Objects.Where(x => x.Visible).OrderBy(x => x.Race != ObjectType.Item).ThenBy(x => x.CurrentLocation.Y))
            {
                ob.DrawX = DisplayArea.X + (ob.CurrentLocation.X - left) * CellWidth + PixelOffsetX;
                ob.DrawY = DisplayArea.Y + (ob.CurrentLocation.Y - top) * CellHeight + PixelOffsetY;
                if (ob.DrawX < DisplayArea.X - CellWidth * 2 || ob.DrawX > DisplayArea.Right + CellWidth || ob.DrawY < DisplayArea.Y - CellHeight * 3 || ob.DrawY > DisplayArea.Bottom + CellHeight * 2) continue;
                ob.Draw();
                if (Config.DrawEffects)
                    foreach (MirEffect effect in ob.Effects) { effect.DrawX = ob.DrawX; effect.DrawY = ob.DrawY; effect.Draw(); }
            }
            // Each row's falling petals, over its objects (the open grid has no tree rows of its own to draw between).
            for (int y = 0; y < Height; y++) Petals.DrawRow(y, originX, originY, Size, CEnvir.Now);

            if (Config.DrawEffects)
                foreach (MirEffect effect in Effects)
                {
                    effect.DrawX = DisplayArea.X + (effect.Cell.X - left) * CellWidth + PixelOffsetX + effect.AdditionalOffSet.X;
                    effect.DrawY = DisplayArea.Y + (effect.Cell.Y - top) * CellHeight + PixelOffsetY + effect.AdditionalOffSet.Y;
                    effect.Draw();
                }
            if (Config.DrawParticles)
                foreach (ParticleEmitter emitter in WeatherEffects) emitter.Draw();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (MapObject ob in Objects) ob.Dispose();
            base.Dispose(disposing);
        }
    }
}
