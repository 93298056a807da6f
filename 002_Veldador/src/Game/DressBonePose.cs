/*
 * Fits a skirt's vertex grid around a character's legs by comparing a rest-shape profile with a
 * reach envelope built from the leg bones, stored per height and angle. SetCut precomputes the
 * rest profile, segment lengths and rear tilt tables for a cut. UpdatePose maps the eight leg
 * bones into hip rest space and rebuilds the envelope and clearance only when a bone has moved,
 * then runs FitDrape for HighLow and FitLongSkirt for any other cut. Offset reads the fitted drape
 * minus the profile as a displacement on a coarser grid.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    internal sealed class DressBonePose
    {
        private readonly Transform hip;
        private readonly Matrix4x4 hipRest;
        private bool posed;
        private SkirtCut activeCut;
        /// <summary>
        /// Leg reach per height and angle: 65 rows at y = row / 64 by 32 columns around the axis,
        /// indexed row * 32 + column; clearance holds the 3x3 neighbourhood maximum and leaves rows
        /// 0 and 64 at zero.
        /// </summary>
        private readonly float[] envelope = new float[65 * 32];
        private readonly float[] clearance = new float[65 * 32];
        /// <summary>
        /// Skirt vertices as (radius, height) pairs: 49 rows from waist (row 0) to hem (row 48) by
        /// the same 32 columns; profile is the rest shape and drape the fitted result.
        /// </summary>
        private readonly Vector2[] drape = new Vector2[32 * 49];
        private readonly Vector2[] profile = new Vector2[32 * 49];
        private readonly Vector3[] samples = new Vector3[66];
        private readonly Vector3[] lastPose = new Vector3[8];
        private readonly Transform[] legs = new Transform[8];
        private readonly float[] radii = new float[66], sine = new float[32], cosine = new float[32];
        /// <summary>
        /// Tilt tables hold 21 swing steps per column at column * 21 + step; lengths holds each
        /// profile vertex's rest distance to the vertex above it.
        /// </summary>
        private readonly float[] tiltSin = new float[672], tiltCos = new float[672], lengths = new float[1568];
        public const int OutputColumns = 16, DrapeRows = 8;

        public DressBonePose(Transform[] bones, int hipIndex, Matrix4x4 rest)
        {
            hip = bones[hipIndex]; hipRest = rest;
            var suffixes = new[] { "_upperleg_l", "_lowerleg_l", "_foot_l", "_foot_end_l", "_upperleg_r", "_lowerleg_r", "_foot_r", "_foot_end_r" };
            for (int i = 0; i < legs.Length; i++)
            {
                legs[i] = Array.Find(bones, b => b.name.EndsWith(suffixes[i]));
                // A missing foot-end bone (index 3 or 7) falls back to its foot, so only the other
                // six bones are strictly required.
                if (legs[i] == null && i % 4 == 3) legs[i] = legs[i - 1];
                if (legs[i] == null) throw new InvalidOperationException("Missing dress leg " + suffixes[i]);
            }
            SetCut(SkirtCut.HighLow);
        }

        public void SetCut(SkirtCut cut)
        {
            activeCut = cut; posed = false;
            for (int c = 0; c < 32; c++)
            {
                float theta = c * Mathf.PI * 2f / 32f;
                sine[c] = Mathf.Sin(theta); cosine[c] = Mathf.Cos(theta);
                // Zero wherever cos(theta) >= 0, rising smoothly to 1 once cos(theta) <= -0.8, so
                // only rear columns get a nonzero swing angle.
                float rear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(-Mathf.Cos(theta) / .8f));
                for (int step = 0; step <= 20; step++) { float angle = rear * .61086524f * step / 20f; tiltSin[c * 21 + step] = Mathf.Sin(angle); tiltCos[c * 21 + step] = Mathf.Cos(angle); }
                // At theta 0 the hem sits at .58; at theta pi, (1 - cos) / 2 is 1 and the hem
                // drops to .58 - .44 = .14.
                float bottom = .58f - .44f * Mathf.Pow((1f - Mathf.Cos(theta)) * .5f, .7f);
                for (int r = 0; r <= 48; r++)
                {
                    float y = Mathf.Lerp(.975f, bottom, r / 48f);
                    int i = r * 32 + c;
                    profile[i] = SkirtShape.Profile(cut, theta, SkirtShape.RestRadius(theta, y), y);
                    if (r > 0) lengths[i] = Vector2.Distance(profile[i], profile[i - 32]);
                }
            }
        }

        public bool UpdatePose()
        {
            // Hip world-to-local followed by the hip rest matrix puts the legs in the hip's rest
            // space, so the fit ignores where the character stands.
            var map = hipRest * hip.worldToLocalMatrix;
            bool changed = !posed;
            for (int i = 0; i < legs.Length; i++)
            {
                var p = map.MultiplyPoint3x4(legs[i].position);
                // A bone counts as moved past 1e-5 units (squared 1e-10); otherwise the previous
                // drape is kept and false is returned.
                changed |= (lastPose[i] - p).sqrMagnitude > 1e-10f;
                lastPose[i] = p;
            }
            if (!changed) return false;
            posed = true;
            int count = 0;
            for (int limb = 0; limb < 2; limb++) for (int a = 0; a < 3; a++)
            {
                var p0 = lastPose[limb * 4 + a]; var p1 = lastPose[limb * 4 + a + 1];
                // Eleven points per segment include both ends, giving 66 samples; the thigh radius
                // grows from .070 to .090, the shin is .085 and the foot .100.
                for (int k = 0; k <= 10; k++) { float t = k / 10f; samples[count] = Vector3.Lerp(p0, p1, t); radii[count++] = a == 0 ? Mathf.Lerp(.070f, .090f, t) : a == 1 ? .085f : .100f; }
            }
            System.Array.Clear(envelope, 0, envelope.Length);
            for (int row = 0; row <= 64; row++)
            {
                float y = row / 64f;
                for (int i = 0; i < count; i++)
                {
                    // d2 is the squared radius of the sphere's horizontal slice at this row;
                    // spheres that do not reach the row are skipped.
                    float dy = y - samples[i].y, d2 = radii[i] * radii[i] - dy * dy;
                    if (d2 <= 0) continue;
                    float dx = samples[i].x - .0347f, dz = samples[i].z - -.035f;
                    for (int c = 0; c < 32; c++)
                    {
                        float s = sine[c], n = cosine[c];
                        // Each column looks along (sin, cos) in x and z; radial is the sample's
                        // distance along that ray and side its distance off it, so rim >= 0 only
                        // when the ray crosses the slice circle.
                        float radial = dx * s + dz * n, side = dx * n - dz * s;
                        float rim = d2 - side * side;
                        if (rim >= 0)
                        {
                            // Far crossing plus .025 padding: a .09 sphere on the axis at its own
                            // height gives d2 = rim = .0081 and r = .09 + .025 = .115.
                            float r = radial + Mathf.Sqrt(rim) + .025f; int j = row * 32 + c;
                            if (r > envelope[j]) envelope[j] = r;
                        }
                    }
                }
            }
            for (int row = 1; row < 64; row++) for (int c = 0; c < 32; c++) clearance[row * 32 + c] = Clearance(row, c);
            if (activeCut == SkirtCut.HighLow) FitDrape(); else FitLongSkirt();
            return true;
        }

        /// <summary>
        /// Pushes each profile vertex outward by the clearance it lacks, with no swing, fading the
        /// push in over the first six rows so the waist row stays at rest.
        /// </summary>
        private void FitLongSkirt()
        {
            for (int row = 0; row <= 48; row++) for (int col = 0; col < 32; col++)
            {
                int i = row * 32 + col; var position = profile[i];
                // Clamping to [1, 62.999] keeps b0 + 1 at most 63, inside the rows Clearance
                // filled.
                float b = Mathf.Clamp(position.y * 64f, 1f, 62.999f);
                int b0 = (int)b; float required = Mathf.Lerp(clearance[b0 * 32 + col], clearance[(b0 + 1) * 32 + col], b - b0);
                float need = Mathf.Max(0, required - position.x) * Mathf.SmoothStep(0f, 1f, row / 6f);
                // The lift is capped at .012 and scaled by row / 48; need .1 at row 48 gives
                // min(.012, .007) = .007.
                float hang = Mathf.Min(.012f, need * .07f) * row / 48f;
                drape[i] = position + new Vector2(need, hang);
            }
        }

        /// <summary>
        /// Returns the smallest step at which every swung vertex from row 8 down that sits at or
        /// below .84 clears the legs by .018; front columns return 0, and 20 is returned when no
        /// step clears.
        /// </summary>
        private int RearSwing(int column)
        {
            if (cosine[column] >= 0) return 0;
            for (int step = 0; step <= 20; step++)
            {
                bool clear = true;
                for (int row = 8; row <= 48; row++)
                {
                    var point = Swing(column, row, step);
                    if (point.y <= .84f)
                    {
                        int b = Mathf.Clamp(Mathf.RoundToInt(point.y * 64f), 1, 63);
                        if (point.x + .018f < clearance[b * 32 + column]) { clear = false; break; }
                    }
                }
                if (clear) return step;
            }
            return 20;
        }

        /// <summary>
        /// Rotates a profile vertex about its column's waist point (row 0 radius, .975) by the tilt
        /// for this step; step 0 returns the rest position itself.
        /// </summary>
        private Vector2 Swing(int col, int row, int step)
        {
            float slitX = profile[col].x, xi = profile[row * 32 + col].x, lift = .975f - profile[row * 32 + col].y;
            return new Vector2(slitX + (xi - slitX) * tiltCos[col * 21 + step] + lift * tiltSin[col * 21 + step], .975f - lift * tiltCos[col * 21 + step] + (xi - slitX) * tiltSin[col * 21 + step]);
        }

        private void FitDrape()
        {
            for (int col = 0; col < 32; col++)
            {
                int step = RearSwing(col);
                var corner = Swing(col, 48, step);
                float pointY = corner.y, pointX = corner.x + .01f;
                for (int row = 1; row < 64; row++)
                {
                    float y = row / 64f;
                    // Any height below .915 where the legs reach past the swung hem point raises
                    // the column's floor to just above that row.
                    if (y < .915f && clearance[row * 32 + col] > pointX + .008f)
                        pointY = Mathf.Max(pointY, (row + 1.5f) / 64f);
                }
                drape[col] = profile[col];
                for (int row = 1; row <= 48; row++)
                {
                    float restY = profile[row * 32 + col].y;
                    var point = Swing(col, row, step);
                    float hangX = point.x, hang = .01f * Mathf.Clamp01((.975f - restY) / .12f);
                    float pointDepth = Mathf.Max(point.y, pointY);
                    // Raises the vertex in .008 steps, at most 100 times, until it clears the legs
                    // at its height or reaches .935.
                    for (int search = 0; search < 100; search++)
                    {
                        int b = Mathf.Clamp(Mathf.RoundToInt(pointDepth * 64f), 1, 63);
                        if (pointDepth >= .935f || hangX + hang + .008f >= clearance[b * 32 + col]) break;
                        pointDepth += .008f;
                    }
                    drape[row * 32 + col] = new Vector2(hangX, pointDepth);
                }
            }
            // No column may hang more than .036 below a neighbour; each pass circles the ring
            // twice so limits cross the seam between columns 31 and 0.
            for (int row = 1; row <= 48; row++)
            {
                for (int col = 0; col < 64; col++)
                {
                    int wrapped = col % 32, i = row * 32 + wrapped;
                    drape[i].y = Mathf.Max(drape[i].y, drape[row * 32 + (wrapped + 31) % 32].y - .036f);
                }
                for (int col = 63; col >= 0; col--)
                {
                    int wrapped = col % 32, i = row * 32 + wrapped;
                    drape[i].y = Mathf.Max(drape[i].y, drape[row * 32 + (wrapped + 1) % 32].y - .036f);
                }
            }
            // From the hem up, each row stays at least .001 above the row below and under .975 -
            // row * .001, then x may grow toward the clearance by at most .01.
            for (int col = 0; col < 32; col++) for (int row = 48; row >= 1; row--)
            {
                int i = row * 32 + col;
                if (row < 48) drape[i].y = Mathf.Max(drape[i].y, drape[i + 32].y + .001f);
                drape[i].y = Mathf.Min(drape[i].y, .975f - row * .001f);
                int b = Mathf.Clamp(Mathf.RoundToInt(drape[i].y * 64), 1, 63);
                float allowed = .01f * Mathf.Clamp01((.975f - drape[i].y) / .12f);
                drape[i].x += Mathf.Clamp(clearance[b * 32 + col] - drape[i].x, 0f, allowed);
            }
            // From the waist down, each segment is capped at its rest length: run is clamped to
            // ±length and the vertex may drop no further than the remaining rise.
            for (int col = 0; col < 32; col++) for (int row = 1; row <= 48; row++)
            {
                int i = row * 32 + col, a = i - 32; float length = lengths[i];
                float run = Mathf.Clamp(drape[i].x - drape[a].x, -length, length);
                drape[i].x = drape[a].x + run;
                float rise = Mathf.Sqrt(Mathf.Max(0f, length * length - run * run));
                drape[i].y = Mathf.Max(drape[i].y, drape[a].y - rise);
            }
        }

        /// <summary>
        /// Largest envelope value in the 3x3 block around a cell, wrapping columns; row must be 1
        /// to 63.
        /// </summary>
        private float Clearance(int row, int col)
        {
            float result = 0;
            for (int r = row - 1; r <= row + 1; r++) for (int c = col - 1; c <= col + 1; c++)
                result = Mathf.Max(result, envelope[r * 32 + (c + 32) % 32]);
            return result;
        }

        /// <summary>
        /// Maps output cell (col, row) to drape cell (2 * col, 6 * row); y takes the largest lift
        /// among rows row-2 to row+2 (kept to 1..48) and adjacent columns, so col 3, row 2 scans
        /// rows 10-14 and columns 5-7. Reads drape as left by the last UpdatePose that returned
        /// true.
        /// </summary>
        public Vector3 Offset(int col, int row)
        {
            col *= 2; row *= 6;
            int i = row * 32 + col;
            float x = drape[i].x - profile[i].x, y = drape[i].y - profile[i].y;
            for (int dy = Mathf.Max(1, row - 2); dy <= Mathf.Min(48, row + 2); dy++) for (int dx = col - 1; dx <= col + 1; dx++)
            {
                int j = dy * 32 + (dx + 32) % 32;
                y = Mathf.Max(y, drape[j].y - profile[j].y);
            }
            return new Vector3(sine[col] * x, y, cosine[col] * x);
        }
    }
}
