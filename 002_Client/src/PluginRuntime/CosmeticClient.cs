using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Client.Envir;
using Client.Models;
using Client.Scenes;
using Library;
using Library.Cosmetics;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;

namespace Client.PluginRuntime;

/// <summary>
/// Client-side appearance driver. Applies the weapon, costume, helmet and wing
/// appearance the server sends for a player, keeps the wardrobe list and the
/// last command error, and sends cosmetic commands to the server.
///
/// Wing shapes are shown through the player's armour effect; the armour effect
/// the player had before a wing was applied is remembered and restored when
/// the wing is cleared.
/// </summary>
public static class CosmeticClient
{
    /// <summary>
    /// Keyed by object id; an entry exists only while a wing is applied to that object.
    /// </summary>
    private static readonly Dictionary<uint, int> WingShapes = new();
    /// <summary>
    /// Holds the armour effect each player had before a wing replaced it, so clearing the wing can
    /// restore it.
    /// </summary>
    private static readonly Dictionary<uint, ExteriorEffect> BaseArmourEffects = new();
    private static readonly List<ClientCosmeticUnlock> WardrobeItems = new();

    public static IReadOnlyList<ClientCosmeticUnlock> Wardrobe => WardrobeItems;
    public static string LastError { get; private set; }

    /// <summary>
    /// Runs when the assembly loads, so handlers are registered before any packet can arrive.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterPackets()
    {
        PacketExtensionRegistry.Register<CConnection, CosmeticAppearance>(ProcessAppearance);
        PacketExtensionRegistry.Register<CConnection, CosmeticWardrobe>(ProcessWardrobe);
        PacketExtensionRegistry.Register<CConnection, CosmeticCommandResult>(ProcessResult);
    }

    /// <summary>Returns the wing shape applied to an object, or -1 when none is applied.</summary>
    public static int GetWingShape(uint objectId) => WingShapes.TryGetValue(objectId, out int shape) ? shape : -1;

    /// <summary>No wing (a negative shape) or a shape with an ExteriorEffect mapping can be rendered.</summary>
    public static bool CanRenderWingShape(int shape) => shape < 0 || LegacyWingCompatibility.TryGetExteriorEffect(shape, out _);

    public static void RequestState() => Send(new CosmeticCommand { Action = CosmeticCommandAction.RequestState });
    public static void Equip(CosmeticType type, int itemInfoIndex) => Send(new CosmeticCommand { Action = CosmeticCommandAction.Equip, Type = type, ItemInfoIndex = itemInfoIndex });
    public static void Clear(CosmeticType type) => Send(new CosmeticCommand { Action = CosmeticCommandAction.Clear, Type = type });
    public static void SetHidden(CosmeticType type, bool hidden) => Send(new CosmeticCommand { Action = CosmeticCommandAction.SetHidden, Type = type, Hidden = hidden });

    private static void Send(CosmeticCommand packet)
    {
        if (CEnvir.Connection == null || packet == null) return;
        CEnvir.Connection.Enqueue(packet);
    }

    private static void ProcessAppearance(CConnection connection, CosmeticAppearance packet)
    {
        if (packet == null || GameScene.Game?.MapControl == null) return;
        // Try the active player first, then observed players.
        PlayerObject player = MapObject.User?.ObjectID == packet.ObjectID
            ? MapObject.User
            : GameScene.Game.MapControl.Objects.FirstOrDefault(x => x.Race == ObjectType.Player && x.ObjectID == packet.ObjectID) as PlayerObject;
        if (player == null) return;
        player.LibraryWeaponShape = packet.Weapon;
        player.CostumeShape = packet.Costume;
        player.HelmetShape = packet.Helmet;
        ApplyWingAppearance(player, packet.Wings);
        // Libraries are rebuilt once after all four shapes are set.
        player.UpdateLibraries();
    }

    private static void ApplyWingAppearance(PlayerObject player, int wingShape)
    {
        uint id = player.ObjectID;
        int oldShape = GetWingShape(id);
        // If the current armour effect still equals the old wing's effect it is the wing, not the
        // base, so the saved base is kept; any other value means the armour changed underneath and
        // becomes the new base.
        if (LegacyWingCompatibility.TryGetExteriorEffect(oldShape, out ExteriorEffect oldEffect))
        {
            if (player.ArmourEffect != oldEffect || !BaseArmourEffects.ContainsKey(id)) BaseArmourEffects[id] = player.ArmourEffect;
        }
        else
        {
            // With no renderable wing applied, the current armour effect is itself the base.
            BaseArmourEffects[id] = player.ArmourEffect;
        }

        if (wingShape < 0)
        {
            WingShapes.Remove(id);
            // Restore the remembered base before forgetting it; without this the wing's effect
            // would stay on the armour.
            if (BaseArmourEffects.TryGetValue(id, out ExteriorEffect original)) player.ArmourEffect = original;
            BaseArmourEffects.Remove(id);
            return;
        }

        // The shape is recorded even when it has no effect mapping, and the base effect is then
        // shown instead.
        WingShapes[id] = wingShape;
        if (LegacyWingCompatibility.TryGetExteriorEffect(wingShape, out ExteriorEffect effect)) player.ArmourEffect = effect;
        else if (BaseArmourEffects.TryGetValue(id, out ExteriorEffect fallback)) player.ArmourEffect = fallback;
    }

    private static void ProcessWardrobe(CConnection connection, CosmeticWardrobe packet)
    {
        // Each packet replaces the whole wardrobe; a null list leaves it empty.
        WardrobeItems.Clear();
        if (packet?.Unlocks != null) WardrobeItems.AddRange(packet.Unlocks);
    }

    private static void ProcessResult(CConnection connection, CosmeticCommandResult packet)
    {
        // Cleared on success or a missing packet so an old error does not linger.
        LastError = packet?.Success == false ? packet.Message : null;
    }
}
