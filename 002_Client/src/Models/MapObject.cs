using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.Cosmetics;
using Library.SystemModels;
using Shared.Rendering;
using System;
using System.Drawing;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Models
{
    /// <summary>
    /// Something on the map: a player, monster, NPC or item on the ground. No body art ships, so
    /// each draws a blank placeholder with its name above it, where it can be found and clicked.
    /// </summary>
    public abstract class MapObject
    {
        public static UserObject User;
        public static MapObject TargetObject, MouseObject, MagicObject;

        public abstract ObjectType Race { get; }
        public uint ObjectID { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        public Point CurrentLocation { get; set; }
        public MirDirection Direction { get; set; }
        public bool Dead { get; set; }
        public bool Visible { get; set; } = true;
        public int CurrentHP { get; set; }
        public Stats Stats { get; set; } = new Stats();
        public PoisonType Poison { get; set; }
        /// <summary>The buffs others can see on this object (the status icons).</summary>
        public Dictionary<BuffType, TimeSpan> VisibleBuffs { get; } = new Dictionary<BuffType, TimeSpan>();
        /// <summary>Effects playing on the object (the map runs and draws them with it).</summary>
        public List<MirEffect> Effects { get; } = new List<MirEffect>();

        /// <summary>Screen position of the top-left corner of the object's cell.</summary>
        public int DrawX, DrawY;
        public Point MovingOffSet => Point.Empty;
        public Point ShakeScreenOffset => Point.Empty;

        protected virtual Color PlaceholderColour => Color.SteelBlue;
        protected virtual Color NameColour => Color.White;
        /// <summary>The placeholder body, relative to the cell's top-left corner.</summary>
        protected virtual Rectangle Body => new Rectangle(8, MapControl.CellHeight - 60, 32, 60);

        private DXLabel NameLabel;

        public virtual void MoveTo(Point location, MirDirection direction)
        {
            CurrentLocation = location;
            Direction = direction;
        }

        public void ChangeHealth(int change)
        {
            int max = Stats[Stat.Health];
            CurrentHP = Math.Max(0, max > 0 ? Math.Min(max, CurrentHP + change) : CurrentHP + change);
            if (Race != ObjectType.Player) Dead = CurrentHP == 0;
        }

        public Rectangle DisplayBody
        {
            get
            {
                Rectangle body = Body;
                body.Offset(DrawX, DrawY);
                return body;
            }
        }

        public virtual bool MouseOver(Point p) => Visible && DisplayBody.Contains(p);

        /// <summary>Draws the object's own art in place of the placeholder; false = none drawn.</summary>
        protected virtual bool DrawBody() => false;

        public virtual void Draw()
        {
            Rectangle body = DisplayBody;
            if (!DrawBody())
            {
                Color colour = Dead ? Color.FromArgb(90, 90, 90) : PlaceholderColour;
                RenderingPipelineManager.FillRectangle(body, Color.FromArgb(MouseObject == this ? 200 : 140, colour));
                foreach (Rectangle edge in new[] { new Rectangle(body.X, body.Y, body.Width, 1), new Rectangle(body.X, body.Bottom - 1, body.Width, 1), new Rectangle(body.X, body.Y, 1, body.Height), new Rectangle(body.Right - 1, body.Y, 1, body.Height) })
                    RenderingPipelineManager.FillRectangle(edge, TargetObject == this ? Color.Yellow : Color.FromArgb(220, colour));
            }

            NameLabel ??= new DXLabel { IsControl = false };
            NameLabel.Text = Name;
            NameLabel.ForeColour = NameColour;
            NameLabel.Location = new Point(body.X + (body.Width - NameLabel.Size.Width) / 2, body.Y - NameLabel.Size.Height - 2);
            NameLabel.Draw();
        }

        public void Dispose()
        {
            NameLabel?.Dispose();
            if (TargetObject == this) TargetObject = null;
            if (MouseObject == this) MouseObject = null;
            if (MagicObject == this) MagicObject = null;
        }
    }

    public class PlayerObject : MapObject
    {
        public override ObjectType Race => ObjectType.Player;
        public MirClass Class { get; set; }
        public MirGender Gender { get; set; }
        public HorseType Horse { get; set; }
        public string Title { get; set; }
        public string GuildRank { get; set; }
        /// <summary>A player shown as a monster (the boss bar treats it as a boss).</summary>
        public bool IsMonster { get; set; }

        /// <summary>The look the server sends (CosmeticClient): weapon, costume and helmet shapes (-1 = none) and the armour effect wings show through.</summary>
        public int LibraryWeaponShape { get; set; } = -1;
        public int CostumeShape { get; set; } = -1;
        public int HelmetShape { get; set; } = -1;
        public ExteriorEffect ArmourEffect { get; set; }
        /// <summary>No body, weapon or helmet art ships, so the look those libraries would draw is named under the placeholder.</summary>
        public string Look { get; private set; }
        private DXLabel LookLabel;

        public void UpdateLibraries()
        {
            List<string> parts = new List<string>();
            if (LibraryWeaponShape >= 0) parts.Add($"Weapon {LibraryWeaponShape}");
            if (CostumeShape >= 0) parts.Add($"Costume {CostumeShape}");
            if (HelmetShape >= 0) parts.Add($"Helmet {HelmetShape}");
            if (ArmourEffect != ExteriorEffect.None) parts.Add(ArmourEffect.ToString());
            Look = string.Join(" · ", parts);
        }

        public override void Draw()
        {
            base.Draw();
            if (string.IsNullOrEmpty(Look)) return;
            LookLabel ??= new DXLabel { IsControl = false, ForeColour = Color.Plum };
            LookLabel.Text = Look;
            Rectangle body = DisplayBody;
            LookLabel.Location = new Point(body.X + (body.Width - LookLabel.Size.Width) / 2, body.Bottom + 2);
            LookLabel.Draw();
        }

        protected PlayerObject()
        {
        }

        public PlayerObject(S.ObjectPlayer p)
        {
            ObjectID = p.ObjectID;
            Name = p.Name;
            Class = p.Class;
            Gender = p.Gender;
            Level = p.Level;
            CurrentLocation = p.Location;
            Direction = p.Direction;
        }
    }

    /// <summary>The player this client controls.</summary>
    public sealed class UserObject : PlayerObject
    {
        public sealed class Currency
        {
            public long Amount { get; set; }
        }

        public int CurrentMP { get; set; }
        public long Experience { get; set; }
        public Currency Gold { get; } = new Currency();
        public Currency GameGold { get; } = new Currency();
        /// <summary>Seconds of auto-hunt time left.</summary>
        public long AutoTime { get; set; }
        /// <summary>The spells the user knows, by spell.</summary>
        public Dictionary<MagicType, ClientUserMagic> Magics { get; } = new Dictionary<MagicType, ClientUserMagic>();
        public DateTime NextActionTime { get; set; }
        public DateTime MoveTime { get; set; }
        public DateTime NextRunTime { get; set; }
        public DateTime CombatTime { get; set; }
        public bool InSafeZone { get; set; } = true;

        /// <summary>Worn items and the bag, by weight against Stat.WearWeight and Stat.BagWeight.</summary>
        public int BagWeight => GameScene.Game?.Inventory.Sum(x => x?.Weight ?? 0) ?? 0;
        public int WearWeight => GameScene.Game?.Equipment.Sum(x => x?.Weight ?? 0) ?? 0;

        protected override Color PlaceholderColour => Color.Goldenrod;

        public UserObject(S.StartInformation info)
        {
            ObjectID = info.ObjectID;
            Name = info.Name;
            Class = info.Class;
            Gender = info.Gender;
            Level = info.Level;
            Experience = info.Experience;
            CurrentLocation = info.Location;
            Direction = info.Direction;
            CurrentHP = info.CurrentHP;
            CurrentMP = info.CurrentMP;
            Stats = info.Stats ?? new Stats();
            Gold.Amount = info.Gold;
            GameGold.Amount = info.GameGold;
            AutoTime = (long)info.AutoTime.TotalSeconds;
        }

        /// <summary>
        /// Does what the action asks if the map allows it: a move (Extra[0] = cells, 1 walks, 2
        /// runs) goes to the server at once and shows locally; the server's UserLocation answer
        /// confirms or corrects it. An attack (Attack1) strikes the cell next to the user in its direction.
        /// </summary>
        public void AttemptAction(ObjectAction action)
        {
            if (CEnvir.Now < NextActionTime || Dead || GameScene.Game?.Observer == true) return;
            if (action.Action == MirAction.Attack1)
            {
                // A blow at whatever stands next to the user that way; the server applies the damage.
                Direction = action.Direction;
                CEnvir.Enqueue(new C.Attack { Direction = action.Direction });
                NextActionTime = CEnvir.Now.AddMilliseconds(800);
                return;
            }
            if (action.Action != MirAction.Moving) return;

            int steps = action.Extra.Length > 0 && action.Extra[0] is int count ? count : 1;
            Direction = action.Direction;
            if (!GameScene.Game.MapControl.CanMove(action.Direction, steps, true)) return;

            if (steps > 1) CEnvir.Enqueue(new C.Run { Direction = action.Direction });
            else CEnvir.Enqueue(new C.Walk { Direction = action.Direction });
            CurrentLocation = Functions.Move(CurrentLocation, action.Direction, steps);
            MoveTime = NextActionTime = CEnvir.Now.AddMilliseconds(steps > 1 ? 600 : 500);
        }
    }

    public sealed class MonsterObject : MapObject
    {
        public override ObjectType Race => ObjectType.Monster;
        public MonsterInfo MonsterInfo { get; }
        public string PetOwner { get; set; }
        public MonsterImage Image => MonsterInfo?.Image ?? default;
        /// <summary>No monster animations ship: a monster always stands (no frames, no body art).</summary>
        public MirAction CurrentAction { get; set; } = MirAction.Standing;
        public Frame CurrentFrame { get; set; }
        public DateTime FrameStart { get; set; }
        public MirLibrary BodyLibrary { get; set; }
        public int GrowthLevel { get; set; }

        protected override Color PlaceholderColour => MonsterInfo?.IsBoss == true ? Color.DarkRed : Color.IndianRed;
        protected override Color NameColour => Color.FromArgb(255, 220, 200);

        public MonsterObject(S.ObjectMonster p)
        {
            ObjectID = p.ObjectID;
            MonsterInfo = Globals.MonsterInfoList.Binding.FirstOrDefault(x => x.Index == p.MonsterIndex);
            Name = MonsterInfo?.MonsterName ?? $"Monster {p.MonsterIndex}";
            Level = MonsterInfo?.Level ?? 0;
            Stats = MonsterInfo?.Stats ?? new Stats();
            CurrentLocation = p.Location;
            Direction = p.Direction;
            CurrentHP = p.CurrentHP;
            Dead = p.Dead;
        }
    }

    public sealed class NPCObject : MapObject
    {
        public override ObjectType Race => ObjectType.NPC;
        public NPCInfo NPCInfo { get; }

        protected override Color PlaceholderColour => Color.SeaGreen;
        protected override Color NameColour => Color.LightGreen;

        /// <summary>
        /// The body: its library (no NPC image archive is named or ships, so none until a visual
        /// sets one), its shape (NPCInfo.Image), images per shape and animations. The HD visuals
        /// swap these in Apply and draw, pick and shade the bodies they know themselves.
        /// </summary>
        public MirLibrary BodyLibrary { get; set; }
        public int BodyShape { get; set; }
        public int BodyOffSet { get; set; } = 100;
        public Dictionary<MirAnimation, Frame> Frames { get; set; }
        /// <summary>The castle the NPC serves; no castles exist here.</summary>
        public object Castle => null;
        public Color DrawColour => Color.White;

        /// <summary>The body image shown now: the shape's block of images plus the standing animation's frame.</summary>
        public int BodyFrame
        {
            get
            {
                int frame = 0;
                if (Frames != null && Frames.TryGetValue(MirAnimation.Standing, out Frame standing) && standing.FrameCount > 0)
                    frame = standing.StartIndex + (int)(CEnvir.Now.Ticks / Math.Max(1, standing.Duration.Ticks) % standing.FrameCount);
                return BodyShape * BodyOffSet + frame;
            }
        }

        public NPCObject(S.ObjectNPC p)
        {
            ObjectID = p.ObjectID;
            NPCInfo = Globals.NPCInfoList.Binding.FirstOrDefault(x => x.Index == p.NPCIndex);
            Name = GameText.NPCName(NPCInfo?.NPCName ?? $"NPC {p.NPCIndex}");
            CurrentLocation = p.Location;
            Direction = p.Direction;

            BodyShape = NPCInfo?.Image ?? 0;
            Frames = new Dictionary<MirAnimation, Frame> { [MirAnimation.Standing] = new Frame(0, 4, 0, TimeSpan.FromMilliseconds(500)) };
            CarniceroHDVisual.Apply(this);
            JunkyardHDVisual.Apply(this);
            UtileroEliteVisual.Apply(this);
        }

        protected override bool DrawBody()
        {
            if (!JunkyardHDVisual.TryDrawShadow(this, 0.5F)) UtileroEliteVisual.TryDrawShadow(this, 0.5F);
            return JunkyardHDVisual.TryDraw(this) || UtileroEliteVisual.TryDraw(this) || PocionesHDVisual.TryDraw(this) || SastreHDVisual.TryDraw(this);
        }

        public override bool MouseOver(Point p)
        {
            if (Visible && (JunkyardHDVisual.TryMouseOver(this, p, out bool hit) || UtileroEliteVisual.TryMouseOver(this, p, out hit) ||
                PocionesHDVisual.TryMouseOver(this, p, out hit) || SastreHDVisual.TryMouseOver(this, p, out hit))) return hit;
            return base.MouseOver(p);
        }
    }

    public sealed class ItemObject : MapObject
    {
        public override ObjectType Race => ObjectType.Item;
        public ClientUserItem Item { get; }

        protected override Color PlaceholderColour => Color.Khaki;
        protected override Color NameColour => Color.Khaki;
        protected override Rectangle Body => new Rectangle(14, 8, (int)(20 * UserModels.AlchemyGroundAppearance.ScaleFor(Item?.Info)), (int)(16 * UserModels.AlchemyGroundAppearance.ScaleFor(Item?.Info)));

        public ItemObject(S.ObjectItem p)
        {
            ObjectID = p.ObjectID;
            Item = p.Item;
            Name = p.Item?.Count > 1 ? $"{p.Item.Info?.ItemName} ({p.Item.Count})" : p.Item?.Info?.ItemName;
            CurrentLocation = p.Location;
        }
    }

    /// <summary>What an object is asked to do: the action, its direction, the cell it ends on and action-specific values.</summary>
    public sealed class ObjectAction
    {
        public MirAction Action { get; }
        public MirDirection Direction { get; }
        public Point Location { get; }
        public object[] Extra { get; }

        public ObjectAction(MirAction action, MirDirection direction, Point location, params object[] extra)
        {
            Action = action;
            Direction = direction;
            Location = location;
            Extra = extra ?? Array.Empty<object>();
        }
    }
}
