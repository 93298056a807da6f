/*
 * Turns authority combat results into floating screen-space text above combatants. It also builds
 * an animated copy of a rigged combatant and supplies NPC walk and run figures. Session attack
 * events and direct calls feed Receive, ReceiveNpc, ObservedDamage and SharedHit, which call Add
 * to queue notices in one bounded list. Update prunes that list and OnGUI lays each notice out
 * through Position before drawing it. The list, the identity key and the last accepted revision
 * are shared state, and all three are cleared whenever the account, town or slot changes.
 * CombatMorphPose copies a hierarchy, maps bones by role onto an instantiated driver, and then
 * Sample must be called each time a pose is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Needs GameFlow and TownWildlife on the same GameObject, because Start fetches both and every
    /// handler reads them.
    /// </summary>
    public sealed class CombatMissText : MonoBehaviour
    {
        /// <summary>
        /// Ordered oldest first, so when the list is full Add drops index 0 and keeps at most
        /// twelve notices.
        /// </summary>
        readonly List<Notice> notices = new();
        /// <summary>
        /// identity caches the last seen Identity key, and lastRevision holds the highest accepted
        /// wildlife result revision for that key.
        /// </summary>
        GameFlow flow; TownWildlife world; string identity; int lastRevision;
        /// <summary>
        /// Changes whenever the account id, selected town or selected slot changes, which makes
        /// ResetIdentity discard notices that belong to another context.
        /// </summary>
        string Identity => ((string)flow.session.Account?["id"]) + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
        /// <summary>
        /// Subscribes to wildlife results here, and OnDestroy removes the same handler.
        /// </summary>
        void Start() { flow = GetComponent<GameFlow>(); world = GetComponent<TownWildlife>(); flow.session.WildlifeAttackResolved += Receive; }

        /// <summary>
        /// The four cases are: keeper miss gives "YOU MISSED", keeper dodge gives "&lt;creature&gt;
        /// DODGED", creature miss gives "&lt;creature&gt; MISSED" and creature dodge gives "YOU
        /// DODGED".
        /// </summary>
        internal static string Label(bool keeper, string creature, bool dodged = false) => dodged ? (keeper ? $"{creature} DODGED" : "YOU DODGED") : keeper ? "YOU MISSED" : $"{creature} MISSED";
        /// <summary>
        /// One tint marks what the keeper deals and a second marks what the other side deals.
        /// </summary>
        internal static Color Tint(bool keeper) => keeper ? new Color32(255, 227, 79, 255) : new Color32(255, 112, 112, 255);
        /// <summary>
        /// Formats with at most two decimals and an invariant dot, so 7.5 gives "-7.5" and 12 gives
        /// "-12".
        /// </summary>
        internal static string DamageLabel(double damage) => "-" + damage.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Handles wildlife attack results for the keeper and for creatures. It drops stale
        /// revisions, picks an anchor and height, then queues the main, effect, guard and companion
        /// notices and plays the sound.
        /// </summary>
        void Receive(JObject result)
        {
            string outcome = (string)result["outcome"];
            if (!flow.Entered || outcome != "miss" && outcome != "hit") return;
            // ResetIdentity runs first so a context change zeroes lastRevision before the check. A
            // missing revision becomes 0 and is never accepted. With lastRevision 5, a second
            // result with revision 5 is ignored and one with revision 6 passes.
            ResetIdentity(); int revision = (int?)result["revision"] ?? 0; if (revision <= lastRevision) return; lastRevision = revision;
            // Builds the same key the wildlife list uses, so zone "z" with slot 3 becomes "z-3".
            var id = (string)result["zoneId"] + "-" + ((int?)result["slot"]);
            var enemy = world.Animals.FirstOrDefault(a => a.Id == id); var keeper = (string)result["attacker"] == "keeper";
            // A keeper strike is drawn over the creature and cannot be placed without one. A
            // creature strike is anchored on the player, so it may continue without one.
            if (keeper && enemy == null) return;
            WildlifeMotion beast = null;
            // Only a live creature that is not retreating is told its strike resolved. Its motion
            // is then passed to Add, so the notice waits for the visible impact.
            if (!keeper && enemy != null && enemy.Health > 0 && !enemy.Retreating) { beast = enemy.GetComponent<WildlifeMotion>(); beast?.ResolveAuthoritativeStrike(true); }
            var anchor = keeper ? enemy.transform : flow.player.transform; var offset = 2.15f;
            if (!keeper)
            {
                // Prefers the head bone, then the character controller's top, and adds .18 above
                // either. If neither exists the 2.15 default stays.
                var head = flow.player.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.EndsWith("_head_end"));
                if (head != null) offset = head.position.y - anchor.position.y + .18f;
                else if (flow.player.TryGetComponent(out CharacterController body)) offset = body.bounds.max.y - anchor.position.y + .18f;
            }
            // For keeper strikes the text sits .30 above the top of the creature's collider.
            if (keeper && enemy.TryGetComponent(out Collider target)) offset = target.bounds.max.y - anchor.position.y + .30f;
            var damage = (double?)result["damage"] ?? 0;
            // A misfortune flag overrides the label and colour. Otherwise a coin flip chooses
            // between the miss and dodge wording. A hit with zero damage adds no main notice.
            if (outcome == "miss") Add(anchor, offset,
                (bool?)result["misfortune"] == true ? "Misfortune — MISS" : Label(keeper, enemy != null ? enemy.DisplayName : "Enemy", UnityEngine.Random.Range(0, 2) == 1),
                (bool?)result["misfortune"] == true ? CombatEffectPalette.Color("fortune") : Tint(keeper), beast);
            else if (damage > 0) Add(anchor, offset, DamageLabel(damage), Tint(keeper), beast);
            // Effect and guard notices reuse the anchor and height that were just computed, so
            // they stack in the same spot.
            EffectNotices(result, anchor, offset);
            GuardNotice(result, anchor, offset);
            CombatAudio.Play(CombatSoundRules.Resolve(result), beast);
            // The keeper's own companion hit is a separate value in the
            // authority result and gets its own notice.
            var companionDamage = (double?)result["companionDamage"] ?? 0;
            if (keeper && companionDamage > 0)
            {
                // No impact is passed here, so the companion notice starts ageing at once.
                Add(anchor, offset, DamageLabel(companionDamage) + " (companion)", Tint(true));
                GetComponent<TravellingCompanion>()?.ConfirmAttack(anchor);
            }
        }

        /// <summary>
        /// Shows NPC combat results at a fixed 2.2 height. Unlike Receive it does no revision
        /// check. Effect notices always sit over the NPC, while guard and companion notices follow
        /// the target.
        /// </summary>
        public void ReceiveNpc(JObject result, NpcActor npc)
        {
            if (!flow.Entered || npc == null) return;
            ResetIdentity(); bool keeper = (string)result["attacker"] == "keeper";
            var target = keeper ? npc.transform : flow.player.transform;
            var damage = (double?)result["damage"] ?? 0;
            if ((string)result["outcome"] == "miss") Add(target, 2.2f,
                (bool?)result["misfortune"] == true ? "Misfortune — MISS" : "MISS",
                (bool?)result["misfortune"] == true ? CombatEffectPalette.Color("fortune") : Tint(keeper));
            else if (damage > 0) Add(target, 2.2f, DamageLabel(damage), Tint(keeper));
            EffectNotices(result, npc.transform, 2.2f); GuardNotice(result, target, 2.2f);
            // The nullable comparison is false when companionDamage is absent, so the cast inside
            // only runs when a value exists.
            if (keeper && (double?)result["companionDamage"] > 0)
            { Add(target, 2.2f, DamageLabel((double)result["companionDamage"]) + " (companion)", Tint(true)); GetComponent<TravellingCompanion>()?.ConfirmAttack(target); }
            CombatAudio.Play(CombatSoundRules.Resolve(result), null);
        }

        /// <summary>
        /// The tint uses the flag inverted, so keeper true gets the non-keeper tint and the
        /// reverse.
        /// </summary>
        public void ObservedDamage(Transform target, double damage, bool keeper)
        {
            if (flow == null || !flow.Entered || target == null || damage <= 0) return;
            Add(target, 2.2f, DamageLabel(damage), Tint(!keeper));
        }

        /// <summary>
        /// Shows a shared hit on an enemy. A misfortune result returns early and so skips effect
        /// and companion notices. Positive damage outranks a miss outcome.
        /// </summary>
        public void SharedHit(JObject result, Transform enemy)
        {
            if (flow == null || !flow.Entered || enemy == null) return;
            if ((bool?)result["misfortune"] == true)
            {
                Add(enemy, 2.2f, "Misfortune — MISS", CombatEffectPalette.Color("fortune"));
                return;
            }
            else
            {
                var damage = (double?)result["damage"] ?? 0;
                if (damage > 0) Add(enemy, 2.2f, DamageLabel(damage), Tint(true));
                else if ((string)result["outcome"] == "miss") Add(enemy, 2.2f, "MISS", Tint(true));
            }
            EffectNotices(result, enemy, 2.2f);
            var companion = (double?)result["companionDamage"] ?? 0;
            if (companion > 0) Add(enemy, 2.2f, DamageLabel(companion) + " (companion)", Tint(true));
        }

        /// <summary>
        /// Pet blocks are handled first, showing the guard sphere for petGuardSeconds (default .65)
        /// and a notice. An ordinary guard block can then add a second notice in the same colour.
        /// </summary>
        void GuardNotice(JObject result, Transform target, float offset)
        {
            // The pet shell is a visible player-defence event. Surface it before
            // the ordinary guard block.
            if ((int?)result["guard"]?["petBlocked"] > 0)
            {
                PetGuardSphere.Show(flow.player, (float?)result["guard"]["petGuardSeconds"] ?? .65f, (string)result["guard"]["petGuardGem"]);
                Add(target, offset, "Pet Guard · " + result["guard"]["petBlocked"] + " blocked",
                    new Color32(130, 205, 255, 255));
            }
            if ((double?)result["guard"]?["blocked"] > 0)
                Add(target, offset, (string)result["guard"]["name"] + " · " + result["guard"]["blocked"] + " blocked",
                    new Color32(130, 205, 255, 255));
        }

        void EffectNotices(JObject result, Transform enemy, float offset)
        {
            // A missing or non-array effects value is treated as an empty list.
            foreach (var effect in result["effects"] as JArray ?? new JArray())
            {
                var amount = (double?)effect["damage"] ?? 0;
                // Damage effects go to the right side, and the crit flag enlarges the font. A
                // zero-damage fortune effect shows "Misfortune".
                if (amount > 0) Add(enemy, offset, DamageLabel(amount) + " " + (string)effect["name"], CombatEffectPalette.Color((string)effect["effect"]), null, true, (string)effect["effect"] == "crit");
                // A miss can still spend a hit-critical.
                else if ((string)effect["effect"] == "fortune") Add(enemy, offset, "Misfortune", CombatEffectPalette.Color("fortune"));
                var heal = (double?)effect["healing"] ?? 0;
                // Healing always goes over the player at 2.2, whatever anchor the damage used.
                if (heal > 0) Add(flow.player.transform, 2.2f, "+" + heal.ToString("0.##", CultureInfo.InvariantCulture), new Color(.4f, 1f, .5f));
            }
        }

        /// <summary>
        /// A Born value of -1 marks a notice held until impact. Incoming is true only when the
        /// target is the player, and it raises that notice's draw order and font size.
        /// </summary>
        void Add(Transform target, float offset, string text, Color color, WildlifeMotion impact = null,
            bool rightSide = false, bool critical = false)
        {
            if (notices.Count >= 12) notices.RemoveAt(0);
            notices.Add(new Notice { Target = target, Offset = offset, Born = impact != null && impact.WaitingForImpact
                ? -1 : Time.unscaledTime, Impact = impact,
                Text = text, Color = color, Incoming = target == flow.player.transform,
                RightSide = rightSide, Critical = critical });
        }
        /// <summary>
        /// Called from every handler and from Update, so stale notices never survive a context
        /// switch.
        /// </summary>
        void ResetIdentity()
        {
            if (identity == Identity) return;
            identity = Identity; notices.Clear(); lastRevision = 0;
        }
        /// <summary>
        /// Identity reset and the entered check clear first, then held notices are released, then
        /// expired ones are removed, so a notice released this frame is not removed until it has
        /// aged.
        /// </summary>
        void Update()
        {
            ResetIdentity();
            if (!flow.Entered) notices.Clear();
            ReleaseConfirmedNotices();
            // Held notices (Born -1) never expire by time. They go only when their target is
            // destroyed or when the list is cleared or trimmed.
            notices.RemoveAll(n => n.Target == null || n.Born >= 0 && Time.unscaledTime - n.Born >= 1.7f);
        }

        /// <summary>
        /// A held notice starts ageing once its creature stops waiting for impact or the creature
        /// is gone. Because Notice is a class, the foreach can set Born in place.
        /// </summary>
        void ReleaseConfirmedNotices()
        {
            foreach (var notice in notices)
                if (notice.Born < 0 && (notice.Impact == null || !notice.Impact.WaitingForImpact))
                    notice.Born = Time.unscaledTime;
        }

        /// <summary>
        /// Runs ReleaseConfirmedNotices again so a notice confirmed after Update still shows this
        /// frame.
        /// </summary>
        void OnGUI()
        {
            using var diagnostics = GraphicsPathDiagnostics.Gui(nameof(CombatMissText), Event.current);
            if (flow == null || !flow.Entered || Camera.main == null) return;
            ReleaseConfirmedNotices();
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldContent = GUI.contentColor;
            var oldEnabled = GUI.enabled; var oldDepth = GUI.depth;
            // An ordinary control above the floaters in the UI stack must not
            // move or tint their screen-space placement, so every GUI channel
            // is reset here and restored afterwards.
            GUI.matrix = Matrix4x4.identity; GUI.contentColor = GUI.color = Color.white;
            GUI.enabled = true; GUI.depth = -40;
            var placed = new List<Rect>();
            // Incoming notices, then non-side notices, claim positions first, and later ones are
            // pushed around them through the placed list.
            foreach (var n in notices.OrderByDescending(n => n.Incoming).ThenBy(n => n.RightSide))
            {
                if (n.Target == null || n.Born < 0) continue;
                float age = Time.unscaledTime - n.Born;
                var head = Camera.main.WorldToScreenPoint(n.Target.position + Vector3.up * n.Offset);
                // A point behind the camera has z at or below 0 and is skipped.
                if (head.z <= 0) continue;
                // Uses font size 26 for crits, 24 for incoming and 20 otherwise.
                var style = new GUIStyle(HudArt.Label(n.Critical ? 26 : n.Incoming ? 24 : 20, false, true, TextAnchor.MiddleCenter));
                float width = style.CalcSize(new GUIContent(n.Text)).x + 12;
                // GUI coordinates put y at the top, so the screen y is flipped.
                Rect r = Position(new Vector2(head.x, Screen.height - head.y), n.Incoming, width, age, new Vector2(Screen.width, Screen.height), placed, n.RightSide);
                placed.Add(r);
                // Stays fully opaque until 1.1s and then fades over 0.6s, reaching zero at 1.7s
                // just as Update removes the notice. At age 1.4 the alpha is 0.5.
                float alpha = 1 - Mathf.Clamp01((age - 1.1f) / .6f);
                style.normal.textColor = new Color(0, 0, 0, alpha);
                // A black copy drawn two pixels lower-right acts as a drop shadow.
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), n.Text, style);
                var foreground = n.Color; foreground.a = alpha;
                style.normal.textColor = foreground; GUI.Label(r, n.Text, style);
            }
            GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.contentColor = oldContent;
            GUI.enabled = oldEnabled; GUI.depth = oldDepth;
        }

        /// <summary>
        /// For head (500,300), outgoing, width 100 and age 0: x = 500-24-50 = 426 and y = 270. The
        /// box rises 24 pixels per second. Each overlap lifts it 32 while y is at least 36,
        /// otherwise it moves right by width+8, for at most 12 tries.
        /// </summary>
        internal static Rect Position(Vector2 head, bool incoming, float width, float age,
            Vector2 screen, List<Rect> placed, bool rightSide = false)
        {
            // Effect notices start to the right of the head; incoming hits sit
            // right of centre and outgoing ones left. Overlaps move up, then across.
            width = Mathf.Min(width, screen.x - 8);
            var r = new Rect(Mathf.Clamp(
                rightSide ? head.x + 80 : head.x + (incoming ? 48 : -24) - width / 2,
                4, screen.x - width - 4), Mathf.Clamp(head.y + (rightSide ? 4 : -30) - age * 24, 4, screen.y - 34), width, 30);
            for (int attempt = 0; attempt < 12 && placed.Any(other => other.Overlaps(r)); attempt++)
            {
                if (r.y >= 36) r.y -= 32;
                else r.x = Mathf.Clamp(r.x + r.width + 8, 4, screen.x - r.width - 4);
            }
            return r;
        }

        void OnDestroy()
        {
            if (flow != null && flow.session != null) flow.session.WildlifeAttackResolved -= Receive;
        }

        sealed class Notice
        {
            public Transform Target;
            public bool Incoming; public bool RightSide; public bool Critical;
            public float Offset, Born; public string Text; public Color Color;
            public WildlifeMotion Impact;
        }
    }

    /// <summary>
    /// An unscaled copy of a rigged combatant. A sampled driver supplies the
    /// current attack/hit-react pose, and its bones are mapped by role onto
    /// the copy's skinned hierarchy.
    /// </summary>
    public sealed class CombatMorphPose : IDisposable
    {
        public GameObject Root { get; private set; }
        GameObject driver; AnimationClip clip;
        readonly List<Joint> joints = new();
        /// <summary>
        /// The two rest rotations let Sample apply the driver's change from rest to the copy's own
        /// bind rotation.
        /// </summary>
        struct Joint
        {
            public Transform source, target; public Quaternion sourceRest, targetRest;
        }

        /// <summary>
        /// Any failure, including fewer than 15 mapped joints, disposes whatever was built and then
        /// rethrows.
        /// </summary>
        public CombatMorphPose(Transform parent, Transform original, string resource)
        {
            try
            {
            // Loads the prefab and the clip from "CombatMorph/" plus resource, with "Clip" added
            // for the animation, and both must exist.
            var driverAsset = Resources.Load<GameObject>("CombatMorph/" + resource);
            clip = Resources.Load<AnimationClip>("CombatMorph/" + resource + "Clip");
            if (!driverAsset || !clip) throw new InvalidOperationException("Missing combat morph: " + resource);
            Root = new GameObject("Combat morph " + resource);
            Root.transform.SetParent(parent, false);
            var map = new Dictionary<Transform, Transform>();
            // map links each original transform to its copy, and later steps use it to translate
            // bones.
            CopyTree(original, Root.transform, map, true);
            var rest = new Dictionary<Transform, Quaternion>();
            foreach (var source in original.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!source.enabled || source.forceRenderingOff || !source.sharedMesh) continue;
                var copy = map[source.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = source.sharedMesh; copy.sharedMaterials = source.sharedMaterials;
                // Bones not found in the copy become null entries.
                copy.bones = source.bones.Select(b => b && map.TryGetValue(b, out var m) ? m : null).ToArray();
                copy.rootBone = source.rootBone && map.TryGetValue(source.rootBone, out var r) ? r : null;
                copy.localBounds = source.localBounds; copy.updateWhenOffscreen = true;
                copy.shadowCastingMode = source.shadowCastingMode;
                for (int i = 0; i < source.sharedMaterials.Length; i++)
                {
                    var block = new MaterialPropertyBlock(); source.GetPropertyBlock(block, i);
                    copy.SetPropertyBlock(block, i);
                }
                for (int i = 0; i < source.sharedMesh.blendShapeCount; i++)
                    copy.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));
                // Each bone's bind rotation is taken relative to parent.rotation. When several
                // renderers share a bone, the first one seen sets its rest.
                var poses = source.sharedMesh.bindposes;
                for (int i = 0; i < source.bones.Length && i < poses.Length; i++)
                    if (source.bones[i] && !rest.ContainsKey(source.bones[i]))
                        rest[source.bones[i]] = Quaternion.Inverse(parent.rotation) *
                            (source.transform.localToWorldMatrix * poses[i].inverse).rotation;
            }
            // Plain meshes are copied without bones and keep their per-material property blocks.
            foreach (var source in original.GetComponentsInChildren<MeshRenderer>())
            {
                var sourceFilter = source.GetComponent<MeshFilter>();
                if (!source.enabled || source.forceRenderingOff || !sourceFilter || !sourceFilter.sharedMesh) continue;
                var target = map[source.transform].gameObject;
                target.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                var renderer = target.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                renderer.shadowCastingMode = source.shadowCastingMode;
                for (int i = 0; i < source.sharedMaterials.Length; i++)
                {
                    var block = new MaterialPropertyBlock(); source.GetPropertyBlock(block, i);
                    renderer.SetPropertyBlock(block, i);
                }
            }
            driver = UnityEngine.Object.Instantiate(driverAsset, Root.transform, false);
            // Map semantic bones rather than raw paths or muscle curves, then
            // let the copied skinned bones take the driver's rotations.
            var animatorBones = driver.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            // Some avatars name humanoid bones by bare role (`Spine01`), while
            // imported Mixamo avatars carry the `mixamorig` prefix across every
            // original transform. Decide from the actual hierarchy rather than
            // the creature's display name.
            bool mixamo = map.Keys.Any(t => t.name.Contains("mixamorig"));
            // A joint is made only when the role name exists in the driver and the bone has a bind
            // rest.
            foreach (var joint in map)
            {
                var roleName = Role(joint.Key.name, mixamo);
                if (animatorBones.TryGetValue(roleName, out var source) && rest.TryGetValue(joint.Key, out var targetRest))
                    joints.Add(new Joint { source = source, target = joint.Value, sourceRest = Quaternion.Inverse(driver.transform.rotation) * source.rotation,
                        targetRest = targetRest });
            }
            if (joints.Count < 15) throw new InvalidOperationException("Incomplete combat morph bone mapping: " +
                resource + " " + joints.Count);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// "mixamorig:Spine1" keeps the text after the colon, "Spine1", and maps it to "Spine01".
        /// "mixamorig_Neck" becomes "Neck" and then "neck". With no colon or prefix, both indexes
        /// are -1 and the name is left as it is.
        /// </summary>
        static string Role(string name, bool mixamo)
        {
            // Strip a namespace prefix before the last colon, or a leading
            // `mixamorig_`, then map Mixamo names onto the driver's bone names.
            name = name.Substring(Math.Max(name.LastIndexOf(':'),
                name.StartsWith("mixamorig_") ? name.IndexOf('_') : -1) + 1);
            if (!mixamo) return name;
            return name switch { "Spine" => "Spine", "Spine1" => "Spine01", "Spine2" => "Spine02", "Neck" => "neck", _ => name };
        }

        /// <summary>
        /// The top copy matches world position and rotation, and its scale is divided by the
        /// parent's, so a parent at scale 2 and a source at 1 give a local scale of 0.5. Child
        /// copies take their local values. Active state is set after the children are built.
        /// </summary>
        static void CopyTree(Transform source, Transform parent, Dictionary<Transform, Transform> map, bool top)
        {
            var copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false); map[source] = copy;
            copy.gameObject.layer = source.gameObject.layer;
            if (top)
            {
                copy.position = source.position; copy.rotation = source.rotation;
                var p = parent.lossyScale; var s = source.lossyScale;
                copy.localScale = new Vector3(s.x / p.x, s.y / p.y, s.z / p.z);
            }
            else
            {
                copy.localPosition = source.localPosition; copy.localRotation = source.localRotation;
                copy.localScale = source.localScale;
            }
            foreach (Transform child in source) CopyTree(child, copy, map, false);
            copy.gameObject.SetActive(source.gameObject.activeSelf);
        }

        /// <summary>
        /// Time is kept within [0, length-0.0001]. Each bone's driver rotation, taken relative to
        /// the driver root and to its rest, is applied over the target's rest in Root's frame. Root
        /// starts with the parent's rotation, so this matches the frame the rests were built in.
        /// </summary>
        public void Sample(float time)
        {
            clip.SampleAnimation(driver, Mathf.Clamp(time, 0f, clip.length - .0001f));
            foreach (var joint in joints)
                joint.target.rotation = Root.transform.rotation *
                    (Quaternion.Inverse(driver.transform.rotation) * joint.source.rotation) *
                    Quaternion.Inverse(joint.sourceRest) * joint.targetRest;
        }
        /// <summary>
        /// Deactivates at once and then destroys with the form that suits play or edit mode. A
        /// repeat call finds Root null and only clears the fields.
        /// </summary>
        public void Dispose()
        { if (Root) { Root.SetActive(false); if (Application.isPlaying) UnityEngine.Object.Destroy(Root);
                else UnityEngine.Object.DestroyImmediate(Root); } Root = null; driver = null; joints.Clear(); }
    }

    /// <summary>
    /// Authored stride lengths, scaled per character, set walking speed, and mode controls when
    /// running is allowed.
    /// </summary>
    public static class CombatNpcLocomotion
    {
        public const float WalkCadence = .9f, ChaseSpeed = 6.2f;
        public static float AuthoredWalkStride(bool female) => female ? 1.072f : 1.194f;
        public static float WalkStride(bool female, string character, float forwardScale)
            => AuthoredWalkStride(female) * NpcLocomotion.Scale(character, forwardScale);
        /// <summary>
        /// A female stride of 1.072 gives 1.072×0.9 ≈ 0.965. The 3.1 cap applies once the stride
        /// exceeds about 3.44.
        /// </summary>
        public static float WalkingSpeed(float stride) => Mathf.Min(stride * WalkCadence, 3.1f);
        /// <summary>
        /// Running is possible only in chase, return or retreat mode, and NpcLocomotion.Running
        /// decides it there.
        /// </summary>
        public static bool Running(string mode, float speed, float stride, bool wasRunning)
            => (mode == "chase" || mode == "return" || mode == "retreat") && NpcLocomotion.Running(speed, stride, wasRunning);
    }
}
