using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    internal static class RemoteKeeperPosition
    {
        internal static bool HasHeight(JObject peer) => peer["unityHeight"] != null;

        internal static bool TryDecode(JObject peer, out Vector3 point)
        {
            point = default;
            // The protocol's y field holds the ground-plane z axis, and the height travels
            // separately.
            if (!Number(peer["x"], out float x) || !Number(peer["y"], out float z)) return false;
            // Protocol x is mirrored; both protocol axes are scaled down into Unity metres.
            point = new Vector3(-x / 31f, 0f, z / 31f);
            if (HasHeight(peer))
            {
                // Heights outside -1024 to 4096 are rejected, which also covers mistaken or
                // corrupted values.
                if (!Number(peer["unityHeight"], out float height) || height < -1024f || height > 4096f) return false;
                point.y = height;
                return true;
            }
            // Without a transmitted height the peer stands on the sampled ground.
            if (!NpcGround.TryHeight(point, out float sampled)) return false;
            // The 0.02 lift keeps the feet just above the sampled ground.
            point.y = sampled + 0.02f;
            return true;
        }

        // Grounds a point that arrived without a height.
        internal static Vector3 GroundLegacy(Vector3 point, bool hasHeight)
        {
            if (!hasHeight && NpcGround.TryHeight(point, out float sampled)) point.y = sampled + 0.02f;
            return point;
        }

        private static bool Number(JToken value, out float number)
        {
            number = 0f;
            // Only JSON numbers are accepted. Strings, booleans and NaN or infinite values cause
            // the decode to fail.
            if (value == null || (value.Type != JTokenType.Float && value.Type != JTokenType.Integer)) return false;
            number = (float)value;
            return float.IsFinite(number);
        }
    }
}
