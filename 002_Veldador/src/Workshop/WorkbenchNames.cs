/*
 * Tells whether a station id is one of four workbenches and maps each to the name players see,
 * which differs from the id; "mechanical" shows as Tailoring.
 */
namespace Veldador.Workshop
{
    public static class WorkbenchNames
    {
        public static bool IsWorkbench(string station)
        {
            return station == "occult" || station == "mechanical"
                || station == "electrical" || station == "restoration";
        }

        public static string Name(string station)
        {
            switch (station)
            {
                case "occult": return "Lapidary";
                case "mechanical": return "Tailoring";
                case "electrical": return "Alchemy";
                case "restoration": return "Restoration";
                // Unknown ids show as given and null as empty, so Title(null) is " Workbench".
                default: return station ?? "";
            }
        }

        public static string Title(string station)
        {
            return Name(station) + " Workbench";
        }
    }
}
