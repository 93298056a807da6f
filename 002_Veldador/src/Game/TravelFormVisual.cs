/*
 * Replaces a player's native body with a travel form each frame through Present, which the caller
 * keeps calling with the requested form. Bat, wolf and lycan-combat are built here as a
 * WildlifeMotion under the anchor with copied materials, while cloak and direwolf are handed to
 * HumanTravelVisual. The native body's renderers and lights are switched off, and their prior
 * states are kept for Restore. Changes between human and the wolf forms run through
 * KeeperWolfMorph. On a return to human the animal stays shown until the morph finishes, and then
 * Clear tears everything down.
 */
using System.Collections.Generic;
using System.Linq;
using Veldador.Prototype;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game;

// Owns travel-only animal and cloak forms shown in place of the native body.
public sealed class TravelFormVisual
{
    public const float LycanHeight = 2.7f, WolfSize = 1.5882353f, BatSize = 2;

    UnityEngine.GameObject root;
    WildlifeMotion motion;
    readonly HumanTravelVisual human = new();
    readonly KeeperWolfMorph wolfMorph = new();
    readonly Dictionary<UnityEngine.Renderer, bool> hidden = new();
    readonly Dictionary<Light, bool> hiddenLights = new();
    readonly List<UnityEngine.Material> materials = new();
    /// <summary>
    /// Every renderer under root, inactive ones included, for TryNameplateAnchor.
    /// </summary>
    Renderer[] nameplateMeshes;
    /// <summary>
    /// hiddenBody is the body whose renderers are currently switched off, and trackedBody is the
    /// body whose NativeLady is watched for rebuilds.
    /// </summary>
    Transform hiddenBody, trackedBody;
    NativeLady nativeLady;
    /// <summary>
    /// -1 means no BodyVersion has been seen yet, so the first one read marks the body dirty.
    /// </summary>
    int nativeBodyVersion = -1;
    string shown;
    /// <summary>
    /// dirty forces the body's renderers to be collected and hidden again, and returning is set
    /// while the morph back to human runs.
    /// </summary>
    bool dirty, returning;
    float batHoverHeight;
    const float BatNameplateOffset = 1.11f;
    int lastStrike;
    /// <summary>
    /// Null while morphing in either direction and for any form other than wolf or lycan-combat;
    /// &amp;&amp; binds tighter than || here, so the last two checks group together.
    /// </summary>
    internal GameObject EyeLightModel => returning || Transitioning || shown != "wolf" && shown != "lycan-combat" ? null : CameraModel;
    public GameObject CameraModel => motion ? motion.Visual : null;
    internal Transform CameraBody => root ? root.transform : null;
    public static bool IsAnimal(string form) => form is "bat" or "wolf" or "lycan-combat";
    public bool Transitioning => wolfMorph.Running;
    public void InvalidateBody() => dirty = true;

    public bool TryNameplateAnchor(out Vector3 point)
    {
        point = default;
        if (root == null || !root.activeInHierarchy || nameplateMeshes == null) return false;
        // The bat uses a fixed point above its root rather than its mesh bounds.
        if (shown == "bat") { point = root.transform.position + Vector3.up * BatNameplateOffset; return true; }
        var found = false; var bounds = new Bounds();
        foreach (var renderer in nameplateMeshes)
        {
            // Only visible mesh and skinned renderers count, so particles, lines and hidden parts
            // do not push the anchor up.
            if (renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy || renderer is not MeshRenderer and not SkinnedMeshRenderer) continue;
            if (!found) { bounds = renderer.bounds; found = true; } else bounds.Encapsulate(renderer.bounds);
        }
        // The anchor is centred over the union of the bounds, 0.08 above its top; the method
        // returns false when no renderer qualifies.
        if (found) point = new Vector3(bounds.center.x, bounds.max.y + 0.08f, bounds.center.z);
        return found;
    }

    public void Present(string form, Transform anchor, Transform body, float speed, float dt,
                        bool striking = false, int strikeId = 0, string lycanCoat = "brown-tan", bool climbing = false, bool batLanded = false)
    {
        // Commit the form that launched the strike.
        if (striking && root != null && shown != form) form = shown;
        // A request for a form that is neither animal, cloak nor direwolf while a wolf form is up
        // starts the reverse morph once and keeps the wolf form driven. If another form arrives
        // while returning, the else branch cancels the return and morphs forward again.
        if (!IsAnimal(form) && form != "cloak" && form != "direwolf" && root != null && (shown == "wolf" || shown == "lycan-combat"))
        {
            if (!returning)
            {
                Restore(); wolfMorph.Begin(root.transform, body, motion.Visual, true); returning = true; dirty = true;
            }
            form = shown;
        }
        else if (returning)
        { wolfMorph.Clear(); returning = false; Restore(); wolfMorph.Begin(root.transform, body, motion.Visual, false); dirty = true; }
        // Cloak and direwolf are drawn by HumanTravelVisual, so any animal root is torn down
        // first.
        if (form is "cloak" or "direwolf")
        { if (root != null) Clear(); human.Present(form, anchor, body, speed, dt); return; }
        human.Clear();
        if (!IsAnimal(form)) { Clear(); return; }
        if (root == null || shown != form)
        {
            Clear();
            root = new GameObject("Keeper travel " + form); root.transform.SetParent(anchor, false);
            // The inverse of the anchor's world scale cancels it, so the form keeps its own size:
            // an anchor scaled by 2 gives a local scale of 0.5.
            var s = anchor.lossyScale; root.transform.localScale = new Vector3(1 / s.x, 1 / s.y, 1 / s.z);
            root.transform.rotation = body != null ? Quaternion.Euler(0, body.eulerAngles.y, 0) : anchor.rotation;
            motion = root.AddComponent<WildlifeMotion>();
            // Both wolf forms use the lycan model at WolfSize, and the bat uses size 2.
            motion.Initialize(form == "bat" ? "bat" : "lycan", form == "bat" ? 2 : WolfSize, false);
            if (form != "bat") LycanCoats.Apply(motion.Visual, lycanCoat);
            if (form == "bat")
            {
                var focus = new CameraFaceFocus();
                float target = focus.TryEyes(body, out var eye) ? eye.y - anchor.position.y : 1.7f * Mathf.Abs(anchor.lossyScale.y);
                float bat = focus.TryEyes(motion.Visual.transform, out var visual) ? visual.y - root.transform.position.y : 0;
                // Lines the bat's eyes up with the body's: with body eyes 1.6 above the anchor and
                // bat eyes 0.3 above its root, the root hovers at 1.3. Without body eyes the
                // height is 1.7 times the anchor's height scale, and without bat eyes the bat
                // offset is 0.
                batHoverHeight = target - bat;
            }
            nameplateMeshes = root.GetComponentsInChildren<UnityEngine.Renderer>(true);
            // Only active colliders are found and disabled.
            foreach (var collider in root.GetComponentsInChildren<UnityEngine.Collider>()) collider.enabled = false;
            foreach (var renderer in root.GetComponentsInChildren<UnityEngine.Renderer>())
            {
                // Wolf forms go on layer 2, Unity's built-in Ignore Raycast layer.
                if (form != "bat") renderer.gameObject.layer = 2;
                var copies = new List<UnityEngine.Material>();
                foreach (var source in renderer.sharedMaterials)
                {
                    // Each material is copied per renderer, so the eye lamp and matte changes stay
                    // on this form and can be destroyed in Clear.
                    var copy = new UnityEngine.Material(source);
                    if (form != "bat") LycanEyeLamp.Prepare(copy);
                    WorldMattePolicy.Apply(copy, false); materials.Add(copy); copies.Add(copy);
                }
                renderer.sharedMaterials = copies.ToArray();
            }
            if (form != "bat") wolfMorph.Begin(root.transform, body, motion.Visual, false);
            shown = form;
        }
        // A new body resets the NativeLady watch so that its version is read afresh.
        if (trackedBody != body)
        {
            trackedBody = body;
            nativeLady = body ? body.GetComponentInChildren<NativeLady>(true) : null;
            nativeBodyVersion = -1;
        }
        // A changed BodyVersion means the body was rebuilt, so its new renderers have to be hidden
        // too.
        if (nativeLady && nativeLady.BodyVersion != nativeBodyVersion)
        {
            nativeBodyVersion = nativeLady.BodyVersion;
            dirty = true;
        }
        if (body != hiddenBody || dirty)
        {
            // Previous states are restored before recording, so each saved state is the body's own
            // and not an earlier forced-off value.
            Restore(); hiddenBody = body;
            if (body != null)
            {
                foreach (var renderer in body.GetComponentsInChildren<UnityEngine.Renderer>(true)) { hidden[renderer] = renderer.forceRenderingOff; renderer.forceRenderingOff = true; }
                foreach (var light in body.GetComponentsInChildren<Light>(true)) { hiddenLights[light] = light.enabled; light.enabled = false; }
            }
            dirty = false;
        }
        // The bat sits 0.15 up when landed and at the hover height otherwise; wolf forms sit on
        // the anchor.
        root.transform.position = anchor.position + Vector3.up * (form == "bat" ? batLanded ? .15f : batHoverHeight : 0);
        root.transform.rotation = body != null ? Quaternion.Euler(0, body.eulerAngles.y, 0) : anchor.rotation;
        // A new strike id first resets the animation with a zero-step idle, so each strike starts
        // its windup fresh.
        if (striking && strikeId != lastStrike) motion.Animate(0, false, false, 0, "idle");
        lastStrike = strikeId;
        // Moving counts from a speed above 0.05, and climb outranks windup.
        motion.Animate(dt, speed > .05f, false, speed, climbing ? "climb" : striking ? "windup" : "idle");
        wolfMorph.Tick(dt);
        // Once the reverse morph has stopped, the whole form is removed.
        if (returning && !wolfMorph.Running) Clear();
    }

    void Restore()
    {
        // Destroyed renderers and lights fail the check and are skipped.
        foreach (var item in hidden) if (item.Key) item.Key.forceRenderingOff = item.Value;
        foreach (var item in hiddenLights) if (item.Key) item.Key.enabled = item.Value;
        hiddenLights.Clear(); hidden.Clear(); hiddenBody = null;
    }

    public void Clear()
    {
        human.Clear();
        wolfMorph.Clear();
        Restore();
        if (root != null) { root.SetActive(false); Dispose(root); }
        foreach (var material in materials) if (material != null) Dispose(material);
        materials.Clear(); root = null; motion = null; shown = null;
        nameplateMeshes = null;
        trackedBody = null; nativeLady = null; nativeBodyVersion = -1;
        returning = false;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame in play mode; edit mode needs DestroyImmediate.
    /// </summary>
    static void Dispose(UnityEngine.Object value)
    { if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value); }
}
