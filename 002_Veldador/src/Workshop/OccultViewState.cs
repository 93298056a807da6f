/*
 * Keeps a normalized copy of the server state object for the occult workshop view: Read
 * deep-clones a new state, makes sure the top-level sections used by the view exist as objects,
 * and returns the cached copy while the same state reference is passed again.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;

namespace Veldador.Workshop
{
    internal sealed class OccultViewState
    {
        JObject source, view;
        internal JObject Read(JObject state)
        {
            if (state == null) return source = view = null;
            // The check is by reference, so changes made inside the same state object after it was
            // first read do not appear in the cached view.
            if (ReferenceEquals(source, state)) return view;
            source = state; view = (JObject)state.DeepClone();
            foreach (string key in new[] { "workshopSkills", "benches", "mooncraft",
                "inventory", "equippedArmor", "armorItems" }) Map(view, key);
            Map((JObject)view["workshopSkills"], "occult"); Map((JObject)view["mooncraft"], "shards");
            return view;
        }
        static void Map(JObject parent, string key)
        {
            // Any missing or non-object value, such as null or an array, is replaced with an empty
            // object.
            if (!(parent[key] is JObject)) parent[key] = new JObject();
        }
    }
}
