/*
 * Fits cut meshes onto stones and bakes human-to-wolf morph meshes. KeeperMoonshards swaps a
 * stone's mesh for a cut shape scaled into the stone's bounds. It caches one fitted mesh per
 * original mesh and effect, and undoes every swap on Dispose. KeeperMorphShape gathers matching
 * landmark points from a human rig and a wolf rig when it is constructed. Bake then skins each
 * vertex into the landmarks' space, and Warp moves the vertex along its bone's landmark segment to
 * make blend-shape offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Owns fitted meshes and restores the original shared meshes when disposed.</summary>
    internal sealed class KeeperMoonshards : IDisposable
    {
        /// <summary>
        /// Maps each touched filter to the mesh it had before its first Apply; later effects fit
        /// against that mesh, and Dispose restores it.
        /// </summary>
        readonly Dictionary<MeshFilter, Mesh> originals = new Dictionary<MeshFilter, Mesh>();
        /// <summary>
        /// Fitted meshes are keyed by original mesh and effect, so filters that share both reuse
        /// one instance.
        /// </summary>
        readonly Dictionary<(Mesh, string), Mesh> fitted = new Dictionary<(Mesh, string), Mesh>();

        public void Apply(Transform stone, string effect)
        {
            MeshFilter filter = stone.GetComponent<MeshFilter>();
            Mesh cut = MoonshardVisuals.Cut(effect);
            // A missing filter, mesh or cut for the effect leaves the stone unchanged.
            if (filter == null || filter.sharedMesh == null || cut == null) return;
            // Only the first Apply records the original, so applying another effect fits against
            // it and not against the fitted mesh now on the filter.
            if (!originals.TryGetValue(filter, out Mesh original)) originals[filter] = original = filter.sharedMesh;
            var key = (original, effect);
            if (!fitted.TryGetValue(key, out Mesh mesh)) fitted[key] = mesh = Fit(cut, original.bounds);
            filter.sharedMesh = mesh;
        }

        /// <summary>
        /// The thinnest axis of bounds takes the cut's depth. The cut's x and y share one scale
        /// factor so the cut fits the remaining face without distortion, and its z is stretched to
        /// fill the thin axis. Example: bounds size (1, 2, 0.2) and cut size (0.5, 0.5, 0.1) give
        /// across 2, uniform min(1/0.5, 2/0.5) = 2 and thickness 0.2/0.1 = 2.
        /// </summary>
        internal static Mesh Fit(Mesh cut, Bounds bounds)
        {
            Vector3 size = bounds.size;
            // Picks the smallest axis, and ties go to the later axis: equal x and y with a larger
            // z give 1.
            int across = size.x < size.y && size.x < size.z ? 0 : size.y < size.z ? 1 : 2;
            float widthAvailable = across == 0 ? size.z : size.x;
            float heightAvailable = across == 1 ? size.z : size.y;
            float uniform = Mathf.Min(widthAvailable / Mathf.Max(.001f, cut.bounds.size.x), heightAvailable / Mathf.Max(.001f, cut.bounds.size.y));
            float thickness = size[across] / Mathf.Max(.001f, cut.bounds.size.z);
            // Works on a copy, so the cut mesh for the effect is left unchanged.
            var mesh = UnityEngine.Object.Instantiate(cut);
            mesh.name = cut.name + " fitted";
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 local = vertices[i] - cut.bounds.center;
                float width = local.x * uniform;
                float height = local.y * uniform;
                float depth = local.z * thickness;
                // Each vertex is centred on the cut's centre, scaled, then turned so depth runs
                // along the thin axis. Across 1 sends depth to y and height to -z, across 0 sends
                // depth to x and width to -z, and across 2 keeps the axes. The result is placed at
                // the bounds' centre.
                vertices[i] = bounds.center + (across switch {
                    1 => new Vector3(width, depth, -height),
                    var value when value == 0 => new Vector3(depth, height, -width),
                    _ => new Vector3(width, height, depth)
                });
            }
            mesh.vertices = vertices;
            // Normals and bounds are recomputed because every vertex moved.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Originals are restored before fitted meshes are destroyed, so no filter is left on a
        /// destroyed mesh. Filters destroyed in the meantime compare equal to null and are skipped.
        /// Clearing both maps lets the instance be used again.
        /// </summary>
        public void Dispose()
        {
            foreach (var pair in originals) if (pair.Key != null) pair.Key.sharedMesh = pair.Value;
            foreach (Mesh mesh in fitted.Values)
                if (Application.isPlaying) UnityEngine.Object.Destroy(mesh); else UnityEngine.Object.DestroyImmediate(mesh);
            originals.Clear();
            fitted.Clear();
        }
    }

    /// <summary>
    /// Bakes a static snapshot of a skinned body with two blend shapes: one halfway toward the
    /// wolf's four-legged skeleton and one fully onto it.
    /// </summary>
    public sealed class KeeperMorphShape
    {
        /// <summary>
        /// All landmarks are in the coordinates transform's space: source on the human, wolf on the
        /// wolf divided by wolfScale, and crouch halfway between them.
        /// </summary>
        readonly Dictionary<string, Vector3> source;
        readonly Dictionary<string, Vector3> crouch;
        readonly Dictionary<string, Vector3> wolf;
        /// <summary>
        /// Maps each region name to the pair of landmarks that bounds its bone. Warp looks up every
        /// region that Region or MappedRegion returns, so those must name only keys added here.
        /// </summary>
        readonly Dictionary<string, (string From, string To)> segments;
        readonly Transform space;
        readonly bool mappedRig;

        /// <summary>
        /// With mappedBones, human landmarks come from that dictionary by suffix; without it, they
        /// are found by name among body's active descendants. Wolf landmarks are searched in
        /// wolfBody including inactive children. A landmark that cannot be found throws.
        /// </summary>
        public KeeperMorphShape(Transform body, Transform wolfBody, Transform coordinates,
            float wolfScale, IReadOnlyDictionary<string, Transform> mappedBones = null)
        {
            source = new Dictionary<string, Vector3>();
            crouch = new Dictionary<string, Vector3>();
            wolf = new Dictionary<string, Vector3>();
            segments = new Dictionary<string, (string, string)>();
            space = coordinates;
            mappedRig = mappedBones != null;
            Transform[] humanBones = mappedRig ? null : body.GetComponentsInChildren<Transform>();
            Transform[] wolfBones = wolfBody.GetComponentsInChildren<Transform>(true);

            void H(string key, string humanSuffix, string wolfSuffix, Vector3 crouchOffset)
            {
                source[key] = SourcePoint(humanSuffix);
                wolf[key] = WolfPoint(wolfSuffix);
                crouch[key] = Vector3.Lerp(source[key], wolf[key], .5f);
            }
            H("pelvis", "hip", "Hips", new Vector3(0, .65f, -.25f));
            H("spine1", "spine_01", "Spine", new Vector3(0, .7f, -.1f));
            H("spine2", "spine_02", "Spine1", new Vector3(0, .74f, .07f));
            H("chest", "spine_03", "Spine2", new Vector3(0, .77f, .25f));
            H("neck", "neck", "Neck", new Vector3(0, .84f, .36f));
            H("head", "head", "Head", new Vector3(0, .95f, .43f));
            H("top", "head_end", "HeadTop_End", new Vector3(0, 1.14f, .45f));
            string[] sequential = { "pelvis", "spine1", "spine2", "chest", "neck", "head", "top" };
            // Links each spine landmark to the next: pelvis spans pelvis→spine1 and head spans
            // head→top, while top is only an end point.
            for (int i = 0; i < sequential.Length - 1; i++) segments[sequential[i]] = (sequential[i], sequential[i + 1]);

            // Adds eight landmarks and seven segments per side. Shoulder segments start at the
            // chest, and the finger landmark uses the same wolf joint as the wrist.
            foreach (string side in new[] { "l", "r" })
            {
                int sign = side == "l" ? 1 : -1;
                H("shoulder" + side, "upperarm_" + side, (side == "l" ? "Left" : "Right") + "Arm", new Vector3(.2f * sign, .75f, .25f));
                H("elbow" + side, "lowerarm_" + side, (side == "l" ? "Left" : "Right") + "ForeArm", new Vector3(.24f * sign, .42f, .45f));
                H("wrist" + side, "hand_" + side, (side == "l" ? "Left" : "Right") + "Hand", new Vector3(.22f * sign, .12f, .55f));
                H("finger" + side, "middle_end_" + side, (side == "l" ? "Left" : "Right") + "Hand", new Vector3(.22f * sign, .04f, .66f));
                H("hip" + side, "upperleg_" + side, (side == "l" ? "Left" : "Right") + "UpLeg", new Vector3(.11f * sign, .65f, -.25f));
                H("knee" + side, "lowerleg_" + side, (side == "l" ? "Left" : "Right") + "Leg", new Vector3(.18f * sign, .35f, -.12f));
                H("ankle" + side, "foot_" + side, (side == "l" ? "Left" : "Right") + "Foot", new Vector3(.14f * sign, .09f, -.42f));
                H("toe" + side, "foot_end_" + side, (side == "l" ? "Left" : "Right") + "ToeBase", new Vector3(.14f * sign, .03f, -.23f));
                segments["shoulder" + side] = ("chest", "shoulder" + side);
                segments["arm" + side] = ("shoulder" + side, "elbow" + side);
                segments["forearm" + side] = ("elbow" + side, "wrist" + side);
                segments["hand" + side] = ("wrist" + side, "finger" + side);
                segments["thigh" + side] = ("hip" + side, "knee" + side);
                segments["shin" + side] = ("knee" + side, "ankle" + side);
                segments["foot" + side] = ("ankle" + side, "toe" + side);
            }

            Vector3 SourcePoint(string suffix)
            {
                // Without a mapping, the first human transform whose name ends in "_" plus the
                // suffix is used, and First throws if none matches.
                if (!mappedRig) return space.InverseTransformPoint(humanBones.First(t => t.name.EndsWith("_" + suffix)).position);
                if (suffix.StartsWith("middle_end_"))
                {
                    // Mapped rigs have no finger end; extend past the hand along the forearm direction.
                    string side = suffix.Substring(suffix.Length - 1);
                    Vector3 handJoint = SourcePoint("hand_" + side);
                    Vector3 armJoint = SourcePoint("lowerarm_" + side);
                    // Example: a lowerarm at (0, 1, 0) and a hand at (0, 0.8, 0) put the finger
                    // end at (0, 0.73, 0).
                    return handJoint + (handJoint - armJoint) * .35f;
                }
                // A mapped rig lacking neck gets it 65% of the way from spine_03 to head. One
                // lacking head_end gets it 40% of the head-to-spine_03 distance past the head. Any
                // other missing suffix throws in the dictionary lookup.
                if (!mappedBones.ContainsKey(suffix))
                {
                    if (suffix == "neck")
                    {
                        return Vector3.Lerp(SourcePoint("spine_03"), SourcePoint("head"), .65f);
                    }
                    if (suffix == "head_end")
                    {
                        Vector3 head = SourcePoint("head"), spine = SourcePoint("spine_03");
                        return head + (head - spine) * .40f;
                    }
                }
                return space.InverseTransformPoint(mappedBones[suffix].position);
            }
            Vector3 WolfPoint(string name)
            {
                // Tries both mixamorig name separators first, then falls back to the wolf rig's
                // own joint names.
                Transform t = wolfBones.FirstOrDefault(x => x.name == "mixamorig:" + name || x.name == "mixamorig_" + name);
                if (!t)
                {
                    string lateral = name.StartsWith("Left") ? "l" : name.StartsWith("Right") ? "r" : null;
                    // Example: "LeftForeArm" gives lateral "l" and human "ForeArm", so the search
                    // is for "Wolf_l_FrontLeg_KneeSHJnt".
                    string human = lateral == null ? name : name.Substring(lateral == "l" ? 4 : 5);
                    string joint = human switch
                    {
                        "Hips" => "ROOT",
                        "Spine" => "Spine_01",
                        "Spine1" => "Spine_02",
                        "Spine2" => "Spine_Top",
                        "Neck" => "Neck_02",
                        "Head" => "Head_Jaw",
                        "HeadTop_End" => "Head_Top",
                        "Arm" => lateral + "_FrontLeg_Hip",
                        "ForeArm" => lateral + "_FrontLeg_Knee",
                        "Hand" => lateral + "_FrontLeg_Ankle",
                        "UpLeg" => lateral + "_HindLeg_Hip",
                        "Leg" => lateral + "_HindLeg_Knee1",
                        "Foot" => lateral + "_HindLeg_Ankle",
                        "ToeBase" => lateral + "_HindLeg_Toe",
                        _ => throw new InvalidOperationException("Unmapped wolf joint: " + name)
                    };
                    t = wolfBones.FirstOrDefault(x => x.name == "Wolf_" + joint + "SHJnt");
                }
                if (!t) throw new InvalidOperationException("Missing transformation landmark: " + name);
                // Bring the wolf landmark into the body's scale.
                return space.InverseTransformPoint(t.position) / wolfScale;
            }
        }

        /// <summary>
        /// Returns a new mesh in space, posed as skin currently is, whose frames hold per-vertex
        /// offsets to the crouch and wolf positions. It throws on an unreadable mesh, and the
        /// renderer's own mesh is not assigned anything new.
        /// </summary>
        public Mesh Bake(SkinnedMeshRenderer skin)
        {
            Mesh original = skin.sharedMesh;
            if (!original || !original.isReadable) throw new InvalidOperationException("Transformation requires a readable mesh: " + skin.name);
            var bones = skin.bones;
            // Each matrix takes a bind-space vertex to its current posed position in space. Bones
            // must line up by index with the mesh's bindposes.
            Matrix4x4[] bindPoses = bones.Select((bone, i) => space.worldToLocalMatrix * bone.localToWorldMatrix * original.bindposes[i]).ToArray();
            string[] regions = bones.Select(b => mappedRig ? MappedRegion(b.name) : Region(b.name)).ToArray();
            Vector3[] vertices = original.vertices, middle = new Vector3[vertices.Length], end = new Vector3[vertices.Length];
            BoneWeight[] weights = original.boneWeights;

            // Each nonzero influence warps the posed point along its bone's segment and adds the
            // result by its weight, so a vertex's target is the weighted blend of its bones'
            // warps.
            void Add(int bone, float weight, int i, Vector3 point)
            {
                if (weight <= 0f) return;
                string region = regions[bone];
                // Hands, feet and limb chains reach only part of the way onto the wolf frame.
                float reach = region.StartsWith("hand") || region.StartsWith("foot") ? .6f : region.Contains("arm") || region.StartsWith("thigh") || region.StartsWith("shin") ? .7f : 1f;
                middle[i] += Warp(point, region, crouch, 1f) * weight;
                end[i] += Warp(point, region, wolf, reach) * weight;
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                BoneWeight w = weights[i];
                // Linear blend skinning: the posed position is the weighted sum of the vertex
                // under its four bone matrices.
                Vector3 point = bindPoses[w.boneIndex0].MultiplyPoint3x4(vertices[i]) * w.weight0 + bindPoses[w.boneIndex1].MultiplyPoint3x4(vertices[i]) * w.weight1
                    + bindPoses[w.boneIndex2].MultiplyPoint3x4(vertices[i]) * w.weight2 + bindPoses[w.boneIndex3].MultiplyPoint3x4(vertices[i]) * w.weight3;
                Add(w.boneIndex0, w.weight0, i, point); Add(w.boneIndex1, w.weight1, i, point); Add(w.boneIndex2, w.weight2, i, point); Add(w.boneIndex3, w.weight3, i, point);
                // Both targets are kept at or above y = .005 in space.
                middle[i].y = Mathf.Max(.005f, middle[i].y);
                end[i].y = Mathf.Max(.005f, end[i].y);
                // Blend-shape frames store offsets from the base vertex, so the targets become
                // deltas and the posed point becomes the base.
                middle[i] -= point; end[i] -= point; vertices[i] = point;
            }

            Mesh blended = UnityEngine.Object.Instantiate(original);
            try
            {
                blended.name = "Keeper morph snapshot";
                // Removes the copied blend shapes so Crouch and Wolf are the only frames, at
                // indices 0 and 1.
                blended.ClearBlendShapes();
                blended.vertices = vertices;
                // Emptying weights and bind poses leaves a static mesh that holds the baked pose.
                blended.boneWeights = Array.Empty<BoneWeight>();
                blended.bindposes = Array.Empty<Matrix4x4>();
                blended.RecalculateNormals();
                blended.RecalculateBounds();
                // Null normal and tangent deltas keep the recalculated base normals for both
                // shapes.
                blended.AddBlendShapeFrame("Crouch", 100f, middle, null, null);
                blended.AddBlendShapeFrame("Wolf", 100f, end, null, null);
                return blended;
            }
            catch
            {
                // A failure destroys the copy before rethrowing, so no stray mesh is left.
                if (Application.isPlaying) UnityEngine.Object.Destroy(blended); else UnityEngine.Object.DestroyImmediate(blended);
                throw;
            }
        }

        /// <summary>
        /// Maps a human bone name to a segment key by the first matching substring, so order
        /// matters; thigh and shin are tested before foot. The side is l only for names ending in
        /// _l. Names matching nothing, and not hip or root, fall into the head region.
        /// </summary>
        static string Region(string name)
        {
            string side = name.EndsWith("_l") ? "l" : "r";
            if (name.Contains("upperleg")) return "thigh" + side;
            if (name.Contains("lowerleg")) return "shin" + side;
            if (name.Contains("foot") || name.Contains("ball")) return "foot" + side;
            if (name.Contains("upperarm")) return "arm" + side;
            if (name.Contains("lowerarm")) return "forearm" + side;
            if (new[] { "hand", "thumb", "index", "middle", "ring", "pinky" }.Any(name.Contains)) return "hand" + side;
            if (name.Contains("shoulder")) return "shoulder" + side;
            if (name.Contains("spine_01")) return "spine1";
            if (name.Contains("spine_02")) return "spine2";
            if (name.Contains("spine_03")) return "chest";
            if (name.Contains("neck")) return "neck";
            return name.Contains("hip") || name.Contains("root") ? "pelvis" : "head";
        }

        /// <summary>
        /// Mapped rigs carry Left or Right prefixes. Unknown names on either path fall into the
        /// head region.
        /// </summary>
        static string MappedRegion(string rawName)
        {
            string name = GentlemanTravelBones.ShortName(rawName);
            if (name.StartsWith("Left") || name.StartsWith("Right"))
            {
                bool left = name.StartsWith("Left");
                string side = left ? "l" : "r";
                string human = name.Substring(left ? 4 : 5);
                return human switch
                {
                    "Shoulder" => "shoulder" + side,
                    "Arm" => "arm" + side,
                    "ForeArm" => "forearm" + side,
                    "Hand" => "hand" + side,
                    "UpLeg" => "thigh" + side,
                    "Leg" => "shin" + side,
                    "ToeBase" or "Foot" => "foot" + side,
                    _ => "head"
                };
            }
            return name switch
            {
                "Hips" => "pelvis",
                "Spine" => "spine1",
                "Spine1" or "Spine01" => "spine2",
                "Spine2" or "Spine02" => "chest",
                "Neck" => "neck",
                _ => "head"
            };
        }

        /// <summary>
        /// Projects point onto the source segment: span is its fraction along from→to, which may
        /// fall outside 0–1, and radial is its offset at right angles. The result keeps span along
        /// the target segment and turns radial by the rotation between the two axes, scaled by
        /// radius. Example: source (0,0,0)→(0,1,0), target (0,0,0)→(0,0,2), point (0.1,0.5,0) and
        /// radius 1 give span 0.5, radial (0.1,0,0) and a result of (0.1,0,1).
        /// </summary>
        Vector3 Warp(Vector3 point, string region, Dictionary<string, Vector3> target, float radius)
        {
            var (from, to) = segments[region];
            Vector3 axis = source[to] - source[from];
            Vector3 targetAxis = target[to] - target[from];
            // The floor keeps a zero-length source segment from dividing by zero.
            float span = Vector3.Dot(point - source[from], axis) / Mathf.Max(1e-6f, axis.sqrMagnitude);
            Vector3 radial = point - source[from] - axis * span;
            return Quaternion.FromToRotation(axis, targetAxis) * radial * radius + targetAxis * span + target[from];
        }
    }
}
