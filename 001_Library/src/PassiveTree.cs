/*
 * Defines the passive tree: a node type, a fixed catalogue of 64 nodes built once into
 * PassiveTree.Nodes, stat totals for a set of allocated node ids, and per-class helpers. Each
 * catalogue node comes from the Node factory with at most one required parent, and its bonuses are
 * assembled from the small Stats builders. The three Calculate methods walk Nodes in list order
 * and sum the bonuses of allocated ids. They differ only in whether aura nodes are included,
 * excluded or taken alone. PassiveTreeClasses.Split turns a multi-class PassiveTreeDefinition into
 * a single-class one by pruning nodes and decorations, rewiring requirements and validating before
 * and after.
 */
namespace Library;

/// <summary>
/// Definición de un nodo del árbol de pasivas.
/// </summary>
public sealed class PassiveTreeNode
{
    /// <summary>Identificador único global del nodo.</summary>
    public int Id { get; set; }

    /// <summary>Posición horizontal del nodo en coordenadas lógicas.</summary>
    public int X { get; set; }

    /// <summary>Posición vertical del nodo en coordenadas lógicas.</summary>
    public int Y { get; set; }

    /// <summary>Coste en puntos de pasiva.</summary>
    public int Cost { get; set; } = 1;

    /// <summary>
    /// Nodos requeridos. Con RequireAllParents el nodo exige todos;
    /// en caso contrario exige cualquiera de ellos.
    /// </summary>
    public int[] RequiredNodes { get; set; } = Array.Empty<int>();

    /// <summary>Tipo visual y jerarquía del nodo.</summary>
    public PassiveNodeType Type { get; set; }

    /// <summary>Familia usada por el cliente para colorear la información.</summary>
    public PassiveNodeFamily Family { get; set; }

    /// <summary>Nombre mostrado en el cliente.</summary>
    public string Name { get; set; }

    /// <summary>Descripción breve del nodo.</summary>
    public string Description { get; set; }

    /// <summary>Bonificaciones concedidas al invertir puntos.</summary>
    public Stats Stats { get; set; } = new();

    /// <summary>Diámetro visual del ciclo del nodo en píxeles.</summary>
    public int Diameter { get; set; } = 60;

    /// <summary>Índice visual del arte circular.</summary>
    public int Artwork { get; set; } = 289;

    /// <summary>Índice visual del icono central.</summary>
    public int Icon { get; set; }

    /// <summary>Bitset de clases autorizadas; 15 equivale a todas.</summary>
    public int Classes { get; set; } = (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3);

    /// <summary>Nivel mínimo para adquirir el nodo.</summary>
    public int MinimumLevel { get; set; } = 1;

    /// <summary>Pureza.</summary>
    public int Rune { get; set; }

    /// <summary>True si exige todas las rutas; false si basta una.</summary>
    public bool RequireAllParents { get; set; } = true;

    /// <summary>
    /// True si el nodo pertenece al aura de nodos principales y se aplica por separado.
    /// </summary>
    public bool GrantsAura { get; set; }
}

/// <summary>
/// Conjunto canónico de nodos. Los identificadores son estables y no deben reutilizarse.
/// </summary>
public static class PassiveTree
{
    public const int DataVersion = 2;
    /// <summary>
    /// Id 0 is the root. Its Cost is 0 and it has no required nodes. Every Calculate method leaves
    /// it out, the aura one because GrantsAura is false on it.
    /// </summary>
    public const int StartNodeId = 0;
    /// <summary>
    /// Also used as the id of the last catalogue node. With ids 1 to 63 each costing 1, spending 63
    /// points buys every non-start node. Changing this value also moves that node's id.
    /// </summary>
    public const int MaximumPoints = 63;

    /// <summary>
    /// Builds the catalogue in id order, and each node names a single required parent passed to
    /// Node. Parents are not always earlier in the list (node 1 requires 3, node 29 requires 30),
    /// so code must look parents up by id, not by position. Nodes 25, 31, 32, 37, 38 and 39 hang
    /// directly off the start node and open the tree's branches.
    /// </summary>
    private static IReadOnlyList<PassiveTreeNode> BuildNodes()
    {
        var nodes = new List<PassiveTreeNode>();

        // Required -1 gives the start node an empty RequiredNodes, and Node replaces its null
        // stats with an empty Stats.
        nodes.Add(Node(0, "Núcleo del destino", "El origen de todas las rutas pasivas.", PassiveNodeType.Start, PassiveNodeFamily.Core, null, -1));

        // The final true marks this node as aura, so its bonus is summed by CalculateAuraStats and
        // not by CalculateRegularStats. Only this node and the last one are flagged.
        nodes.Add(Node(1, "Corona del soberano", "Aura superior de vida, maná y resistencia.", PassiveNodeType.Keystone, PassiveNodeFamily.Vitality, Add(S(Stat.Health, 250), S(Stat.Mana, 200), S(Stat.HealthPercent, 5), S(Stat.ManaPercent, 5)), 3, true));
        nodes.Add(Node(2, "Fortaleza ancestral", "Gran aumento de defensa física y mágica.", PassiveNodeType.Keystone, PassiveNodeFamily.Defense, Add(DefenceMin(2), DefenceMax(4)), 6));
        nodes.Add(Node(3, "Mente infinita", "Aumenta notablemente el maná máximo.", PassiveNodeType.Keystone, PassiveNodeFamily.Vitality, Add(S(Stat.Mana, 90), S(Stat.ManaPercent, 4)), 7));
        nodes.Add(Node(4, "Alma del dragón", "Aumenta el daño y la probabilidad de crítico.", PassiveNodeType.Keystone, PassiveNodeFamily.Offense, Add(Damage(4), S(Stat.CriticalChance, 2)), 8));

        nodes.Add(Node(5, "Bastión", "Refuerza la defensa física.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, Pair(Stat.MinAC, Stat.MaxAC, 2), 11));
        nodes.Add(Node(6, "Guardia firme", "Aumenta las defensas mínimas.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, DefenceMin(1), 12));
        nodes.Add(Node(7, "Corazón robusto", "Aumenta la vida máxima.", PassiveNodeType.Notable, PassiveNodeFamily.Vitality, S(Stat.Health, 40), 13));
        nodes.Add(Node(8, "Concentración", "Combina maná y poder ofensivo.", PassiveNodeType.Notable, PassiveNodeFamily.Elements, Add(S(Stat.Mana, 20), Damage(1)), 14));
        nodes.Add(Node(9, "Golpe certero", "Aumenta la probabilidad de crítico.", PassiveNodeType.Notable, PassiveNodeFamily.Offense, S(Stat.CriticalChance, 1), 15));

        nodes.Add(Node(10, "Sombra intocable", "Concede una gran bonificación de agilidad.", PassiveNodeType.Keystone, PassiveNodeFamily.Defense, S(Stat.Agility, 7), 17));
        nodes.Add(Node(11, "Piel de hierro", "Aumenta AC y MR máximos.", PassiveNodeType.Minor, PassiveNodeFamily.Defense, DefenceMax(1), 17));
        nodes.Add(Node(12, "Temple", "Combina vida y defensa.", PassiveNodeType.Minor, PassiveNodeFamily.Defense, Add(S(Stat.Health, 20), DefenceMax(1)), 18));
        nodes.Add(Node(13, "Sangre vital", "Aumenta la vida máxima.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.Health, 25), 19));
        nodes.Add(Node(14, "Reserva arcana", "Aumenta el maná máximo.", PassiveNodeType.Minor, PassiveNodeFamily.Elements, S(Stat.Mana, 40), 20));
        nodes.Add(Node(15, "Fuerza interior", "Aumenta el daño máximo de DC, MC y SC.", PassiveNodeType.Minor, PassiveNodeFamily.Offense, Damage(1), 21));
        nodes.Add(Node(16, "Ejecutor", "Combina precisión y crítico.", PassiveNodeType.Keystone, PassiveNodeFamily.Offense, Add(S(Stat.Accuracy, 4), S(Stat.CriticalChance, 3)), 21));

        nodes.Add(Node(17, "Escama lunar", "Aumenta la agilidad.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, S(Stat.Agility, 2), 23));
        nodes.Add(Node(18, "Velo protector", "Aumenta AC y MR máximos.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, DefenceMax(1), 24));
        nodes.Add(Node(19, "Recuperación", "Aumenta la comodidad.", PassiveNodeType.Notable, PassiveNodeFamily.Vitality, S(Stat.Comfort, 1), 25));
        nodes.Add(Node(20, "Voluntad arcana", "Combina maná, poder y resistencia mágica.", PassiveNodeType.Notable, PassiveNodeFamily.Elements, Add(S(Stat.Mana, 35), S(Stat.MaxMR, 2), Damage(1)), 26));
        nodes.Add(Node(21, "Ritmo de batalla", "Aumenta la velocidad de ataque.", PassiveNodeType.Notable, PassiveNodeFamily.Offense, S(Stat.AttackSpeed, 1), 27));

        nodes.Add(Node(22, "Fortaleza pétrea", "Refuerza fuertemente todas las defensas.", PassiveNodeType.Keystone, PassiveNodeFamily.Defense, Add(DefenceMin(2), DefenceMax(4)), 29));
        nodes.Add(Node(23, "Disciplina física", "Aumenta la defensa física porcentual.", PassiveNodeType.Minor, PassiveNodeFamily.Defense, S(Stat.PhysicalDefencePercent, 1), 30));
        nodes.Add(Node(24, "Piel del bosque", "Aumenta la vida máxima.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.Health, 20), 31));
        nodes.Add(Node(25, "Pulso vital", "Primer paso de la senda superior.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.Health, 30), 0));
        nodes.Add(Node(26, "Brasa arcana", "Aumenta el poder mágico máximo.", PassiveNodeType.Minor, PassiveNodeFamily.Elements, S(Stat.MaxMC, 2), 32));
        nodes.Add(Node(27, "Precisión", "Aumenta la precisión.", PassiveNodeType.Minor, PassiveNodeFamily.Offense, S(Stat.Accuracy, 2), 33));
        nodes.Add(Node(28, "Furia marcial", "Aumenta el daño y el crítico.", PassiveNodeType.Keystone, PassiveNodeFamily.Offense, Add(Damage(2), S(Stat.CriticalChance, 1)), 34));

        nodes.Add(Node(29, "Barrera absoluta", "Defensa física y mágica superior.", PassiveNodeType.Keystone, PassiveNodeFamily.Defense, Add(S(Stat.PhysicalDefencePercent, 3), S(Stat.MagicDefencePercent, 3)), 30));
        nodes.Add(Node(30, "Muro místico", "Refuerza la defensa mágica.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, Pair(Stat.MinMR, Stat.MaxMR, 2), 31));
        nodes.Add(Node(31, "Juramento del guardián", "Abre la senda defensiva.", PassiveNodeType.Notable, PassiveNodeFamily.Defense, Add(S(Stat.Health, 35), DefenceMin(1), DefenceMax(1)), 0));
        nodes.Add(Node(32, "Ojo del cazador", "Abre la senda ofensiva.", PassiveNodeType.Notable, PassiveNodeFamily.Offense, Add(S(Stat.Accuracy, 2), S(Stat.Agility, 1)), 0));
        nodes.Add(Node(33, "Canalización", "Combina crítico y poder para todas las clases.", PassiveNodeType.Notable, PassiveNodeFamily.Elements, Add(S(Stat.CriticalChance, 1), Damage(2)), 32));
        nodes.Add(Node(34, "Señor de los elementos", "Potencia todos los elementos.", PassiveNodeType.Keystone, PassiveNodeFamily.Elements, Add(S(Stat.FireAttack, 2), S(Stat.IceAttack, 2), S(Stat.LightningAttack, 2), S(Stat.WindAttack, 2), S(Stat.HolyAttack, 2), S(Stat.DarkAttack, 2), S(Stat.PhantomAttack, 2)), 33));
        nodes.Add(Node(35, "Inquebrantable", "Vida y defensa física porcentual.", PassiveNodeType.Keystone, PassiveNodeFamily.Defense, Add(S(Stat.HealthPercent, 3), S(Stat.PhysicalDefencePercent, 3)), 36));

        nodes.Add(Node(36, "Carga ligera", "Aumenta la capacidad de la bolsa.", PassiveNodeType.Minor, PassiveNodeFamily.Utility, S(Stat.BagWeight, 35), 37));
        nodes.Add(Node(37, "Movimiento fluido", "Aumenta la agilidad.", PassiveNodeType.Minor, PassiveNodeFamily.Utility, S(Stat.Agility, 2), 0));
        nodes.Add(Node(38, "Destino favorable", "Abre la columna inferior.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.Luck, 1), 0));
        nodes.Add(Node(39, "Aprendizaje rápido", "Aumenta la experiencia y el oro obtenidos.", PassiveNodeType.Minor, PassiveNodeFamily.Utility, Add(S(Stat.ExperienceRate, 3), S(Stat.GoldRate, 3)), 0));
        nodes.Add(Node(40, "Instinto vital", "Aumenta el robo de vida.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.LifeSteal, 1), 39));

        nodes.Add(Node(41, "Caminante eterno", "Movilidad y capacidad de carga superiores.", PassiveNodeType.Keystone, PassiveNodeFamily.Utility, Add(S(Stat.Agility, 5), S(Stat.BagWeight, 80)), 40));
        nodes.Add(Node(42, "Recolector", "Aumenta el radio de recogida.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, S(Stat.PickUpRadius, 1), 36));
        nodes.Add(Node(43, "Paso fantasmal", "Mejora la movilidad y la evasión.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, S(Stat.Agility, 3), 37));
        nodes.Add(Node(44, "Sangre fría", "Aumenta la vida máxima.", PassiveNodeType.Notable, PassiveNodeFamily.Vitality, S(Stat.Health, 35), 38));
        nodes.Add(Node(45, "Reserva de combate", "Aumenta el maná máximo.", PassiveNodeType.Notable, PassiveNodeFamily.Elements, S(Stat.Mana, 35), 39));
        nodes.Add(Node(46, "Buscador de tesoros", "Mejora los botines y el oro.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, Add(S(Stat.DropRate, 5), S(Stat.GoldRate, 5)), 40));

        nodes.Add(Node(47, "Manos rápidas", "Aumenta la capacidad de carga.", PassiveNodeType.Minor, PassiveNodeFamily.Utility, S(Stat.BagWeight, 25), 42));
        nodes.Add(Node(48, "Instinto de supervivencia", "Aumenta el robo de vida.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, S(Stat.LifeSteal, 1), 43));
        nodes.Add(Node(49, "Equilibrio interior", "Aumenta vida y maná.", PassiveNodeType.Minor, PassiveNodeFamily.Vitality, Add(S(Stat.Health, 20), S(Stat.Mana, 20)), 44));
        nodes.Add(Node(50, "Disciplina mística", "Aumenta la defensa mágica porcentual.", PassiveNodeType.Minor, PassiveNodeFamily.Elements, S(Stat.MagicDefencePercent, 1), 45));
        nodes.Add(Node(51, "Afortunado", "Aumenta la suerte.", PassiveNodeType.Minor, PassiveNodeFamily.Utility, S(Stat.Luck, 1), 46));

        nodes.Add(Node(52, "Paso del viento", "Concede una gran bonificación de agilidad.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, S(Stat.Agility, 4), 47));
        nodes.Add(Node(53, "Corazón del coloso", "Aumenta la vida y su porcentaje máximo.", PassiveNodeType.Keystone, PassiveNodeFamily.Vitality, Add(S(Stat.Health, 80), S(Stat.HealthPercent, 3)), 48));
        nodes.Add(Node(54, "Armonía", "Equilibra vida y maná.", PassiveNodeType.Notable, PassiveNodeFamily.Vitality, Add(S(Stat.Health, 35), S(Stat.Mana, 35)), 49));
        nodes.Add(Node(55, "Pozo arcano", "Aumenta el maná y su porcentaje máximo.", PassiveNodeType.Keystone, PassiveNodeFamily.Elements, Add(S(Stat.Mana, 90), S(Stat.ManaPercent, 4)), 50));
        nodes.Add(Node(56, "Riqueza oculta", "Mejora el oro y la tasa de objetos.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, Add(S(Stat.GoldRate, 5), S(Stat.DropRate, 3)), 51));

        nodes.Add(Node(57, "Caminante de sombras", "Agilidad avanzada.", PassiveNodeType.Notable, PassiveNodeFamily.Utility, S(Stat.Agility, 4), 53));
        nodes.Add(Node(58, "Eje del destino", "Suerte y comodidad en equilibrio.", PassiveNodeType.Notable, PassiveNodeFamily.Vitality, Add(S(Stat.Luck, 2), S(Stat.Comfort, 1)), 54));
        nodes.Add(Node(59, "Sabiduría antigua", "Poder y reserva mágica.", PassiveNodeType.Notable, PassiveNodeFamily.Elements, Add(Damage(2), S(Stat.Mana, 40)), 55));
        nodes.Add(Node(60, "Maestro errante", "Capacidad y alcance de recogida superiores.", PassiveNodeType.Keystone, PassiveNodeFamily.Utility, Add(S(Stat.BagWeight, 100), S(Stat.PickUpRadius, 1)), 57));
        nodes.Add(Node(61, "Favor del destino", "Suerte y botín superiores.", PassiveNodeType.Keystone, PassiveNodeFamily.Vitality, Add(S(Stat.Luck, 3), S(Stat.DropRate, 5)), 58));

        nodes.Add(Node(62, "Archimago", "Aumenta el poder y los ataques elementales.", PassiveNodeType.Keystone, PassiveNodeFamily.Elements, Add(Damage(4), S(Stat.FireAttack, 1), S(Stat.IceAttack, 1), S(Stat.LightningAttack, 1)), 59));
        // Its id is MaximumPoints, which gives 63. It requires node 61 and is the second aura
        // node.
        nodes.Add(Node(MaximumPoints, "Sol eterno", "Aura final de fortuna y exploración.", PassiveNodeType.Keystone, PassiveNodeFamily.Vitality, Add(S(Stat.Agility, 8), S(Stat.Luck, 8), S(Stat.DropRate, 10), S(Stat.GoldRate, 10)), 61, true));

        return nodes;
    }

    /// <summary>
    /// Colección canónica de nodos.
    /// </summary>
    public static readonly IReadOnlyList<PassiveTreeNode> Nodes = BuildNodes();

    /// <summary>Busca un nodo por identificador, devolviendo null si no existe.</summary>
    public static PassiveTreeNode GetNode(int id) => Nodes.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// Calcula todos los atributos pasivos con independencia de la raza del personaje.
    /// </summary>
    /// <param name="allocatedIds">
    /// Identificadores invertidos. El nodo inicial se ignora aunque venga incluido.
    /// </param>
    /// <returns>Acumulado final de bonificaciones.</returns>
    public static Stats CalculateStats(IEnumerable<int> allocatedIds)
    {
        // A null sequence becomes an empty set and yields an empty Stats. The set also collapses
        // duplicates, so an id listed twice is counted once. Ids with no catalogue node are never
        // reached because the loop runs over Nodes.
        var allocated = allocatedIds?.ToHashSet() ?? [];
        var result = new Stats();

        foreach (var node in Nodes)
        {
            // The start node is skipped even when allocated, and aura nodes are included, so this
            // total covers the same nodes as the other two methods combined.
            if (node.Id == StartNodeId || !allocated.Contains(node.Id) || node.Stats == null) continue;

            result.Add(node.Stats, true);
        }

        return result;
    }

    /// <summary>
    /// Calcula únicamente los nodos normales, excluyendo los que conceden aura.
    /// </summary>
    public static Stats CalculateRegularStats(IEnumerable<int> allocatedIds)
    {
        // Together with CalculateAuraStats this splits the allocated nodes by GrantsAura. For ids
        // {1, 5}, node 5 is summed here and node 1 only in the aura method.
        var allocated = allocatedIds?.ToHashSet() ?? [];
        var result = new Stats();
        foreach (var node in Nodes)
        {
            if (node.GrantsAura || node.Id == StartNodeId || !allocated.Contains(node.Id) || node.Stats == null) continue;
            result.Add(node.Stats, true);
        }
        return result;
    }

    /// <summary>
    /// Calcula únicamente la partición de aura de los nodos principales.
    /// </summary>
    public static Stats CalculateAuraStats(IEnumerable<int> allocatedIds)
    {
        var allocated = allocatedIds?.ToHashSet() ?? [];
        var result = new Stats();
        foreach (var node in Nodes)
        {
            // No start-node check is needed here because the start node is built with GrantsAura
            // false.
            if (!node.GrantsAura || !allocated.Contains(node.Id) || node.Stats == null) continue;
            result.Add(node.Stats, true);
        }
        return result;
    }

    /// <summary>
    /// Cost is 0 for the start node and 1 otherwise. A negative required id means no parent, and
    /// any other value becomes a one-element RequiredNodes. Null stats become an empty Stats, so
    /// catalogue nodes never carry null Stats.
    /// </summary>
    private static PassiveTreeNode Node(int id, string name, string description, PassiveNodeType type, PassiveNodeFamily family, Stats stats, int required, bool grantsAura = false) => new()
    {
        Id = id,
        Name = name,
        Description = description,
        Type = type,
        Family = family,
        Cost = id == PassiveTree.StartNodeId ? 0 : 1,
        RequiredNodes = required < 0 ? Array.Empty<int>() : new[] { required },
        Stats = stats ?? new Stats(),
        GrantsAura = grantsAura
    };

    /// <summary>
    /// Small builders for node bonuses. S sets one stat, Pair gives a min and max stat the same
    /// value, and DefenceMin and DefenceMax set both AC and MR. Damage raises only the max of DC,
    /// MC and SC, so Damage(2) sets MaxDC, MaxMC and MaxSC to 2 each.
    /// </summary>
    private static Stats S(Stat stat, int value) => new() { [stat] = value };
    private static Stats Pair(Stat min, Stat max, int value) => new() { [min] = value, [max] = value };
    private static Stats DefenceMin(int value) => new() { [Stat.MinAC] = value, [Stat.MinMR] = value };
    private static Stats DefenceMax(int value) => new() { [Stat.MaxAC] = value, [Stat.MaxMR] = value };
    private static Stats Damage(int value) => new() { [Stat.MaxDC] = value, [Stat.MaxMC] = value, [Stat.MaxSC] = value };
    /// <summary>
    /// Merges several builders into one Stats by adding each non-null argument in turn.
    /// Add(DefenceMin(2), DefenceMax(4)) therefore carries 2 on MinAC and MinMR from the first and
    /// 4 on MaxAC and MaxMR from the second.
    /// </summary>
    private static Stats Add(params Stats[] values)
    {
        var result = new Stats();
        foreach (var value in values)
        {
            if (value != null)
                result.Add(value, true);
        }

        return result;
    }
}

/// <summary>
/// Per-class helpers for the three playable classes. Any other class gets a fallback name and
/// artwork, while Asset and Split throw ArgumentException for it.
/// </summary>
public static class PassiveTreeClasses
{
    public static readonly MirClass[] Playable = { MirClass.Warrior, MirClass.Wizard, MirClass.Taoist };

    public static bool IsPlayable(MirClass race)
    {
        // Checks the same three classes that Playable lists.
        return race == MirClass.Warrior || race == MirClass.Wizard || race == MirClass.Taoist;
    }

    public static string Name(MirClass race)
    {
        return race switch
        {
            MirClass.Warrior => "Guerrero",
            MirClass.Wizard => "Mago",
            MirClass.Taoist => "Taoísta",
            _ => "Sin árbol"
        };
    }

    /// <summary>
    /// Unlike Name and Artwork, there is no fallback here, so any other class throws.
    /// </summary>
    public static string Asset(MirClass race)
    {
        return race switch
        {
            MirClass.Warrior => "warrior",
            MirClass.Wizard => "wizard",
            MirClass.Taoist => "taoist",
            _ => throw new ArgumentException("Raza sin árbol pasivo.")
        };
    }

    /// <summary>
    /// Artwork values 293 to 295 mark class-specific art. BelongsToClass and HasForeignArtwork test
    /// that range and compare it against this value. The 289 fallback equals PassiveTreeNode's
    /// default Artwork.
    /// </summary>
    public static int Artwork(MirClass race)
    {
        return race switch
        {
            MirClass.Warrior => 293,
            MirClass.Wizard => 294,
            MirClass.Taoist => 295,
            _ => 289
        };
    }

    /// <summary>
    /// The steps run in a needed order. Nodes are pruned first so that the retained id set exists.
    /// Requirements are then filtered against that set, and orphaned non-start nodes are reattached
    /// to the start node so that none is left without a parent.
    /// </summary>
    public static PassiveTreeDefinition Split(PassiveTreeDefinition legacy, MirClass race)
    {
        if (!IsPlayable(race))
            throw new ArgumentException("El asesino no tiene árbol pasivo.");

        PassiveTreeCodec.Validate(legacy);
        var result = PassiveTreeCodec.Clone(legacy);
        // Pruning reads each node's Classes, which the loop below overwrites, so it must come
        // first.
        result.Nodes.RemoveAll(n => !BelongsToClass(n, race));
        var retained = result.Nodes.Select(n => n.Id).ToHashSet();
        foreach (var node in result.Nodes)
        {
            // Each surviving node is limited to a single class bit; a class whose byte value is 2
            // gets Classes 4.
            node.Classes = 1 << (byte)race;
            node.RequiredNodes = node.RequiredNodes.Where(retained.Contains).ToArray();
            // A node whose parents were all removed, for example one that required only a pruned
            // node, is reattached to the start node. The start node itself keeps its empty list.
            if (node.Id != PassiveTree.StartNodeId && node.RequiredNodes.Length == 0)
                node.RequiredNodes = new[] { PassiveTree.StartNodeId };
        }
        // Decorations are judged against legacy so that the nearest-node search still sees nodes
        // already removed from result.
        result.Decorations.RemoveAll(d => HasForeignArtwork(d, legacy, race));
        result.ClassId = (byte)race;
        // Validated again after pruning and rewiring, just as the input was at the start.
        PassiveTreeCodec.Validate(result);
        return result;
    }

    private static bool BelongsToClass(PassiveTreeNode node, MirClass race)
    {
        // The start node is kept for every class.
        if (node.Id == PassiveTree.StartNodeId)
            return true;
        if (!PassiveTreeDefinition.MatchesClass(node, race))
            return false;
        // A node whose Classes is exactly one class bit (1, 2 or 4) is kept once it matches.
        // Shared nodes fall through to the artwork test.
        if (node.Classes is 1 or 2 or 4)
            return true;
        // A shared node with class art from 293 to 295 is kept only for the class that owns that
        // art. Classes 15 with Artwork 294 stays for Wizard and is dropped for Warrior and Taoist.
        // Any other artwork is kept.
        return node.Artwork is not (>= 293 and <= 295) || node.Artwork == Artwork(race);
    }

    private static bool HasForeignArtwork(PassiveTreeDecoration decoration, PassiveTreeDefinition legacy, MirClass race)
    {
        // A decoration with class art is decided by its image alone.
        if (decoration.ImageIndex is >= 293 and <= 295)
            return decoration.ImageIndex != Artwork(race);

        // Other decorations follow their nearest non-start legacy node by squared distance,
        // computed in long so that large coordinate differences do not overflow int. For a
        // decoration at (100, 100), a node at (103, 104) scores 9 + 16 = 25. Ties go to the
        // earlier node in legacy.Nodes.
        var nearest = legacy.Nodes.Where(n => n.Id != PassiveTree.StartNodeId)
            .OrderBy(n => (long)(n.X - decoration.X) * (n.X - decoration.X) + (long)(n.Y - decoration.Y) * (n.Y - decoration.Y))
            .FirstOrDefault();
        // When there is no candidate node, the decoration is kept.
        return nearest is not null && !BelongsToClass(nearest, race);
    }

    /// <summary>
    /// A placeholder tree with zero points and only a start node. NextNodeId is 1, one past that
    /// node's id.
    /// </summary>
    public static PassiveTreeDefinition Disabled() => new()
    {
        MaximumPoints = 0,
        NextNodeId = 1,
        Nodes = { new PassiveTreeNode { Id = 0, Name = "Sin árbol", Description = "Esta raza no dispone de pasivas.", Type = PassiveNodeType.Start, Cost = 0, X = 1500, Y = 1500, Artwork = 285 } }
    };
}
