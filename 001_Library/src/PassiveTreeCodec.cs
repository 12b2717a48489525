/*
 * Converts passive-tree definitions to and from JSON and checks that a loaded tree is sound before
 * use. Read bounds the input size, parses with strict options and then runs Validate. Validate
 * throws ArgumentException through Ensure on the first rule that fails. Clone reuses Write and
 * Read to make a deep copy. Validate works in order: scalar ranges, then the node list and id
 * uniqueness, then per-node fields, then total stat magnitude, then requirement cycles, and last
 * that every node can be reached from core #0 by each race it is tagged for.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Library;

public static class PassiveTreeCodec
{
    /// <summary>
    /// Upper bound on characters accepted by Read; it is checked before parsing, so oversized input
    /// is rejected without being deserialized.
    /// </summary>
    public const int MaximumJsonLength = 512 * 1024;
    public const int MaximumNodes = 512;

    /// <summary>
    /// MaxDepth caps nesting. Disallow makes the serializer throw JsonException on any property the
    /// target type does not declare, instead of ignoring it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Whitelist of stats a node may carry. Validate rejects any other key, and the count of this
    /// list (52) also caps how many stat entries one node may hold.
    /// </summary>
    public static readonly IReadOnlyList<Stat> EditableStats =
    [
        Stat.Health, Stat.Mana, Stat.HealthPercent, Stat.ManaPercent,
        Stat.MinAC, Stat.MaxAC, Stat.MinMR, Stat.MaxMR, Stat.MinDC, Stat.MaxDC,
        Stat.MinMC, Stat.MaxMC, Stat.MinSC, Stat.MaxSC, Stat.Accuracy, Stat.Agility,
        Stat.AttackSpeed, Stat.Luck, Stat.Light, Stat.Strength, Stat.Comfort,
        Stat.CriticalChance, Stat.CriticalDamage, Stat.LifeSteal,
        Stat.FireAttack, Stat.IceAttack, Stat.LightningAttack, Stat.WindAttack,
        Stat.HolyAttack, Stat.DarkAttack, Stat.PhantomAttack,
        Stat.FireResistance, Stat.IceResistance, Stat.LightningResistance,
        Stat.WindResistance, Stat.HolyResistance, Stat.DarkResistance, Stat.PhantomResistance,
        Stat.PhysicalDefencePercent, Stat.MagicDefencePercent, Stat.DCPercent, Stat.MCPercent, Stat.SCPercent,
        Stat.ExperienceRate, Stat.GoldRate, Stat.DropRate, Stat.SkillRate,
        Stat.PickUpRadius, Stat.BagWeight, Stat.WearWeight, Stat.HandWeight, Stat.PetDCPercent
    ];

    public static string Write(PassiveTreeDefinition definition) => JsonSerializer.Serialize(definition, Options);

    /// <summary>
    /// Blank or over-length input throws before parsing. A JSON literal null deserializes to null
    /// and is reported as a missing tree. Pass validate false only for data already known to be
    /// well formed, as Clone does.
    /// </summary>
    public static PassiveTreeDefinition Read(string json, bool validate = true)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJsonLength)
            throw new ArgumentException("Tamaño de árbol no válido.");
        PassiveTreeDefinition definition = JsonSerializer.Deserialize<PassiveTreeDefinition>(json, Options) ??
                                           throw new ArgumentException("Falta el árbol.");
        if (validate)
            Validate(definition);
        return definition;
    }

    /// <summary>
    /// Deep copy by a serialization round trip, so the result shares no objects with the input.
    /// Validation is skipped, so a tree that is still being edited can be copied.
    /// </summary>
    public static PassiveTreeDefinition Clone(PassiveTreeDefinition definition) => Read(Write(definition), validate: false);

    public static void Validate(PassiveTreeDefinition? tree)
    {
        Ensure(tree is { Schema: 1 }, "Formato de árbol no compatible.");
        Ensure(tree!.ClassId == -1 || (tree.ClassId is >= 0 and <= 2 &&
               PassiveTreeClasses.IsPlayable((MirClass)tree.ClassId)), "Raza del árbol no válida.");
        Ensure(tree.Revision is > 0 and < int.MaxValue, "Revisión no válida.");
        Ensure(tree.MaximumPoints is >= 0 and <= 10000 && tree.PointsPerLevel is >= 1 and <= 100, "Puntos fuera de rango.");
        // Null entries are rejected here because the lambdas below dereference every node without
        // checking.
        Ensure(tree.Nodes is { Count: >= 1 and <= MaximumNodes } && tree.Nodes.All(n => n != null), "Entre 1 y 512 nodos permitidos.");
        Ensure(tree.Nodes.Select(n => n.Id).Distinct().Count() == tree.Nodes.Count, "IDs de nodo repetidos.");
        Ensure(tree.Decorations != null && tree.Decorations.Count <= 128, "Máximo de 128 decorativos.");
        foreach (PassiveTreeDecoration decoration in tree.Decorations)
            Ensure(decoration != null && decoration.ImageIndex is >= 0 and <= 9999 && decoration.X is >= -10000 and <= 10000 &&
                   decoration.Y is >= -10000 and <= 10000 && decoration.ScalePercent is >= 5 and <= 200 &&
                   decoration.Rotation is >= 0 and <= 360, "Decorativo fuera de rango.");
        // NextNodeId must exceed the highest id so newly created nodes never collide with existing
        // ones. Max cannot fail here because the check above guarantees at least one node.
        Ensure(tree.NextNodeId > tree.Nodes.Max(n => n.Id) && tree.NextNodeId < int.MaxValue, "El contador de IDs no es válido.");

        var nodes = tree.Nodes.ToDictionary(n => n.Id);
        Ensure(nodes.ContainsKey(0), "Debe existir el núcleo #0.");
        foreach (PassiveTreeNode n in tree.Nodes)
        {
            Ensure(n.Id >= 0 && n.Id < int.MaxValue, "ID fuera de rango.");
            Ensure(!string.IsNullOrWhiteSpace(n.Name) && n.Name.Length <= 64 && !n.Name.Any(char.IsControl), $"Nombre no válido en #{n.Id}.");
            Ensure(n.Description != null && n.Description.Length <= 512, $"Descripción demasiado larga en #{n.Id}.");
            Ensure(Enum.IsDefined(n.Type) && Enum.IsDefined(n.Family) && n.Icon is >= 0 and < 26,
                   $"Tipo/icono no válido en #{n.Id}.");
            Ensure((n.Artwork is 285 or 289 or (>= 293 and <= 295))
                   && n.Rune is >= 0 and <= 26, $"Imagen/runa no válida en #{n.Id}.");
            Ensure(n.X is >= -10000 and <= 10000 && n.Y is >= -10000 and <= 10000 && n.Diameter is >= 24 and <= 300,
                   $"Posición/tamaño fuera de rango en #{n.Id}.");
            Ensure(n.Classes is >= 1 and <= 15 && n.MinimumLevel is >= 1 and <= ushort.MaxValue,
                   $"Razas/nivel no válidos en #{n.Id}.");
            // In a single-race tree (ClassId 0 to 2), every node's Classes mask must be exactly
            // that race's bit; for example, ClassId 2 requires Classes == 4.
            Ensure(tree.ClassId < 0 || n.Classes == (1 << tree.ClassId), "No se pueden mezclar razas en un árbol independiente.");
            Ensure(n.RequiredNodes != null && n.RequiredNodes.Length <= 8 &&
                   n.RequiredNodes.Distinct().Count() == n.RequiredNodes.Length, $"Enlaces no válidos en #{n.Id}.");
            // Links may only point at existing nodes; the dictionary built above makes each lookup
            // direct.
            Ensure(n.RequiredNodes.All(id => id != n.Id && nodes.ContainsKey(id)), $"Enlace inexistente o a sí mismo en #{n.Id}.");
            Ensure(n.Stats?.Values != null && n.Stats.Values.Count <= EditableStats.Count, $"Estadísticas no válidas en #{n.Id}.");
            foreach (KeyValuePair<Stat, int> stat in n.Stats.Values)
                Ensure(EditableStats.Contains(stat.Key) && stat.Value is >= -100000 and <= 100000,
                       $"Estadística no permitida/fuera de rango en #{n.Id}: {stat.Key}.");
            // Core #0 is the free anchor: no cost, stats or links, level 1, and open to all four
            // class bits (15) in a shared tree, or only the tree's race bit otherwise.
            if (n.Id == 0)
                Ensure(n.Type == PassiveNodeType.Start && n.Cost == 0 && n.RequiredNodes.Length == 0 &&
                       n.Stats.Values.Count == 0 && n.Classes == (tree.ClassId < 0 ? 15 : 1 << tree.ClassId) &&
                       n.MinimumLevel == 1 && !n.GrantsAura, "El núcleo es gratuito, sin efectos y accesible a su raza.");
            else
                Ensure(n.Type != PassiveNodeType.Start && n.Cost is >= 1 and <= 10000 && n.RequiredNodes.Length > 0,
                       $"Coste/tipo/requisitos no válidos en #{n.Id}.");
        }

        // Summed as long because 512 nodes × 52 stats × 100000 is about 2.66 billion, which is
        // past int range, so int arithmetic could overflow before the comparison.
        Ensure(tree.Nodes.Sum(n => n.Stats.Values.Values.Sum(v => (long)Math.Abs(v))) <= 1_000_000,
               "La suma absoluta de estadísticas supera el límite de seguridad.");
        // Depth-first cycle check over requirement links. visiting holds the current path and
        // visited holds nodes already proven acyclic. Reaching a node that is still on the path
        // means a loop. Recursion depth is bounded by the node count.
        var visiting = new HashSet<int>();
        var visited = new HashSet<int>();
        void Cycle(int id)
        {
            if (visited.Contains(id)) return;
            Ensure(visiting.Add(id), "Hay un ciclo en los requisitos.");
            foreach (int required in nodes[id].RequiredNodes) Cycle(required);
            visiting.Remove(id);
            visited.Add(id);
        }
        foreach (int id in nodes.Keys) Cycle(id);

        // Each race must have its own start-anchored graph.
        foreach (MirClass race in Enum.GetValues<MirClass>())
        {
            // Fixed-point expansion from core #0. Each pass adds nodes of this race whose
            // requirements are met by the set so far, and it stops when a pass adds nothing.
            // Connected treats id 0 as always met.
            var reachable = new HashSet<int> { 0 };
            bool progress;
            do
            {
                progress = false;
                foreach (PassiveTreeNode node in tree.Nodes)
                    if (!reachable.Contains(node.Id) && PassiveTreeDefinition.MatchesClass(node, race) &&
                        PassiveTreeDefinition.Connected(node, reachable))
                        progress |= reachable.Add(node.Id);
            }
            while (progress);
            // A node tagged for this race that was never added is unreachable by that race, even
            // if another race can reach it.
            Ensure(tree.Nodes.All(n => !PassiveTreeDefinition.MatchesClass(n, race) || reachable.Contains(n.Id)),
                   $"Hay nodos inaccesibles para {race}. Revisa enlaces y razas.");
        }
    }

    /// <summary>
    /// Single failure path for Validate; callers receive an ArgumentException carrying the message.
    /// </summary>
    internal static void Ensure(bool valid, string message) { if (!valid) throw new ArgumentException(message); }
}
