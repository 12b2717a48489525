/*
 * Builds the Spanish status text for a player's master-student link and decides whether the link
 * is shown and whether its EXP bonus applies. Build returns an empty string, through IsVisible,
 * when the presence or partner is null or the partner is offline, and it uses IsActive to choose
 * the bonus status line.
 */
using Library.Network.ServerPackets;

namespace Library;

public static class MasterStudentBuffText
{
    public static bool IsVisible(MasterStudentPresence presence)
    {
        return presence?.Partner?.Online == true;
    }

    public static bool IsActive(MasterStudentPresence presence)
    {
        // Active needs all four conditions: visible, partner not graduated, inside EXP range and a
        // positive rate. A rate of 0 alone turns the bonus off.
        return IsVisible(presence)
            && !presence.Partner.Graduated
            && presence.InExperienceRange
            && presence.ExperienceRate > 0;
    }

    public static string Build(MasterStudentPresence presence)
    {
        if (!IsVisible(presence)) return string.Empty;

        var partner = presence.Partner;
        var role = presence.IsMaster ? "Student" : "Master";
        var partnerRole = presence.IsMaster ? "Master" : "Student";
        // Negative rates are shown as 0; the raw rate is still what IsActive checks.
        var echoRate = Math.Max(0, presence.ExperienceRate);
        string text =
            $"Master-Student\n\nTu {partnerRole}: {partner.Name} · Nivel {partner.Level}\n" +
            $"Mapa: {partner.MapName}\nCoordenadas: {partner.X}, {partner.Y}\n" +
            $"Rango EXP: {(presence.InExperienceRange ? "Dentro" : "Fuera")}\n";
        if (presence.Dead)
        {
            text += "Tu " + partnerRole + " está muerto.\n";
        }
        if (partner.Graduated)
        {
            // Graduation returns early, so the rate line, the bonus status line and the
            // dead-while-master line are all left out.
            return text + "\nAprendizaje completado.\nSin bonificación de EXP.";
        }

        text += presence.IsMaster
            ? $"\nEXP como {role}: {echoRate}% de la EXP de las\nbajas de tu Master."
            : $"\nEXP como {role}: +{echoRate}% al matar monstruos.";
        // Graduated partners have already returned above, so a bonus that is inactive while in
        // range can only mean a rate of 0 or less, which the text reports as disabled by
        // configuration.
        text += IsActive(presence)
            ? "\nBonificación activa: estáis en rango."
            : presence.InExperienceRange
                ? "\nBonificación desactivada por configuración."
                : "\nBonificación inactiva: acercaos para recibir EXP.";
        if (presence.IsMaster)
            text += "\nPuedes recibir esta EXP incluso estando muerto.";
        return text;
    }
}
