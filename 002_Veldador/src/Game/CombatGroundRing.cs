/*
 * Draws a gold ring on the ground around the encounter this object belongs to, fades it in and
 * out, and bends its mesh over the terrain. Each frame, LateUpdate gets the target center, radius
 * and mode from CombatRingGroup.Layout and eases toward them. It then feeds opacity and cooldowns
 * to the material, draws the shared effects and both cooldown labels, and resamples the ground at
 * most ten times a second. TryEncounter supplies the encounter id that matches this ring with the
 * local player's ring and with group guard state. Awake creates the footprint object, mesh and
 * material, and OnDestroy destroys them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Veldador.Workshop;

namespace Veldador.Game {
    /// <summary>Gold ring around the current combat encounter, conformed to the terrain under it.</summary>
    public sealed class CombatGroundRing : MonoBehaviour {
        private WildlifeCombat combat;
        private TownWildlife world;
        private RemoteKeeperCombat remote;
        private RemoteKeeper remoteKeeper;
        /// <summary>
        /// The ring has 96 angular steps with three vertices across its width, which gives 96 × 3 =
        /// 288 vertices. Each step has two bands of two triangles, which gives 96 × 2 × 6 = 1152
        /// indices, matching the array sizes below.
        /// </summary>
        const int Segments = 96, Rows = 3;
        readonly SharedRingEffects sharedEffects = new SharedRingEffects();
        readonly Vector3[] vertices = new Vector3[288];
        readonly int[] indices = new int[1152];
        readonly bool[] supported = new bool[288];
        readonly Color[] colors = new Color[288];
        readonly float[] coverage = new float[288];
        GameObject footprint;
        Mesh mesh;
        Material material;
        CombatCooldownLabel attackLabel, guardLabel;
        MooncraftDescriptions gems;
        MeshRenderer renderer;
        /// <summary>
        /// rebuildAt is the unscaled time before which Rebuild won't run again; sampledCenter and
        /// sampledRadius record what the current mesh was built from.
        /// </summary>
        float opacity, radius, rebuildAt, cooperative;
        Vector3 center, sampledCenter;
        float sampledRadius;
        /// <summary>
        /// A ring on a remote keeper reads that peer's published combat motion; otherwise the local
        /// session state supplies the guard record.
        /// </summary>
        internal JObject GuardSnapshot => remote != null ? remoteKeeper?.PublicPeer?["combatMotion"]?["guard"] as JObject : GameFlow.Current?.session.State?["unityCombat"]?["guard"] as JObject;
        internal GameObject SceneVisual => footprint;

        void Awake() {
            combat = GetComponent<WildlifeCombat>(); world = GetComponent<TownWildlife>(); remote = GetComponent<RemoteKeeperCombat>(); remoteKeeper = GetComponent<RemoteKeeper>();
            footprint = new GameObject("Combat ground sigil - shared footprint");
            footprint.SetActive(false);
            mesh = new Mesh { name = "Terrain-conforming combat sigil" };
            mesh.MarkDynamic();
            var uv = new Vector2[vertices.Length];
            for (int s = 0; s < Segments; s++) {
                float angle = s * Mathf.PI * 2f / Segments;
                for (int r = 0; r < Rows; r++) {
                    // Rows sit at 0.8, 0.9 and 1.0 of the radius, so the UVs form a band between
                    // 0.4 and 0.5 from the texture center.
                    float unit = Mathf.Lerp(.8f, 1f, r / (float)(Rows - 1));
                    uv[s * Rows + r] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * unit * .5f + Vector2.one * .5f;
                    // The outer row only closes the band inside it and starts no triangles.
                    if (r == Rows - 1) continue;
                    // The modulo joins segment 95 back to segment 0 to close the loop, and t gives
                    // each segment two bands of six indices; for example, s = 1 and r = 1 gives t
                    // = 18.
                    int a = s * Rows + r, b = ((s + 1) % Segments) * Rows + r, t = (s * 2 + r) * 6;
                    indices[t] = a; indices[t+1] = b; indices[t+2] = a + 1; indices[t+3] = a + 1; indices[t+4] = b; indices[t+5] = b + 1;
                }
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = indices;
            footprint.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(Resources.Load<Shader>("CombatRing/CombatRing"));
            material.mainTexture = Resources.Load<Texture2D>("CombatRing/CelestialGold");
            renderer = footprint.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.allowOcclusionWhenDynamic = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        }

        void OnEnable() => CombatRingGroup.Register(this);

        /// <summary>
        /// Checks a remote keeper first, then an NPC target, then wildlife, and returns at the
        /// first source that applies; an inactive or disabled component returns false.
        /// </summary>
        internal bool TryEncounter(out string id, out Vector3 player, out Vector3 target) {
            id = null; player = target = transform.position;
            if (!isActiveAndEnabled) return false;
            if (remote != null) {
                if (!remote.TryFacing(out target)) return false;
                // The target is flattened to this transform's height, and an empty TargetId counts
                // as no encounter.
                target.y = player.y; id = remote.TargetId; return !string.IsNullOrEmpty(id);
            }
            var npc = GetComponent<NpcCombat>()?.RingTarget;
            if (npc != null && GameFlow.Current != null && !WildlifeCombat.KeeperDown) { player = GameFlow.Current.player.transform.position; target = npc.transform.position; id = npc.Id; return true; }
            if (combat == null) combat = GetComponent<WildlifeCombat>();
            if (world == null) world = GetComponent<TownWildlife>();
            WildlifeActor actor = combat != null ? combat.RingTarget : null;
            if (combat == null || !combat.Ready || combat.Dead || actor == null) return false;
            player = world.PlayerPosition; target = actor.GroundPosition; id = actor.Id; return true;
        }

        void LateUpdate() {
            using var visual = new GraphicsPathDiagnostics.Scope("LateUpdate/CombatGroundRing");
            // hideAll hides the ring at once and skips the fade.
            bool candidate = CombatRingGroup.Layout(this, out var desiredCenter, out var desiredRadius, out var cooperativeFight, out bool hideAll);
            if (hideAll) { opacity = 0f; footprint.SetActive(false); return; }
            // Opacity moves 4 units a second toward 0.95 or 0, so a fade from 0 takes about 0.24
            // s.
            opacity = Mathf.MoveTowards(opacity, candidate ? .95f : 0f, Time.deltaTime * 4f);
            footprint.SetActive(opacity > .005f);
            if (!footprint.activeSelf) return;
            if (candidate) {
                // This is true only on the first visible frame of a fade-in, so the ring jumps to
                // its target instead of sliding from a stale center.
                bool introStarted = opacity <= Time.deltaTime * 4f + .001f;
                // Otherwise the ring eases by Time.deltaTime × 12 (capped at 1), which is 20% of
                // the gap per frame at 60 fps.
                center = introStarted ? desiredCenter : Vector3.Lerp(center, desiredCenter, Mathf.Min(1f, Time.deltaTime * 12f));
                radius = introStarted ? desiredRadius : Mathf.Lerp(radius, desiredRadius, Mathf.Min(1f, Time.deltaTime * 12f));
            }
            cooperative = Mathf.MoveTowards(cooperative, cooperativeFight ? 1f : 0f, Time.deltaTime * 4f);
            material.SetFloat("_Cooperative", cooperative); material.SetFloat("_Opacity", opacity);
            CombatGroundRing localRing = GameFlow.Current?.GetComponent<CombatGroundRing>();
            // Cooldowns show only when the local player's ring and this ring report the same
            // encounter id.
            bool localFight = localRing != null && localRing.TryEncounter(out string localId, out _, out _) && TryEncounter(out string owner, out _, out _) && localId == owner;
            // DrawCooldownLabels below may overwrite both cooldown values set here.
            material.SetFloat("_AbilityCooldown", localFight ? GameFlow.Current.GetComponent<KnifeAbilityAction>()?.Fraction ?? 0 : 0);
            material.SetFloat("_GuardCooldown", localFight ? GameFlow.Current.GetComponent<GuardAction>()?.Fraction ?? 0 : 0);
            DrawCooldownLabels(localFight);
            // Effects face along the camera's right vector flattened onto the ground, and fall
            // back to world right when there is no camera or it looks nearly straight down.
            if (TryEncounter(out var encounterId, out _, out _)) sharedEffects.Draw(footprint.transform, material, encounterId, center, radius, Camera.main != null ? Vector3.ProjectOnPlane(Camera.main.transform.right, Vector3.up) is Vector3 right && right.sqrMagnitude > .001f ? right.normalized : Vector3.right : Vector3.right, opacity);
            // A rebuild runs at most once per 0.1 s of unscaled time. It happens only when the
            // bounds are empty (as before the first build), the center has moved more than 0.05
            // units (0.0025 squared) or the radius has changed by more than 0.03.
            if (Time.unscaledTime >= rebuildAt && (mesh.bounds.size == Vector3.zero || (center - sampledCenter).sqrMagnitude > .0025f || Mathf.Abs(radius - sampledRadius) > .03f)) { rebuildAt = Time.unscaledTime + .1f; Rebuild(); }
        }

        void Rebuild() {
            footprint.transform.position = center;
            for (int s = 0; s < Segments; s++) for (int r = 0; r < Rows; r++) {
                float angle = s * Mathf.PI * 2f / Segments;
                float unit = radius * Mathf.Lerp(.8f, 1f, r / (float)(Rows - 1));
                Vector3 requested = center + new Vector3(Mathf.Cos(angle) * unit, 0f, Mathf.Sin(angle) * unit);
                int vertexIndex = s * Rows + r;
                // Each vertex drops onto the ground under its flat ring position and is lifted
                // 0.025 above it, stored relative to center; supported records whether ground was
                // found there.
                supported[vertexIndex] = GroundEffectSurface.Project(requested, out Vector3 sampled);
                vertices[vertexIndex] = sampled + Vector3.up * .025f - center;
            }
            GroundEffectSurface.FadeEdges(vertices, indices, supported, colors, coverage);
            mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
            sampledCenter = center; sampledRadius = radius;
        }

        /// <summary>
        /// A group guard record for this encounter takes precedence over the local player's guard
        /// for effect, name and cooldown.
        /// </summary>
        void DrawCooldownLabels(bool localFight) {
            attackLabel ??= new CombatCooldownLabel(footprint.transform, "Attack effect", new Color(1f, .878f, .6f));
            guardLabel ??= new CombatCooldownLabel(footprint.transform, "Guard effect", new Color(.557f, .839f, 1f));
            GameFlow flow = GameFlow.Current; var knife = flow?.GetComponent<KnifeAbilityAction>(); var guard = flow?.GetComponent<GuardAction>(); var unity = flow?.session.State?["unityCombat"];
            gems ??= new MooncraftDescriptions();
            string effect = knife != null && knife.HasAbility ? (string)unity?["knifeAbility"]?["effect"] : null;
            string guardEffect = (string)unity?["guard"]?["effect"];
            JObject displayedGuard = TryEncounter(out var encounterId, out _, out _) ? CombatRingGroup.Guard(encounterId) : null;
            // This is the number of seconds left on the group guard: readyAt minus TownClock.Now /
            // 1000, floored at 0, or 0 when there is no record.
            double remainingGuard = Math.Max(0, ((double?)displayedGuard?["readyAt"] ?? 0) - TownClock.Now / 1000d);
            if (displayedGuard != null) guardEffect = (string)displayedGuard["effect"];
            // A missing duration reads as 1 and a duration below 0.1 is raised to 0.1; for
            // example, 5 s left of 10 gives 0.5.
            material.SetFloat("_GuardCooldown", displayedGuard != null ? Mathf.Clamp01((float)(remainingGuard / Math.Max(.1d, (double?)displayedGuard["duration"] ?? 1d))) : localFight ? guard?.Fraction ?? 0 : 0);
            material.SetColor("_AbilityColor", WeaponPresentation.Allowed(effect) ? gems.Color(effect) : ActionCooldownVisual.Gold);
            material.SetColor("_GuardColor", WeaponPresentation.Allowed(guardEffect) ? gems.Color(guardEffect) : ActionCooldownVisual.Gold);
            string name = WeaponPresentation.EffectName((string)unity?["knifeAbility"]?["effect"]), guardName = (string)displayedGuard?["name"] ?? (string)unity?["guard"]?["name"] ?? "Guard";
            Camera camera = Camera.main;
            Vector3 cameraRight = camera != null ? Vector3.ProjectOnPlane(camera.transform.right, Vector3.up) : Vector3.right;
            if (cameraRight.sqrMagnitude <= .001f) cameraRight = Vector3.right; else cameraRight.Normalize();
            // When the observer record for this encounter has sharedCombat and the knife ability
            // exists, the attack shows as ready, with the material value at 0 and the label at 0
            // seconds.
            bool observerAttackPresentation = TryEncounter(out var attackEncounterId, out _, out _) && flow?.GetComponent<ObserverCombatFeedback>()?.Record(attackEncounterId)?["sharedCombat"] != null;
            bool observerAttackAvailable = observerAttackPresentation && knife?.HasAbility == true;
            if (observerAttackAvailable) material.SetFloat("_AbilityCooldown", 0f);
            attackLabel.Draw(name, localFight && !observerAttackAvailable ? knife?.Remaining ?? 0 : 0, center, radius, cameraRight, true, opacity);
            guardLabel.Draw(guardName, displayedGuard != null ? remainingGuard : localFight ? guard?.Remaining ?? 0 : 0, center, radius, cameraRight, false, opacity);
        }

        void OnDisable() {
            CombatRingGroup.Unregister(this);
            // Resetting opacity makes a later enable fade in from zero and snap into place on its
            // first frame.
            opacity = 0f; if (footprint != null) footprint.SetActive(false);
        }

        /// <summary>
        /// Releases the labels and shared effects, and destroys the footprint, mesh and material
        /// that Awake created.
        /// </summary>
        void OnDestroy() {
            attackLabel?.Dispose();
            sharedEffects.Dispose();
            guardLabel?.Dispose();
            if (footprint != null) Destroy(footprint);
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
