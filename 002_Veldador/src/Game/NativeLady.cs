/*
 * Builds and drives one animated female character. Create makes a root scaled by 1.15, and
 * Initialize loads the shared assets and sets up a motion child with the animation and jump
 * helpers. The animation calls SelectBody when it switches body; SelectBody caches bones and
 * attachments, increments BodyVersion and reapplies either the NPC outfit or the wardrobe. Tick,
 * TickRemote and TickNpc take player, remote-motion and NPC input, fill the public state
 * properties, and choose the clip to show. Other components read those properties afterwards.
 */
using System;
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game
{
	// The only female Keeper model in the game.
	public sealed class NativeLady : MonoBehaviour
	{
		LadyNativeAnimation animation;
		LadyJumpPresentation jump;
		NativeLadyWardrobe wardrobe;
		NpcLadyOutfit npcOutfit;
		int layer; bool shadows;

		public NativeLadyAssets Assets { get; private set; }
		public GameObject Body => animation == null ? null : animation.Body;
		public LadyAttachmentSet Attachments { get; private set; }
		public LadyParasolPose CarryPose { get; private set; }
		public Transform LeftHand { get; private set; }
		public Transform Hips { get; private set; }
		public string Current => animation?.Current ?? "Natural idle";
		/// <summary>
		/// Incremented on every body switch so readers can tell that body references they cached
		/// earlier are stale.
		/// </summary>
		public int BodyVersion { get; private set; }
		public bool Airborne { get; private set; }
		public bool Swimming { get; private set; }
		public float Speed { get; private set; }
		public bool Fighting { get; private set; }
		public KeeperAction Action { get; private set; }
		public Transform NpcHead => npcOutfit?.Head;

		public static GameObject Create(Transform parent, int layer, bool shadows)
		{
			var root = new GameObject("Female Keeper"); root.transform.SetParent(parent, false);
			root.transform.localScale = Vector3.one * 1.15f;
			root.layer = layer;
			root.AddComponent<NativeLady>().Initialize(layer, shadows);
			return root;
		}
		void Initialize(int modelLayer, bool modelShadows)
		{
			layer = modelLayer; shadows = modelShadows; Assets = NativeLadyAssets.Load();
			if (!Assets) throw new InvalidOperationException("Native lady assets are missing");
			wardrobe = new NativeLadyWardrobe(); var motion = new GameObject("Native motion").transform; motion.SetParent(transform, false); motion.gameObject.layer = layer;
			// The animation receives SelectBody as its body callback, and idle is sampled at time
			// 0 before any tick runs.
			animation = new LadyNativeAnimation(motion, Assets, SelectBody); jump = new LadyJumpPresentation(animation, motion); animation.SampleAt("Natural idle", 0f, false);
		}
		void SelectBody(GameObject body)
		{
			BodyVersion++;
			// LeftHand and Hips are cleared first, so a body without those bones leaves them null
			// instead of pointing into the previous body.
			Attachments = body.GetComponent<LadyAttachmentSet>(); CarryPose = body.GetComponent<LadyParasolPose>(); LeftHand = null; Hips = null;
			foreach (var bone in body.GetComponentsInChildren<Transform>(true))
			{
				bone.gameObject.layer = layer;
				if (bone.name == "LeftHand") LeftHand = bone;
				if (bone.name == "Hips") Hips = bone;
			}
			foreach (var renderer in body.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
			// Once ConfigureNpc has run, the NPC outfit replaces the wardrobe for every body
			// selected later.
			if (npcOutfit != null) npcOutfit.SelectBody(body); else wardrobe.ApplyBody(body);
		}
		public void ConfigureNpc(NpcApparelSettings settings)
		{
			// Removes the previous outfit's head object before replacing the outfit, so repeated
			// configuration does not leave extra heads behind.
			if (npcOutfit != null) DestroyImmediate(npcOutfit.Head.gameObject);
			npcOutfit = new NpcLadyOutfit(this, settings); npcOutfit.SelectBody(Body); npcOutfit.Pose();
		}
		public void SampleTravel(string action, float time){ jump.Reset(); animation.SampleAt(action, time, false); npcOutfit?.Pose(); }
		public void TickNpc(float speed, bool running, KeeperAction action, float seconds, float dt)
		{
			Speed = speed; Action = action;
			// Death and Resurrect are sampled at the given seconds and skip locomotion.
			if (action is KeeperAction.Death or KeeperAction.Resurrect){ SampleTravel(ClipName(action), seconds); return; }
			// NPCs switch from idle to moving above 0.01.
			animation.Tick(speed > 0.01f ? (running ? "Run" : "Walk") : "Natural idle", dt, 1f); npcOutfit?.Pose();
		}
		/// <summary>
		/// The state is kept, so bodies selected later get the same outfit through SelectBody.
		/// </summary>
		public void Apply(JObject state){ wardrobe.SetState(state); if (Body) wardrobe.ApplyBody(Body); }
		public static string ClipName(KeeperAction action)
		{
			return action switch {
				KeeperAction.Gather or KeeperAction.Repair => "Gather",
				KeeperAction.Fight or KeeperAction.Attack or KeeperAction.SpinAttack => "Attack",
				KeeperAction.Death or KeeperAction.Resurrect => "Death",
				KeeperAction.StrafeLeft or KeeperAction.StrafeRight => "Walk",
				_ => "Natural idle"
			};
		}
		public AnimationClip Clip(KeeperAction action) => Assets.Clip(ClipName(action));
		public void Tick(DesktopPlayer player, KeeperActions actions, float dt)
		{
			// Speed uses full velocity while swimming and ground velocity otherwise; a missing
			// player gives zero speed and no jump or fall.
			Swimming = player && player.IsSwimming; Speed = player ? (Swimming ? player.Velocity : player.GroundVelocity).magnitude : 0f;
			Airborne = player && (player.IsJumping || player.IsFalling); Fighting = actions && actions.WeaponDrawn;
			Action = actions ? actions.Current : KeeperAction.Idle;
			Sample(Action, actions ? actions.ActionTime : 0f, player && player.IsJumping, player ? player.JumpElapsed : 0f,
				player && player.IsFalling, dt);
		}
		public void TickRemote(RemoteKeeperMotion motion, float dt)
		{
			Swimming = motion.IsSwimming; Speed = Swimming ? motion.Velocity.magnitude : motion.Speed;
			Airborne = motion.Airborne.Active; Fighting = motion.Combat.Fighting;
			Action = motion.Combat.CurrentAction;
			// An idle remote character that is picking something up is shown as Gather and timed
			// by the pickup's sample time instead of the combat action time.
			if (Action == KeeperAction.Idle && motion.Pickup.Active) Action = KeeperAction.Gather;
			float clipTime = Action == KeeperAction.Gather ? motion.Pickup.SampleTime : motion.Combat.ActionTime;
			Sample(Action, clipTime, motion.Airborne.NativeJump, motion.Airborne.NativeElapsed, motion.Airborne.NativeFall, dt);
		}
		/// <summary>
		/// Chooses one pose per call in priority order: death, jump presentation, swimming,
		/// falling, timed actions, standing guard, then locomotion. Each branch returns, so a later
		/// branch never overrides an earlier one.
		/// </summary>
		void Sample(KeeperAction action, float time, bool jumping, float jumpTime, bool falling, float dt)
		{
			if (action == KeeperAction.Death || action == KeeperAction.Resurrect)
			{
				jump.Reset(); var clip = Assets.Clip("Death");
				// Resurrect plays Death backwards: with a 2.0 s clip and a time of 0.5 it samples
				// 1.5, and it clamps at 0 once the time passes the clip length.
				animation.SampleAt("Death", action == KeeperAction.Resurrect ? Mathf.Max(0f, clip.length - time) : time, false);
				return;
			}
			// The jump presentation is skipped while swimming; when it handles the frame, nothing
			// below runs.
			if (!Swimming && jump.Tick(jumping, jumpTime, falling, dt)) return;
			if (Swimming) jump.Reset();
			if (Swimming) { animation.Tick(Speed > 0.08f ? "Swim" : "Tread water", dt, 1f); return; }
			// Falling without the jump presentation holds the Jump clip at 1.03 s.
			if (falling) { animation.SampleAt("Jump", 1.03f, false); return; }
			if (action is KeeperAction.Gather or KeeperAction.Repair or KeeperAction.Attack or KeeperAction.SpinAttack)
			{ animation.SampleAt(ClipName(action), time, action == KeeperAction.Repair); return; }
			// A fighting character that is standing still holds the last frame of Attack; once
			// moving, it falls through to Walk or Run.
			if (Fighting || action == KeeperAction.Fight) { if (Speed <= 0.08f) { animation.SampleAt("Attack", Assets.Clip("Attack").length, false); return; } }
			// Moving clips advance by 1.15 divided by the root's world z scale. At Create's 1.15
			// scale under an unscaled parent the factor is 1, and a world scale of 2.3 halves
			// playback speed.
			float displayScale = Speed > 0.08f ? 1.15f / Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.z)) : 1f;
			// Above 0.08 the character walks, and above 2.6 it runs.
			animation.Tick(Speed > 0.08f ? (Speed > 2.6f ? "Run" : "Walk") : "Natural idle", dt * displayScale, 1f);
		}
		void OnDestroy(){ animation?.Dispose(); }
	}
}
