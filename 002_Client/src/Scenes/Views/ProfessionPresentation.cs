/*
 * Supplies the Spanish display text for the character's four professions and builds their detail
 * views. The Names, Subtitles and Descriptions arrays list the professions in the same order as
 * the kind codes used by Describe: 0 mining, 1 fishing, 3 herbalism, and any other value weapon
 * crafting. MiningGems filters the gem unlock table by level and resolves each gem to a single ore
 * item from the catalog. Describe turns a learned profession's level and experience into display
 * strings and a progress fraction, then adds per-profession statistics.
 */
using Library;
using Library.SystemModels;

namespace Client.Scenes.Views;

/// <summary>
/// Presentacion del detalle de las profesiones del personaje.
/// </summary>
internal static class ProfessionPresentation
{
    /// <summary>
    /// Names, Subtitles and Descriptions are parallel arrays, so one index selects the same
    /// profession in all three.
    /// </summary>
    internal static readonly string[] Names =
    [
        "Minería", "Pesca", "Fabricación de armas", "Herboristería"
    ];

    internal static readonly string[] Subtitles =
    [
        "Minerales y gemas", "Capturas y calidad", "Armas y calidad", "Plantas e ingredientes"
    ];

    /// <summary>
    /// Descripcion corta de cada oficio.
    /// </summary>
    internal static readonly string[] Descriptions =
    [
        "Extrae minerales y encuentra gemas.",
        "Pesca y mejora tus capturas.",
        "Crea armas con tus materiales.",
        "Recolecta plantas para alquimia."
    ];

    /// <summary>
    /// Gemas de minería y el nivel necesario para desbloquear cada una.
    /// </summary>
    internal static readonly IReadOnlyList<(string Name, int RequiredLevel)> MiningGemUnlocks =
        [
            ("Garnet", 15),
            ("Amethyst", 20),
            ("Corundum", 25),
            ("Crystal", 30),
            ("Jade", 40),
            ("Diamond", 50),
            ("Ruby", 60),
            ("Sapphire", 70),
            ("Emerald", 80)
        ];

    /// <summary>
    /// Gemas ya desbloqueadas en el nivel dado, con su ítem del catálogo.
    /// </summary>
    internal static MiningGem[] MiningGems(int level,
        IEnumerable<ItemInfo> definitions)
    {
        // A null catalog gives an empty array, and null entries fail the ItemType comparison, so
        // FindOre never sees null items.
        ItemInfo[] ores = definitions?.Where(i => i?.ItemType == ItemType.Ore)
            .ToArray() ?? [];

        // Table order is kept; for example, level 25 keeps Garnet, Amethyst and Corundum. Gems
        // whose ore can't be resolved to exactly one item are dropped, so the result can be
        // shorter than the unlocked list.
        return [.. MiningGemUnlocks.Where(g => g.RequiredLevel <= level)
            .Select(g => new MiningGem(g.Name, g.RequiredLevel, FindOre(g.Name)))
            .Where(g => g.Item != null)];

        // Matching is case-insensitive. An item named with the "Minería: " prefix takes priority
        // over one named with the bare gem name.
        ItemInfo FindOre(string name)
        {
            // Take(2) is enough to tell a unique match from an ambiguous one without scanning
            // every ore.
            ItemInfo[] prefixed = ores.Where(i => string.Equals(i.ItemName,
                "Minería: " + name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();

            if (prefixed.Length > 0)
            {
                // If several prefixed items match, the result is null and there is no fallback to
                // the bare name.
                return prefixed.Length == 1 ? prefixed[0] : null;
            }

            ItemInfo[] bare = ores.Where(i => string.Equals(i.ItemName, name,
                StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();

            // The bare name must also match exactly one ore, otherwise the gem is left without an
            // item.
            return bare.Length == 1 ? bare[0] : null;
        }
    }

    internal readonly record struct Statistic(string Name, string Value, string Hint);

    internal readonly record struct MiningGem(string Name, int RequiredLevel, ItemInfo Item);

    /// <summary>Vista para renderizar un oficio aprendido.</summary>
    internal sealed record View(string Level, string Experience, string Remaining,
        double Progress, string Note, Statistic[] Stats);

    /// <summary>Vista de un oficio aprendido, del nivel y la XP del propio personaje.</summary>
    internal static View Describe(int kind, ClientProfessionInfo data)
    {
        // Only learned professions can be described, and a null record is rejected the same way.
        if (data == null || !data.Learned)
        {
            throw new ArgumentException("Only learned professions have a detail view.", nameof(data));
        }

        // A negative maximum is treated as zero.
        long max = Math.Max(0, data.MaxExperience);
        // Experience is clamped into 0..max; for example, max 1000 and Experience 1200 give
        // current 1000.
        long current = Math.Clamp(data.Experience, 0, max);
        // Level 100 or above counts as complete whatever the experience says.
        bool complete = data.Level >= 100;
        // The max == 0 branch avoids dividing by zero; 250 of 1000 gives 0.25.
        double progress = complete ? 1d : max == 0 ? 0d : (double)current / max;
        string experience = complete ? "NIVEL MÁXIMO" : $"{current:N0} / {max:N0} XP";
        // With max 1000 and current 250 this reads "750 XP para el siguiente nivel".
        string remaining = complete ? "Has alcanzado el nivel máximo de esta profesión." :
            max == 0 ? "Sin datos de experiencia disponibles." : $"{max - current:N0} XP para el siguiente nivel";

        Statistic[] stats;
        string note;
        // Kinds 0 and 3 read their values from data, while the fishing and default branches show
        // fixed placeholder values.
        switch (kind)
        {
            case 0:
            {
                stats =
                [
                    new("Pureza desbloqueada", $"{data.PurityMinimum} – {data.PurityMaximum}", ""),
                    new("Extracción doble", $"{data.DoubleExtractionChance}%", ""),
                    new("Extracción triple", $"{data.TripleExtractionChance}%", ""),
                    new("Probabilidad extra de\nextracción de gema", $"+{data.RareGemChance}%", "")
                ];
                note = $"Gemas disponibles desde nivel {data.RareGemUnlockLevel}.\nA mayor nivel de minería, más probabilidad de gemas.";
                break;
            }
            case 3:
            {
                // Picks the first plant in list order whose level is above the character's; null
                // means no plant is still locked.
                HerbalismRules.Plant next = HerbalismRules.Plants.FirstOrDefault(p => p.RequiredLevel > data.Level);

                stats =
                [
                    new("Daño por golpe", HerbalismRules.Damage(data.Level).ToString(), ""),
                    new("Próxima especie",
                        next == null ? "Todas" : $"Nivel {next.RequiredLevel}", next?.Name ?? "")
                ];
                note = "";
                break;
            }
            case 1:
            {
                stats =
                [
                    new("Calidad de captura", "Básica", "Calidad de tus capturas."),
                    new("Velocidad de lanzamiento", "+0%", "Bonificación de lanzamiento."),
                    new("Captura perfecta", "0%", "Probabilidad de captura perfecta."),
                    new("Captura automática", "No", "No disponible.")
                ];
                note = "Especialización: ninguna.";
                break;
            }
            // Covers kind 2 and any unexpected kind value.
            default:
            {
                stats =
                [
                    new("Calidad común", "100%", "Calidad común de fabricación."),
                    new("Calidad superior", "0%", "Calidad superior de fabricación."),
                    new("Calidad de élite", "0%", "Calidad de élite de fabricación."),
                    new("Bono de fabricación", "+0%", "Bonificación de fabricación.")
                ];
                note = "Especialización: ninguna.";
                break;
            }
        }

        return new(data.Level.ToString(), experience, remaining, progress, note, stats);
    }
}
