/*
 * Mesh helpers for gloves that work on lists of GloveVertex. GloveClip trims a closed polygon
 * against a threshold on its along or thumb coordinate, adding interpolated, reweighted vertices
 * where edges cross it. GloveCuff builds cuff bands as rings of vertices around the wrist and
 * emits two triangles per quad between consecutive rings, sending one male band to a separate trim
 * list. GloveMaterials lazily creates and caches glove materials, cloning the female ones from
 * Resources assets and building the male leather ones in code.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Veldador.Game {

public static class GloveClip {
    /// <summary>
    /// Clips a closed polygon (the last vertex links back to the first) Sutherland–Hodgman style:
    /// inside vertices are kept in order, and each edge crossing the boundary adds one vertex on
    /// it. Points exactly on the boundary count as inside. An empty input returns an empty list.
    /// </summary>
    public static List<GloveVertex> Cut(List<GloveVertex> input, float boundary, bool above,
        bool thumb = false) {
        var output = new List<GloveVertex>();
        for (var i = 0; i < input.Count; i++) {
            var a = input[i];
            var b = input[(i + 1) % input.Count];
            var first = thumb ? a.thumb : a.along;
            var second = thumb ? b.thumb : b.along;
            var inA = above ? first >= boundary : first <= boundary;
            var inB = above ? second >= boundary : second <= boundary;
            if (inA) {
                output.Add(a);
            }
            if (inA != inB) {
                // t is where the edge meets the boundary; the two ends lie on different sides, so
                // first and second differ. Example: first 0.2, second 0.6, boundary 0.5 gives t =
                // 0.75.
                var t = (boundary - first) / (second - first);
                var weights = new Dictionary<int, float>();
                // Each end's four influences are scaled by its share (1 - t or t) and summed per
                // bone index, so a bone used by both ends gets one merged weight.
                Add(a.weight, 1 - t, ref weights);
                Add(b.weight, t, ref weights);
                // Keeps the four strongest bones and pads with bone 0 at zero weight; dividing by
                // the kept sum then makes the four weights add up to 1.
                var influences = weights.OrderByDescending(p => p.Value).Take(4).ToList();
                while (influences.Count < 4) {
                    influences.Add(new KeyValuePair<int, float>(0, 0));
                }
                var attachmentSum = influences.Sum(p => p.Value);
                output.Add(new GloveVertex {
                    position = Vector3.Lerp(a.position, b.position, t),
                    normal = Vector3.Lerp(a.normal, b.normal, t),
                    uv = Vector2.Lerp(a.uv, b.uv, t), along = Mathf.Lerp(a.along, b.along, t),
                    thumb = Mathf.Lerp(a.thumb, b.thumb, t), weight = new BoneWeight {
                        boneIndex0 = influences[0].Key, boneIndex1 = influences[1].Key,
                        boneIndex2 = influences[2].Key, boneIndex3 = influences[3].Key,
                        weight0 = influences[0].Value / attachmentSum,
                        weight1 = influences[1].Value / attachmentSum,
                        weight2 = influences[2].Value / attachmentSum,
                        weight3 = influences[3].Value / attachmentSum
                    }
                });
            }
        }
        return output;
    }

    static void Add(int index, float value, ref Dictionary<int, float> weights) {
        // Adds to an existing entry, or starts a new one at 0.
        weights[index] = (weights.TryGetValue(index, out var existing) ? existing : 0) + value;
    }

    static void Add(BoneWeight w, float amount, ref Dictionary<int, float> weights) {
        Add(w.boneIndex0, w.weight0 * amount, ref weights);
        Add(w.boneIndex1, w.weight1 * amount, ref weights);
        Add(w.boneIndex2, w.weight2 * amount, ref weights);
        Add(w.boneIndex3, w.weight3 * amount, ref weights);
    }
}

public static class GloveCuff {
    /// <summary>
    /// Builds cuff geometry around the wrist as flat triangle lists, three vertices per triangle
    /// with no shared indices. Returns an empty list and leaves trim untouched when no selected
    /// sample lies within 0.12 of the wrist along the arm.
    /// </summary>
    public static List<GloveVertex> Build(GloveVertex[] samples, bool[] selected, Vector3 wrist,
        Vector3 up, Vector3 right, float length, bool female, List<GloveVertex> trim) {
        var result = new List<GloveVertex>();
        // front is perpendicular to right and up, and with right it spans the plane of the cuff's
        // cross-section.
        var front = Vector3.Cross(right, up).normalized;
        var wristSamples = samples.Where((v, i) => selected[i] && Mathf.Abs(v.along) < .12f).ToArray();
        if (wristSamples.Length == 0) {
            return result;
        }
        var xs = wristSamples.Select(v => Vector3.Dot(v.position - wrist, right)).ToArray();
        var zs = wristSamples.Select(v => Vector3.Dot(v.position - wrist, front)).ToArray();
        // The wrist samples' extents along right and front give an axis-aligned ellipse whose
        // centre is the midpoint and whose radii are the half-widths.
        var centerX = (xs.Max() + xs.Min()) / 2;
        var centerZ = (zs.Max() + zs.Min()) / 2;
        var radiusX = (xs.Max() - xs.Min()) / 2;
        var radiusZ = (zs.Max() - zs.Min()) / 2;
        var ring = new List<GloveVertex>();
        // Female cuffs have 3 rings and male cuffs 4. Each ring has 129 vertices because segment
        // 128 repeats segment 0's position with u = 0.1 instead of 0, giving the texture seam its
        // own vertices.
        var trimmedLaceRings = female ? 3 : 4;
        for (var layer = 0; layer < trimmedLaceRings; layer++) {
            for (var segment = 0; segment <= 128; segment++) {
                var angle = segment * Mathf.PI * 2 / 128;
                // Rings step down the arm (along times length, along up) and widen. Male rings sit
                // at 0.025, -0.09, -0.21 and -0.24; female rings at -0.06, -0.20 and a last ring
                // near -0.35 that waves by ±0.04 twelve times around.
                var along = layer == 0 ? female ? -.06f : .025f
                    : layer == 1 ? female ? -.20f : -.09f
                    : female ? -.35f + .04f * Mathf.Cos(angle * 12) : layer == 2 ? -.21f : -.24f;
                var scale = layer == 0 ? female ? 1.04f : 1.02f
                    : layer == 1 ? female ? 1.12f : 1.08f : female ? 1.25f : 1.15f;
                var position = wrist + up * (along * length)
                    + right * (centerX + Mathf.Cos(angle) * radiusX * scale)
                    + front * (centerZ + Mathf.Sin(angle) * radiusZ * scale);
                // Each ring vertex copies the skin weights of its nearest wrist sample, found by a
                // full scan per vertex.
                var nearest = wristSamples.OrderBy(v => (v.position - position).sqrMagnitude).First();
                ring.Add(new GloveVertex {
                    position = position,
                    normal = right * Mathf.Cos(angle) + front * Mathf.Sin(angle),
                    uv = new Vector2(segment / 128f * .1f, layer * .025f), weight = nearest.weight,
                    along = along
                });
                // Ring r, segment s is at index r*129 + s. current + 1 is the vertex just added
                // and previous + 1 is the same segment on the ring before, so each step closes one
                // quad as two triangles. The male band between rings 2 and 3 goes to trim; with
                // 128 quads per band a female cuff yields 1536 result vertices, and a male one
                // 1536 result plus 768 trim.
                if (layer > 0 && segment > 0) {
                    var previous = (layer - 1) * 129 + segment - 1;
                    var current = layer * 129 + segment - 1;
                    (female || layer != 3 ? result : trim).AddRange(new[] {
                        ring[previous], ring[current], ring[current + 1],
                        ring[previous], ring[current + 1], ring[previous + 1]
                    });
                }
            }
        }
        return result;
    }
}

public static class GloveMaterials {
    static Material leather, cuff, lace, femaleCuff, femaleBinding, sheer, binding, leatherEdge;

    /// <summary>
    /// Female sets are three Resources clones, each cached on its own; the male materials are all
    /// built together the first time leather is missing.
    /// </summary>
    public static Material[] Get(bool female) {
        if (female) {
            lace = lace ? lace : Female("Lace");
            femaleCuff = femaleCuff ? femaleCuff : Female("Band");
            femaleBinding = femaleBinding ? femaleBinding : Female("Binding");
            return new[] { lace, femaleCuff, femaleBinding };
        }
        if (leather == null) {
            leather = new Material(Shader.Find("Universal Render Pipeline/Lit")) {
                name = "Fitted black glove leather"
            };
            leather.SetColor("_BaseColor", new Color(.09f, .082f, .1f));
            leather.SetFloat("_Smoothness", .28f);
            // cuff and binding are copied from leather here, before leather gets its texture and
            // later settings, so they keep its earlier colour and smoothness. leatherEdge copies
            // binding's smoothness and culling before its own overrides.
            cuff = new Material(leather) { name = "Glove cuff trim" };
            cuff.SetColor("_BaseColor", new Color(.22f, .20f, .235f));
            ApparelPattern.Apply(cuff, ApparelPattern.Surface.GloveBand);
            binding = new Material(leather) { name = "Black satin finger edge binding" };
            binding.SetColor("_BaseColor", new Color(.09f, .075f, .11f));
            binding.SetFloat("_Smoothness", .52f);
            // A _Cull of 0 turns culling off, so both faces render.
            binding.SetFloat("_Cull", 0);
            leatherEdge = new Material(binding) { name = "Bound leather cuff edge" };
            leatherEdge.SetColor("_BaseColor", new Color(.149f, .137f, .153f));
            leatherEdge.SetFloat("_Smoothness", .15f);
            leather.SetTexture("_BaseMap", Resources.Load<Texture2D>("KeeperEquipment/MaleGloveLeather"));
            leather.SetTextureScale("_BaseMap", new Vector2(16, 16));
            leather.SetColor("_BaseColor", new Color(.541f, .522f, .506f));
            leather.SetFloat("_Smoothness", .08f);
            leather.SetFloat("_Metallic", 0);
            leather.SetFloat("_Cull", 0);
            ClothingRelief.Apply(leather, "leather", .65f, .0012f);
            ClothingRelief.Apply(binding, "satin", .45f, 0);
            ClothingRelief.Apply(leatherEdge, "leather", .65f, .0012f);
            foreach (var material in new[] { leather, cuff, binding, leatherEdge }) {
                MatteApparel.Apply(material);
            }
        }
        return new[] { leather, cuff, leatherEdge };
    }

    public static Material[] Lining() {
        sheer = sheer ? sheer : Female("Lining");
        // One sheer material fills all three slots, matching the three-element arrays that Get
        // returns.
        return new[] { sheer, sheer, sheer };
    }

    /// <summary>
    /// Clones the asset so changes to the returned material leave the Resources asset untouched; a
    /// missing asset throws InvalidOperationException naming the part.
    /// </summary>
    static Material Female(string part) {
        var source = Resources.Load<Material>("KeeperEquipment/FemaleGloveMaterials/" + part);
        if (!source) {
            throw new System.InvalidOperationException("Missing female glove material: " + part);
        }
        return new Material(source);
    }
}
}
