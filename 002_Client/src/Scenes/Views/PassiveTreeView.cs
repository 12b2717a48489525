/*
 * Declares two enums for passive tree views. One holds five visual states from Locked to
 * Allocated, and the other holds twenty-six icon identifiers from Skull to Sun.
 */
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    internal enum PassiveVisualState { Locked, NoPoints, Available, Pending, Allocated }
    internal enum PassiveIcon
    {
        Skull, Crown, Shield, Mana, Sword, Armour, Heart, Focus, Target, Feather, Regeneration,
        Dagger, Evasion, Ward, Flame, Bow, Barrier, Pack, Fortune, Learning, Leech, Pickup,
        Treasure, Balance, Elements, Sun
    }
}
