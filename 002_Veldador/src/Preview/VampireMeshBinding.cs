/*
 * Fits a skinned mesh from one rig onto another rig's bones, and provides a preview behaviour that
 * swaps it onto a spawned gentleman or lady. Build matches bones by normalised name and derives a
 * feet-anchored scale and rotation from the two bind poses. It then transforms the copied mesh's
 * vertices, normals and tangents into the target's space and gives it the target bones and bind
 * poses. VampireSwapTest samples an action each frame, builds one replacement per body renderer on
 * first use, and toggles that renderer between its original and replacement mesh, bones and
 * materials.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Veldador.Preview
{
    /// <summary>Remaps vampire mesh coordinates onto the current Keeper's rig without changing bone names.</summary>
    public static class VampireMeshBinding
    {
        /// <summary>
        /// Strips any prefix up to the last colon and the mixamorig_ prefix, lowercases, and maps
        /// three aliases; for example, mixamorig:Spine01 becomes spine1, so both rigs compare on
        /// one spelling.
        /// </summary>
        static string Canonical(string name)
        {
            name = name[(name.LastIndexOf(':') + 1)..].Replace("mixamorig_", "").ToLowerInvariant();
            return name switch { "spine01" => "spine1", "spine02" => "spine2", "head_end" => "headtop_end", _ => name };
        }
        public sealed class Result
        {
            public Mesh mesh;
            public Transform[] bones;
            public float scale;
            public float maxJointError;
            public float meanJointError;
        }
        public static Result Build(SkinnedMeshRenderer source, SkinnedMeshRenderer target)
        {
            int Find(Transform[] bones, string name) => Array.FindIndex(bones, q => Canonical(q.name) == name);
            Vector3 Point(Transform[] bones, Matrix4x4[] poses, string name)
            {
                int i = Find(bones, name);
                if (i < 0) throw new Exception("Missing bone " + name);
                // Column 3 of the inverse bind pose is the joint's position in mesh space at bind
                // time.
                return poses[i].inverse.GetColumn(3);
            }
            Vector3 Feet(Transform[] bones, Matrix4x4[] poses) =>
                (Point(bones, poses, "leftfoot") + Point(bones, poses, "rightfoot")) * 0.5f;
            Quaternion Basis(Transform[] bones, Matrix4x4[] poses)
            {
                Vector3 up = (Point(bones, poses, "head") - Feet(bones, poses)).normalized;
                Vector3 across = Point(bones, poses, "rightshoulder") - Point(bones, poses, "leftshoulder");
                // Forward is perpendicular to both the shoulder line and the feet-to-head axis,
                // giving each rig a frame independent of how it was oriented in mesh space.
                Vector3 forward = Vector3.Cross(across, up).normalized;
                return Quaternion.LookRotation(forward, up);
            }
            Transform[] sourceBones = source.bones;
            Transform[] destinationBones = target.bones;
            Matrix4x4[] sourcePoses = source.sharedMesh.bindposes;
            Matrix4x4[] targetPoses = target.sharedMesh.bindposes;
            Vector3 sourceFeet = Feet(sourceBones, sourcePoses);
            Vector3 targetFeet = Feet(destinationBones, targetPoses);
            float targetHeight = Vector3.Distance(Point(destinationBones, targetPoses, "head"), targetFeet);
            float sourceHeight = Vector3.Distance(Point(sourceBones, sourcePoses, "head"), sourceFeet);
            // A target 1.8 tall and a source 2.0 tall give s 0.9.
            float s = targetHeight / sourceHeight;
            Quaternion rotation = Basis(destinationBones, targetPoses) * Quaternion.Inverse(Basis(sourceBones, sourcePoses));
            // Moves the source feet to the origin, then rotates, scales and places them on the
            // target feet.
            Matrix4x4 Align = Matrix4x4.TRS(targetFeet, rotation, Vector3.one * s) * Matrix4x4.Translate(-sourceFeet);
            // Instantiate copies the mesh, so the edits below leave the source asset unmodified.
            var result = new Result { mesh = UnityEngine.Object.Instantiate(source.sharedMesh), bones = new Transform[sourceBones.Length], scale = s };
            var aligned = new Matrix4x4[sourceBones.Length];
            for (int v = 0; v < sourceBones.Length; v++)
            {
                // Every source bone must have a same-named target bone, otherwise Build throws.
                int m = Find(destinationBones, Canonical(sourceBones[v].name));
                if (m < 0) throw new Exception("Unmatched vampire bone " + sourceBones[v].name);
                // Kept in source order, so each vertex bone index still refers to the same joint,
                // now a target transform.
                result.bones[v] = destinationBones[m];
                // Target bind poses fit the realigned vertices to the target skeleton.
                aligned[v] = targetPoses[m];
                // Distance between the aligned source joint and the target joint it now follows.
                float e = Vector3.Distance(Align.MultiplyPoint3x4(sourcePoses[v].inverse.GetColumn(3)), targetPoses[m].inverse.GetColumn(3));
                result.maxJointError = Mathf.Max(result.maxJointError, e);
                // Accumulates the mean directly by dividing each error by the bone count.
                result.meanJointError += e / sourceBones.Length;
            }
            Mesh mesh = result.mesh; mesh.name = "Vampire appearance on current Keeper bones (review)";
            mesh.vertices = mesh.vertices.Select(v => Align.MultiplyPoint3x4(v)).ToArray();
            // Normals and tangents are only rotated, since a uniform scale doesn't change
            // direction; tangent w keeps its handedness.
            mesh.normals = mesh.normals.Select(n => (rotation * n).normalized).ToArray();
            mesh.tangents = mesh.tangents.Select(t => { var u = rotation * new Vector3(t.x, t.y, t.z); return new Vector4(u.x, u.y, u.z, t.w); }).ToArray();
            // Bounds are recalculated because the vertices moved.
            mesh.bindposes = aligned; mesh.RecalculateBounds();
            return result;
        }
        /// <summary>
        /// Uses the same name match as Find inside Build.
        /// </summary>
        internal static int FindBone(Transform[] bones, string name) => Array.FindIndex(bones, b => Canonical(b.name) == name);
    }
    public sealed class VampireSwapTest : MonoBehaviour
    {
        /// <summary>
        /// Display labels; Male and Female hold the matching clip names at the same index, so all
        /// three arrays must stay the same length.
        /// </summary>
        public static readonly string[] Actions = { "Idle", "Walk", "Run", "Jump", "Attack", "Gather", "Swim", "Tread water", "Death", "Grip" };
        static readonly string[] Male = { "Natural idle", "Walking", "Running", "Standing jump", "Right slash", "Gather loot", "Swim forward", "Tread water", "Death", "Lantern grip idle" };
        static readonly string[] Female = { "Natural idle", "Walk", "Run", "Jump", "Attack", "Gather", "Swim", "Tread water", "Death", "Lantern" };
        public GameObject maleSource, femaleSource;
        public Material maleMaterial, femaleMaterial;
        public bool vampire = true, female, playing = true;
        [Range(-180f, 180f)] public float viewingAngle;
        [Range(0f, 1f)] public float normalizedTime;
        public int action;
        GameObject actor;
        Veldador.Game.NativeGentleman man;
        Veldador.Game.NativeLady lady;
        Veldador.Characters.VictorianGentleman.GentlemanApparel[] apparel;
        /// <summary>
        /// Per-renderer cache of the original mesh, materials, bones and property block, plus the
        /// replacement; applied is null until first set, so the first Sample always applies.
        /// </summary>
        sealed class Swap { public Mesh original; public Material[] materials; public Transform[] bones; public VampireMeshBinding.Result replacement; public bool? applied; public MaterialPropertyBlock properties; }
        readonly System.Collections.Generic.Dictionary<SkinnedMeshRenderer, Swap> swaps = new();
        public VampireMeshBinding.Result Latest { get; private set; }
        public SkinnedMeshRenderer Skin => lady ? lady.Body.GetComponent<Veldador.Game.LadyBootSet>().body : man.Skin;
        public GameObject Actor => actor;
        public float Length => lady ? lady.Assets.Clip(Female[action]).length : man.Clip(Male[action]).length;
        bool activeFemale;
        int lastAction = -1;
        float clock;
        void Start() { Sample(0); }
        public void Sample(float fraction)
        {
            // Recreates the actor when the gentleman/lady toggle changes.
            if (!actor || activeFemale != female) Create();
            action = Mathf.Clamp(action, 0, Actions.Length - 1);
            // fraction is clamped to 0..1 and scaled by the clip length.
            if (lady) lady.SampleTravel(Female[action], Length * Mathf.Clamp01(fraction));
            else man.SampleTravel(Male[action], Length * Mathf.Clamp01(fraction));
            var body = Skin;
            if (!swaps.TryGetValue(body, out var swap))
            {
                // Built once per renderer; the cache is cleared only when the actor is recreated
                // or destroyed.
                var model = (female ? femaleSource : maleSource).GetComponentInChildren<SkinnedMeshRenderer>(true);
                swap = new Swap { original = body.sharedMesh, materials = body.sharedMaterials, bones = body.bones,
                    replacement = VampireMeshBinding.Build(model, body), properties = new MaterialPropertyBlock() };
                // The saved property block is restored when switching back to human.
                body.GetPropertyBlock(swap.properties);
                swaps.Add(body, swap);
            }
            Latest = swap.replacement;
            // Returns early when the requested state is already on the renderer.
            if (swap.applied == vampire && body.sharedMesh == (vampire ? swap.replacement.mesh : swap.original)) return;
            swap.applied = vampire;
            body.sharedMesh = vampire ? swap.replacement.mesh : swap.original;
            body.bones = vampire ? swap.replacement.bones : swap.bones;
            body.sharedMaterials = vampire ? new[] { female ? femaleMaterial : maleMaterial } : swap.materials;
            // Clears per-renderer overrides, so the single replacement material shows as is.
            if (vampire) body.SetPropertyBlock(null);
            else body.SetPropertyBlock(swap.properties);
            // Bounds follow the skinned pose even while the renderer is off screen.
            body.updateWhenOffscreen = true;
            // Each gentleman apparel piece refreshes its coverage after the body mesh changes;
            // apparel is null for the lady.
            if (apparel != null) foreach (var a in apparel) a.RefreshCoverage();
        }
        void Create()
        {
            Clear();
            activeFemale = female;
            actor = female ? Veldador.Game.NativeLady.Create(transform, 0, true)
                : Veldador.Game.NativeGentleman.Create(transform, 0, true, true);
            lady = actor.GetComponent<Veldador.Game.NativeLady>();
            // Skin, Length and Sample use lady when it is present, otherwise man.
            man = actor.GetComponent<Veldador.Game.NativeGentleman>();
            apparel = man ? actor.GetComponentsInChildren<Veldador.Characters.VictorianGentleman.GentlemanApparel>(true) : null;
        }
        void Update()
        {
            if (lastAction != action) { clock = 0; lastAction = action; }
            // A 2 s clip at clock 3 gives 0.5, and the Max keeps a zero length from dividing by
            // zero; when paused, the slider value drives sampling.
            if (playing && actor) { clock += Time.deltaTime; normalizedTime = Mathf.Repeat(clock / Mathf.Max(.001f, Length), 1); }
            Sample(normalizedTime);
            transform.localRotation = Quaternion.Euler(0, viewingAngle, 0);
        }
        void OnGUI()
        {
            GUILayout.BeginArea(new Rect(15, 15, 340, 500), GUI.skin.box);
            GUILayout.Label("Vampire mesh swap — isolated review");
            GUILayout.Label("Current Keeper bones and animations");
            female = GUILayout.Toolbar(female ? 1 : 0, new[] { "Gentleman", "Lady" }) == 1;
            vampire = GUILayout.Toolbar(vampire ? 1 : 0, new[] { "Human", "Vampire" }) == 1;
            action = GUILayout.SelectionGrid(action, Actions, 2);
            playing = GUILayout.Toggle(playing, "Play animation (original speed)");
            normalizedTime = GUILayout.HorizontalSlider(normalizedTime, 0, 1);
            GUILayout.Label("Rotate character");
            viewingAngle = GUILayout.HorizontalSlider(viewingAngle, -180, 180);
            if (Latest != null) GUILayout.Label($"Joint alignment: mean {Latest.meanJointError:F3}, max {Latest.maxJointError:F3} model units");
            GUILayout.Label("Visual prototype only. Inspect clothing intersections.\nNo saved Turn/cure state is changed.");
            GUILayout.EndArea();
        }
        void Clear()
        {
            // Uses Destroy in play mode and DestroyImmediate in the editor.
            if (actor) { if (Application.isPlaying) Destroy(actor); else DestroyImmediate(actor); }
            // Replacement meshes are the copies made by Build, so they are destroyed along with
            // the actor.
            foreach (var swap in swaps.Values)
                if (Application.isPlaying) Destroy(swap.replacement.mesh);
                else DestroyImmediate(swap.replacement.mesh);
            swaps.Clear();
            actor = null; man = null; lady = null;
        }
        void OnDestroy() { Clear(); }
    }
}
