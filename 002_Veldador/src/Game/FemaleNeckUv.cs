/*
 * Remaps a band of UVs near the neck on a model's body mesh by working on a copy of the mesh.
 * Copies are cached per source mesh, so each original is copied once and shared by every model
 * that uses it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game {
    public static class FemaleNeckUv {
        static readonly Dictionary<Mesh, Mesh> Cache = new Dictionary<Mesh, Mesh>();
        public static void Apply(GameObject model) {
            var skin = model.GetComponentsInChildren<SkinnedMeshRenderer>()
                .FirstOrDefault(r => r.sharedMesh != null && r.sharedMesh.vertexCount > 2000);
            if (skin == null) return;
            var original = skin.sharedMesh;
            // A cached copy that Unity has since destroyed compares equal to null and is rebuilt.
            if (!Cache.TryGetValue(original, out var fixedMesh) || fixedMesh == null) {
                fixedMesh = Object.Instantiate(original);
                fixedMesh.name = original.name + " (neck skin UV)";
                var uv = fixedMesh.uv;
                for (int i = 0; i < uv.Length; i++) {
                    float u = uv[i].x;
                    // V is flipped so the band limits below are measured from the top of the
                    // texture.
                    float v = 1f - uv[i].y;
                    // Only vertices with u above 0.9 and flipped v strictly between 0.20 and 0.27
                    // move.
                    if (u <= 0.9f || v <= 0.20f || v >= 0.27f) continue;

                    float minV = 0.20f;
                    // Example: u=0.92 and v=0.22 give vertical 0.5 and a move of 0.25. The new u
                    // is 0.92+0.04*0.25=0.93, and the new v is 0.20+0.02*0.4=0.208, stored as
                    // 0.792 after flipping back.
                    float vertical = Mathf.Min(1f, (v - minV) / 0.04f);
                    float thirdRowMove = vertical * 0.5f;
                    uv[i] = new Vector2(u + (0.96f - u) * thirdRowMove,
                        1f - (minV + (v - minV) * 0.4f));
                }
                fixedMesh.uv = uv;
                Cache[original] = fixedMesh;
            }
            // The original mesh stays untouched and is used as the cache key.
            skin.sharedMesh = fixedMesh;
        }
    }
}
