/*
 * Shows a coloured moonshard gem on a gentleman's hat socket when the equipped arms piece has a
 * socket holding a moonshard, and hides it otherwise. Apply reads the equipment state, builds the
 * gem under the head bone on first use through Initialize, then sets its mesh, base colour and
 * rank-scaled emission. LateUpdate and OnDisable hide the gem whenever the hat socket renderer is
 * off, and only a later Apply shows it again. GloveBrooch separately hangs a ring of gold beads
 * under a given transform, sharing one mesh and material across every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game {

[DisallowMultipleComponent]
public sealed class GentlemanHatGem : MonoBehaviour {
    const float GemWidth = 0.014f;
    /// <summary>
    /// Parsed once from the Resources text asset and shared by every instance; holds only the
    /// "moonshards" section of the catalog.
    /// </summary>
    static JObject catalog;
    SkinnedMeshRenderer setting;
    GameObject stone;
    MeshFilter filter;
    MeshRenderer surface;
    Material material;
    MaterialPropertyBlock properties;
    /// <summary>
    /// Fitted gem meshes keyed by the shard name before '~', so attunement variants of one shard
    /// reuse one mesh; all are destroyed in OnDestroy.
    /// </summary>
    readonly Dictionary<string, Mesh> cuts = new Dictionary<string, Mesh>(StringComparer.Ordinal);

    public void Apply(NativeGentleman actor, JObject state) {
        var mounted = ArmorPresentation.Equipped(state, "arms");
        // Prefers the nested inspectionDetails object when the equipped entry has one, else keeps
        // the entry itself.
        mounted = mounted?["inspectionDetails"] as JObject ?? mounted;
        var socket = ArmorPresentation.Sockets(mounted).FirstOrDefault();
        // Only when no arms piece is mounted, stored or listed under equippedArmor does the gem
        // fall back to the first visible arms socket.
        if (mounted == null && !GentlemanGearBridge.Stored(state, "arms")
            && (state?["equippedArmor"] as JObject)?["arms"] == null) {
            var visible = (state?["visibleSockets"] as JObject)?["arms"] as JArray;
            socket = visible?.FirstOrDefault() as JObject;
        }
        var attunement = (string)socket?["moonshard"];
        // Hides when there is no attunement, the arms piece is stored, setup fails or the socket
        // renderer is off or inactive.
        if (string.IsNullOrEmpty(attunement)
            || GentlemanGearBridge.Stored(state, "arms")
            || !Initialize(actor) || !setting.enabled || !setting.gameObject.activeInHierarchy) {
            Hide();
            return;
        }
        if (catalog == null) {
            catalog = JObject.Parse(Resources.Load<TextAsset>("Hud/catalog").text)["moonshards"] as JObject;
        }
        var entry = catalog?["attunements"]?[attunement];
        // For an attunement "x~y" the shard is "x"; the colour comes from the full attunement's
        // entry and falls back to the shard's entry.
        var shard = attunement.Split('~')[0];
        var source = MoonshardVisuals.Cut(shard);
        if (source == null || !ColorUtility.TryParseHtmlString(
                (string)(entry ?? catalog?["attunements"]?[shard])?["color"], out var color)) {
            Hide();
            return;
        }
        if (!cuts.TryGetValue(shard, out var mesh)) {
            // Fits the cut into a box 0.014 wide and high and 0.0058 deep, centred on the gem's
            // origin.
            mesh = KeeperMoonshards.Fit(source, new Bounds(Vector3.zero, new Vector3(GemWidth, GemWidth, .0058f)));
            cuts.Add(shard, mesh);
        }
        filter.sharedMesh = mesh;
        properties.SetColor("_BaseColor", color);
        // socket is non-null here because attunement came from it. Rank is clamped to 1..maxRank
        // (default 3) and adds 0.35 emission per step: rank 1 gives 0.65, rank 2 gives 1.0, rank 3
        // gives 1.35 times the linear colour.
        var rank = Mathf.Clamp((int?)socket["rank"] ?? 1, 1, (int?)catalog?["maxRank"] ?? 3);
        properties.SetColor("_EmissionColor", color.linear * (.65f + (rank - 1) * .35f));
        surface.SetPropertyBlock(properties);
        stone.SetActive(true);
    }

    /// <summary>
    /// Builds the gem once and returns true on every later call; returns false without creating
    /// anything if the socket renderer, head bone, matching bind pose or readable vertices are
    /// missing, so the next Apply tries again.
    /// </summary>
    bool Initialize(NativeGentleman actor) {
        if (stone) {
            return true;
        }
        setting = actor.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .FirstOrDefault(r => r.name == "Gentleman Hat Socket");
        var head = actor.Bone("Head");
        if (!setting || !setting.sharedMesh || !head) {
            return false;
        }
        var index = Array.IndexOf(setting.bones, head);
        var binds = setting.sharedMesh.bindposes;
        if (index < 0 || index >= binds.Length) {
            return false;
        }
        var bind = binds[index];
        if (!setting.sharedMesh.isReadable) {
            return false;
        }
        var vertices = setting.sharedMesh.vertices;
        if (vertices.Length == 0) {
            return false;
        }
        var center = Vector3.zero;
        foreach (var vertex in vertices) {
            center += vertex;
        }
        // The average of the mesh-space vertices is the socket's centre; the sign of its x picks
        // which side the gem faces.
        center /= vertices.Length;
        // Near-unit direction (0.96782² + 0.25163² ≈ 1), mostly along ±x with a small +z part.
        var outward = new Vector3(Mathf.Sign(center.x) * .96782f, 0, .25163f);
        // The bind pose carries mesh-space directions into head-bone space, so this rotation is
        // local to the head.
        var rotation = Quaternion.LookRotation(bind.MultiplyVector(outward), bind.MultiplyVector(Vector3.up));
        // World length of the actor's unit x axis, i.e. the actor's scale; Scale divides it by the
        // world length of each gem axis under the head, so the gem's world size follows the actor
        // rather than the head bone's own scale, with 1e-6 preventing division by zero.
        var intended = actor.transform.TransformVector(Vector3.right).magnitude;
        float Scale(Vector3 direction) => intended / Mathf.Max(1e-6f, head.TransformVector(rotation * direction).magnitude);
        var outer = head.TransformVector(rotation * Vector3.forward).normalized;
        stone = new GameObject("Victorian hat socket gemstone") { layer = setting.gameObject.layer };
        stone.transform.SetParent(head, false);
        // Puts the gem at the socket centre in head space, pushed outward by 0.0045 times the
        // actor scale in world units.
        stone.transform.SetLocalPositionAndRotation(
            bind.MultiplyPoint3x4(center) + head.InverseTransformVector(outer * intended * .0045f),
            rotation);
        stone.transform.localScale = new Vector3(
            Scale(Vector3.right), Scale(Vector3.up), Scale(Vector3.forward));
        filter = stone.AddComponent<MeshFilter>();
        surface = stone.AddComponent<MeshRenderer>();
        material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Victorian hat moonshard" };
        material.SetFloat("_Metallic", .15f);
        material.SetFloat("_Smoothness", .85f);
        material.EnableKeyword("_EMISSION");
        surface.sharedMaterial = material;
        surface.shadowCastingMode = setting.shadowCastingMode;
        // Colours go through this property block so the shared material stays unchanged; the gem
        // starts hidden until Apply shows it.
        properties = new MaterialPropertyBlock();
        Hide();
        return true;
    }

    /// <summary>
    /// Only hides; showing again is left to the next successful Apply.
    /// </summary>
    void LateUpdate() {
        if (!setting || !setting.enabled || !setting.gameObject.activeInHierarchy) {
            Hide();
        }
    }

    void Hide() {
        if (stone && stone.activeSelf) {
            stone.SetActive(false);
        }
    }

    void OnDisable() => Hide();

    void OnDestroy() {
        Release(stone);
        Release(material);
        foreach (var cut in cuts.Values) {
            Release(cut);
        }
    }

    /// <summary>
    /// Destroy is deferred and meant for play mode, so edit mode uses DestroyImmediate instead.
    /// </summary>
    static void Release(UnityEngine.Object item) {
        if (!item) {
            return;
        }
        if (Application.isPlaying) {
            Destroy(item);
        } else {
            DestroyImmediate(item);
        }
    }
}

/// <summary>
/// Lazily builds one bead mesh, gold material and bead frame shared by all brooches; each Attach
/// adds a new child renderer, so two calls on one setting stack two frames.
/// </summary>
public static class GloveBrooch {
    static Mesh bead;
    static Material gold;
    static Mesh frame;

    public static void Attach(Transform setting) {
        if (bead == null) {
            // A temporary sphere primitive supplies the built-in sphere mesh; only its GameObject
            // is destroyed, and the shared mesh is kept as the bead.
            var source = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            source.SetActive(false);
            bead = source.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) {
                UnityEngine.Object.Destroy(source);
            } else {
                UnityEngine.Object.DestroyImmediate(source);
            }
            gold = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            gold.SetColor("_BaseColor", new Color(.71f, .61f, .41f));
            gold.SetFloat("_Metallic", .7f);
            gold.SetFloat("_Smoothness", .6f);
        }
        if (frame == null) {
            var combine = new CombineInstance[16];
            for (var i = 0; i < 16; i++) {
                // Beads sit every 22.5 degrees on an ellipse with radii 1.3 and 1.35, each
                // flattened to 0.24 deep, and are merged into one mesh.
                var angle = i * Mathf.PI * 2 / 16;
                combine[i] = new CombineInstance {
                    mesh = bead,
                    transform = Matrix4x4.TRS(new Vector3(Mathf.Cos(angle) * 1.3f,
                        Mathf.Sin(angle) * 1.35f, 0), Quaternion.identity,
                        new Vector3(.46f, .54f, .24f))
                };
            }
            frame = new Mesh { name = "Glove brooch scalloped frame" };
            frame.CombineMeshes(combine);
        }
        var filigree = new GameObject("glove-brooch-filigree") { layer = setting.gameObject.layer };
        filigree.transform.SetParent(setting, false);
        filigree.AddComponent<MeshFilter>().sharedMesh = frame;
        filigree.AddComponent<MeshRenderer>().sharedMaterial = gold;
    }
}
}
