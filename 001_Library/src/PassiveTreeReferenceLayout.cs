/*
 * Rebuilds a passive tree's nodes from a fixed template table that gives each entry a position,
 * size, type and parent links in its own template numbering. Apply reserves a fresh node id for
 * every template entry from the tree's NextNodeId counter and keeps id 0 for a central start node.
 * It then empties the tree, adds the start node and one node per entry, and translates parent
 * links through the id map. Icon, artwork and rune are worked out from the template number and
 * type. When the tree had a non-negative class id, the rebuilt tree goes through
 * PassiveTreeClasses.Split, whose nodes and decorations replace the tree's, and the class id is
 * put back.
 */
using System;
using System.Linq;
using Library;

namespace Library;

/// <summary>
/// Aplica la plantilla tomada de la imagen de referencia.
/// </summary>
public static class PassiveTreeReferenceLayout
{
    /// <summary>
    /// Id is a template number, not the final node id: it keys the id map, names the node and picks
    /// artwork and rune. Parents holds template numbers too, where 0 means the start node. Every
    /// parent must be 0 or the Id of some Layout entry, or the lookup in Apply throws
    /// KeyNotFoundException.
    /// </summary>
    private sealed record Placement(int Id, int X, int Y, int Diameter, PassiveNodeType Type, params int[] Parents);

    /// <summary>
    /// Parents may name an entry that appears later in the table, as entry 13 does with 14 and 16.
    /// This works because Apply maps every Id before it builds any node. Ids must be distinct,
    /// since ToDictionary throws ArgumentException on a repeated key.
    /// </summary>
    private static readonly Placement[] Layout =
    [
        new(1, 1537, 1423, 50, PassiveNodeType.Normal, 0),
        new(2, 1599, 1387, 55, PassiveNodeType.Normal, 1),
        new(4, 1673, 1304, 55, PassiveNodeType.Normal, 2),
        new(5, 1806, 1288, 90, PassiveNodeType.Notable, 4),
        new(6, 1708, 1365, 55, PassiveNodeType.Normal, 2),
        new(7, 1792, 1439, 55, PassiveNodeType.Normal, 6),
        new(8, 1769, 1330, 55, PassiveNodeType.Normal, 6),
        new(9, 1835, 1373, 50, PassiveNodeType.Normal, 5),
        new(12, 1925, 1423, 55, PassiveNodeType.Normal, 9),
        new(13, 2054, 1328, 180, PassiveNodeType.Keystone, 12, 14, 16),
        new(14, 1921, 1344, 50, PassiveNodeType.Normal, 5),
        new(15, 1898, 1235, 50, PassiveNodeType.Normal, 5),
        new(16, 1940, 1272, 55, PassiveNodeType.Normal, 15),
        new(17, 2140, 1299, 50, PassiveNodeType.Normal, 13),
        new(18, 2127, 1348, 50, PassiveNodeType.Normal, 13),
        new(19, 2114, 1396, 50, PassiveNodeType.Normal, 13),
        new(20, 2201, 1264, 50, PassiveNodeType.Normal, 17),
        new(21, 2149, 1457, 50, PassiveNodeType.Normal, 19),
        new(22, 2223, 1374, 50, PassiveNodeType.Normal, 18),
        new(23, 2315, 1321, 90, PassiveNodeType.Notable, 20),
        new(24, 2276, 1465, 90, PassiveNodeType.Notable, 21),
        new(25, 2272, 1387, 90, PassiveNodeType.Notable, 22),
        new(26, 2392, 1419, 180, PassiveNodeType.Keystone, 25, 23, 24),
        new(27, 2445, 1511, 50, PassiveNodeType.Normal, 26),
        new(28, 2354, 1564, 50, PassiveNodeType.Normal, 27),
        new(29, 2498, 1603, 50, PassiveNodeType.Normal, 27),
        new(30, 2555, 1488, 50, PassiveNodeType.Normal, 27),
        new(31, 2373, 1491, 90, PassiveNodeType.Notable, 27),
        new(32, 2394, 1704, 90, PassiveNodeType.Notable, 28, 29),
        new(33, 2656, 1593, 90, PassiveNodeType.Notable, 29, 30),
        new(34, 2552, 1694, 180, PassiveNodeType.Keystone, 32, 33),
        new(35, 2420, 1607, 55, PassiveNodeType.Normal, 28),
        new(36, 2536, 1561, 55, PassiveNodeType.Normal, 30),
        new(37, 2550, 1798, 50, PassiveNodeType.Normal, 34),
        new(38, 2511, 1942, 50, PassiveNodeType.Normal, 37),
        new(39, 2629, 1793, 50, PassiveNodeType.Normal, 34),
        new(40, 2672, 1727, 50, PassiveNodeType.Normal, 34),
        new(41, 2706, 1891, 55, PassiveNodeType.Normal, 39),
        new(43, 2783, 1989, 180, PassiveNodeType.Keystone, 41, 38, 44),
        new(44, 2848, 1748, 55, PassiveNodeType.Normal, 40),
        new(45, 2749, 1825, 55, PassiveNodeType.Normal, 40),
        new(46, 2627, 1896, 55, PassiveNodeType.Normal, 37),
        new(47, 2520, 1427, 50, PassiveNodeType.Normal, 26),
        new(48, 2618, 1350, 50, PassiveNodeType.Normal, 47),
        new(49, 2637, 1277, 55, PassiveNodeType.Normal, 48),
        new(50, 2621, 1144, 55, PassiveNodeType.Normal, 49),
        new(51, 2629, 1405, 55, PassiveNodeType.Normal, 47),
        new(52, 2697, 1345, 90, PassiveNodeType.Notable, 51, 48),
        new(53, 2692, 1266, 50, PassiveNodeType.Normal, 52, 50),
        new(54, 2531, 1094, 180, PassiveNodeType.Keystone, 50),
        new(55, 2032, 1219, 50, PassiveNodeType.Normal, 13),
        new(56, 2161, 1124, 55, PassiveNodeType.Normal, 55),
        new(57, 2270, 1102, 50, PassiveNodeType.Normal, 56),
        new(58, 2119, 1087, 50, PassiveNodeType.Normal, 55),
        new(59, 2235, 1040, 90, PassiveNodeType.Notable, 58, 56),
        new(60, 2308, 1060, 50, PassiveNodeType.Normal, 59, 61),
        new(61, 2367, 1127, 50, PassiveNodeType.Normal, 57),
        new(62, 2420, 1219, 180, PassiveNodeType.Keystone, 61),
        new(63, 1502, 1361, 180, PassiveNodeType.Keystone, 0),
        new(64, 1528, 1265, 180, PassiveNodeType.Keystone, 63),
        new(65, 1578, 1175, 180, PassiveNodeType.Keystone, 64),
        new(66, 1652, 1091, 180, PassiveNodeType.Keystone, 65),
        new(67, 2050, 1700, 180, PassiveNodeType.Keystone, 66),
        new(68, 1873, 943, 180, PassiveNodeType.Keystone, 67),
        new(69, 2013, 903, 180, PassiveNodeType.Keystone, 68),
        new(70, 2147, 887, 180, PassiveNodeType.Keystone, 69),
        new(71, 2298, 902, 180, PassiveNodeType.Keystone, 70),
        new(72, 2443, 941, 180, PassiveNodeType.Keystone, 71),
        new(73, 2581, 1004, 180, PassiveNodeType.Keystone, 72),
        new(74, 2713, 1091, 180, PassiveNodeType.Keystone, 73),
        new(76, 1600, 1625, 50, PassiveNodeType.Normal, 0),
        new(77, 1653, 1725, 55, PassiveNodeType.Normal, 76),
        new(78, 1634, 1859, 90, PassiveNodeType.Notable, 77),
        new(79, 1585, 1744, 55, PassiveNodeType.Normal, 76),
        new(80, 1491, 1805, 55, PassiveNodeType.Normal, 79),
        new(81, 1603, 1812, 55, PassiveNodeType.Normal, 79),
        new(82, 1544, 1865, 50, PassiveNodeType.Normal, 78),
        new(83, 1472, 1939, 55, PassiveNodeType.Normal, 82),
        new(84, 1530, 2088, 180, PassiveNodeType.Keystone, 83, 85, 87),
        new(85, 1550, 1954, 50, PassiveNodeType.Normal, 78),
        new(86, 1661, 1961, 50, PassiveNodeType.Normal, 78),
        new(87, 1615, 1992, 55, PassiveNodeType.Normal, 86),
        new(88, 1536, 2178, 50, PassiveNodeType.Normal, 84),
        new(89, 1493, 2153, 50, PassiveNodeType.Normal, 84),
        new(90, 1450, 2128, 50, PassiveNodeType.Normal, 84),
        new(91, 1554, 2246, 50, PassiveNodeType.Normal, 88),
        new(92, 1381, 2146, 50, PassiveNodeType.Normal, 90),
        new(93, 1443, 2239, 50, PassiveNodeType.Normal, 89),
        new(94, 1470, 2342, 90, PassiveNodeType.Notable, 91),
        new(95, 1350, 2275, 90, PassiveNodeType.Notable, 92),
        new(96, 1418, 2283, 90, PassiveNodeType.Notable, 93),
        new(97, 1355, 2391, 180, PassiveNodeType.Keystone, 96, 94, 95),
        new(98, 1253, 2418, 50, PassiveNodeType.Normal, 97),
        new(99, 1225, 2316, 50, PassiveNodeType.Normal, 98),
        new(100, 1150, 2446, 50, PassiveNodeType.Normal, 98),
        new(101, 1246, 2530, 50, PassiveNodeType.Normal, 98),
        new(102, 1290, 2353, 90, PassiveNodeType.Notable, 98),
        new(103, 1080, 2318, 90, PassiveNodeType.Notable, 99, 100),
        new(104, 1125, 2600, 90, PassiveNodeType.Notable, 100, 101, 0),
        new(105, 1048, 2473, 180, PassiveNodeType.Keystone, 103, 104),
        new(106, 1166, 2368, 55, PassiveNodeType.Normal, 99),
        new(107, 1181, 2492, 55, PassiveNodeType.Normal, 101),
        new(108, 949, 2445, 50, PassiveNodeType.Normal, 105),
        new(109, 819, 2370, 50, PassiveNodeType.Normal, 108),
        new(110, 933, 2522, 50, PassiveNodeType.Normal, 105),
        new(111, 986, 2581, 50, PassiveNodeType.Normal, 105),
        new(112, 818, 2571, 55, PassiveNodeType.Normal, 110),
        new(113, 703, 2621, 180, PassiveNodeType.Keystone, 112, 109, 114),
        new(114, 925, 2750, 50, PassiveNodeType.Normal, 111, 0),
        new(115, 871, 2631, 55, PassiveNodeType.Normal, 111),
        new(116, 834, 2494, 55, PassiveNodeType.Normal, 108),
        new(117, 1315, 2512, 50, PassiveNodeType.Normal, 97),
        new(118, 1364, 2627, 50, PassiveNodeType.Normal, 117),
        new(119, 1429, 2664, 55, PassiveNodeType.Normal, 118),
        new(120, 1562, 2683, 55, PassiveNodeType.Normal, 119),
        new(121, 1308, 2623, 55, PassiveNodeType.Normal, 117),
        new(122, 1348, 2704, 90, PassiveNodeType.Notable, 121, 118),
        new(123, 1425, 2720, 50, PassiveNodeType.Normal, 122, 120),
        new(124, 1633, 2609, 180, PassiveNodeType.Keystone, 120),
        new(125, 1642, 2094, 50, PassiveNodeType.Normal, 84),
        new(126, 1700, 2244, 55, PassiveNodeType.Normal, 125),
        new(127, 1694, 2355, 50, PassiveNodeType.Normal, 126),
        new(128, 1747, 2213, 50, PassiveNodeType.Normal, 125),
        new(129, 1762, 2337, 90, PassiveNodeType.Notable, 128, 126),
        new(130, 1724, 2402, 50, PassiveNodeType.Normal, 129, 131),
        new(131, 1644, 2442, 50, PassiveNodeType.Normal, 127),
        new(132, 1541, 2469, 180, PassiveNodeType.Keystone, 131),
        new(133, 1650, 1550, 180, PassiveNodeType.Keystone, 0),
        new(134, 1728, 1596, 180, PassiveNodeType.Keystone, 133),
        new(135, 1802, 1667, 180, PassiveNodeType.Keystone, 134),
        new(136, 1864, 1761, 180, PassiveNodeType.Keystone, 135),
        new(137, 1913, 1875, 180, PassiveNodeType.Keystone, 136),
        new(138, 1949, 2012, 180, PassiveNodeType.Keystone, 137),
        new(139, 1952, 2158, 180, PassiveNodeType.Keystone, 138),
        new(140, 1933, 2291, 180, PassiveNodeType.Keystone, 139),
        new(141, 1879, 2433, 180, PassiveNodeType.Keystone, 140),
        new(142, 1804, 2563, 180, PassiveNodeType.Keystone, 141),
        new(143, 1708, 2681, 180, PassiveNodeType.Keystone, 142),
        new(144, 1589, 2786, 180, PassiveNodeType.Keystone, 143),
        new(145, 1432, 1528, 50, PassiveNodeType.Normal, 0),
        new(146, 1364, 1509, 55, PassiveNodeType.Normal, 145),
        new(147, 1253, 1516, 55, PassiveNodeType.Normal, 146),
        new(148, 1147, 1433, 90, PassiveNodeType.Notable, 147),
        new(149, 1271, 1448, 55, PassiveNodeType.Normal, 146),
        new(150, 1264, 1336, 55, PassiveNodeType.Normal, 149),
        new(151, 1203, 1429, 55, PassiveNodeType.Normal, 149),
        new(152, 1187, 1352, 50, PassiveNodeType.Normal, 148),
        new(153, 1158, 1253, 55, PassiveNodeType.Normal, 152),
        new(154, 1000, 1229, 180, PassiveNodeType.Keystone, 153, 155, 157),
        new(155, 1106, 1312, 50, PassiveNodeType.Normal, 148),
        new(156, 1044, 1405, 50, PassiveNodeType.Normal, 148),
        new(157, 1041, 1349, 55, PassiveNodeType.Normal, 156),
        new(158, 919, 1189, 50, PassiveNodeType.Normal, 154),
        new(159, 963, 1164, 50, PassiveNodeType.Normal, 154),
        new(160, 1006, 1139, 50, PassiveNodeType.Normal, 154),
        new(161, 851, 1170, 50, PassiveNodeType.Normal, 158),
        new(162, 1024, 1070, 50, PassiveNodeType.Normal, 160),
        new(163, 913, 1077, 50, PassiveNodeType.Normal, 159),
        new(164, 810, 1050, 90, PassiveNodeType.Notable, 161),
        new(165, 940, 975, 90, PassiveNodeType.Notable, 162),
        new(166, 888, 1034, 90, PassiveNodeType.Notable, 163),
        new(167, 825, 926, 180, PassiveNodeType.Keystone, 166, 164, 165),
        new(168, 853, 823, 50, PassiveNodeType.Normal, 167),
        new(169, 955, 851, 50, PassiveNodeType.Normal, 168),
        new(170, 880, 721, 50, PassiveNodeType.Normal, 168),
        new(171, 759, 761, 50, PassiveNodeType.Normal, 168),
        new(172, 890, 888, 90, PassiveNodeType.Notable, 168),
        new(173, 1026, 723, 90, PassiveNodeType.Notable, 169, 170),
        new(174, 762, 616, 90, PassiveNodeType.Notable, 170, 171),
        new(175, 907, 618, 180, PassiveNodeType.Keystone, 173, 174),
        new(176, 939, 773, 55, PassiveNodeType.Normal, 169),
        new(177, 824, 724, 55, PassiveNodeType.Normal, 171),
        new(178, 982, 547, 50, PassiveNodeType.Normal, 175),
        new(179, 1111, 472, 50, PassiveNodeType.Normal, 178),
        new(180, 922, 494, 50, PassiveNodeType.Normal, 175),
        new(181, 845, 510, 50, PassiveNodeType.Normal, 175),
        new(182, 937, 370, 55, PassiveNodeType.Normal, 180),
        new(183, 952, 246, 180, PassiveNodeType.Keystone, 182, 179, 184),
        new(184, 736, 371, 55, PassiveNodeType.Normal, 181),
        new(185, 860, 386, 55, PassiveNodeType.Normal, 181),
        new(186, 996, 422, 55, PassiveNodeType.Normal, 178),
        new(187, 741, 830, 50, PassiveNodeType.Normal, 167),
        new(188, 617, 815, 50, PassiveNodeType.Normal, 187),
        new(189, 552, 852, 55, PassiveNodeType.Normal, 188),
        new(190, 469, 958, 55, PassiveNodeType.Normal, 189),
        new(191, 648, 768, 55, PassiveNodeType.Normal, 187),
        new(192, 558, 762, 90, PassiveNodeType.Notable, 191, 188),
        new(193, 505, 822, 50, PassiveNodeType.Normal, 192, 190),
        new(194, 497, 1057, 180, PassiveNodeType.Keystone, 190),
        new(195, 938, 1322, 50, PassiveNodeType.Normal, 154),
        new(196, 780, 1298, 55, PassiveNodeType.Normal, 195),
        new(197, 687, 1236, 50, PassiveNodeType.Normal, 196),
        new(198, 784, 1354, 50, PassiveNodeType.Normal, 195),
        new(199, 669, 1305, 90, PassiveNodeType.Notable, 198, 196),
        new(200, 631, 1240, 50, PassiveNodeType.Normal, 199, 201),
        new(201, 637, 1150, 50, PassiveNodeType.Normal, 197),
        new(202, 664, 1047, 180, PassiveNodeType.Keystone, 201),
        new(203, 1422, 1602, 180, PassiveNodeType.Keystone, 0),
        new(204, 1328, 1646, 180, PassiveNodeType.Keystone, 203),
        new(205, 1228, 1674, 180, PassiveNodeType.Keystone, 204),
        new(206, 1117, 1681, 180, PassiveNodeType.Keystone, 205),
        new(207, 993, 1666, 180, PassiveNodeType.Keystone, 206),
        new(208, 856, 1629, 180, PassiveNodeType.Keystone, 207),
        new(209, 729, 1559, 180, PassiveNodeType.Keystone, 208),
        new(210, 623, 1475, 180, PassiveNodeType.Keystone, 209),
        new(211, 526, 1358, 180, PassiveNodeType.Keystone, 210),
        new(212, 451, 1228, 180, PassiveNodeType.Keystone, 211),
        new(213, 398, 1086, 180, PassiveNodeType.Keystone, 212),
        new(214, 366, 931, 180, PassiveNodeType.Keystone, 213),
    ];

    /// <summary>
    /// Replaces the tree's nodes and decorations outright, and advances NextNodeId by one for each
    /// Layout entry on every call. Calling it twice yields a fresh set of ids each time, not the
    /// same ones.
    /// </summary>
    public static void Apply(PassiveTreeDefinition tree)
    {
        // Kept before ClassId is overwritten below, so the split at the end can tell whether the
        // tree had a class.
        var cid = tree.ClassId;

        // Checked before anything on the tree changes, so a throw leaves the tree as it was. The
        // check keeps the counter from overflowing. For example, with L entries and NextNodeId =
        // int.MaxValue - L - 1, the check passes, the ids run up to int.MaxValue - 2, and the
        // counter ends at int.MaxValue - 1.
        if (tree.NextNodeId > int.MaxValue - (Layout.Length + 1))
            throw new ArgumentException("No quedan suficientes IDs para la plantilla.");
        // ClassId stays -1 while the nodes are rebuilt and while Split runs. It is restored only
        // when the saved value is non-negative, so any negative class id comes out as -1.
        tree.ClassId = -1;

        // ToDictionary runs the value selector once per entry in table order, so ids are handed
        // out in Layout order, one after another. For example, with NextNodeId = 300, template 1
        // gets 300, template 2 gets 301, template 4 gets 302, and so on.
        var ids = Layout.ToDictionary(n => n.Id, n => tree.NextNodeId++);
        // Maps template parent 0 to the start node added below, whose id is fixed at 0. Parents
        // listing 0 then become real links to it without taking a counter id.
        ids[0] = 0; // Start center mantiene ID 0

        // Clearing happens only after the ids are reserved. Any failure in the checks above
        // therefore leaves the old nodes in place.
        tree.Nodes.Clear();
        // Decorations are not rebuilt here. Without a class split the tree ends with no
        // decorations at all.
        tree.Decorations.Clear();

        // The start node goes in first, so it sits at index 0 of Nodes. It is fixed at (1500,
        // 1500) with cost 0 and no required nodes, and the template entries are laid out around
        // it.
        tree.Nodes.Add(new PassiveTreeNode
        {
            Id = 0,
            Name = "Núcleo",
            Description = "Inicio del árbol.",
            Type = PassiveNodeType.Start,
            Cost = 0,
            X = 1500,
            Y = 1500,
            Diameter = 263,
            Artwork = 285
        });

        // Nodes are appended in table order after the start node. Their ids are the ones reserved
        // above, not their template numbers.
        foreach (var n in Layout)
        {
            // Every value here comes from the template entry. Name keeps the template number, so
            // template 13 is named "Nodo 13" whatever id it gets. Icon is 1 for keystones and 7
            // otherwise. Artwork goes by template number: up to 74 gives 294, 75 to 144 gives 293,
            // and above that gives 295; template 100, for example, gets 293. Rune cycles from 1 to
            // 26: template 26 gives 26, and 27 and 53 both give 1. RequireAllParents is false even
            // for entries with several parents.
            tree.Nodes.Add(new PassiveTreeNode
            {
                Id = ids[n.Id],
                Name = $"Nodo {n.Id}",
                Description = "Configura las estadísticas y restricciones de este nodo.",
                X = n.X,
                Y = n.Y,
                Diameter = n.Diameter,
                Type = n.Type,
                Icon = n.Type == PassiveNodeType.Keystone ? 1 : 7,
                Family = PassiveNodeFamily.Core,
                RequiredNodes = n.Parents.Select(p => ids[p]).ToArray(),
                Artwork = n.Id <= 74 ? 294 : n.Id <= 144 ? 293 : 295,
                Rune = ((n.Id - 1) % 26) + 1,
                RequireAllParents = false,
                Stats = new Stats()
            });
        }

        // Only a class id saved as non-negative triggers the split, and the cast to MirClass takes
        // that saved number as it is.
        if (cid >= 0)
        {
            // Split is handed the tree while its ClassId is still -1 and its Nodes hold the start
            // node plus every template node.
            var parts = PassiveTreeClasses.Split(tree, (MirClass)cid);
            // The collections returned by Split replace the tree's own, so any reference kept to
            // the earlier Nodes list no longer reflects the tree.
            tree.Nodes = parts.Nodes;
            // Split's decorations are the only ones the tree gets after Apply, because the clear
            // above removed all earlier ones.
            tree.Decorations = parts.Decorations;
            // ClassId is restored only after the split has finished, so Split always sees -1 while
            // it runs.
            tree.ClassId = cid;
        }
    }
}
