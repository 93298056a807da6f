/*
 * Carries a lamp prop on the keeper's rig for three kinds of body: the local player, a preview rig
 * and a remote keeper. Each LateUpdate picks the body, resolves a strap socket on it, builds the
 * prop from a Resources prefab, snaps it to the socket, lights it in lantern hours and aims its
 * beam. While the keeper is in combat or animal form the prop is removed and an eye lamp is driven
 * instead. The same file also builds a lapel pin from two harness sockets, tilts a transform
 * toward diagonal or swimming motion, and renames matching road signs to the character's manor
 * while restoring them when disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Veldador.Prototype;

namespace Veldador.Game
{
    /// <summary>
    /// Execution order 160 makes this LateUpdate run after scripts with a lower order, so the
    /// socket and beam follow the rig pose those scripts leave for the frame.
    /// </summary>
    [DefaultExecutionOrder(160)]
    public sealed class KeeperLantern : MonoBehaviour
    {
        GameFlow flow;
        KeeperLanternProp prop;
        KeeperTravelForm travel;
        RemoteKeeper remoteKeeper;
        Transform body;
        KeeperActions actions;
        KeeperStrapLampSocket strapSocket;
        /// <summary>
        /// Set only by BindPreview; while true, LateUpdate drives the preview body and skips the
        /// player and remote paths.
        /// </summary>
        bool preview;
        /// <summary>
        /// Set by BindRemote; while non-null, LateUpdate hands every frame to UpdateRemote, and
        /// Clear does not reset it.
        /// </summary>
        RemoteKeeperMotion remoteMotion;
        readonly LycanEyeLamp eyeLamp = new LycanEyeLamp();
        /// <summary>
        /// Account id, town id and slot joined with colons; a change means a different character,
        /// so the rig is rebound.
        /// </summary>
        string identity;
        /// <summary>
        /// True once BindRig has run for the current body; Clear resets it so the next frame
        /// rebinds.
        /// </summary>
        bool rigResolved;
        NativeLady nativeLady;
        /// <summary>
        /// BodyVersion of the NativeLady at bind time; a mismatch later triggers a rebind so the
        /// socket follows the rebuilt body.
        /// </summary>
        int nativeVersion;
        NativeGentleman gentleman;
        GameObject gentlemanBody;
        /// <summary>
        /// True when the last BindRig found an active NativeGentleman; GentlemanChanged only
        /// reports changes while it is set.
        /// </summary>
        bool wasGentleman;

        /// <summary>
        /// If no GameFlow sits on this object, the player path clears every frame, while the
        /// preview and remote paths still work.
        /// </summary>
        void Awake() => flow = GetComponent<GameFlow>();

        /// <summary>
        /// Hand carry needs all three: a hands-free action (None, Plant or Water), night, and not
        /// fighting or idle. For example, Plant at night gives Hand, while Gather at night or Plant
        /// by day gives Hip.
        /// </summary>
        internal static LanternCarry CarryFor(KeeperAction action, bool fighting, bool isNight,
            bool rising, bool idle = false)
            => (action == KeeperAction.None
                    || action == KeeperAction.Plant || action == KeeperAction.Water) && isNight && !fighting && !idle
                ? LanternCarry.Hand
                : LanternCarry.Hip;

        internal static bool LanternTime(TownClock.Snapshot clock)
        {
            string phase = clock.Phase;
            // Exact, case-sensitive phase names; any other phase, including null, counts as
            // daylight.
            return phase == "Dawn" || phase == "Dusk" || phase == "Night";
        }

        /// <summary>
        /// True only while gathering with a positive duration, once elapsed time reaches the
        /// collection point; a zero duration returns false without asking GatheringApproach.
        /// </summary>
        internal static bool Rising(KeeperAction action, float time, float duration)
            => action == KeeperAction.Gather && duration > 0f
               && time >= GatheringApproach.CollectionTime(duration);

        // Horizontal first: the reach is a radius around the lantern on the ground plane, and stays
        // bounded in altitude.
        internal static bool PickupReach(Vector3 feet, Vector3 lantern)
        {
            var delta = new Vector2(feet.x - lantern.x, feet.z - lantern.z);
            // The 2.5 radius is compared squared and inclusive, while the height gap is exclusive.
            // Feet at (1.5, 0, 2) and a lantern at (0, 1, 0) give 2.25 + 4 = 6.25 and a gap of 1,
            // so the result is true.
            return delta.sqrMagnitude <= 2.5f * 2.5f && Mathf.Abs(feet.y - lantern.y) < 2f;
        }

        void LateUpdate()
        {
            // The diagnostics scope wraps the whole body and is disposed on every early return.
            using (GraphicsPathDiagnostics.Scope __graphicsPathCheckForScope = new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperLantern"))
            {
            // The preview path uses its own body as the facing, always reports moving, never
            // reports busy, and still reads the town clock, so the lamp lights in step with the
            // game.
            if (preview)
            {
                if (!this.body) return;
                if (GentlemanChanged() || (nativeLady != null && nativeVersion != nativeLady.BodyVersion)) BindRig(this.body);
                UpdateCarry(KeeperAction.None, false, LanternTime(TownClock.At(TownClock.Now)), false, this.body.position, this.body,
                    Time.deltaTime, true, false);
                return;
            }

            // After preview, the remote path takes precedence over the local player.
            if (remoteMotion != null) { UpdateRemote(TownClock.At(TownClock.Now), Time.deltaTime); return; }

            // Without an entered session and a live player, or with the keeper down, everything is
            // torn down, so re-entry rebinds from scratch.
            if (flow == null || !flow.Entered || flow.player == null || WildlifeCombat.KeeperDown) { Clear(); return; }

            // Combat form and animal travel forms show no lamp prop; the eye lamp is placed from
            // the player position and visual instead.
            if (KeeperCombatForm.Active || (KeeperTravelForm.Active
                && TravelFormVisual.IsAnimal(KeeperTravelForm.Unlock(flow.session.State))))
            {
                RemoveProp();
                // The travel component is looked up once and cached; if it is missing, the eye
                // lamp gets a null model.
                if (!travel) travel = GetComponent<KeeperTravelForm>();
                eyeLamp.Apply(travel ? travel.EyeLightModel : null, transform, flow.player.transform.position,
                    flow.player.visual, LanternTime(TownClock.At(TownClock.Now)), Time.deltaTime);
                return;
            }
            // In human form the eye lamp is cleared every frame, so its lights never linger after
            // leaving an animal form.
            eyeLamp.Clear();

            // A missing account concatenates its null id as an empty string, so the key still
            // changes whenever the town or slot changes.
            var identity = (string)flow.session.Account?["id"] + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
            var body = flow.player.visual;
            // Clear nulls identity and body, so the new values are stored only after it runs.
            if (this.identity != identity || this.body != body) { Clear(); this.identity = identity; this.body = body; }
            if (!rigResolved || GentlemanChanged())
            {
                // The rig root is the KeeperActions transform when one exists, otherwise the
                // player's visual.
                actions = KeeperActions.ForPlayer(flow.player);
                BindRig(actions != null ? actions.transform : body);
            }
            if (nativeLady != null && nativeVersion != nativeLady.BodyVersion) BindRig(nativeLady.transform);
            // Without a socket, no prop is created or moved this frame.
            if (strapSocket == null) return;

            bool lanternTime = LanternTime(TownClock.At(TownClock.Now));
            var action = actions != null ? actions.Current : KeeperAction.None;
            // Facing falls back from the actions transform to the visual, then to the player root.
            var facing = actions != null ? actions.transform : (this.body != null ? this.body : flow.player.transform);
            // Dialogue, modal HUD, blocked input, swimming, jumping, falling and travel form all
            // count as settled and are passed as busy.
            bool settled = NpcDialogue.IsOpen || KeeperHud.ModalOpen || flow.player.InputBlocked
                || flow.player.IsSwimming || flow.player.IsJumping || flow.player.IsFalling
                || KeeperTravelForm.Active;
            // 0.0064 is 0.08 squared, so moving means a ground speed above 0.08, the same
            // threshold UpdateRemote applies to Speed.
            UpdateCarry(action, actions != null && actions.WeaponDrawn, lanternTime, false,
                flow.player.transform.position, facing, Time.deltaTime,
                flow.player.GroundVelocity.sqrMagnitude > 0.0064f, settled);
            }
        }

        /// <summary>
        /// True when the bound gentleman is destroyed, disabled or missing its body, or its body
        /// object was swapped.
        /// </summary>
        bool GentlemanChanged() => wasGentleman
            && (gentleman == null || !gentleman.isActiveAndEnabled || gentlemanBody == null || gentleman.Body != gentlemanBody);

        /// <summary>
        /// A NativeLady on the root wins; otherwise a NativeGentleman is searched in parents, then
        /// children, and a disabled one is ignored. A null root leaves rigResolved false, so the
        /// bind is retried next frame.
        /// </summary>
        void BindRig(Transform root)
        {
            if (root == null) return;
            rigResolved = true;
            nativeLady = root.GetComponent<NativeLady>();
            nativeVersion = nativeLady ? nativeLady.BodyVersion : 0;
            gentleman = nativeLady
                ? null
                : root.GetComponentInParent<NativeGentleman>() ?? root.GetComponentInChildren<NativeGentleman>();
            if (gentleman && !gentleman.isActiveAndEnabled) gentleman = null;
            // The old prop was parented under the previous gentleman body and took its layer, so
            // it is destroyed and UpdateCarry rebuilds it under the new parent.
            if (wasGentleman && (gentleman == null || gentleman.Body != gentlemanBody)) RemoveProp();
            wasGentleman = gentleman != null;
            gentlemanBody = gentleman ? gentleman.Body : null;
            // A lady's socket sits on her body object when she has one, otherwise on the root.
            strapSocket = wasGentleman
                ? KeeperStrapLampSocket.CreateGentleman(gentleman)
                : KeeperStrapLampSocket.Create(nativeLady && nativeLady.Body ? nativeLady.Body.transform : root);
        }

        /// <summary>
        /// Covers the prop's main light and the eye lamp's light, but not the prop's ForwardLight.
        /// </summary>
        internal bool OwnsLight(Light light)
            => (prop != null && prop.Light == light) || eyeLamp.Light == light;

        public bool IsPreviewBound => preview;
        /// <summary>
        /// Clear runs first so any player binding is dropped. A skin overrides the socket unless a
        /// gentleman rig was found.
        /// </summary>
        public void BindPreview(Transform root, SkinnedMeshRenderer skin = null)
        {
            Clear();
            preview = true;
            body = root;
            BindRig(root);
            if (skin != null && !wasGentleman)
                strapSocket = KeeperStrapLampSocket.Create(root, skin);
        }

        /// <summary>
        /// Clearing first drops the prop and rig of any earlier body; remoteKeeper is found upward
        /// from the motion, and is null when motion is null.
        /// </summary>
        internal void BindRemote(RemoteKeeperMotion motion)
        {
            Clear();
            remoteMotion = motion;
            remoteKeeper = motion ? motion.GetComponentInParent<RemoteKeeper>() : null;
        }

        /// <summary>
        /// A missing or disabled motion clears the lamp every call. The feet are the body's parent
        /// position when it has one, and a speed above 0.08 counts as moving.
        /// </summary>
        internal void UpdateRemote(TownClock.Snapshot clock, float dt)
        {
            if (remoteMotion == null || !remoteMotion.isActiveAndEnabled) { Clear(); return; }
            if (remoteKeeper && remoteKeeper.InAnimalForm)
            {
                RemoveProp();
                eyeLamp.Apply(remoteKeeper.EyeLightModel, transform, remoteKeeper.transform.position,
                    remoteMotion.transform, LanternTime(clock), dt);
                return;
            }
            eyeLamp.Clear();
            body = remoteMotion.transform;
            if (!rigResolved || GentlemanChanged()) BindRig(body);
            if (nativeLady != null && nativeVersion != nativeLady.BodyVersion) BindRig(nativeLady.transform);
            if (strapSocket == null) return;
            bool lanternTime = LanternTime(clock);
            var pickup = remoteMotion.Pickup;
            // Pickup, combat blocking, swimming, airborne state or a HumanTravelPose on the body
            // count as settled.
            bool settled = (pickup != null && pickup.Active) || (remoteMotion.Combat != null && remoteMotion.Combat.BlocksPickup)
                || remoteMotion.IsSwimming || remoteMotion.Airborne.Active || body.GetComponent<HumanTravelPose>() != null;
            UpdateCarry(KeeperAction.None, remoteMotion.Combat != null && remoteMotion.Combat.Fighting, lanternTime, false,
                body.parent != null ? body.parent.position : body.position, body, dt, remoteMotion.Speed > 0.08f, settled);
        }

        /// <summary>
        /// Offsets scale with the absolute Y lossy scale of the facing transform. With no hip,
        /// scale 1, identity facing and zero clearance, feet at the origin give (-0.25, 1.13, 0).
        /// </summary>
        internal static Vector3 HipPoint(Transform hip, Transform facing, Vector3 feet, float skirtClearance = 0f)
        {
            float s = Mathf.Abs(facing.lossyScale.y);
            var p = hip != null ? hip.position : feet + Vector3.up * (1.05f * s);
            // A positive clearance pushes the point out to the left and slightly forward by
            // clearance times scale, plus 0.11 up.
            return skirtClearance > 0f
                ? p + (-facing.right * 0.98f + facing.forward * 0.21f) * (skirtClearance * s) + Vector3.up * (0.11f * s)
                : p - facing.right * (0.25f * s) + Vector3.up * (0.08f * s);
        }

        /// <summary>
        /// Needs both a socket and the loaded strap prefab. The prop is built lazily, then placed,
        /// lit and aimed every call.
        /// </summary>
        internal void UpdateCarry(KeeperAction action, bool fighting, bool isNight, bool rising, Vector3 feet, Transform facing,
            float dt, bool moving = true, bool busy = false)
        {
            if (strapSocket == null || !KeeperLanternProp.HasStrapLamp) return;
            // Unity reports a destroyed Root as null, so a prop whose object was destroyed
            // elsewhere is dropped and rebuilt.
            if (prop != null && !prop.Root) prop = null;
            if (prop == null)
            {
                prop = KeeperLanternProp.Create(remoteMotion != null);
                if (prop != null)
                {
                    // The prop keeps its world pose on reparenting; under a gentleman, its
                    // renderers take the body's layer so they draw with that body.
                    prop.Root.transform.SetParent(gentlemanBody ? gentlemanBody.transform : transform, true);
                    if (gentlemanBody)
                        foreach (var r in prop.Root.GetComponentsInChildren<Renderer>(true))
                            r.gameObject.layer = gentlemanBody.layer;
                }
            }
            if (prop == null) return;
            // Root is snapped to the socket before lighting and aiming, so the child light already
            // sits at this frame's position.
            strapSocket.Apply(prop.Root.transform);
            prop.SetLit(isNight);
            prop.Aim(feet, facing, dt);
        }

        void RemoveProp()
        {
            // Null-safe, so it can run whether or not a prop exists.
            prop?.Dispose();
            prop = null;
        }

        /// <summary>
        /// Resets every binding field except remoteMotion and remoteKeeper, which BindRemote sets
        /// right after clearing.
        /// </summary>
        void Clear()
        {
            // Also runs from OnDisable and OnDestroy, so no prop or eye light outlives the
            // component.
            eyeLamp.Clear();   // mount owns its bulb lights
            RemoveProp();
            preview = false;
            strapSocket = null;
            body = null;
            nativeLady = null;
            nativeVersion = 0;
            gentleman = null;
            gentlemanBody = null;
            wasGentleman = false;
            actions = null;
            identity = null;
            rigResolved = false;
        }

        void OnDisable() => Clear();
        void OnDestroy() => Clear();
    }

    /// <summary>
    /// Wraps one instanced lamp hierarchy with its warm light, an optional forward fill, and the
    /// emission colours needed to switch it on and off.
    /// </summary>
    sealed class KeeperLanternProp
    {
        /// <summary>
        /// Height used to scale a non-strap lamp, to place its light and to lift ground placements.
        /// </summary>
        internal const float Height = 0.38f;
        static GameObject strapPrefab;
        /// <summary>
        /// Marks the load as attempted, so a missing prefab is cached as null instead of reloaded
        /// every frame.
        /// </summary>
        static bool strapLoaded;
        internal readonly GameObject Root;
        internal readonly Light Light;
        internal readonly Light ForwardLight;
        internal const float ForwardIntensity = 0.45f;
        float forwardBlend;
        /// <summary>
        /// Null until the first SetLit, so that first call always applies.
        /// </summary>
        bool? lit;
        bool skirtCarry;
        readonly KeeperLampBeam beam = new KeeperLampBeam();
        /// <summary>
        /// Holds renderer, material slot, property id and the material's original emission colour.
        /// </summary>
        readonly System.Collections.Generic.List<(Renderer, int, int, Color)> emission =
            new System.Collections.Generic.List<(Renderer, int, int, Color)>();
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        internal static bool HasStrapLamp
        {
            get { if (!strapLoaded) { strapPrefab = Resources.Load<GameObject>("KeeperLantern/strap-lamp"); strapLoaded = true; } return strapPrefab != null; }
        }

        KeeperLanternProp(GameObject root, Light light, bool strap)
        {
            Root = root;
            Light = light;
            // The forward fill exists only for a non-strap lamp and starts dark and disabled until
            // SetForwardFill raises it.
            if (!strap)
            {
                var fill = new GameObject("Raised lantern soft forward fill");
                fill.transform.SetParent(root.transform, false);
                fill.transform.localPosition = new Vector3(0f, -0.228f, 0.08f);
                fill.transform.localRotation = Quaternion.Euler(25f, 0f, 0f);
                ForwardLight = fill.AddComponent<Light>();
                ForwardLight.type = LightType.Spot;
                ForwardLight.color = light.color;
                ForwardLight.range = 6f;
                ForwardLight.spotAngle = 105f;
                ForwardLight.innerSpotAngle = 45f;
                ForwardLight.shadows = LightShadows.None;
                ForwardLight.intensity = 0f;
                ForwardLight.enabled = false;
            }
            // Both emission property names are checked per slot, so a material exposing both gets
            // two entries.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                var materials = r.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                    foreach (var name in new[] { "emissiveFactor", "_EmissionColor" })
                    {
                        int id = Shader.PropertyToID(name);
                        if (materials[slot] != null && materials[slot].HasProperty(id)) emission.Add((r, slot, id, materials[slot].GetColor(id)));
                    }
            }
        }

        /// <summary>
        /// Angles and rotation are set only when entering skirt carry; leaving switches back to a
        /// point light, which ignores them.
        /// </summary>
        internal void SetSkirtCarry(bool value)
        {
            if (skirtCarry == value) return;
            skirtCarry = value;
            Light.type = value ? LightType.Spot : LightType.Point;
            if (!value) return;
            Light.transform.localRotation = Quaternion.LookRotation(new Vector3(-0.55f, -1f, 0.18f));
            Light.spotAngle = 130f;
            Light.innerSpotAngle = 88f;
        }

        /// <summary>
        /// Emission goes through property blocks per slot, so the shared materials keep their
        /// colours.
        /// </summary>
        internal void SetLit(bool value)
        {
            if (lit == value) return;
            lit = value;
            Light.enabled = value;
            // Switching off also zeroes the fill immediately instead of letting it fade.
            if (!value && ForwardLight)
            {
                forwardBlend = 0f;
                ForwardLight.intensity = 0f;
                ForwardLight.enabled = false;
            }
            foreach (var (renderer, slot, id, warm) in emission)
            {
                // Reading the existing block back keeps other overrides on that slot.
                properties.Clear();
                renderer.GetPropertyBlock(properties, slot);
                properties.SetColor(id, value ? warm : Color.black);
                renderer.SetPropertyBlock(properties, slot);
            }
        }

        /// <summary>
        /// The blend moves at dt/0.2, so a full swing takes 0.2 seconds. For example, lift 0.5
        /// gives target 0.5; at dt 0.02 the blend climbs 0.1 per frame, giving intensity 0.45 times
        /// the blend.
        /// </summary>
        internal void SetForwardFill(float lift, float dt)
        {
            if (!ForwardLight) return;
            float target = lit.GetValueOrDefault() ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(lift)) : 0f;
            forwardBlend = Mathf.MoveTowards(forwardBlend, target, Mathf.Max(0f, dt) / 0.2f);
            ForwardLight.intensity = ForwardIntensity * forwardBlend;
            ForwardLight.enabled = forwardBlend > 0.001f;
        }

        /// <summary>
        /// Returns null when the prefab or its renderers are missing. The lamp is scaled to 0.10625
        /// tall: combined bounds 0.85 tall give scale 0.125.
        /// </summary>
        internal static KeeperLanternProp Create(bool remote = false)
        {
            bool strap = HasStrapLamp;
            if (!strap) return null;
            var template = strapPrefab;
            if (template == null) return null;
            var root = new GameObject("Keeper backpack strap light");
            var lamp = UnityEngine.Object.Instantiate(template, root.transform, false);
            // Disabling stops collisions this frame, since Destroy only takes effect at the end of
            // the frame.
            foreach (var col in lamp.GetComponentsInChildren<Collider>()) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            var renderers = lamp.GetComponentsInChildren<Renderer>();
            // The empty root is destroyed so a failed build leaves nothing in the scene.
            if (renderers.Length == 0) { UnityEngine.Object.Destroy(root); return null; }
            var bounds = renderers[0].bounds;
            foreach (var r in renderers.Skip(1)) bounds.Encapsulate(r.bounds);
            float scale = (strap ? 0.10625f : Height) / Mathf.Max(0.001f, bounds.size.y);
            lamp.transform.localScale *= scale;
            // Negating the scaled anchor moves the strap lamp's centre back face onto the root
            // origin.
            lamp.transform.localPosition = -(strap
                ? new Vector3(bounds.center.x, bounds.center.y, bounds.min.z)
                : new Vector3(bounds.center.x, bounds.max.y, bounds.center.z)) * scale;
            var lampLight = new GameObject("Warm lantern light");
            lampLight.transform.SetParent(root.transform, false);
            // The strap light sits just ahead of the lamp's scaled depth and tilts 35 degrees
            // down.
            lampLight.transform.localPosition = strap
                ? new Vector3(0f, 0f, bounds.size.z * scale + 0.015f)
                : Vector3.down * Height * 0.6f;
            var light = lampLight.AddComponent<Light>();
            light.type = strap ? LightType.Spot : LightType.Point;
            light.color = new Color(1f, 0.82f, 0.57f);
            light.range = 9f;
            light.intensity = 8f;
            if (strap)
            {
                light.spotAngle = 85f;
                light.innerSpotAngle = 58f;
                light.transform.localRotation = Quaternion.Euler(35f, 0f, 0f);
            }
            // Remote lamps cast no shadows.
            light.shadows = remote ? LightShadows.None : LightShadows.Soft;
            // The light skips layers 2, 30 and 31.
            light.cullingMask = ~((1 << 2) | (1 << 30) | (1 << 31));
            light.shadowBias = 0.03f;
            light.shadowNormalBias = 0.15f;
            return new KeeperLanternProp(root, light, strap);
        }

        internal static Vector3 GroundPoint(Vector3 feet, Vector3 right, Vector3 forward)
        {
            // Lantern clear of the leading leg.
            var probe = feet + right * 0.65f + forward * 0.2f;
            // The ray starts 1.3 above the probe and reaches 2.7 below it, skipping layer 2 and
            // triggers. RaycastAll is unordered, so hits are sorted nearest first.
            var hits = Physics.RaycastAll(probe + Vector3.up * 1.3f, Vector3.down, 4f, ~(1 << 2),
                QueryTriggerInteraction.Ignore).OrderBy(h => h.distance);
            // First levelled support, never the player or an animal.
            foreach (var hit in hits)
            {
                // Steep faces with a normal Y under 0.65 are skipped, as are player and wildlife
                // colliders.
                if (hit.normal.y < 0.65f || hit.collider.GetComponentInParent<DesktopPlayer>() || hit.collider.GetComponentInParent<WildlifeActor>()) continue;
                return hit.point + Vector3.up * (Height + 0.015f);
            }
            // With no support found, the lamp hangs at lamp height above the probe.
            return probe + Vector3.up * Height;
        }

        internal void Dispose()
        {
            if (Root == null) return;
            // Deactivating hides the lamp at once, since Destroy is deferred; outside play mode it
            // is destroyed immediately.
            Root.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(Root);
            else UnityEngine.Object.DestroyImmediate(Root);
        }

        internal void Aim(Vector3 feet, Transform facing, float dt)
        {
            beam.Apply(Light, feet, facing, dt);
        }
    }

    /// <summary>
    /// Builds a pin mesh on a jacket lapel between two harness settings and binds it to a cloth
    /// anchor.
    /// </summary>
    sealed class KeeperLapelPin : IDisposable
    {
        GameObject pin;
        Mesh mesh;
        Material metal;
        LapelClothAnchor anchor;
        SkinnedMeshRenderer anchoredGarment;
        const float SharedButtonScale = 0.65f;

        public void Initialize(System.Collections.Generic.Dictionary<string, Transform> parts, int layer, bool shadows)
        {
            // Both harness settings must exist, otherwise no pin is built and Apply does nothing.
            if (!parts.TryGetValue("socket-harness-0", out var first) || !parts.TryGetValue("socket-harness-1", out var second))
                return;
            pin = new GameObject("Jacket lapel bat pin") { layer = layer };
            pin.transform.SetParent(first.parent, false);
            // X comes from the first setting, Y and Z are fixed, then the pin is nudged 0.025
            // along its own rotated forward.
            pin.transform.localPosition = new Vector3(first.localPosition.x, 1.55f, 0.885f);
            pin.transform.localRotation = Quaternion.Euler(-13f, 12f, 0f);
            pin.transform.localScale = Vector3.one * SharedButtonScale;
            pin.transform.localPosition += pin.transform.localRotation * new Vector3(0f, 0f, 0.025f);
            pin.AddComponent<MeshFilter>().sharedMesh = mesh = LapelBatMesh.Create();
            metal = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Antique silver lapel pin" };
            metal.SetColor("_BaseColor", new Color(0.58f, 0.53f, 0.43f));
            metal.SetFloat("_Metallic", 0.78f);
            metal.SetFloat("_Smoothness", 0.48f);
            var renderer = pin.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = metal;
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            // Reparenting the settings under the pin must happen before the pin moves up a level,
            // so they travel with it.
            Attach(first, -0.11f);
            Attach(second, 0.11f);
            // The pin now hangs from the first setting's grandparent and keeps its world pose.
            pin.transform.SetParent(pin.transform.parent.parent, true);
        }

        /// <summary>
        /// The setting's own scale is multiplied by 0.65 inside a pin also scaled 0.65, so it ends
        /// at about 0.42 of its original size.
        /// </summary>
        void Attach(Transform setting, float x)
        {
            setting.SetParent(pin.transform, false);
            setting.localPosition = new Vector3(x, -0.23f, 0.015f);
            setting.localRotation = Quaternion.identity;
            setting.localScale *= SharedButtonScale;
        }

        /// <summary>
        /// A given coat binds with 1; otherwise the jacket found under the worn KeeperTorsoApparel
        /// binds with 3. It rebinds only when the garment changes, and unequipping just hides the
        /// pin.
        /// </summary>
        public void Apply(bool equipped, SkinnedMeshRenderer coat = null)
        {
            if (pin == null) return;
            if (equipped)
            {
                var source = coat;
                if (source == null)
                {
                    // The pin wears the jacket it belongs to, whichever outfit variant is in place.
                    var worn = pin.GetComponentInParent<KeeperTorsoApparel>();
                    if (worn != null)
                        foreach (var renderer in worn.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                            if (renderer.name == "victorian-jacket") { source = renderer; break; }
                }
                if (source != null && source != anchoredGarment)
                {
                    if (anchor == null) anchor = pin.AddComponent<LapelClothAnchor>();
                    anchor.Bind(source, coat == null ? 3 : 1);
                    anchoredGarment = source;
                }
            }
            pin.SetActive(equipped);
        }

        /// <summary>
        /// Releases the pin and the mesh and material it created.
        /// </summary>
        public void Dispose()
        {
            Release(pin);
            Release(mesh);
            Release(metal);
        }

        /// <summary>
        /// Destroyed objects compare equal to null here, so a second release is skipped.
        /// </summary>
        static void Release(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }

    /// <summary>
    /// Order -20 runs before default-order scripts, so the tilt is set before later scripts read
    /// the pose.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class KeeperLocomotionFacing : MonoBehaviour
    {
        public DesktopPlayer player;
        float yaw;
        float pitch;

        /// <summary>
        /// Returns 0 when nearly still, barely moving forward, or strafing with side speed over 1.5
        /// times forward. Velocity (0.5, 0, 1) gives about 26.6 degrees.
        /// </summary>
        public static float DiagonalYaw(Vector3 localVelocity)
        {
            float forward = Mathf.Abs(localVelocity.z);
            float side = Mathf.Abs(localVelocity.x);
            if (localVelocity.sqrMagnitude < 0.001f || forward < 0.02f || side > forward * 1.5f)
                return 0f;
            // Backward motion is flipped, so backpedalling at (1, 0, -1) gives -45, the mirror of
            // forward.
            if (localVelocity.z < 0f) localVelocity = -localVelocity;
            return Mathf.Clamp(Mathf.Atan2(localVelocity.x, localVelocity.z) * Mathf.Rad2Deg, -45f, 45f);
        }

        public void Apply(float deltaTime)
        {
            if (player == null) return;
            var tilt = player.visual != null ? player.visual : player.transform;
            var groundVelocity = tilt.InverseTransformDirection(player.GroundVelocity);
            float target = DiagonalYaw(groundVelocity);
            // Yaw turns at most 360 degrees per second and pitch at most 120.
            yaw = Mathf.MoveTowardsAngle(yaw, target, Mathf.Max(0f, deltaTime) * 360f);
            // Only swimming with a velocity whose squared magnitude exceeds 0.015 pitches; rising
            // gives a negative X angle, which tilts the nose up.
            float targetPitch = player.IsSwimming && player.Velocity.sqrMagnitude > 0.015f
                ? -Mathf.Atan2(player.Velocity.y, player.GroundVelocity.magnitude) * Mathf.Rad2Deg
                : 0f;
            pitch = Mathf.MoveTowardsAngle(pitch, Mathf.Clamp(targetPitch, -75f, 75f), Mathf.Max(0f, deltaTime) * 120f);
            transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope __graphicsPathCheckForScope = new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperLocomotionFacing"))
                Apply(Time.deltaTime);
        }
        /// <summary>
        /// Resets so a re-enabled component starts from rest.
        /// </summary>
        void OnDisable() { yaw = pitch = 0f; transform.localRotation = Quaternion.identity; }
    }

    /// <summary>
    /// Swaps every matching sign's text for the character's manor name and puts the original text
    /// back.
    /// </summary>
    public sealed class KeeperManorSign : MonoBehaviour
    {
        GameFlow flow;
        readonly List<(FullTown.EditableRoadSign, string)> targets = new();
        string shownName;
        /// <summary>
        /// Bind runs once, so signs that appear later are not picked up.
        /// </summary>
        void Start() { flow = GetComponent<GameFlow>(); Bind(); }
        void Bind()
        {
            // Originals are restored before the list is rebuilt, so no sign keeps a renamed text.
            Restore();
            targets.Clear();
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var sign in root.GetComponentsInChildren<FullTown.EditableRoadSign>(true))
                {
                    if (sign.GetComponentInParent<StartBackdrop>()) continue;
                    // Matching trims, turns a curly apostrophe into a straight one and ignores
                    // case; signs under a StartBackdrop are skipped.
                    if (string.Equals(sign.signText?.Trim().Replace('’', '\''), "THE KEEPER'S HOME",
                        StringComparison.OrdinalIgnoreCase))
                        targets.Add((sign, sign.signText));
                }
        }
        void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope __graphicsPathCheckForScope = new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperManorSign"))
            {
            var session = flow ? flow.session : null;
            // A name applies only in a ready, unblocked, non-practice session with an account that
            // is not choosing a town.
            string name = flow != null && flow.Entered && !flow.Practice && session != null &&
                          session.Account != null && session.Ready && !session.Blocked && !session.ChoosingTown
                ? (string)session.State?["characterName"] : null;
            name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            // Unchanged names return early, so signs refresh only on change.
            if (shownName == name) return;
            shownName = name;
            foreach (var (sign, original) in targets) Apply(sign, name == null ? original : name + " Manor");
            }
        }
        void Restore()
        {
            // Nulling shownName makes the next LateUpdate reapply a current name after re-enable.
            shownName = null;
            foreach (var (sign, original) in targets) Apply(sign, original);
        }
        static void Apply(FullTown.EditableRoadSign sign, string text)
        {
            // Null or unchanged signs are skipped, so Refresh runs only when text changes.
            if (sign == null || sign.signText == text) return;
            sign.signText = text;
            sign.Refresh();
        }
        void OnDisable() => Restore();
        void OnDestroy() => Restore();
    }
}
