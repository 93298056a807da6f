/*
 * Reads an NPC's "unityScale" JSON into a Vector3 and exports a Transform's lossyScale in the same
 * x/y/z form. Both directions are validated. A missing scale reads as Vector3.one, and a missing
 * axis reads as 1.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class NpcScale
    {
        public static Vector3 Read(JObject npc)
        {
            JToken scale = npc?["unityScale"];
            if (scale == null) return Vector3.one;
            var read = new Vector3((float?)scale["x"] ?? 1f, (float?)scale["y"] ?? 1f, (float?)scale["z"] ?? 1f);
            Validate(read);
            return read;
        }

        public static JObject Export(Transform authored)
        {
            Vector3 scale = authored.lossyScale;
            Validate(scale);
            return new JObject { ["x"] = scale.x, ["y"] = scale.y, ["z"] = scale.z };
        }

        private static void Validate(Vector3 scale)
        {
            // Each axis must be finite and within 0.1 to 5 inclusive. For example, (1, 0.05, 1)
            // throws, and so does NaN.
            for (int axis = 0; axis < 3; axis++) if (float.IsNaN(scale[axis]) || float.IsInfinity(scale[axis]) || scale[axis] < 0.1f || scale[axis] > 5f)
                throw new System.InvalidOperationException("NPC world scale must be between 0.1 and 5 on every axis.");
        }
    }
}
