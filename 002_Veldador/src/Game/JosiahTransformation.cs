using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Veldador.Game
{
    /// <summary>Animates one human-to-wolf transformation through blend shapes and shader fades.</summary>
    public sealed class JosiahTransformation : MonoBehaviour
    {
        /// <summary>Authored wolf mesh height measured in Unity units.</summary>
        public const float AuthoredWolfHeight = 1.3076924f;
        /// <summary>Current form, from human (0) to wolf (1).</summary>
        [Range(0f, 1f)] public float form = 1f;
        /// <summary>Seconds crossing between human and wolf extremes.</summary>
        [Min(0.1f)] public float duration = 0.85f;
        /// <summary>Raised when the human form is reached.</summary>
        public UnityEvent humanReady = new UnityEvent();
        /// <summary>Raised when the wolf form is reached.</summary>
        public UnityEvent wolfReady = new UnityEvent();
        /// <summary>True from requested transformation until the animation settles.</summary>
        public bool IsTransforming { get; private set; }
        /// <summary>True when the visible animated mesh should receive the imported wolf gameplay pose.</summary>
        public bool AnimatedWolfVisible
        {
            // Upright-only mode shows the rigged wolf from 0.6 onward. Otherwise it appears only
            // once the form has settled at full wolf.
            get { return uprightOnly ? form >= 0.6f : !IsTransforming && form >= .999f; }
        }
        float target;
        readonly List<Piece> pieces = new List<Piece>();
        GameObject animatedWolf;
        WildlifeMotion animatedMotion;
        bool uprightOnly;
        Vector3 humanScale;
        float wolfScale = 1f;
        bool scaleConfigured;
        float sampledForm = float.NaN;
        bool sampledTransforming;
        List<Mesh> ownedSnapshots;
        /// <summary>Takes ownership of meshes that are destroyed together with this component.</summary>
        internal void OwnSnapshots(List<Mesh> meshes) { ownedSnapshots = meshes; }
        void Awake() { Sample(form); }
        /// <summary>Begins animation toward the upright form.</summary>
        public void BecomeHuman() { Begin(0f); }
        /// <summary>Begins animation toward the standing wolf form.</summary>
        public void BecomeWolf() { Begin(1f); }
        void Begin(float destination)
        {
            target = destination;
            // If the form is already at the target, no animation runs and no ready event fires.
            IsTransforming = !Mathf.Approximately(form, target);
            Sample(form);
        }
        void Update()
        {
            if (!IsTransforming) return;
            // The step per frame is deltaTime/duration. With 0.85 s, a full cross from 0 to 1
            // takes 0.85 s.
            Sample(Mathf.MoveTowards(form, target, Time.deltaTime / Mathf.Max(.1f, duration)));
            if (Mathf.Approximately(form, target))
            {
                IsTransforming = false;
                // Sample again now that IsTransforming is false, so a final pose that depends on
                // that flag, such as the rigged wolf, is applied.
                Sample(form);
                if (target < .5f) humanReady.Invoke(); else wolfReady.Invoke();
            }
        }
        /// <summary>Shows a rigged wolf in place of the morph meshes once the wolf form is reached.</summary>
        /// <param name="visual">Rigged wolf model that is enabled and disabled with the form.</param>
        public void UseAnimatedWolf(GameObject visual, bool uprightOnly = false)
        {
            this.uprightOnly = uprightOnly;
            animatedWolf = visual;
            animatedMotion = visual ? visual.GetComponentInParent<WildlifeMotion>() : null;
            // Setting sampledForm to NaN forces the next Sample to reapply everything, even at the
            // same form.
            sampledForm = float.NaN;
            Sample(form);
        }
        /// <summary>Stops a transient wolf pose at its current exact form for gameplay entry.</summary>
        public void CancelAtCurrentPose() { IsTransforming = false; }
        /// <summary>Applies measured human height and wolf multiplier to the actor root at every sample.</summary>
        public void ConfigureFormScale(Vector3 human, float wolfMultiplier)
        {
            humanScale = human; wolfScale = Mathf.Max(.01f, wolfMultiplier);
            scaleConfigured = true; sampledForm = float.NaN; Sample(form);
        }
        /// <summary>Drives morph, fur, motion, and final model ownership from one scalar.</summary>
        public void Sample(float value)
        {
            // Materials are set up on the first sample; this throws if the shader or the morph
            // meshes are missing.
            if (pieces.Count == 0) InitializeMaterials();
            form = Mathf.Clamp01(value);
            bool animated=AnimatedWolfVisible;
            animatedMotion?.SetTransformationPose(
                uprightOnly ? form < .999f : !animated);
            if (animatedWolf != null && animatedWolf.activeSelf != animated) animatedWolf.SetActive(animated);
            // Visibility is updated every call, but the weights and shader values are reapplied
            // only when the form or transforming state changes.
            if (form==sampledForm && IsTransforming==sampledTransforming) return;
            sampledForm=form; sampledTransforming=IsTransforming;
            // Crouch finishes by 0.45 while cloth runs from 0.05 to 0.85. Human pieces crouch by
            // crouch*(1-cloth), so the crouch rises and then fades as the cloth morph takes over.
            float crouch = Smooth(0f, .45f, form), cloth = Smooth(.05f, .85f, form);
            // Root scale blends from the human scale toward the wolf multiplier. For example, with
            // a multiplier of 1.3 at cloth 0.5, the scale is human*1.15.
            if (scaleConfigured) transform.localScale=humanScale*Mathf.Lerp(1f,wolfScale,cloth);
            float fade = Smooth(.45f, .8f, form);
            float clothFade = .65f * Smooth(.2f, .8f, form);
            foreach (var piece in pieces)
            {
                // Human pieces hide once fade reaches 1. Wolf morph pieces show while fade is
                // above 0, but never in upright-only mode and never while the rigged wolf is
                // shown.
                piece.renderer.enabled = piece.human ? fade < 1f : !uprightOnly && fade > 0f &&
                    (animatedWolf == null || !animated);
                piece.renderer.SetBlendShapeWeight(0,piece.crouchWeight*(piece.human?crouch*(1-cloth):1-cloth));
                piece.renderer.SetBlendShapeWeight(1, piece.human ? piece.wolfWeight*cloth : 0f);
                foreach (var material in piece.materials)
                {
                    material.SetFloat("_FormFade",fade);
                    material.SetFloat("_ClothFade",piece.human?clothFade:0f);
                }
            }
        }
        /// <summary>Duplicates imported materials and replaces only transformation controls.</summary>
        void InitializeMaterials()
        {
            var shader = Shader.Find("Veldador/Josiah Morph");
            if (shader == null) throw new InvalidOperationException("Josiah Morph shader is missing.");
            // Animators are disabled so they cannot overwrite the blend shape weights driven here.
            foreach (var animator in GetComponentsInChildren<Animator>()) animator.enabled = false;
            foreach (var animation in GetComponentsInChildren<Animation>()) animation.enabled=false;
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || renderer.sharedMesh.blendShapeCount < 2)
                    throw new InvalidOperationException("Josiah morph requires two blend shapes on every mesh.");
                bool human = false;
                // A piece counts as human if any ancestor below this root has a name starting with
                // "SylelixMorph".
                for (Transform t = renderer.transform; t != null && t != transform; t = t.parent) human |= t.name.StartsWith("SylelixMorph");
                var originals = renderer.sharedMaterials; var materials = new Material[originals.Length];
                for (int i=0;i<materials.Length;i++)
                {
                    var source = originals[i];
                    var map = source.HasProperty("_BaseColorTexture") ? source.GetTexture("_BaseColorTexture")
                        : source.HasProperty("_BaseMap") ? source.GetTexture("_BaseMap")
                        : source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                    // Each material gets its own copy of the morph shader, so fades stay per
                    // piece; OnDestroy frees them.
                    materials[i]=new Material(shader){name=source.name+" transformation"};
                    materials[i].SetTexture("_MainTex", map);
                    materials[i].SetFloat("_Human", human ? 1f : 0f);
                    // The wolf pieces use a 0.35 alpha cutoff and the human pieces use none.
                    materials[i].SetFloat("_Cutoff",human?0:.35f);
                }
                renderer.sharedMaterials=materials;
                // Off-screen bounds updating is kept on so morphs that move outside the bind
                // bounds are not culled.
                renderer.updateWhenOffscreen=true;
                var mesh=renderer.sharedMesh;
                pieces.Add(new Piece { renderer=renderer, human=human, materials=materials,
                    crouchWeight=mesh.GetBlendShapeFrameWeight(0,mesh.GetBlendShapeFrameCount(0)-1),
                    wolfWeight=mesh.GetBlendShapeFrameWeight(1,mesh.GetBlendShapeFrameCount(1)-1)
                });
            }
            if (pieces.Count==0) throw new InvalidOperationException("No imported Josiah morph meshes found.");
        }
        static float Smooth(float min,float max,float value)
        {
            // Smoothstep: min gives 0, max gives 1. For example, the value 0.625 on (0.45, 0.8)
            // gives t = 0.5, so 0.5.
            float t=Mathf.Clamp01((value-min)/(max-min));
            return t*t*(3f-2f*t);
        }
        void OnDestroy()
        {
            foreach (var piece in pieces) foreach (var material in piece.materials)
                    if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
            pieces.Clear();
            if (ownedSnapshots!=null) foreach(var mesh in ownedSnapshots) if(Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        }
        sealed class Piece
        {
            public SkinnedMeshRenderer renderer;
            public bool human;
            public Material[] materials;
            public float crouchWeight, wolfWeight;
        }
    }
}
