/*
 * Builds the visible Keeper body and wires its animation, either for a preview or for a live
 * player. Create gets a scaled native lady or gentleman from CreatePlayerBody, then adds
 * equipment, an Animator with no controller, and a PrototypeAnimation that is given clips and
 * speeds. A player argument also adds facing and footing. ApplyToPlayer clears the player's visual
 * children before calling Create, and KeeperMaterials destroys its listed materials when a body
 * goes away.
 */
using System.Collections.Generic;
using System.Linq;
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    [ExecuteAlways]
    public sealed class KeeperMaterials : MonoBehaviour
    {
        /// <summary>
        /// Materials listed here are destroyed together with this component, and null entries are
        /// skipped.
        /// </summary>
        public readonly List<Material> items = new();
        void OnDestroy()
        {
            foreach (var item in items)
            {
                if (item != null)
                {
                    // With ExecuteAlways this also runs in the editor, where Destroy is not
                    // allowed, so edit-mode teardown uses DestroyImmediate.
                    if (Application.isPlaying) Destroy(item);
                    else DestroyImmediate(item);
                }
            }
        }
    }

    public sealed class KeeperModels : ScriptableObject
    {
        public GameObject male;
        public GameObject female;
        public GameObject dog;
        public GameObject cat;
        public GameObject bat;
        /// <summary>
        /// These serialized clips are a fallback; Create uses them only when the body has neither a
        /// NativeGentleman nor a NativeLady component.
        /// </summary>
        public AnimationClip maleIdle;
        public AnimationClip maleWalk;
        public AnimationClip femaleIdle;
        public AnimationClip femaleWalk;
        public AnimationClip dogIdle;
        public AnimationClip catIdle;
        public AnimationClip batIdle;
        public Texture2D[] maleLooks;
        public Texture2D[] femaleLooks;
        public const float BaseHeight = 2.25f;
        public const float FemaleStandingHeight = 2.25f;
        public const float MaleHeightRatio = 1.1f;
        public const float VampireHeightRatio = 1.15f;
        public const float LycanHeightRatio = 1.2f;
        /// <summary>
        /// Each standing height is BaseHeight times its ratio: 2.25 × 1.1 = 2.475, 2.25 × 1.15 =
        /// 2.5875 and 2.25 × 1.2 = 2.7.
        /// </summary>
        public const float MaleStandingHeight = 2.4750001f;
        public const float VampireStandingHeight = 2.5874999f;
        public const float LycanStandingHeight = 2.7f;
        public const float NativeMaleStandingHeight = 1.881553f;

        public static KeeperModels Load() => Resources.Load<KeeperModels>("KeeperSelection/Models");
        public static float PlayerScale(bool woman) => woman
            ? 1.1443585f
            : 1.3154027f;

        /// <summary>
        /// Returns the reciprocal of the parent's world scale on each axis, so multiplying a
        /// child's local scale by it cancels the parent's scaling. A missing parent gives one.
        /// Example: a lossyScale of (2, 0.5, -4) gives (0.5, 2, 0.25). Abs drops the mirror sign,
        /// and the .0001 floor keeps a zero axis from dividing by zero.
        /// </summary>
        static Vector3 ParentScale(Transform parent)
        {
            Vector3 value = parent ? parent.lossyScale : Vector3.one;
            return new Vector3(
                1f / Mathf.Max(.0001f, Mathf.Abs(value.x)),
                1f / Mathf.Max(.0001f, Mathf.Abs(value.y)),
                1f / Mathf.Max(.0001f, Mathf.Abs(value.z)));
        }

        /// <summary>
        /// The base speed is multiplied by the same factor as the body, so speed follows body size;
        /// for a woman, 1.0986667 × 1.1443585 ≈ 1.257.
        /// </summary>
        public static float PlayerWalkSpeed(bool woman) =>
            (woman
                ? 1.0986667f
                : 1.369f) * PlayerScale(woman);

        public static float PlayerRunSpeed(bool woman) =>
            (woman
                ? 4.745436f
                : 5.251942f) * PlayerScale(woman);

        /// <summary>
        /// A woman always gets the native lady. Otherwise the native gentleman is used while
        /// NativeGentlemanAssets.PlayerEnabled holds, and the method throws when it does not.
        /// Either body has its scale divided by the parent's world scale, multiplied by
        /// PlayerScale, and gets a KeeperMaterials.
        /// </summary>
        public GameObject CreatePlayerBody(Transform parent, bool woman, string look, int layer,
            bool shadows)
        {
            if (woman)
            {
                GameObject lady = NativeLady.Create(parent, layer, shadows);
                lady.transform.localScale = Vector3.Scale(
                    lady.transform.localScale, ParentScale(parent)) * PlayerScale(true);
                lady.AddComponent<KeeperMaterials>();
                return lady;
            }

            if (NativeGentlemanAssets.PlayerEnabled)
            {
                GameObject gentleman = NativeGentleman.Create(parent, layer, shadows, true);
                gentleman.transform.localScale = Vector3.Scale(
                    gentleman.transform.localScale, ParentScale(parent)) * PlayerScale(false);
                gentleman.AddComponent<KeeperMaterials>();
                return gentleman;
            }

            throw new System.InvalidOperationException("Current male Keeper definition must be enabled; the retired Sylelix fallback is excluded from builds.");
        }

        /// <summary>
        /// Any slot other than "female" builds a male body, and shadows are on only when a player
        /// is passed.
        /// </summary>
        public GameObject Create(Transform parent, JObject state, string slot, int layer,
            DesktopPlayer player = null)
        {
            bool woman = slot == "female";
            GameObject character = CreatePlayerBody(
                parent, woman, (string)state?["characterLook"] ?? "default", layer,
                player != null);
            var equipment = character.AddComponent<KeeperEquipment>();
            equipment.Initialize(state, slot, layer, player != null);
            // Binding to the session happens only for a live player in play mode with a current
            // GameFlow.
            if (player != null && Application.isPlaying && GameFlow.Current != null) equipment.Bind(GameFlow.Current.session);
            Animator animator = character.GetComponent<Animator>();
            if (!animator) animator = character.AddComponent<Animator>();
            // With no controller and no root motion, the Animator has no state machine of its own
            // and does not move the transform; the clips go to PrototypeAnimation instead.
            animator.runtimeAnimatorController = null;
            animator.applyRootMotion = false;
            var controller = character.AddComponent<PrototypeAnimation>();
            // The controller stays disabled while its animator, clips and speeds are filled in,
            // and is enabled only once all of them are set.
            controller.enabled = false;
            controller.animator = animator;
            controller.player = player;
            var lady = character.GetComponent<NativeLady>();
            var gentleman = character.GetComponent<NativeGentleman>();
            // Clip sources are tried in order: gentleman, then lady, then this asset's serialized
            // clips. Only the gentleman supplies a run clip.
            controller.idle = gentleman
                ? gentleman.Clip("Natural idle")
                : lady
                    ? lady.Assets.Clip("Natural idle")
                    : (woman ? femaleIdle : maleIdle);
            controller.walk = gentleman
                ? gentleman.Clip("Walking")
                : lady
                    ? lady.Assets.Clip("Walk")
                    : (woman ? femaleWalk : maleWalk);
            if (gentleman)
                controller.run = gentleman.Clip("Running");
            controller.authoredWalkSpeed = PlayerWalkSpeed(woman);
            controller.authoredRunSpeed = PlayerRunSpeed(woman);
            // Fallback bodies are posed at the first frame of idle so they start in that pose.
            if (!lady && !gentleman)
                controller.idle.SampleAnimation(character, 0f);
            controller.enabled = true;
            if (player != null)
                character.AddComponent<KeeperLocomotionFacing>().player = player;
            if (player != null) CharacterFooting.Attach(character, player.transform);
            return character;
        }

        // Convenience overload without equipment
        public GameObject CreateBody(Transform parent, bool woman, string look, int layer,
            bool shadows, string hat = "none", bool playableLighting = false) =>
            CreatePlayerBody(parent, woman, look, layer, shadows);

        /// <summary>
        /// Disables the old animation and motion components so they stop driving the body, then
        /// replaces every child of player.visual with a new body on layer 2.
        /// </summary>
        public void ApplyToPlayer(DesktopPlayer player, JObject state, string slot)
        {
            PrototypeAnimation animation = player.GetComponent<PrototypeAnimation>();
            if (animation) animation.enabled = false;
            var motion = player.GetComponent<SylelixMotion>();
            if (motion) motion.enabled = false;
            foreach (Transform child in player.visual)
            {
                child.gameObject.SetActive(false);
                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // old body at once, and the loop over the transform is not disturbed.
                Destroy(child.gameObject);
            }
            Create(player.visual, state, slot, 2, player);
        }
    }
}
