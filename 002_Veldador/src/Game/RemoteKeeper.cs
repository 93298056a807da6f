/*
 * Keeps one other player's avatar in step with presence snapshots. Present takes each snapshot,
 * rebuilds the body only when the appearance fields change, and feeds position, facing, life,
 * combat, companion and airborne state to helpers. Update then moves and turns the transform each
 * frame from the sampled position track. LateUpdate drives the travel-form visual, and OnGUI draws
 * the nameplate above the head or the travel form. Every enabled instance is listed in the static
 * Visible set, and HitPortrait lets click tests reach it with the body's colliders off.
 */
using System.Collections.Generic;
using System.Linq;
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// The negative execution order makes Unity run this component's Update and LateUpdate before
    /// scripts on the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class RemoteKeeper : MonoBehaviour
    {
        private readonly KeeperNameplateRenderer nameplate = new KeeperNameplateRenderer();
        private readonly RemoteKeeperHealth combatHealth = new RemoteKeeperHealth();
        private readonly RemotePositionTrack positions = new RemotePositionTrack();

        private readonly RemoteKeeperLife life = new RemoteKeeperLife();

        private readonly TravelFormVisual travelVisual = new TravelFormVisual();

        /// <summary>
        /// Filled with every renderer under the body each time it is rebuilt; HitPortrait reads it,
        /// so it stays null until the first Present.
        /// </summary>
        private Renderer[] inspectionMeshes;

        /// <summary>
        /// The latest snapshot, read again every frame by LateUpdate and OnGUI for climbing, bat,
        /// coat and faction flags.
        /// </summary>
        internal JObject PublicPeer { get; private set; }

        // Hit testing uses renderer bounds; a model under an inactive parent
        // is removed from clicks, not merely hidden.
        internal bool HitPortrait(Ray ray, out float distance)
        {
            // MaxValue doubles as the "no hit" marker; the method returns true only if some
            // renderer lowered it.
            distance = float.MaxValue;
            if (inspectionMeshes == null) return false;
            foreach (Renderer mesh in inspectionMeshes)
            {
                if (mesh == null || !mesh.enabled
                    || !mesh.gameObject.activeInHierarchy) continue;
                // Bounds are axis-aligned boxes, so a hit may land in empty space near the model;
                // negative distances are discarded.
                if (!mesh.bounds.IntersectRay(ray, out float hit) || hit < 0f) continue;
                // Keeps the nearest hit over all renderers, so overlapping parts report the
                // front-most box.
                distance = Mathf.Min(distance, hit);
            }
            return distance < float.MaxValue;
        }

        /// <summary>
        /// Registration follows enable state, so disabled keepers drop out of the static set
        /// without being destroyed.
        /// </summary>
        private void OnEnable() => Visible.Add(this);
        private void OnDisable() => Visible.Remove(this);

        internal static readonly HashSet<RemoteKeeper> Visible = new HashSet<RemoteKeeper>();

        public bool HasHeight { get; private set; }

        /// <summary>
        /// Called per snapshot. Order matters: the body is rebuilt before anything touches motion,
        /// parish or body.transform, and life state is resolved before it decides how the position
        /// is applied.
        /// </summary>
        public void Present(JObject peer, Vector3 position, float scale)
        {
            PublicPeer = peer;
            ObserverCombatFeedback.Ensure();
            combatHealth.Present(peer, Time.unscaledTime);
            // Read each frame in Update to decide whether the sampled position needs legacy
            // grounding.
            HasHeight = RemoteKeeperPosition.HasHeight(peer);
            facing = null;
            // Facing is accepted only if it is numeric, finite and within 0 to 360; otherwise it
            // stays null and Update turns the keeper toward its movement instead.
            JToken yaw = peer["unityYaw"];
            if (yaw != null
                && (yaw.Type == JTokenType.Float || yaw.Type == JTokenType.Integer))
            {
                float value = (float)yaw;
                if (float.IsFinite(value) && value >= 0f && value <= 360f) facing = value;
            }
            // A missing age casts to null, so the comparison is false and nothing is logged; the
            // warning repeats at most every 30 seconds.
            if ((float?)peer["presenceAgeMs"] > 3000f
                && Time.unscaledTime >= nextStaleWarning)
            {
                Debug.LogWarning(
                    $"Veldador remote position is stale: age={peer["presenceAgeMs"]}ms; "
                    + $"target={position.ToString("F2")}; displayed={transform.position.ToString("F2")}");
                nextStaleWarning = Time.unscaledTime + 30f;
            }
            // Any change in these fields changes the key and forces a full rebuild; tokens are
            // joined as text, so a missing field just adds an empty segment. If only "weapon"
            // changes, the body is still recreated.
            string appearance = peer["storedStarter"] + ":"
                + peer["outfitColors"] + ":"
                + peer["keeperVampire"] + ":"
                + peer["characterHat"] + ":"
                + peer["character"] + ":"
                + peer["characterLook"] + ":"
                + peer["visibleEquipment"] + ":"
                + peer["visibleSockets"] + ":"
                + peer["visibleArmorQualities"] + ":"
                + peer["weapon"] + ":"
                + peer["equipmentDetails"]?["boots"] + ":"
                + peer["equipmentDetails"]?["harness"]?["apparelStyle"] + ":"
                + peer["equipmentDetails"]?["arms"]?["headwearStyle"];
            displayName = (string)peer["characterName"];
            // Falls back to the username, then to "Keeper", when the character name is blank or
            // missing.
            if (string.IsNullOrWhiteSpace(displayName)) displayName = (string)peer["username"] ?? "Keeper";
            level = (int?)peer["level"] ?? 1;
            transform.localScale = Vector3.one * scale;
            // A missing body or motion also forces this path, so the first snapshot always builds
            // the avatar.
            if (appearance != this.appearance || body == null || motion == null)
            {
                // Disable before destroying so colliders and scene searches
                // exclude the stale body.
                if (body != null)
                {
                    body.SetActive(false);
                    // In play mode Destroy takes effect later in the frame, which is why the body
                    // is switched off first; DestroyImmediate is used outside play mode.
                    if (Application.isPlaying) Destroy(body); else DestroyImmediate(body);
                }
                var models = KeeperModels.Load();
                bool female = (string)peer["character"] == "female";
                body = models.CreatePlayerBody(transform, woman:female,
                    look:(string)peer["characterLook"], layer:gameObject.layer, shadows:true);
                skirtMotion = body.GetComponent<FemaleSkirtMotion>();
                body.AddComponent<KeeperEquipment>().Initialize(
                    PublicOutfit(peer), female ? "female" : "male", gameObject.layer, true);
                motion = body.AddComponent<RemoteKeeperMotion>();
                motion.Initialize(models, female);
                body.AddComponent<KeeperLantern>().BindRemote(motion);
                // With no NativeGentleman, a SylelixMotion is attached and recentred on the first
                // transform whose name ends in "_hip".
                var native = body.GetComponent<NativeGentleman>();
                if (!native)
                {
                    var remoteMotion = body.AddComponent<SylelixMotion>();
                    remoteMotion.model = body.transform;
                    remoteMotion.hip = body.GetComponentsInChildren<Transform>()
                        .FirstOrDefault(t => t.name.EndsWith("_hip"));
                    remoteMotion.Recenter();
                }
                CharacterFooting.Attach(body, transform);
                // The head bone may not be found, leaving headTop null; OnGUI then uses a fixed
                // offset above the root.
                headTop = (bool)native
                    ? native.Bone("HeadTop_End")
                    : body.GetComponentsInChildren<Transform>()
                        .FirstOrDefault(t => t.name.EndsWith("_head_end"));
                // Body colliders are switched off, so clicking this keeper relies on HitPortrait's
                // renderer bounds.
                foreach (Collider c in body.GetComponentsInChildren<Collider>())
                    c.enabled = false;
                // A new body snaps to the target and resets the track, so it does not glide in
                // from its old spot.
                transform.position = position;
                positions.Reset(position, Time.unscaledTime);
                if (facing.HasValue) transform.rotation = Quaternion.Euler(0f, facing.Value, 0f);
                inspectionMeshes = body.GetComponentsInChildren<Renderer>();
                this.appearance = appearance;
            }
            if (body != null && skirtMotion != null)
                skirtMotion.SetCut(SkirtShape.Parse((string)peer["skirtStyle"]));
            // A lycan combat form overrides the reported travel form with the "lycan-combat" key
            // that LateUpdate checks for strike timing.
            travelForm = (string)peer["combatForm"] == "lycan" ? "lycan-combat"
                : (string)peer["travelForm"];
            travelVisual.InvalidateBody();
            if (!parish) parish = gameObject.AddComponent<RemoteParishCrystal>();
            // The last argument is true while the keeper is dead, resurrecting or in an animal
            // form.
            bool parishChanged = parish.Present(peer, body.transform,
                life.Dead || life.Resurrecting || InAnimalForm);
            // The non-short-circuit "|" makes life.Present run on every snapshot, even when the
            // parish already demands a snap.
            bool immediate = life.Present(peer) | parishChanged;
            motion.IsSwimming = peer["keeperSwimming"]?.Type == JTokenType.Boolean
                && (bool)peer["keeperSwimming"] && !life.Dead && !life.Resurrecting;
            // Three cases: a snap after a life or parish change jumps straight to the target;
            // holding keeps the track at the displayed spot and ignores the target; otherwise the
            // target is handed to the track for Update to sample.
            if (immediate)
            {
                positions.Reset(position, Time.unscaledTime);
                transform.position = position;
            }
            else if (!life.HoldPosition) positions.Receive(position, Time.unscaledTime);
            else positions.Reset(transform.position, Time.unscaledTime);
            if (parishChanged)
                ParishCrystalEffect.Arrive(transform, body.transform);

            if (companion == null)
                companion = gameObject.AddComponent<RemoteKeeperCompanion>();
            companion.Present(peer);
            motion?.Combat.Present(peer);
            motion?.Combat.PresentLife(life.Dead, life.Resurrecting);
            // Airborne poses are suppressed while dead, resurrecting, swimming or in an animal
            // form.
            motion.Airborne.Present(peer,
                life.Dead || life.Resurrecting || motion.IsSwimming || InAnimalForm,
                Time.unscaledTime);
            // Pickup receives the combat layer's block flag, so combat can veto pickup animation.
            motion?.Pickup.Present(peer, motion.Combat.BlocksPickup);
        }

        /// <summary>
        /// Builds a fresh outfit object from only the publicly visible fields, deep-cloning each
        /// token so the result and the snapshot share no nodes.
        /// </summary>
        public static JObject PublicOutfit(JObject peer)
        {
            var armor = new JObject();
            var requestedIds = new JObject();
            var equipped = peer["visibleEquipment"] as JObject;
            var visibleSockets = peer["visibleSockets"] as JObject;
            var visibleQualities = peer["visibleArmorQualities"] as JObject;
            // A slot counts only if its visibleEquipment entry is a string; with
            // {"arms":"x","belt":5} only arms gets an item.
            foreach (string slot in new[] { "arms", "belt", "gloves", "harness" })
            {
                if (equipped != null && equipped[slot]?.Type == JTokenType.String)
                {
                    // The slot name doubles as the item id, so each armorItems entry is found
                    // under its own slot.
                    requestedIds[slot] = slot;
                    armor[slot] = new JObject
                    {
                        ["slot"] = slot,
                        ["quality"] = visibleQualities?[slot]?.DeepClone(),
                        ["sockets"] = (visibleSockets?[slot] as JArray)
                            ?.DeepClone() ?? new JArray()
                    };
                }
            }
            // The harness style is copied only for the two listed styles, and only if a harness
            // item was built above.
            if (armor["harness"] is JObject sharedHarness
                && (string)peer["equipmentDetails"]?["harness"]?["apparelStyle"]
                    is "vampireCoat" or "corsetBrooch")
            {
                sharedHarness["apparelStyle"] =
                    peer["equipmentDetails"]["harness"]["apparelStyle"].DeepClone();
            }
            if (armor["arms"] is JObject sharedArms)
            {
                sharedArms["headwearStyle"] = HeadwearVariants.Normalize(
                    (string)peer["equipmentDetails"]?["arms"]?["headwearStyle"]);
            }
            // Boots are added from equipmentDetails rather than visibleEquipment, and only when
            // their quality is one of the three listed values.
            if (peer["equipmentDetails"] is JObject visibleGear
                && visibleGear["boots"] is JObject visibleBoots
                && (string)visibleBoots["quality"]
                    is "sturdy" or "fine" or "exquisite")
            {
                requestedIds["boots"] = "boots";
                armor["boots"] = new JObject
                {
                    ["slot"] = "boots",
                    ["quality"] = visibleBoots["quality"].DeepClone()
                };
            }
            return new JObject
            {
                ["mooncraft"] = new JObject
                {
                    ["storedStarter"] = peer["storedStarter"]?.DeepClone()
                },
                ["visibleSockets"] = visibleSockets?.DeepClone(),
                ["characterHat"] = peer["characterHat"]?.DeepClone(),
                ["outfitColors"] = peer["outfitColors"]?.DeepClone(),
                ["skirtStyle"] = peer["skirtStyle"]?.DeepClone(),
                ["keeperVampire"] = peer["keeperVampire"]?.DeepClone(),
                ["character"] = peer["character"]?.DeepClone(),
                ["armorItems"] = armor,
                ["equippedArmor"] = requestedIds,
                ["weapon"] = peer["weapon"]?.DeepClone()
            };
        }

        internal GameObject EyeLightModel
        {
            // No eye-light model is exposed while the keeper is dead or resurrecting.
            get => life.Dead || life.Resurrecting ? null : travelVisual.EyeLightModel;
        }

        private void OnDestroy()
        {
            travelVisual.Clear();
        }

        /// <summary>
        /// The last seen confirmed swing count and the time until which the lycan form shows a
        /// strike.
        /// </summary>
        private int formSwings;
        private float formStrikeUntil;

        private void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope gfxScope =
                new GraphicsPathDiagnostics.Scope("LateUpdate/RemoteKeeper"))
            {
                int swings = motion != null ? motion.Combat.ConfirmedSwings : 0;
                // A changed count opens a 1.5 s strike window: swings going from 3 to 4 at t = 10
                // keeps the strike flag on until t = 11.5.
                if (swings != formSwings) { formSwings = swings; formStrikeUntil = Time.unscaledTime + 1.5f; }
                travelVisual.Present(travelForm, transform, body != null ? body.transform : null,
                    motion != null
                        ? (bool?)PublicPeer?["keeperClimbing"] == true
                            ? motion.Velocity.magnitude : motion.Speed
                        : 0f,
                    Time.deltaTime, travelForm == "lycan-combat" && Time.unscaledTime < formStrikeUntil,
                    formSwings, LycanCoats.Valid((string)PublicPeer?["lycanCoat"]),
                    (bool?)PublicPeer?["keeperClimbing"] == true,
                    (bool?)PublicPeer?["batLanded"] == true);
            }
        }

        private void Update()
        {
            Vector3 before = transform.position;
            // The position comes from the track, not straight from the snapshot; Present only
            // feeds or resets it.
            Vector3 updated = positions.Sample(Time.unscaledTime);
            updated = RemoteKeeperPosition.GroundLegacy(updated, HasHeight);
            transform.position = updated;
            Vector3 movement = updated - before;
            // Turning ignores height, so climbing or falling does not tilt the keeper.
            movement.y = 0f;
            // 1 − e^(−10·dt) makes the turn rate frame-rate independent: at dt = 1/60 it closes
            // about 15% of the gap per frame. A reported facing beats movement direction, which
            // needs over 0.001 units of travel.
            if (facing.HasValue)
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, Quaternion.Euler(0f, facing.Value, 0f),
                    1f - Mathf.Exp(-10f * Time.deltaTime));
            else if (movement.sqrMagnitude > 0.000001f)
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, Quaternion.LookRotation(movement),
                    1f - Mathf.Exp(-10f * Time.deltaTime));
            if (motion != null)
            {
                // Velocity keeps the vertical part while Speed does not; the 0.001 s floor stops a
                // zero delta time from dividing by zero.
                motion.Velocity = (updated - before) / Mathf.Max(0.001f, Time.deltaTime);
                motion.Speed = movement.magnitude / Mathf.Max(0.001f, Time.deltaTime);
                // When nearly still and not swimming, the combat target turns the keeper after the
                // turn above, so both apply within one frame.
                if (!motion.IsSwimming && motion.Speed < 0.2f
                    && motion.Combat.TryFacing(out Vector3 target))
                {
                    Vector3 aim = target - transform.position;
                    aim.y = 0f;
                    if (aim.sqrMagnitude > 0.001f)
                        transform.rotation = Quaternion.Slerp(
                            transform.rotation, Quaternion.LookRotation(aim),
                            1f - Mathf.Exp(-10f * Time.deltaTime));
                }
            }
        }

        private void OnGUI()
        {
            using (GraphicsPathDiagnostics.Scope gfxScope =
                GraphicsPathDiagnostics.Gui("RemoteKeeper", Event.current))
            {
            // The anchor chain is travel-form anchor, then head bone, then 2.15 units up in local
            // space, which TransformPoint scales with the keeper.
            Vector3 anchor = headTop != null
                ? headTop.position : transform.TransformPoint(Vector3.up * 2.15f);
            if (travelVisual.TryNameplateAnchor(out Vector3 visualAnchor))
                anchor = visualAnchor;
            nameplate.Draw(body, transform, anchor, displayName, level,
                (string)PublicPeer?["keeperFaction"], combatHealth);
            }
        }

        internal bool InAnimalForm
            => TravelFormVisual.IsAnimal(travelForm);

        private GameObject body;
        private FemaleSkirtMotion skirtMotion;
        private RemoteKeeperMotion motion;
        private RemoteParishCrystal parish;
        private string appearance, displayName;
        private int level;
        /// <summary>
        /// Null when the snapshot gave no valid yaw; Update then turns by movement.
        /// </summary>
        private float? facing;
        private float nextStaleWarning;
        private Transform headTop;
        private RemoteKeeperCompanion companion;
        private string travelForm;
    }
}
