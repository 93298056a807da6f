/*
 * Plays keeper action animations over locomotion and applies armor rules, the armor page and armor
 * visuals. KeeperActions must first be set up by Connect (a Playables mixer whose input 0 is
 * locomotion) or by InitializeNative (clips only, time tracking without a graph). Play and Cancel
 * then change the requested action, and Tick, called each frame, picks the active action from that
 * request plus movement, air state, workshop work and combat stance. The other types read item
 * JSON to restrict apparel and draw an IMGUI page that equips armor asynchronously. They also tint
 * armor renderers by quality, swap belt materials and fit skinned boots to the body's skeleton.
 */
using System;
using System.Linq;
using Veldador.UI;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Veldador.Prototype;

namespace Veldador.Game
{
    public sealed class KeeperActions : MonoBehaviour
    {
        /// <summary>
        /// These three arrays are indexed by the KeeperAction value cast to int. Slot 0 stands for
        /// no action and never holds a clip.
        /// </summary>
        private readonly AnimationClip[] clips = new AnimationClip[10];
        private readonly AnimationClipPlayable[] playables = new AnimationClipPlayable[10];
        private readonly float[] weights = new float[10];
        /// <summary>
        /// Input 0 carries the locomotion playable and inputs 1 to 9 carry one clip each; Tick sets
        /// all the input weights.
        /// </summary>
        private AnimationMixerPlayable mixer;
        private DesktopPlayer player;
        private KeeperAction requested;
        private KeeperAction active;
        private bool fighting;
        private bool dead;
        /// <summary>
        /// When true, no mixer exists, and Tick only advances elapsed against clip lengths without
        /// posing anything.
        /// </summary>
        private bool native;
        /// <summary>
        /// Set by Play and multiplied in only while the active action is the one that was
        /// requested.
        /// </summary>
        private float playbackRate = 1;
        /// <summary>
        /// Scaled time spent in the active action; it resets to 0 whenever the active action
        /// changes.
        /// </summary>
        private float elapsed;

        public KeeperAction Current => active;
        public bool WeaponDrawn => !dead && (fighting || active == KeeperAction.Attack || active == KeeperAction.SpinAttack);

        public float ActionTime => elapsed;

        /// <summary>
        /// Returns 0 when no clip was loaded for the action.
        /// </summary>
        public float Duration(KeeperAction action)
            => clips[(int)action] != null ? clips[(int)action].length : 0;

        public void InitializeNative(DesktopPlayer motor, NativeLady lady)
        {
            InitializeNative(motor, lady.Clip);
        }

        /// <summary>
        /// Fills clips 1 to 9 from the delegate and leaves the mixer unset, so the native flag is
        /// what lets Play and Tick run.
        /// </summary>
        public void InitializeNative(DesktopPlayer motor, Func<KeeperAction, AnimationClip> clip)
        {
            native = true;
            player = motor;
            requested = active = KeeperAction.None;
            fighting = dead = false;
            elapsed = 0;
            for (int i = 1; i < clips.Length; i++)
                clips[i] = clip((KeeperAction)i);
        }

        /// <summary>
        /// Resets all action state, then builds the mixer and returns it as the output for the
        /// caller to wire into the graph.
        /// </summary>
        public Playable Connect(PlayableGraph graph, Playable locomotion, Animator animator, DesktopPlayer motor)
        {
            player = motor;
            requested = active = KeeperAction.None;
            fighting = dead = false;
            elapsed = 0;
            Array.Clear(weights, 0, weights.Length);
            bool female = false;
            // Inactive children are searched too; any transform whose name has the shown prefix
            // selects the female clip folder.
            foreach (Transform transform in animator.GetComponentsInChildren<Transform>(true))
                if (transform.name.StartsWith("rp_sophia_")) { female = true; break; }
            mixer = AnimationMixerPlayable.Create(graph, clips.Length);
            graph.Connect(locomotion, 0, mixer, 0);
            mixer.SetInputWeight(0, 1);
            for (int i = 1; i < clips.Length; i++)
            {
                // The path ends with the enum member's name, so each clip asset must be named
                // after its KeeperAction. A missing asset leaves that mixer input empty.
                clips[i] = Resources.Load<AnimationClip>("KeeperActions/" + (female ? "female/" : "male/") + ((KeeperAction)i));
                if (clips[i] == null) continue;
                playables[i] = AnimationClipPlayable.Create(graph, clips[i]);
                playables[i].SetApplyFootIK(false);
                // Speed 0 stops the graph from advancing the clip; Tick sets its time by hand
                // every frame.
                playables[i].SetSpeed(0);
                graph.Connect(playables[i], 0, mixer, i);
            }
            return mixer;
        }

        /// <summary>
        /// Returns the controller of the first PrototypeAnimation under the motor that is bound to
        /// this same motor, or null.
        /// </summary>
        public static KeeperActions ForPlayer(DesktopPlayer motor)
        {
            foreach (var body in motor.GetComponentsInChildren<PrototypeAnimation>())
                if (body.player == motor && body.ActionController != null) return body.ActionController;
            return null;
        }

        /// <summary>
        /// Returns false unless setup ran and this instance is the ActionController of the
        /// PrototypeAnimation on the same object.
        /// </summary>
        public bool Play(KeeperAction action, float rate = 1)
        {
            if ((!native && !mixer.IsValid()) ||
                GetComponent<PrototypeAnimation>()?.ActionController != this)
                return false;
            int index = (int)action;
            // None, out-of-range values and actions with no clip are refused. A dead keeper
            // accepts only Death or Resurrect.
            if (index <= 0 || index >= clips.Length || clips[index] == null ||
                (dead && action != KeeperAction.Resurrect && action != KeeperAction.Death))
                return false;
            if (action == KeeperAction.Death) dead = true;
            if (action == KeeperAction.Resurrect) dead = false;
            // Example: Play(Attack, 3) runs at 2, Play(SpinAttack, 3) at 3, and any rate below .25
            // is raised to .25.
            playbackRate = Mathf.Clamp(rate, .25f,
                action == KeeperAction.SpinAttack ? 4 : 2);
            requested = active = action;
            elapsed = 0;
            return true;
        }

        public void SetCombatStance(bool enabled)
        {
            fighting = enabled;
        }

        public void Cancel()
        {
            // A Death request cannot be cancelled. The active action only changes on the next
            // Tick.
            if (!dead) requested = KeeperAction.None;
        }

        /// <summary>
        /// Decision order: a request is cleared by not being ready, then by moving, then by being
        /// airborne. After that come Repair, then Fight, then strafing, and a one-shot action
        /// clears itself when its clip ends.
        /// </summary>
        public void Tick(float dt)
        {
            if (!native && !mixer.IsValid()) return;
            GameFlow flow = GameFlow.Current;
            bool ready = flow == null || flow.Entered;
            // The thresholds are squared speeds. Attacks survive drift up to 0.2 units per second,
            // while other requests stop above about 0.032.
            bool moving = player.GroundVelocity.sqrMagnitude >
                (requested is KeeperAction.Attack or KeeperAction.SpinAttack ? .04f : .001f);
            if (!ready)
            {
                // Until the game flow has entered, requests, combat stance and death are wiped on
                // every frame.
                requested = KeeperAction.None;
                fighting = dead = false;
            }

            if (moving && requested != KeeperAction.Death &&
                requested != KeeperAction.Resurrect) requested = KeeperAction.None;
            KeeperAction wanted = requested;
            // Swimming, jumping or falling cancels every request except Death and Resurrect.
            bool airborne = (player.IsSwimming || player.IsJumping || player.IsFalling) &&
                wanted != KeeperAction.Death &&
                wanted != KeeperAction.Resurrect;
            if (airborne)
                wanted = requested = KeeperAction.None;
            if (!airborne && wanted == KeeperAction.None && ready && !moving && flow != null &&
                flow.workshop.IsWorking) wanted = KeeperAction.Repair;
            if (!airborne && wanted == KeeperAction.None && ready && !moving && fighting)
                wanted = KeeperAction.Fight;
            if (!airborne && wanted == KeeperAction.None && moving)
            {
                Vector3 local = (player.visual ? player.visual : player.transform)
                    .InverseTransformDirection(player.GroundVelocity);
                // Strafing is chosen only when sideways speed beats 1.5 times forward speed. A
                // local velocity of (2,0,1) gives StrafeRight, but (1,0,1) keeps locomotion.
                if (Mathf.Abs(local.x) > Mathf.Abs(local.z) * 1.5f)
                    wanted = local.x < 0 ? KeeperAction.StrafeLeft : KeeperAction.StrafeRight;
            }
            if (wanted != active)
            {
                active = wanted;
                elapsed = 0;
            }
            int target = (int)active;
            // An action without a clip stays active but shows only locomotion, because target
            // falls back to 0.
            if (target > 0 && clips[target] == null) target = 0;
            if (target > 0)
            {
                // The strafe clip speed follows ground speed; at 0.8888889 units per second it
                // plays at half rate.
                float rate = active is KeeperAction.StrafeLeft or KeeperAction.StrafeRight
                    ? player.GroundVelocity.magnitude / 1.7777778f : 1f;
                if (active == requested) rate *= playbackRate;
                elapsed += dt * rate;
                bool repeat = active is KeeperAction.Repair or KeeperAction.Fight or KeeperAction.StrafeLeft or KeeperAction.StrafeRight;
                // Looping actions wrap and one-shots hold their last frame. With a 1.2 s clip and
                // elapsed 2.5, a loop shows 0.1 and a one-shot shows 1.2.
                float time = repeat
                    ? elapsed % clips[target].length
                    : Mathf.Min(elapsed, clips[target].length);
                if (!native) playables[target].SetTime(time);
                // A finished one-shot drops its request, so the next Tick falls back to automatic
                // actions. Death stays requested and holds its final pose.
                if (!repeat && active != KeeperAction.Death && elapsed >= clips[target].length)
                    requested = KeeperAction.None;
            }
            if (native) return;
            // This is the weight change per second: 20 fades a layer fully in 0.05 s and 8 in
            // 0.125 s. The faster rate is used during SpinAttack and while layer 9 still has
            // weight.
            float response = active == KeeperAction.SpinAttack || weights[9] > .001f ? 20 : 8;
            float total = 0;
            for (int layer = 1; layer < weights.Length; layer++)
            {
                weights[layer] = Mathf.MoveTowards(weights[layer],
                    layer == target ? 1 : 0, dt * response);
                total += weights[layer];
            }
            // Weights are only scaled down when the crossfading layers sum past 1. For example,
            // 0.6 and 0.7 become about 0.46 and 0.54, and locomotion gets 0; otherwise locomotion
            // takes 1 minus the sum.
            float denominator = Mathf.Max(1, total);
            for (int layer = 1; layer < weights.Length; layer++)
                mixer.SetInputWeight(layer, weights[layer] / denominator);
            mixer.SetInputWeight(0, Mathf.Max(0, 1 - total));
        }
    }

    /// <summary>
    /// Gender rules for apparel items given as JSON.
    /// </summary>
    internal static class KeeperApparelStyle
    {
        /// <summary>
        /// Reads apparelStyle from the inspectionDetails object when one is present, and otherwise
        /// from the item itself.
        /// </summary>
        public static bool IsBrooch(Newtonsoft.Json.Linq.JObject item)
            => ((item?["inspectionDetails"] as Newtonsoft.Json.Linq.JObject) ?? item)?["apparelStyle"]
                is Newtonsoft.Json.Linq.JValue style && (string)style == "corsetBrooch";

        public static bool CanEquip(Newtonsoft.Json.Linq.JObject state, Newtonsoft.Json.Linq.JObject item)
        {
            // A state with no character counts as male. Wardrobe items and brooches are
            // female-only, coats are male-only, and everything else is allowed for both.
            string character = (string)state?["character"] ?? "male";
            if ((string)item?["slot"] == "wardrobe") return character == "female";
            if (IsBrooch(item)) return character == "female";
            return !VampireCoatEquipment.IsCoat(item) || character == "male";
        }

        /// <summary>
        /// Picks only the label text: brooch or wardrobe items get the female label and all other
        /// items the male one.
        /// </summary>
        public static string Restriction(Newtonsoft.Json.Linq.JObject item)
            => IsBrooch(item) || (string)item?["slot"] == "wardrobe" ? "Female Keepers only" : "Male Keepers only";
    }

    /// <summary>
    /// IMGUI page drawn every frame for one armor slot. It keeps the selection and message in
    /// fields and clears them when the account, save slot or town changes.
    /// </summary>
    public sealed class KeeperArmorPage
    {
        public string Slot { get; private set; } = "arms";
        private string selected, identity, message = "";
        private bool submitting;

        public void SelectSlot(string slot)
        {
            Slot = slot;
            selected = null;
            message = "";
        }

        public void Draw(GameFlow flow, HudSnapshot model, float width)
        {
            // Account id, selected slot and town id together form the key that decides whether the
            // stored selection still applies.
            string owner = (string)flow.session.Account?["id"] + ":" + flow.session.SelectedSlot + ":" + flow.session.SelectedTownId;
            if (identity != owner) { identity = owner; selected = null; message = ""; }
            var items = ArmorPresentation.Items(model.State);
            var worn = items.FirstOrDefault(item => item.Slot == Slot && item.Equipped);
            // The shelf holds unequipped items of this slot, leaves out any with armorShard true,
            // and puts the highest armor first.
            var shelf = items.Where(item => item.Slot == Slot && !item.Equipped && ((bool?)item.Data["armorShard"] ?? false) == false)
                .OrderByDescending(item => ArmorPresentation.Armor(item, model.Catalog)).ToArray();
            // When the stored id is gone from the shelf, focus falls to the best shelf item, and
            // the stored id is overwritten.
            var focus = shelf.FirstOrDefault(item => item.Id == selected) ?? shelf.FirstOrDefault();
            selected = focus?.Id;
            GUILayout.Label("Your armor", DialogTheme.Heading);
            var loadout = SocketLoadout.Equipped(model.State);
            // If no inventory item is marked equipped, the worn item is taken from the socket
            // loadout.
            worn ??= loadout.FirstOrDefault(item => item != null && item.Slot == Slot);
            // Weapon and offhand items add their warding bonus to the total, and all other slots
            // add their armor value.
            double total = loadout.Where(item => item != null).Sum(item =>
                item.Slot is "weapon" or "offhand" ? ArmorPresentation.Bonus(item.Data, model.Catalog, "warding") : ArmorPresentation.Armor(item, model.Catalog));
            GUILayout.Label($"{total:0.#} total armor · {loadout.Take(5).Count(item => item != null)} / 5 armor slots equipped", DialogTheme.Eyebrow);
            string noun = KeeperEquipmentPage.Label(Slot, (string)model.State?["character"] == "female");
            GUILayout.Space(12);
            GUILayout.Label(noun, DialogTheme.Heading);
            GUILayout.Label("Right-click an armor moonshard in your inventory and choose Equip to apply its rating.", DialogTheme.Small);
            // There are two columns only when a replacement is shown. Width 400 gives (400-12)/2 =
            // 194 per column, with a floor of 100.
            float column = focus == null ? width : Mathf.Max(100, (width - 12) / 2);
            using (new GUILayout.HorizontalScope())
            {
                GearCard.Comparison(worn, "Equipped", model, column);
                if (focus != null) { GUILayout.Space(10); GearCard.Comparison(focus, "Selected replacement", model, column); }
            }
            bool shown = GUI.enabled;
            // Every control is disabled while a submit is pending. The earlier enabled state is
            // restored near the end of Draw.
            GUI.enabled &= !submitting;
            if (focus != null)
            {
                GUILayout.Space(10);
                GearCard.DrawStatChange(ArmorPresentation.Armor(focus, model.Catalog) - ArmorPresentation.Armor(worn, model.Catalog), "armor");
                // Index 0 is skipped. For every later effect, only non-zero differences from the
                // worn item are shown.
                for (int i = 1; i < ArmorPresentation.Effects.Length; i++)
                {
                    double change = ArmorPresentation.Bonus(focus.Data, model.Catalog, ArmorPresentation.Effects[i]) - ArmorPresentation.Bonus(worn?.Data, model.Catalog, ArmorPresentation.Effects[i]);
                    if (change != 0) GearCard.DrawStatChange(change, ArmorPresentation.Units[i]);
                }
                GUILayout.Label("Moonshards stay with the armor you remove.", DialogTheme.Small);
                bool allowed = ArmorPresentation.CanEquip(model.State, focus.Data);
                bool broochOnly = !KeeperApparelStyle.CanEquip(model.State, focus.Data);
                bool before = GUI.enabled;
                GUI.enabled &= allowed;
                // The label is chosen in order: apparel restriction, then equip, then level
                // requirement. The button is clickable only when ArmorPresentation.CanEquip allows
                // it.
                if (GUILayout.Button(broochOnly ? KeeperApparelStyle.Restriction(focus.Data) : allowed ? "Equip selected " + noun.ToLowerInvariant() : "Requires level " + ArmorPresentation.RequiredLevel(focus.Data), DialogTheme.Primary))
                    Submit(flow, focus, true);
                GUI.enabled = before;
                if (!allowed) GUILayout.Label(broochOnly ? KeeperApparelStyle.Restriction(focus.Data) : "Kept in your bag until you reach the required level.", DialogTheme.Small);
            }
            // Unequip is offered only when the worn item is marked equipped in the inventory list,
            // not when it came only from the loadout.
            if (worn != null && items.Any(item => item.Id == worn.Id && item.Equipped) && GUILayout.Button("Unequip " + noun.ToLowerInvariant()))
                Submit(flow, worn, false);
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Body);
            GUILayout.Space(14);
            if (shelf.Length > 0)
            {
                GUILayout.Label("Available " + noun.ToLowerInvariant(), DialogTheme.Heading);
                // The grid returns the possibly changed selection, which the next frame uses as
                // its focus.
                selected = ArmorItemGrid.Draw(shelf, selected, model, width);
            }
            var picked = shelf.FirstOrDefault(item => item.Id == selected);
            if (picked != null)
            {
                // Legacy items are looked up under a fixed material key instead of their armor id.
                string key = picked.Legacy ? "material:leatherVest" : "armor:" + picked.Id;
                groundDrop.DrawHint(flow, model, HudInventory.Contents(model, true).FirstOrDefault(item => item.Key == key), false);
            }
            GUI.enabled = shown;
            GUILayout.Space(12);
            GUILayout.Label("Fit sockets at Tailoring · Manage moonshards at Lapidary\nTrade spare armor with Silas.", DialogTheme.Small);
        }

        private readonly HudInventoryDrop groundDrop = new HudInventoryDrop();

        /// <summary>
        /// Called from Draw without awaiting, so its result appears on a later frame. It returns at
        /// once while a submit is pending or the session is busy, blocked or not ready.
        /// </summary>
        private async System.Threading.Tasks.Task Submit(GameFlow flow, ArmorPresentation.Item item, bool equip)
        {
            if (submitting || flow.session.IsWorking || flow.session.Blocked || !flow.session.Ready) return;
            submitting = true;
            string owner = identity;
            try
            {
                Newtonsoft.Json.Linq.JObject result = await flow.session.Command(ArmorPresentation.Command(item, equip), "workshop-command");
                // The message is written only if the page identity did not change during the
                // await. A null result shows the session status instead.
                if (identity == owner) message = result == null ? flow.session.Status : equip ? "Equipped. Previous armor is in your bag." : "Armor returned to your bag.";
            }
            finally { submitting = false; }
        }
    }

    /// <summary>
    /// Tints armor renderers by quality and remembers each renderer's first property block, so the
    /// tint can be undone.
    /// </summary>
    public sealed class KeeperArmorTint
    {
        private MaterialPropertyBlock tint;
        public static bool TryColor(string quality, out Color color)
        {
            // Only sturdy, fine and exquisite return true. Sturdy and every unknown quality get
            // the same dark color, but unknown ones return false.
            color = quality == "fine" ? new Color(.34901962f, .41568628f, .9019608f) : quality == "exquisite" ? new Color(.72f, .72f, 1) : new Color(.055f, .06f, .07f);
            return quality is "sturdy" or "fine" or "exquisite";
        }

        public void Apply(Transform part, string quality)
        {
            if (!part) return;
            tint ??= new MaterialPropertyBlock();
            bool exact = TryColor(quality, out Color color);
            foreach (Renderer item in part.GetComponentsInChildren<Renderer>(true))
            {
                bool filling = false;
                // The walk stops before part itself, so only the renderer and its ancestors below
                // part are checked for stone- or socket- names.
                for (Transform parent = item.transform; parent && parent != part; parent = parent.parent)
                    if (parent.name.StartsWith("stone-") || parent.name.StartsWith("socket-")) filling = true;
                if (!filling)
                {
                    if (part.name.StartsWith("armor-belt-")) KeeperBeltPattern.Apply(item);
                    // The block is cached the first time a renderer is seen. Later calls restore
                    // this cached block when the quality is not recognised.
                    if (!original.TryGetValue(item, out MaterialPropertyBlock source))
                    {
                        source = new MaterialPropertyBlock();
                        item.GetPropertyBlock(source);
                        original.Add(item, source);
                    }
                    if (!exact) { item.SetPropertyBlock(source); continue; }
                    // Reading the current block first keeps the renderer's other properties. The
                    // color is then written under three property names, and baseColorFactor gets
                    // the linear value.
                    item.GetPropertyBlock(tint);
                    tint.SetColor("baseColorFactor", color.linear);
                    tint.SetColor("_BaseColor", color);
                    tint.SetColor("_Color", color);
                    item.SetPropertyBlock(tint);
                }
            }
        }
        private readonly System.Collections.Generic.Dictionary<Renderer, MaterialPropertyBlock> original = new System.Collections.Generic.Dictionary<Renderer, MaterialPropertyBlock>();
    }

    internal static class KeeperBeltPattern
    {
        /// <summary>
        /// Loaded once and kept for all later calls. If it cannot be loaded, Apply leaves renderers
        /// unchanged.
        /// </summary>
        private static Material cloth;
        internal static void Apply(Renderer renderer)
        {
            if (!cloth) cloth = Resources.Load<Material>("EquipmentDrops/male-belt-sturdy-0-0");
            if (!cloth) return;
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            // Every material slot is replaced, and the array is assigned back only when at least
            // one slot changed.
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != cloth) { materials[i] = cloth; changed = true; }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Fits skinned boots to a character's skeleton and swaps the body mesh for a masked one while
    /// the boots show. The original mesh is put back when they are hidden or the component is
    /// destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class KeeperBootEquipment : MonoBehaviour
    {
        private SkinnedMeshRenderer body, boots;
        private Mesh original;
        private BuckledBootSet assets;
        private MaterialPropertyBlock tint;
        public static void ApplyTo(GameObject model, bool female, Newtonsoft.Json.Linq.JObject item)
        {
            var existing = model.GetComponent<KeeperBootEquipment>();
            // A null item or an id starting with outfit: hides the boots. In that case no
            // component is added if none exists yet.
            bool keepLeg = item != null && !((string)item["id"] ?? "").StartsWith("outfit:");
            if (existing == null && !keepLeg) return;
            For(model, female).Apply(item);
        }

        /// <summary>
        /// Builds the component once per model. It throws when the boot set asset is missing, and
        /// the body is the first skinned renderer with more than 2000 vertices.
        /// </summary>
        public static KeeperBootEquipment For(GameObject model, bool female)
        {
            var result = model.GetComponent<KeeperBootEquipment>();
            if (result == null)
            {
                result = model.AddComponent<KeeperBootEquipment>();
                result.assets = Resources.Load<BuckledBootSet>("BuckledBoots/" + (female ? "female" : "male") + "-set");
                if (result.assets == null) throw new InvalidOperationException("Missing authored buckled boots");
                result.body = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(renderer => renderer.sharedMesh.vertexCount > 2000);
                result.original = result.body.sharedMesh;
            }
            return result;
        }

        public void Apply(Newtonsoft.Json.Linq.JObject item)
        {
            bool shown = item != null && !((string)item["id"] ?? "").StartsWith("outfit:");
            Show(shown, (string)item?["quality"] ?? "sturdy");
        }

        public void Show(bool visible, string quality)
        {
            if (visible && boots == null)
            {
                // The boots are created once, next to the body with a matching local transform and
                // layer. They take the body's bones and root bone, so they deform with the same
                // skeleton.
                var fitted = Instantiate(assets.prefab, body.transform.parent, false);
                fitted.name = "fitted-buckled-boots";
                fitted.transform.localPosition = body.transform.localPosition;
                fitted.transform.localRotation = body.transform.localRotation;
                fitted.transform.localScale = body.transform.localScale;
                foreach (Transform item in fitted.GetComponentsInChildren<Transform>()) item.gameObject.layer = body.gameObject.layer;
                boots = fitted.GetComponent<SkinnedMeshRenderer>();
                boots.bones = body.bones;
                boots.rootBone = body.rootBone;
                boots.quality = SkinQuality.Bone4;
                boots.updateWhenOffscreen = true;
                boots.shadowCastingMode = body.shadowCastingMode;
            }
            if (boots != null) boots.gameObject.SetActive(visible);
            if (visible)
            {
                // The mask mesh is swapped in only from the original, and TryColor falls back to
                // the sturdy color for unknown qualities.
                if (body.sharedMesh == original) body.sharedMesh = BootBodyMask.Get(body, assets);
                if (!KeeperArmorTint.TryColor(quality, out Color color)) KeeperArmorTint.TryColor("sturdy", out color);
                tint ??= new MaterialPropertyBlock();
                tint.Clear();
                tint.SetColor("_BaseColor", color);
                // The tint goes to material index 1 of the boots only, and Clear drops any color
                // set by an earlier call.
                boots.SetPropertyBlock(tint, 1);
            }
            else if (body != null) body.sharedMesh = original;
        }

        private void OnDestroy()
        {
            // Puts the body's own mesh back so the masked mesh does not outlive this component.
            if (body != null && original != null) body.sharedMesh = original;
        }
    }
}
