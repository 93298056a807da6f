/*
 * Geometry for skirt silhouettes, in model units measured from the body axis. OriginalHem gives
 * the base hem height at an angle around the body, where a negative cosine counts as the back.
 * RestRadius gives the base radius at a given height. Profile reshapes a point of that base skirt
 * for a chosen cut and returns its new radius and height. LanternClearance samples Profile to size
 * a clearance radius, and Id, Parse and Resource map cuts to strings and resource paths.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// Skirt cut ids, resources and silhouettes. The waist stays fixed; only the fabric
    /// below it changes with the cut.
    public static class SkirtShape
    {
        public const float Waist = .975f, CenterX = .0347f, CenterZ = -.035f;
        public static string Id(SkirtCut cut)
        {
            // Any cut other than the first three maps to "high-low", and Parse likewise maps any
            // unknown id to HighLow.
            return cut == SkirtCut.Classic ? "classic" : cut == SkirtCut.Walking ? "walking"
                : cut == SkirtCut.Bustle ? "bustle" : "high-low";
        }
        public static SkirtCut Parse(string id)
        {
            return id == "classic" ? SkirtCut.Classic : id == "walking" ? SkirtCut.Walking
                : id == "bustle" ? SkirtCut.Bustle : SkirtCut.HighLow;
        }
        public static string Resource(SkirtCut cut, int lod)
        {
            // Classic uses no prefix, so Classic at LOD 1 gives ".../DressLOD1" and Walking gives
            // ".../WalkingDressLOD1".
            return "KeeperSelection/FemaleOutfits/"
                + (cut == SkirtCut.Classic ? "" : cut.ToString()) + "DressLOD" + lod;
        }
        /// Largest Profile radius, plus the center offset and a margin, of the skirt points
        /// at the lantern panel's height (y >= .505).
        internal static float LanternClearance(SkirtCut cut)
        {
            // Two side angles of ±1.36 radians are sampled at 25 heights each from the hem to the
            // waist. The result never falls below .25.
            float clearance = .25f;
            for (int side = -1; side <= 1; side += 2)
                for (int step = 0; step <= 24; step++)
                {
                    float a = side * 1.36f;
                    float y = Mathf.Lerp(OriginalHem(a), Waist, step / 24f);
                    Vector2 p = Profile(cut, a, RestRadius(a, y), y);
                    if (p.y >= .505f)
                        clearance = Mathf.Max(clearance, p.x + Mathf.Abs(CenterX) + .065f);
                }
            return clearance;
        }
        public static float OriginalHem(float angle)
        {
            // The hem is highest at the front and lowest at the back: angle 0 gives .58 and angle
            // π gives .58 - .44 = .14.
            return .58f - .44f * Mathf.Pow((1 - Mathf.Cos(angle)) * .5f, .7f);
        }
        public static float RestRadius(float a, float y)
        {
            float hem = OriginalHem(a);
            // t runs from 0 at the waist to 1 at the hem. The bell term rises over the first third
            // of that span, and the skirt flares as t increases.
            float t = Mathf.Clamp01((Waist - y) / (Waist - hem));
            float bell = .045f * Mathf.Sin(Mathf.Min(1, t * 3) * Mathf.PI * .5f);
            float rx = .158f + bell * .78f + .155f * t * t * t;
            float rz = .132f + bell + .19f * t * t;
            float px = Mathf.Sin(a) * rx, pz = Mathf.Cos(a) * rz;
            return Mathf.Sqrt(px * px + pz * pz) - .022f;
        }
        public static Vector2 Profile(SkirtCut cut, float angle, float radius, float y)
        {
            if (cut == SkirtCut.Classic) return new Vector2(radius, y);
            // drop is the fraction of the way from the waist to the original hem. The returned
            // height moves that fraction toward the cut's own hem, .195 for Walking and .085 for
            // the others, while Classic keeps the point unchanged.
            float drop = Mathf.Max(0, (Waist - y) / (Waist - OriginalHem(angle)));
            float back = Mathf.SmoothStep(0, 1, Mathf.Max(0, -Mathf.Cos(angle)));
            float hem = cut == SkirtCut.Walking ? .195f : .085f;
            float t = Mathf.Clamp01(drop);
            if (cut == SkirtCut.Walking)
            {
                float front = Mathf.Exp(-55 * Mathf.Pow(Mathf.Sin(angle), 2)) * back;
                // The skirt narrows by up to 18% at the hem. The front term adds back up to 8%
                // near angle π, so the back of the hem ends at 90%.
                radius *= 1 - .18f * t + .08f * t * front;
            }
            else if (cut == SkirtCut.Bustle)
            {
                // Bustle drape grows out from the waist radius, fuller toward the back.
                float waistRadius = RestRadius(angle, Waist);
                float t2 = t * (1.45f - .45f * t);
                float target = .215f * t2, backTarget = .205f * Mathf.SmoothStep(0, 1, t / .28f) + .026f * t;
                // The drape replaces the rest radius: adding drape minus RestRadius cancels the
                // base shape when the incoming radius is the rest radius.
                float drape = waistRadius + Mathf.Lerp(target, backTarget, back);
                float ca = Mathf.Cos(angle), sa = Mathf.Abs(Mathf.Sin(angle));
                float recoil = .058f * Mathf.Pow(sa, 6) * Mathf.SmoothStep(0, 1, t / .15f)
                    * (1 - Mathf.SmoothStep(0, 1, (t - .34f) / .34f));
                float side = Mathf.Clamp01((.35f - ca) / 1.35f);
                // Toward the sides, fold progress is reduced by up to .33, so the same fold
                // appears lower down.
                float foldProgress = t - .33f * side;
                // Three folds down the back, shifted lower toward the sides.
                float angularGain = Mathf.SmoothStep(0, 1, (.4f - ca) / .68f);
                float folds = 0;
                for (int i = 0; i < 3; i++)
                {
                    // The three folds are Gaussian bumps centered at fold progress .02, .22 and
                    // .42.
                    float f = (foldProgress - (.02f + i * .2f)) / .084f;
                    folds += Mathf.Exp(-f * f * 2);
                }
                radius += drape - RestRadius(angle, y)
                    + .049f * angularGain * folds * Mathf.SmoothStep(0, 1, t / .12f) - recoil
                    + .017f * Mathf.Cos(10 * angle) * Mathf.SmoothStep(0, 1, (t - .48f) / .38f);
            }
            else radius *= 1 + .1f * t;
            return new Vector2(radius, Waist - drop * (Waist - hem));
        }
    }
}
