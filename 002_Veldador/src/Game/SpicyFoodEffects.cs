/*
 * Times the spicy stir-fry effect and the movement multiplier it gives. Record finds an effect
 * record by recipe id and Remaining turns it into seconds left. SpicyFoodState caches the
 * multiplier and rebuilds only when handed a different state or catalog object, so edits made
 * inside the same object are not picked up.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Veldador.Game {
// Finite, in-memory food timing.
public static class SpicyFoodEffects {
 /// <summary>
 /// The per-recipe spicyEffects map is checked first; the single spicy record counts only when its
 /// recipe equals id.
 /// </summary>
 public static JToken Record(JObject state, string id) { var cooking = state?["cooking"]; var map = cooking?["spicyEffects"]?[id]; if (map != null) return map; var single = cooking?["spicy"]; return (string)single?["recipe"] == id ? single : null; }
 /// <summary>
 /// startedAt and now are milliseconds and the result is seconds: a start of 10000, a 30-second
 /// effect and now 25000 give 15. No record or a non-finite time gives 0.
 /// </summary>
 public static double Remaining(JObject state, JToken recipe, double now) { var record = Record(state, (string)recipe?["id"] ?? ""); var started = (double?)record?["startedAt"] ?? -1; if (started < 0 || !double.IsFinite(started) || !double.IsFinite(now)) return 0; var limit = (double?)recipe?["effect"]?["seconds"] ?? 0; return System.Math.Max(0, started + limit * 1000 - now) / 1000; }
}
// One cached invariant snapshot; dirtied by state/catalog identity.
public sealed class SpicyFoodState {
 float movement = 1; JObject snapshot; JToken recipes; double started, until; bool alive;
 public int Rebuilds { get; private set; }
 /// <summary>
 /// A percent of 20 gives 1.2. The result is 1 unless the character is alive and started &lt;= now
 /// &lt; until; the negated comparisons also reject NaN.
 /// </summary>
 public float Read(JObject state, JToken catalog, double now) { if (snapshot != state || recipes != catalog) { snapshot = state; recipes = catalog; Rebuilds++; movement = 1; started = until = 0; alive = (double?)state?["health"]?["current"] > 0; var entry = SpicyFoodEffects.Record(state, "spicy-stir-fry"); if (catalog is JArray catalogArray) { var recipe = catalogArray.FirstOrDefault(r => (string)r["id"] == "spicy-stir-fry"); started = (double?)entry?["startedAt"] ?? -1; until = started + ((double?)recipe?["effect"]?["seconds"] ?? 0) * 1000; if ((string)recipe?["effect"]?["stat"] == "movement") movement = 1 + ((float?)recipe["effect"]["percent"] ?? 0) / 100; } } if (!alive || !double.IsFinite(now) || !(started >= 0) || !(now >= started) || !(now < until)) return 1; return movement; }
 // Only a Ready live session outside practice is read.
 public float Current() { var flow = GameFlow.Current; if (flow == null || !flow.Entered || flow.Practice || flow.session == null || !flow.session.Ready) return Read(null, null, 0); return Read(flow.session.State, flow.session.Provisioning?["food"]?["recipes"], flow.session.ProvisionNow); }
}
}
