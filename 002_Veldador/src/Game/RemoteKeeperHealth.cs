/*
 * Holds a remote keeper's last combat health report only while it is fresh. Present checks health
 * and maxHealth, clamps health into range, rounds both up into a new object, and sets an expiry
 * from the snapshot age. Visible and Draw then show the bar until that expiry.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Transient real-time vitals. The last report is retained only while its
    // server receipt is fresh.
    public sealed class RemoteKeeperHealth
    {
        JObject health;
        float expires;

        public void Present(JObject peer, float now)
        {
            health = null;
            JObject value = peer?["combatHealth"] as JObject;
            float age = (float?)peer?["presenceAgeMs"] ?? 0;
            // A missing report or an age outside 0 to 2000 ms leaves the bar hidden.
            if (value == null || age < 0 || age >= 2000) return;
            if (!Number(value["health"], out float current) || !Number(value["maxHealth"], out float maximum) || maximum <= 0) return;
            health = new JObject { ["health"] = Mathf.CeilToInt(Mathf.Clamp(current, 0, maximum)), ["maxHealth"] = Mathf.CeilToInt(maximum) };
            // For example, an age of 500 ms keeps the bar for 1.5 s after now.
            expires = now + (2000 - age) / 1000;
        }

        public bool Visible(float now)
        {
            return health != null && now < expires;
        }

        // Drawn at the name badge with the NPC health bar.
        public void Draw(Rect nameBadge, float now) { if (Visible(now)) NpcHealthBar.Draw(nameBadge, health); }

        static bool Number(JToken token, out float value)
        {
            value = 0;
            // Only JSON numbers are accepted; strings and other types are rejected.
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) return false;
            value = (float)token;
            return float.IsFinite(value);
        }
    }
}
