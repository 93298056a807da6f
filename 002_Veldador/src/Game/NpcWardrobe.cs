/*
 * Normalises an NPC appearance id. Custom body ids pass through unchanged, and listed older ids
 * are replaced from NpcLookMigration.Looks. Female and male ids are kept only when they parse, and
 * a male id also needs a creation beard and a valid wardrobe. Any other id throws
 * ArgumentException.
 */
using System;
using System.Linq;
namespace Veldador.Game
{
    public static class NpcWardrobe
    {
        public const string Man = "player-male-gent-brown-clean-none-tailored-black-red-dress-dress", Woman = "female-style-black-white-lace";
        public static string Current(string id)
        {
            if (NpcBodyModels.IsCustom(id)) return id;
            if (id != null && NpcLookMigration.Looks.TryGetValue(id, out string migrated)) return migrated;
            if (id != null && id.StartsWith("female-", StringComparison.Ordinal) && FemaleAppearance.Parse(id.Substring(7), out _, out _, out _)) return id;
            string beard, wardrobe;
            if (id != null && id.StartsWith("player-male-", StringComparison.Ordinal) && MaleAppearance.Parse(id.Substring(12), out _, out beard, out _, out wardrobe) && MaleAppearance.CreationBeards.Contains(beard) && MaleWardrobe.Parse(wardrobe, out _, out _, out _, out _)) return id;
            throw new ArgumentException("Unknown NPC appearance: " + id);
        }
    }
}
