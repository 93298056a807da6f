/*
 * Gives a repeatable size between 0.8 and 1.0 from an FNV-1a hash of the identity's characters and
 * generation's four bytes, through hash % 10001 / 10000. Elites always get 1.
 */
namespace Veldador.Game
{
    public static class NpcSpawnSize
    {
        public static float For(string identity, int generation, bool elite)
        {
            if (elite) return 1f;
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char character in identity ?? "") hash = (hash ^ character) * 16777619u;
                for (int shift = 0; shift < 32; shift += 8) hash = (hash ^ (byte)(generation >> shift)) * 16777619u;
                return .8f + hash % 10001u / 10000f * .2f;
            }
        }
    }
}
