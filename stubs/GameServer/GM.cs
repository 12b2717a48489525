// Part of the game server stand-in: the GM panel and the demon lord's effects.
// An admin's GMPanelRequest is answered with GMPanelData: a page of the characters (search, online
// or all), the selected one, and the stand-in's own figures (players, logged-in accounts, memory,
// uptime, the world's light). A request with an Operation of GMCommandCatalog is first applied to
// this world (levels, GameGold, bans, items, monsters, weather, light, access…) and its result comes
// back as ActionMessage/ActionSucceeded. Non-admins are refused. ObserverRequest lets an admin watch
// an online player (a StartGame of that player with Observer set); C.Logout leaves it.
// The demon lord casts on a timer while a player is near: each cast is
// the next of the demon-lord effects (S.ObjectEffect on the boss, S.MapEffect at the player's cell).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using Library;
using Library.Network;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        /// <summary>The monster (MonsterInfo index) that casts the demon-lord effects, in cells, every milliseconds.</summary>
        public int DemonLordMonster { get; set; } = 2;
        public int DemonLordRange { get; set; } = 12;
        public int DemonLordCastMilliseconds { get; set; } = 3000;
    }

    internal sealed partial class Character
    {
        [System.Text.Json.Serialization.JsonIgnore] public DateTime ChatBanExpiry, GlobalBanExpiry;
        [System.Text.Json.Serialization.JsonIgnore] public bool GameMaster, Superman, Invisible;
        [System.Text.Json.Serialization.JsonIgnore] public int Aura, PKPoints, Discipline, Fame;
        [System.Text.Json.Serialization.JsonIgnore] public string Guild, Caption;
        [System.Text.Json.Serialization.JsonIgnore] public HorseType Horse;
    }

    /// <summary>What the GM panel changes on an account.</summary>
    internal sealed class AccountState
    {
        public DateTime BanExpiry;
        public string BanReason;
        public bool Activated = true;
    }

    internal sealed partial class Connection
    {
        private static readonly string[] Weathers = { "Clear", "Rain", "Storm", "Snow", "Fog", "BloodRain", "Meteor", "SandStorm", "Cyclone", "Tornado" };
        private static readonly Dictionary<AccountSettings, AccountState> Accounts = new Dictionary<AccountSettings, AccountState>();
        private static readonly Dictionary<int, string> MapWeathers = new Dictionary<int, string>();
        private static readonly List<string> Activity = new List<string>();
        private static readonly HashSet<string> Conquests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> CastleOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Connection> Observers = new List<Connection>();
        private static bool AllowLogin = true, AllowNewAccount = true;
        /// <summary>The world's light as a fixed minute of the day (TIME, DAY 1/2); null follows the clock.</summary>
        private static int? LightMinute;
        private static Timer WorldTimer;
        private static readonly Random CellRandom = new Random();
        private static int _ticks, _demonCast;

        /// <summary>Who this connection watches, and its own character meanwhile.</summary>
        private PlayerObject _observing;
        private Character _observerOwn;

        private static AccountState State(AccountSettings account)
        {
            if (!Accounts.TryGetValue(account, out AccountState state)) Accounts[account] = state = new AccountState();
            return state;
        }

        private static PlayerObject Online(Character character) => Program.Objects.OfType<PlayerObject>().FirstOrDefault(x => x.Character == character);

        private static Character FindCharacter(string name) =>
            Program.Settings.Accounts.SelectMany(x => x.Characters).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        private static AccountSettings AccountOf(Character character) => Program.Settings.Accounts.First(x => x.Characters.Contains(character));

        /// <summary>Login's extra refusals: a suspended account, or logins closed (admins still enter).</summary>
        private static string GMLoginRefusal(AccountSettings account)
        {
            if (account == null) return null;
            AccountState state = State(account);
            if (state.BanExpiry > DateTime.Now) return $"Cuenta suspendida hasta {state.BanExpiry:g}: {state.BanReason}";
            if (!state.Activated) return "La cuenta no está activada.";
            return AllowLogin || account.Admin ? null : "El inicio de sesión está cerrado.";
        }

        private bool ChatBanned()
        {
            if (_player.Character.ChatBanExpiry <= DateTime.Now) return false;
            Send(new S.Chat { Text = $"Tu chat está silenciado hasta {_player.Character.ChatBanExpiry:g}.", Type = MessageType.System });
            return true;
        }

        private void SendWeather()
        {
            if (_player != null && MapWeathers.TryGetValue(_player.Map, out string weather)) Send(new S.MapWeather { Weather = weather });
        }

        /// <summary>To the players on the map and whoever observes one of them.</summary>
        private static void SendToMap(int map, Packet packet)
        {
            foreach (PlayerObject player in Program.Players(map)) player.Connection.Send(packet);
            foreach (Connection observer in Observers.Where(x => x._observing.Map == map)) observer.Send(packet);
        }

        #region Panel

        private void GMPanel(C.GMPanelRequest p)
        {
            Stopwatch timer = Stopwatch.StartNew();
            if (!_account.Admin)
            {
                Program.Log($"#{_id} {Who} GM panel refused: not an admin");
                Send(new S.GMPanelData { Sequence = p.Sequence, ActionMessage = "Sin permisos de administrador.", ActionSucceeded = false });
                return;
            }

            S.GMPanelData data = new S.GMPanelData { Sequence = p.Sequence };
            if (!string.IsNullOrEmpty(p.Operation))
            {
                List<string> args = p.Arguments ?? new List<string>();
                string error = GMCommandCatalog.Validate(p.Operation, args);
                bool ok = error == null;
                string message = error ?? Operation(p.Operation, args.ToArray(), out ok);
                data.ActionMessage = message;
                data.ActionSucceeded = ok;
                Activity.Insert(0, $"{DateTime.Now:HH:mm:ss} {Who}: {p.Operation} {string.Join(" ", args)} → {(ok ? "OK" : "ERROR")} · {message}");
                if (Activity.Count > 50) Activity.RemoveAt(50);
                Program.Log($"#{_id} {Who} GM {p.Operation} [{string.Join("|", args)}]: {(ok ? "ok" : "refused")}, {message}");
            }

            string search = p.Search?.Trim() ?? string.Empty;
            List<Character> found = Program.Settings.Accounts.SelectMany(x => x.Characters)
                .Where(x => p.IncludeOffline || Online(x) != null)
                .Where(x => search.Length == 0 || new[] { x.Name, AccountOf(x).Account, MapName(Online(x)?.Map ?? x.Map), IPAddress(Online(x)) }.Any(v => v?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(x => Online(x) == null).ThenBy(x => x.Name).ToList();
            int page = Math.Max(0, Math.Min(p.Page, (found.Count - 1) / 10));
            data.Search = p.Search ?? string.Empty;
            data.IncludeOffline = p.IncludeOffline;
            data.Page = page;
            data.TotalPlayers = found.Count;
            data.Players = found.Skip(page * 10).Take(10).Select(Info).ToList();
            Character selected = string.IsNullOrEmpty(p.SelectedName) ? null : FindCharacter(p.SelectedName);
            if (selected != null) data.Selection.Add(Info(selected));

            Character own = _player?.Character ?? _observerOwn;
            data.OnlineCount = Program.Objects.OfType<PlayerObject>().Count();
            data.ConnectionCount = Program.LoggedIn.Count;
            data.ObserverCount = Observers.Count;
            data.MemoryBytes = GC.GetTotalMemory(false);
            data.Uptime = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
            data.TimeOfDayLabel = LightLabel();
            data.AllowLogin = AllowLogin;
            data.AllowNewAccount = AllowNewAccount;
            data.AutoActivateAccounts = true;
            data.OwnGameMaster = own?.GameMaster == true;
            data.OwnSuperman = own?.Superman == true;
            data.OwnObserver = own?.Invisible == true;
            data.CurrentAura = own?.Aura ?? 0;
            data.Activity = Activity.ToList();
            // Nothing is saved and no traffic is counted here: the delay is this answer's own time.
            data.ConnectionDelay = timer.ElapsedMilliseconds;
            Send(data);
        }

        private static string MapName(int map) => Globals.MapInfoList.Binding.FirstOrDefault(x => x.Index == map)?.Description ?? "Mapa " + map;

        private static string IPAddress(PlayerObject player)
        {
            try { return (player?.Connection._client.Client?.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString(); }
            catch (ObjectDisposedException) { return null; }
        }

        /// <summary>Takes the player out of the world now and closes their connection.</summary>
        private static void Kick(PlayerObject player)
        {
            player.Connection.LeaveGame();
            player.Connection._client.Close();
        }

        private static string LightLabel()
        {
            int minute = LightMinute ?? DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            return $"{WorldLightClock.Format(minute)} · {WorldLightClock.StageName(WorldLightClock.Evaluate(minute).Item1)} ({(LightMinute == null ? "automático" : "fija")})";
        }

        private static S.GMOnlinePlayerInfo Info(Character c)
        {
            PlayerObject player = Online(c);
            AccountSettings account = AccountOf(c);
            AccountState state = State(account);
            Stats stats = c.Stats();
            return new S.GMOnlinePlayerInfo
            {
                Name = c.Name, Account = account.Account, Online = player != null, Level = c.Level, Class = c.Class, Guild = c.Guild,
                MapIndex = player?.Map ?? c.Map, MapName = MapName(player?.Map ?? c.Map), Location = player?.Location ?? new Point(c.X, c.Y),
                Health = c.HP < 0 ? stats[Stat.Health] : c.HP, Mana = c.MP < 0 ? stats[Stat.Mana] : c.MP, Gold = c.Gold, GameGold = c.GameGold,
                IPAddress = IPAddress(player), Activated = state.Activated, Admin = account.Admin, LastLogin = c.LastLogin,
                Banned = state.BanExpiry > DateTime.Now, BanExpiry = state.BanExpiry, BanReason = state.BanReason,
                ChatBanExpiry = c.ChatBanExpiry, GlobalBanExpiry = c.GlobalBanExpiry,
                GameMaster = c.GameMaster, Superman = c.Superman, Observer = c.Invisible,
            };
        }

        #endregion

        #region Operations

        /// <summary>Applies one catalog operation (already validated); returns what happened.</summary>
        private string Operation(string command, string[] args, out bool ok)
        {
            ok = true;
            Character target = args.Length > 0 ? FindCharacter(args[0]) : null;
            PlayerObject online = target == null ? null : Online(target);
            string Fail(string text, out bool result)
            {
                result = false;
                return text;
            }
            bool NeedsPlayer(string op) => op is "GOTO" or "RECALL" or "MOVE" or "MONSTER" or "CLEARMAP" or "TAKECASTLE" or "GAMEMASTER" or "SUPERMAN" or "OBSERVER" or "AURA" or "SETWEATHER";
            bool NeedsTarget(string op) => GMCommandCatalog.Find(op).Syntax.StartsWith("jugador", StringComparison.Ordinal);

            if (NeedsPlayer(command) && _player == null) return Fail("Sal de Observer para usar esta operación.", out ok);
            if (NeedsTarget(command) && target == null) return Fail($"No existe el personaje {args[0]}.", out ok);
            Character self = _player?.Character;

            switch (command)
            {
                case "GOTO":
                    if (online == null) return Fail(target.Name + " no está conectado.", out ok);
                    if (online.Map != _player.Map) return Fail(target.Name + " está en otro mapa.", out ok);
                    Place(_player, online.Location);
                    return $"Estás junto a {target.Name} en {_player.Location.X}, {_player.Location.Y}.";
                case "RECALL":
                    if (online == null) return Fail(target.Name + " no está conectado.", out ok);
                    if (online.Map != _player.Map) return Fail(target.Name + " está en otro mapa.", out ok);
                    Place(online, _player.Location);
                    return $"{target.Name} está ahora junto a ti.";
                case "HEAL":
                {
                    Stats stats = target.Stats();
                    int health = stats[Stat.Health] - Math.Max(0, target.HP), mana = stats[Stat.Mana] - Math.Max(0, target.MP);
                    target.HP = stats[Stat.Health];
                    target.MP = stats[Stat.Mana];
                    if (online != null && health != 0) Program.Broadcast(online, new S.HealthChanged { ObjectID = online.ObjectID, Change = health }, true);
                    if (online != null && mana != 0) online.Connection.Send(new S.ManaChanged { ObjectID = online.ObjectID, Change = mana });
                    return $"{target.Name}: {target.HP} HP, {target.MP} MP.";
                }
                case "MESSAGE":
                    if (online == null) return Fail(target.Name + " no está conectado.", out ok);
                    online.Connection.Send(new S.Chat { Text = "[GM] " + args[1], Type = MessageType.GameMaster });
                    return "Aviso enviado a " + target.Name + ".";
                case "LEVEL":
                    target.Level = int.Parse(args[1]);
                    if (online != null)
                    {
                        Program.Broadcast(online, online.Appear());
                        online.Connection.Send(new S.Chat { Text = $"Un GM ha fijado tu nivel en {target.Level}.", Type = MessageType.System });
                        online.Connection.Send(new S.LevelChanged { Level = target.Level });
                        online.Connection.PresenceChanged();
                        online.Connection.SendStats();
                    }
                    return $"{target.Name} tiene ahora nivel {target.Level}.";
                case "CLASS":
                    if (online != null) return Fail(target.Name + " debe estar desconectado.", out ok);
                    target.Class = (MirClass)Enum.Parse(typeof(MirClass), args[1], true);
                    return $"{target.Name} es ahora {target.Class}.";
                case "GIVESKILLS":
                    return Fail("Este servidor no tiene habilidades que enseñar.", out ok);
                case "REMOVEPKPOINTS":
                    target.PKPoints = 0;
                    return target.Name + " no tiene puntos PK.";
                case "RESETDISCIPLINE":
                    target.Discipline = 0;
                    return "Disciplina de " + target.Name + " reiniciada.";
                case "PROMOTEFAME":
                    target.Fame++;
                    return $"{target.Name} tiene fama {target.Fame}.";
                case "REMOVECAPTION":
                    target.Caption = null;
                    return "Título de " + target.Name + " retirado.";
                case "GIVEHORSE":
                    target.Horse = (HorseType)Enum.Parse(typeof(HorseType), args[1], true);
                    return $"{target.Name} monta ahora {target.Horse}.";
                case "GIVEGAMEGOLD":
                case "TAKEGAMEGOLD":
                {
                    int amount = int.Parse(args[1]) * (command == "TAKEGAMEGOLD" ? -1 : 1);
                    if (target.GameGold + (long)amount < 0) return Fail($"{target.Name} solo tiene {target.GameGold} GameGold.", out ok);
                    if (target.GameGold + (long)amount > int.MaxValue) return Fail("El saldo superaría el máximo.", out ok);
                    target.GameGold += amount;
                    online?.Connection.Send(new S.GameGoldChanged { GameGold = target.GameGold });
                    return $"{target.Name} tiene {target.GameGold:N0} GameGold.";
                }
                case "KICK":
                    if (online == null) return Fail(target.Name + " no está conectado.", out ok);
                    Kick(online);
                    return target.Name + " ha sido expulsado.";
                case "BAN":
                {
                    AccountState state = State(AccountOf(target));
                    state.BanExpiry = DateTime.Now.AddMinutes(int.Parse(args[1]));
                    state.BanReason = args[2];
                    if (online != null) Kick(online);
                    return $"Cuenta {AccountOf(target).Account} suspendida hasta {state.BanExpiry:g}.";
                }
                case "UNBAN":
                    State(AccountOf(target)).BanExpiry = DateTime.MinValue;
                    return $"Cuenta {AccountOf(target).Account} sin suspensión.";
                case "CHATBAN":
                    target.ChatBanExpiry = DateTime.Now.AddMinutes(int.Parse(args[1]));
                    return $"Chat de {target.Name} silenciado hasta {target.ChatBanExpiry:g}.";
                case "UNCHATBAN":
                    target.ChatBanExpiry = DateTime.MinValue;
                    return "Chat de " + target.Name + " restaurado.";
                case "GLOBALBAN":
                    target.GlobalBanExpiry = DateTime.Now.AddMinutes(int.Parse(args[1]));
                    return $"Chat global de {target.Name} silenciado hasta {target.GlobalBanExpiry:g}.";
                case "UNGLOBALBAN":
                    target.GlobalBanExpiry = DateTime.MinValue;
                    return "Chat global de " + target.Name + " restaurado.";
                case "ACTIVATE":
                    State(AccountOf(target)).Activated = true;
                    return $"Cuenta {AccountOf(target).Account} activada.";
                case "MAKE":
                    return Make(args[0], int.Parse(args[1]), args[2], out ok);
                case "MONSTER":
                {
                    MonsterInfo info = Globals.MonsterInfoList.Binding.FirstOrDefault(x => string.Equals(x.MonsterName, args[0], StringComparison.OrdinalIgnoreCase));
                    if (info == null) return Fail("No existe el monstruo " + args[0] + ".", out ok);
                    int count = int.Parse(args[1]), spawned = 0;
                    for (; spawned < count; spawned++)
                    {
                        Point? cell = FreeCell(_player.Map, Functions.Move(_player.Location, _player.Direction, 2));
                        if (cell == null) break;
                        MonsterObject monster = new MonsterObject { ObjectID = Program.NextObjectID(), Info = info, HP = info.Stats[Stat.Health], Map = _player.Map, Location = cell.Value };
                        Program.Objects.Add(monster);
                        SendToMap(monster.Map, monster.Appear());
                    }
                    return spawned > 0 ? $"{spawned} × {info.MonsterName} invocados." : Fail("No hay sitio libre cerca.", out ok);
                }
                case "MOVE":
                {
                    MapInfo map = Globals.MapInfoList.Binding.FirstOrDefault(x => string.Equals(x.FileName, args[0], StringComparison.OrdinalIgnoreCase));
                    if (map == null) return Fail("No existe el mapa " + args[0] + ".", out ok);
                    Point wanted = args.Length == 3 ? new Point(int.Parse(args[1]), int.Parse(args[2]))
                        : new Point(CellRandom.Next(Program.Settings.MapWidth), CellRandom.Next(Program.Settings.MapHeight));
                    if (wanted.X >= Program.Settings.MapWidth || wanted.Y >= Program.Settings.MapHeight) return Fail("Coordenadas fuera del mapa.", out ok);
                    if (map.Index == _player.Map)
                    {
                        Place(_player, wanted);
                        return $"En {map.Description} ({_player.Location.X}, {_player.Location.Y}).";
                    }
                    // Another map: the character re-enters the game there.
                    Character character = _player.Character;
                    LeaveGame();
                    character.Map = map.Index;
                    character.X = wanted.X;
                    character.Y = wanted.Y;
                    StartGame(new C.StartGame { CharacterIndex = character.Index });
                    return $"En {map.Description} ({wanted.X}, {wanted.Y}).";
                }
                case "SETWEATHER":
                {
                    string weather = Weathers.FirstOrDefault(x => string.Equals(x, args[0], StringComparison.OrdinalIgnoreCase));
                    if (weather == null) return Fail("Clima desconocido: " + string.Join(", ", Weathers), out ok);
                    MapWeathers[_player.Map] = weather;
                    SendToMap(_player.Map, new S.MapWeather { Weather = weather });
                    return $"Clima de {MapName(_player.Map)}: {weather}.";
                }
                case "DAY":
                    LightMinute = args[0] == "1" ? 12 * 60 : args[0] == "2" ? 23 * 60 : (int?)null;
                    return "Iluminación: " + LightLabel();
                case "TIME":
                    WorldLightClock.TryParse(args[0], out int minute);
                    LightMinute = minute;
                    return "Iluminación: " + LightLabel();
                case "CLEARMAP":
                {
                    List<MapObject> removed = Program.Objects.Where(x => x.Map == _player.Map && (x is MonsterObject || x is ItemObject)).ToList();
                    foreach (MapObject ob in removed)
                    {
                        Program.Objects.Remove(ob);
                        SendToMap(ob.Map, new S.ObjectRemove { ObjectID = ob.ObjectID });
                    }
                    return $"{removed.Count} monstruos y objetos retirados.";
                }
                case "STARTCONQUEST":
                    if (!Conquests.Add(args[0])) return Fail("La conquista de " + args[0] + " ya está en curso.", out ok);
                    Announce($"¡Comienza la conquista de {args[0]}!");
                    return "Conquista de " + args[0] + " iniciada.";
                case "ENDCONQUEST":
                    if (!Conquests.Remove(args[0])) return Fail("No hay conquista de " + args[0] + ".", out ok);
                    Announce($"La conquista de {args[0]} ha terminado.");
                    return "Conquista de " + args[0] + " finalizada.";
                case "TAKECASTLE":
                    CastleOwners[args[0]] = self.Name;
                    return $"{args[0]} pertenece ahora a {self.Name}.";
                case "CREATEGUILD":
                    if (!string.IsNullOrEmpty(target.Guild)) return Fail($"{target.Name} ya está en el gremio {target.Guild}.", out ok);
                    if (Program.Settings.Accounts.SelectMany(x => x.Characters).Any(x => string.Equals(x.Guild, args[1], StringComparison.OrdinalIgnoreCase)))
                        return Fail("El gremio " + args[1] + " ya existe.", out ok);
                    target.Guild = args[1];
                    return $"Gremio {args[1]} creado para {target.Name}.";
                case "ANNOUNCE":
                    Announce(args[0]);
                    return $"Anuncio enviado a {Program.Objects.OfType<PlayerObject>().Count()} jugadores.";
                case "GAMEMASTER":
                    self.GameMaster = !self.GameMaster;
                    return "Modo GM " + (self.GameMaster ? "activado." : "desactivado.");
                case "SUPERMAN":
                    self.Superman = !self.Superman;
                    return "Invulnerabilidad " + (self.Superman ? "activada." : "desactivada.");
                case "OBSERVER":
                    self.Invisible = !self.Invisible;
                    Program.Broadcast(_player, self.Invisible ? new S.ObjectRemove { ObjectID = _player.ObjectID } : _player.Appear());
                    return "Invisibilidad " + (self.Invisible ? "activada." : "desactivada.");
                case "AURA":
                    self.Aura = int.Parse(args[0]);
                    return self.Aura == 0 ? "Sin aura." : "Aura " + self.Aura + ".";
                case "GCOLLECT":
                {
                    long before = GC.GetTotalMemory(false);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return $"Memoria: {before / 1048576.0:0.0} MB → {GC.GetTotalMemory(true) / 1048576.0:0.0} MB.";
                }
                case "CLEARIPBLOCKS":
                    return "No hay bloqueos de IP.";
                case "REGISTRATION":
                    AllowNewAccount = args[0] == "1";
                    return "Registros " + (AllowNewAccount ? "abiertos." : "cerrados.");
                case "LOGINS":
                    AllowLogin = args[0] == "1";
                    return "Inicio de sesión " + (AllowLogin ? "abierto." : "cerrado (salvo administradores).");
                default:
                    return Fail("Operación no disponible en este servidor.", out ok);
            }
        }

        private static void Announce(string text)
        {
            foreach (PlayerObject player in Program.Objects.OfType<PlayerObject>().ToList())
                player.Connection.Send(new S.Chat { Text = "[Anuncio] " + text, Type = MessageType.GameMaster });
        }

        /// <summary>The free cell nearest to the wanted one (within 3 cells), or null.</summary>
        private static Point? FreeCell(int map, Point wanted)
        {
            for (int range = 0; range <= 3; range++)
                for (int y = wanted.Y - range; y <= wanted.Y + range; y++)
                    for (int x = wanted.X - range; x <= wanted.X + range; x++)
                    {
                        Point cell = new Point(x, y);
                        if (Functions.Distance(cell, wanted) != range || x < 0 || y < 0 || x >= Program.Settings.MapWidth || y >= Program.Settings.MapHeight) continue;
                        if (!Program.Objects.Any(o => o.Blocking && o.Map == map && o.Location == cell)) return cell;
                    }
            return null;
        }

        /// <summary>Puts a player on the free cell nearest to the location (same map).</summary>
        private static void Place(PlayerObject player, Point location)
        {
            Point? cell = FreeCell(player.Map, location);
            if (cell == null || cell == player.Location) return;
            player.Location = cell.Value;
            player.Connection.Send(new S.UserLocation { Direction = player.Direction, Location = player.Location });
            Program.Broadcast(player, new S.ObjectMove { ObjectID = player.ObjectID, Direction = player.Direction, Location = player.Location, Distance = 1 });
        }

        private string Make(string name, int count, string recipient, out bool ok)
        {
            ok = false;
            ItemInfo info = Globals.ItemInfoList.Binding.FirstOrDefault(x => string.Equals(x.ItemName, name, StringComparison.OrdinalIgnoreCase));
            Character character = FindCharacter(recipient);
            PlayerObject player = character == null ? null : Online(character);
            if (info == null) return "No existe el objeto " + name + ".";
            if (player == null) return recipient + " no está conectado.";

            int given = 0;
            ClientUserItem[] bag = character.Bag;
            while (given < count)
            {
                int free = Array.IndexOf(bag, null);
                if (free < 0) break;
                int stack = (int)Math.Min(count - given, Math.Max(1, info.StackSize));
                bag[free] = Program.Slotted(Program.NewItem(info.Index, stack), free);
                player.Connection.Send(new S.ItemAcquired { Item = bag[free] });
                given += stack;
            }
            ok = given > 0;
            return given == count ? $"{count} × {info.ItemName} entregados a {character.Name}." : ok ? $"Solo cabían {given} de {count} {info.ItemName}." : $"La bolsa de {character.Name} está llena.";
        }

        #endregion

        #region Observer

        private void Observe(string name)
        {
            Character character = FindCharacter(name);
            PlayerObject target = character == null ? null : Online(character);
            string refusal = !_account.Admin ? "Sin permisos de administrador." : target == null ? name + " no está conectado." : target == _player ? "No puedes observarte a ti mismo." : null;
            Program.Log($"#{_id} {Who} observes {name}: {refusal ?? "accepted"}");
            if (refusal != null)
            {
                Send(new S.Chat { Text = refusal, Type = MessageType.System });
                return;
            }

            _observerOwn = _player.Character;
            LeaveGame();
            _observing = target;
            Observers.Add(this);
            Stats stats = character.Stats();
            Send(new S.StartGame
            {
                StartInformation = new S.StartInformation
                {
                    Index = character.Index, ObjectID = target.ObjectID, Name = character.Name, Class = character.Class, Gender = character.Gender,
                    Level = character.Level, MapIndex = target.Map, Location = target.Location, Direction = target.Direction,
                    CurrentHP = character.HP, CurrentMP = character.MP, Stats = stats, InventorySize = character.Bag.Length,
                    Inventory = character.Bag.Where(x => x != null).ToList(), Equipment = character.Worn.Where(x => x != null).ToList(),
                    Gold = character.Gold, GameGold = character.GameGold, IsAdmin = true, Observer = true,
                }
            });
            foreach (MapObject ob in Program.Objects.Where(x => x.Map == target.Map && x != target)) Send(ob.Appear());
            if (MapWeathers.TryGetValue(target.Map, out string weather)) Send(new S.MapWeather { Weather = weather });
        }

        /// <summary>Back to the admin's own character.</summary>
        private void StopObserving()
        {
            Program.Log($"#{_id} {_observerOwn.Name} stops observing {_observing?.Character.Name}");
            Observers.Remove(this);
            _observing = null;
            Character own = _observerOwn;
            _observerOwn = null;
            StartGame(new C.StartGame { CharacterIndex = own.Index });
        }

        #endregion

        #region World timer

        public static void StartWorldTimer() => WorldTimer = new Timer(_ => { lock (Program.World) WorldTick(); }, null, 500, 500);

        /// <summary>Every half second: observers follow their player; every DemonLordCastMilliseconds the demon lord casts.</summary>
        private static void WorldTick()
        {
            foreach (Connection observer in Observers.ToList())
            {
                if (!observer._client.Connected) Observers.Remove(observer);
                else if (!Program.Objects.Contains(observer._observing)) observer.StopObserving();
                else observer.Send(new S.UserLocation { Location = observer._observing.Location, Direction = observer._observing.Direction });
            }

            if (++_ticks % Math.Max(1, Program.Settings.DemonLordCastMilliseconds / 500) != 0) return;
            foreach (MonsterObject boss in Program.Objects.OfType<MonsterObject>().Where(x => x.Info.Index == Program.Settings.DemonLordMonster && x.HP > 0).ToList())
            {
                PlayerObject near = Program.Players(boss.Map).Where(x => Functions.InRange(x.Location, boss.Location, Program.Settings.DemonLordRange))
                    .OrderBy(x => Functions.Distance(x.Location, boss.Location)).FirstOrDefault();
                if (near != null) DemonLordCast(boss, near);
            }
        }

        /// <summary>The next demon-lord effect in turn: on the boss, or on the player's cell.</summary>
        private static void DemonLordCast(MonsterObject boss, PlayerObject target)
        {
            Effect effect = (Effect)(_demonCast++ % (int)Effect.DemonBulgareFaults + 1);
            boss.Direction = Functions.DirectionFromPoint(boss.Location, target.Location);
            Packet packet = effect >= Effect.DemonBellicose
                ? new S.ObjectEffect { ObjectID = boss.ObjectID, Effect = effect }
                : new S.MapEffect { Effect = effect, Location = target.Location, Direction = boss.Direction };
            Program.Log($"{boss.Info.MonsterName} casts {effect} at {target.Character.Name}");
            SendToMap(boss.Map, packet);
        }

        #endregion
    }
}
