/*
 * Catalog of the game master commands the panel offers, each with a display group, label, usage
 * syntax and allowed argument count, plus a validator for them. Validate looks a command up by
 * exact name in All and checks the argument count against its spec. It then rejects blank,
 * overlong or control-character arguments, and only after that runs command-specific numeric or
 * enum checks. It returns null when the input passes and a user-facing message otherwise.
 */
using Library.Network;

namespace Library;

public sealed record GMCommandSpec(string Command, string Group, string Label, string Syntax, int MinArgs, int MaxArgs, bool Confirm = true);

public static class GMCommandCatalog
{
    public const int PageSize = 10;

    /// <summary>
    /// Matching is case-sensitive and returns the first spec with that name, or null.
    /// </summary>
    public static GMCommandSpec? Find(string command)
        => All.FirstOrDefault(x => x.Command == command);

    public static string? Validate(string command, IReadOnlyList<string> args)
    {
        var spec = Find(command);
        if (spec is null) return "Comando no disponible en el panel.";
        // Checking the count before the per-command switch keeps the fixed args indexes below in
        // range. For example, BAN needs three arguments, so args[1] exists when Range(1, ...)
        // reads it.
        if (args is null || args.Count < spec.MinArgs || args.Count > spec.MaxArgs) return $"Uso: {command} {spec.Syntax}";
        // Each argument must have 1 to 240 characters, at least one of them not whitespace, and no
        // control characters such as line breaks.
        if (args.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 240 || x.Any(char.IsControl)))
            return "Los parámetros deben contener entre 1 y 240 caracteres, sin saltos de línea.";

        // Range is false for non-numeric text as well as for numbers out of range. For BAN with
        // minutes "60", Range(1, 1, 525600) is true, while "0" or "abc" give the duration message.
        bool Range(int at, int min, int max) => int.TryParse(args[at], out var n) && n >= min && n <= max;
        switch (command)
        {
            // Commands with no case here, such as GOTO or KICK, need only the count and content
            // checks above.
            default:
                return null;
            case "BAN" or "CHATBAN" or "GLOBALBAN":
                return Range(1, 1, 525600) ? null : "Duración permitida: 1 a 525600 minutos.";
            case "GIVEGAMEGOLD" or "TAKEGAMEGOLD":
                return Range(1, 1, 100000000) ? null : "Cantidad permitida: 1 a 100000000.";
            case "REGISTRATION" or "LOGINS":
                return Range(0, 0, 1) ? null : "Usa 0 o 1.";
            case "MAKE":
                return Range(1, 1, 1000) ? null : "Máximo 1000 unidades por entrega.";
            case "MONSTER":
                return Range(1, 1, 50) ? null : "Máximo 50 monstruos por invocación.";
            case "LEVEL":
                return Range(1, 1, ushort.MaxValue) ? null : "Nivel no válido.";
            case "DAY":
                return Range(0, 0, 2) ? null : "Iluminación permitida: 0, 1 o 2.";
            case "TIME":
                return WorldLightClock.TryParse(args[0], out _) ? null : "Escribe una hora HH:mm entre 00:00 y 23:59.";
            case "MOVE":
                // With one argument the map file alone passes, and two arguments always fail. With
                // three, X and Y must both parse as 1 to 65535, so MOVE map 10 20 passes and MOVE
                // map 0 20 does not.
                return args.Count != 2 && (args.Count != 3 || (Range(1, 1, ushort.MaxValue) && Range(2, 1, ushort.MaxValue))) ? null : "Indica el archivo del mapa solo o archivo, X e Y positivos.";
            case "AURA":
                return Range(0, 0, 41) ? null : "Aura permitida: 0 a 41.";
            case "CLASS":
                // Enum.TryParse also accepts numeric text, so the last comparison against the
                // parsed value's name rejects input like "1" while letting "warrior" through
                // case-insensitively. IsDefined rejects parsed values outside the enum.
                return Enum.TryParse<MirClass>(args[1], true, out var classType) && Enum.IsDefined(classType) && string.Equals(args[1], classType.ToString(), StringComparison.OrdinalIgnoreCase)
                    ? null : "Raza no válida: Warrior, Wizard, Taoist o Assassin.";
            case "GIVEHORSE":
                // Unlike CLASS, numeric text that maps to a defined HorseType is accepted here.
                return Enum.TryParse<HorseType>(args[1], true, out var horse) && Enum.IsDefined(horse) ? null : "Tipo de montura no válido.";
        }
    }

    /// <summary>
    /// Confirm is true for every entry except GOTO, MOVE, GAMEMASTER, SUPERMAN, OBSERVER and AURA,
    /// which pass false explicitly. MinArgs and MaxArgs are the bounds Validate enforces before any
    /// per-command check.
    /// </summary>
    public static readonly GMCommandSpec[] All =
    [
        new("GOTO", "Jugadores", "Ir al jugador", "jugador", 1, 1, false),
        new("RECALL", "Jugadores", "Traer al jugador", "jugador", 1, 1),
        new("KICK", "Moderación", "Expulsar", "jugador", 1, 1),
        new("BAN", "Moderación", "Suspender cuenta", "jugador minutos motivo", 3, 3),
        new("UNBAN", "Moderación", "Retirar suspensión", "jugador", 1, 1),
        new("CHATBAN", "Moderación", "Silenciar chat", "jugador minutos", 2, 2),
        new("GLOBALBAN", "Moderación", "Silenciar global", "jugador minutos", 2, 2),
        new("UNCHATBAN", "Moderación", "Restaurar chat", "jugador", 1, 1),
        new("UNGLOBALBAN", "Moderación", "Restaurar global", "jugador", 1, 1),
        new("ACTIVATE", "Moderación", "Activar cuenta", "jugador", 1, 1),
        new("HEAL", "Jugadores", "Restaurar vida y maná", "jugador", 1, 1),
        new("MESSAGE", "Jugadores", "Aviso privado GM", "jugador mensaje", 2, 2),
        new("LEVEL", "Jugadores", "Cambiar nivel", "jugador nivel", 2, 2),
        new("CLASS", "Jugadores", "Cambiar raza (desconectado)", $"jugador Warrior / Wizard / Taoist / Assassin", 2, 2),
        new("GIVESKILLS", "Jugadores", "Aprender habilidades", "jugador", 1, 1),
        new("REMOVEPKPOINTS", "Jugadores", "Limpiar PK", "jugador", 1, 1),
        new("RESETDISCIPLINE", "Jugadores", "Reiniciar disciplina", "jugador", 1, 1),
        new("PROMOTEFAME", "Jugadores", "Promover fama", "jugador", 1, 1),
        new("REMOVECAPTION", "Jugadores", "Retirar título", "jugador", 1, 1),
        new("GIVEHORSE", "Jugadores", "Asignar montura", "jugador tipo", 2, 2),
        new("GIVEGAMEGOLD", "Economía", "Añadir GameGold", "jugador cantidad", 2, 2),
        new("TAKEGAMEGOLD", "Economía", "Retirar GameGold", "jugador cantidad", 2, 2),
        new("MAKE", "Objetos", "Crear objeto", "objeto cantidad jugador", 3, 3),
        new("MONSTER", "Mundo", "Invocar monstruos", "monstruo cantidad", 2, 2),
        new("MOVE", "Mundo", "Viajar a mapa", "archivo [x y]", 1, 3, false),
        new("SETWEATHER", "Mundo", "Cambiar clima", "Clear / Rain / Storm / Snow / Fog / Meteor / SandStorm / Cyclone / Tornado", 1, 1),
        new("DAY", "Mundo", "Cambiar iluminación", "0=automático 1=día 2=noche", 1, 1),
        new("TIME", "Mundo", "Fijar hora de iluminación del servidor", "HH:mm (00:00 a 23:59); DAY 0 vuelve a automático", 1, 1),
        new("CLEARMAP", "Mundo", "Vaciar monstruos y objetos del mapa", "", 0, 0),
        new("STARTCONQUEST", "Eventos", "Iniciar conquista", "castillo", 1, 1),
        new("ENDCONQUEST", "Eventos", "Finalizar conquista", "castillo", 1, 1),
        new("TAKECASTLE", "Eventos", "Asignarme castillo", "castillo", 1, 1),
        new("CREATEGUILD", "Eventos", "Crear gremio", "jugador gremio", 2, 2),
        new("ANNOUNCE", "Eventos", "Anuncio a todo el servidor", "mensaje", 1, 1),
        new("GAMEMASTER", "Mi GM", "Alternar modo GM", "", 0, 0, false),
        new("SUPERMAN", "Mi GM", "Alternar invulnerabilidad", "", 0, 0, false),
        new("OBSERVER", "Mi GM", "Alternar invisibilidad", "", 0, 0, false),
        new("AURA", "Mi GM", "Cambiar aura", "0..41", 1, 1, false),
        new("GCOLLECT", "Servidor", "Liberar memoria", "", 0, 0),
        new("CLEARIPBLOCKS", "Servidor", "Limpiar bloqueos de IP", "", 0, 0),
        new("REGISTRATION", "Servidor", "Permitir registros", "0=no 1=sí", 1, 1),
        new("LOGINS", "Servidor", "Permitir inicios de sesión", "0=no 1=sí", 1, 1),
    ];
}
