using System;
using System.Collections.Generic;
using System.Linq;
using Library.SystemModels;

namespace Library;

// One brewable. `Name` equals the brewed ItemInfo.ItemName. An `Advanced`
// recipe additionally needs its scroll (ScrollName names the ItemInfo).
public sealed record AlchemyRecipe( string Id, string Name, ItemEffect Effect, Stat Stat ) {
    public string? ScrollName { get; init; }
    /// <summary>
    /// Advanced is derived, so setting ScrollName is the only way to make a recipe need a scroll.
    /// </summary>
    public bool Advanced => ScrollName is not null;
    /// <summary>
    /// Unless overridden, a brew costs GoldPerElixir (10000); the advanced recipes set 100000.
    /// </summary>
    public long Gold { get; init; } = AlchemyRules.GoldPerElixir;
    /// <summary>
    /// This default of 10 Meadowleaf applies only when Materials is not set, and every recipe here
    /// sets its own.
    /// </summary>
    public IReadOnlyList<AlchemyMaterial> Materials { get; init; } = Array.AsReadOnly( new[] {
        new AlchemyMaterial( "Meadowleaf", AlchemyRules.HerbsPerElixir )
    } );
}

/// <summary>
/// Static recipe table plus lookups; each lookup returns null on null, missing or ambiguous input
/// rather than throwing.
/// </summary>
public static class AlchemyRules
{
    public const int HerbsPerElixir = 10;
    public const int MaximumBatch = 99;
    /// <summary>
    /// 225 * 30 = 6750 ms per brew.
    /// </summary>
    public const int BrewMilliseconds = 225 * 30;
    /// <summary>
    /// The three stat basics cost 3 Meadowleaf each, not HerbsPerElixir (10).
    /// </summary>
    public const int OriginalBasicHerbsPerElixir = 3;
    public const long GoldPerElixir = 10000;

    // The cost shared by the three stat basics (Destruction/Nature/Spirit).
    static IReadOnlyList<AlchemyMaterial> OriginalBasicMaterials { get; } = Array.AsReadOnly( new[] {
        new AlchemyMaterial( "Meadowleaf", OriginalBasicHerbsPerElixir ) // 3
    } );

    // The always-available recipes. Names match the brewed ItemInfo.ItemName.
    public static IReadOnlyList<AlchemyRecipe> Basics { get; } = Array.AsReadOnly( new[] {
        new AlchemyRecipe( Id: "destruction", Name: "Elixir Of Destruction", Effect: ItemEffect.Damage, Stat: Stat.MaxDC ) { Materials = OriginalBasicMaterials },
        new AlchemyRecipe( Id: "nature", Name: "Elixir Of Nature", Effect: (ItemEffect) 14, Stat: Stat.MaxMC ) { Materials = OriginalBasicMaterials },
        new AlchemyRecipe( Id: "spirit", Name: "Elixir Of Spirit", Effect: (ItemEffect) 15, Stat: Stat.MaxSC ) { Materials = OriginalBasicMaterials },
        new AlchemyRecipe( Id: "life", Name: "Elixir of Life", Effect: (ItemEffect) 12, Stat: Stat.Health ) { Materials = Array.AsReadOnly( new[] { new AlchemyMaterial( "Goldenbloom", 1 ), new AlchemyMaterial( "Violet Blossom", 2 ) } ) },
        new AlchemyRecipe( Id: "protection", Name: "Elixir of Protection", Effect: (ItemEffect) 106, Stat: Stat.MaxAC ) { Materials = Array.AsReadOnly( new[] { new AlchemyMaterial( "Goldenbloom", 2 ), new AlchemyMaterial( "Violet Blossom", 1 ) } ) },
        new AlchemyRecipe( Id: "warding", Name: "Elixir of Warding", Effect: (ItemEffect) 107, Stat: Stat.MaxMR ) { Materials = Array.AsReadOnly( new[] { new AlchemyMaterial( "Goldenbloom", 2 ), new AlchemyMaterial( "Violet Blossom", 1 ) } ) }
    } );

    // Advanced recipes — each needs a "Recipe: <name>" scroll.
    public static AlchemyRecipe Experience { get; } = new AlchemyRecipe(
        Id: "experience",
        Name: "Elixir of Experience",
        Effect: (ItemEffect) 104,
        Stat: Stat.ExperienceRate
    ) {
        ScrollName = "Recipe: Elixir of Experience",
        Gold = 100000,
        Materials = Array.AsReadOnly( new[] {
            new AlchemyMaterial( "Spirit Mushroom", 1 ),
            new AlchemyMaterial( "Emberflower", 8 ),
            new AlchemyMaterial( "Shadowfern", 4 )
        } )
    };

    public static AlchemyRecipe Fortune { get; } = new AlchemyRecipe(
        Id: "fortune",
        Name: "Elixir of Fortune",
        Effect: (ItemEffect) 108,
        Stat: Stat.DropRate
    ) {
        ScrollName = "Recipe: Elixir of Fortune",
        Gold = 100000,
        Materials = Array.AsReadOnly( new[] {
            new AlchemyMaterial( "Starbloom", 1 ),
            new AlchemyMaterial( "Violet Blossom", 8 ),
            new AlchemyMaterial( "Crimson Bloom", 4 )
        } )
    };

    /// <summary>
    /// Basics come first, then Experience and Fortune, so Find returns the first match in that
    /// order.
    /// </summary>
    public static IReadOnlyList<AlchemyRecipe> All { get; } = Array.AsReadOnly(
        Basics.Concat( new[] { Experience, Fortune } ).ToArray() );

    /// <summary>
    /// Ordinal, case-sensitive Id match; an unknown id gives null.
    /// </summary>
    public static AlchemyRecipe? Find( string id ) => All.FirstOrDefault( r => r.Id == id );

    // A recipe is brewable by a player iff it is Basic, or its scroll is learned.
    public static bool IsKnown( AlchemyRecipe? recipe, IEnumerable<string>? learned )
        => recipe is not null && ( !recipe.Advanced || learned is not null && learned.Contains( recipe.Id, StringComparer.Ordinal ) );

    // A "use" on this item teaches an advanced recipe iff it is one of our scrolls.
    public static bool IsRecipeScroll( ItemInfo? item )
        => item is not null && item.ItemType == ItemType.Scroll && item.ItemEffect == ItemEffect.AlchemyRecipeScroll;

    /// <summary>
    /// IsRecipeScroll has already rejected a null item, so item! is only reached with a non-null
    /// item.
    /// </summary>
    public static AlchemyRecipe? FindByScroll( ItemInfo? item )
        => !IsRecipeScroll( item ) ? null : All.FirstOrDefault( r => r.ScrollName == item!.ItemName );

    // Resolve a material from a catalog by exact name+type, unique only
    // (a name occurring more than once is unresolvable).
    public static ItemInfo? Material( AlchemyMaterial? material, IEnumerable<ItemInfo>? catalog )
        => material is null ? null : Unique( catalog, i => i.ItemName == material.Name && i.ItemType == ItemType.Herb );

    // The "Meadowleaf" herb, unique only.
    public static ItemInfo? Herb( IEnumerable<ItemInfo>? catalog )
        => Unique( catalog, i => i.ItemName == "Meadowleaf" && i.ItemType == ItemType.Herb );

    // The brewable produced by a recipe: matched by EXACT name+type+ItemEffect,
    // unique only — never by name alone.
    public static ItemInfo? Output( AlchemyRecipe? recipe, IEnumerable<ItemInfo>? catalog )
        => recipe is null ? null : Unique( catalog, i => i.ItemName == recipe.Name && i.ItemType == ItemType.Consumable && i.ItemEffect == recipe.Effect );

    static ItemInfo? Unique( IEnumerable<ItemInfo>? catalog, Func<ItemInfo, bool> match ) {
        // Take(2) stops scanning after a second hit, which is enough to tell a unique match from
        // an ambiguous one.
        var hits = catalog?.Where( match ).Take( 2 ).ToArray();
        // Zero hits, two or more hits, or a null catalog all give null.
        return hits is { Length: 1 } one ? one[ 0 ] : null;
    }
}
