/*
 * Runs each frame after the lady's state is set. It uses her action, motion and idle time to
 * decide whether the parasol opens, which artefact index and presentation the attachment set
 * shows, and which hand or dock mode the parasol transition moves toward.
 */
using UnityEngine;

namespace Veldador.Game
{
	public sealed class NativeLadyCarry
	{
		readonly NativeLady lady;
		readonly LadyParasolTransition transition;
		readonly ParasolShelter shelter = new();
		float idleTime;

		public LadyParasolTransition Transition => transition;
		public NativeLadyCarry(NativeLady value) { lady = value; transition = new LadyParasolTransition(lady.transform); }
		public bool Open { get; private set; }
		public void Reset()
		{
			idleTime = 0f; Open = false; transition.Reset();
			if (lady && lady.CarryPose) lady.CarryPose.Restore();
		}
		public void Dispose() { transition.Dispose(); }
		public void Tick(float dt, bool manualOpen, bool manualClosed, bool casting = false)
		{
			var set = lady.Attachments; if (!set) return;
			bool aiming = casting || lady.Action is KeeperAction.Gather or KeeperAction.Repair or KeeperAction.Spell or KeeperAction.SpinAttack;
			// Standing still without aiming, jumping, swimming or fighting adds to idleTime; any
			// other state resets it to 0.
			bool weapon = !aiming && !lady.Airborne && !lady.Swimming && !lady.Fighting && lady.Speed < .08f;
			float previousIdle = idleTime; idleTime = weapon ? idleTime + Mathf.Max(0f, dt) : 0f;
			// A manual close always wins. A manual open skips the 3 s idle wait and the night
			// check, but cover from a shelter still keeps the parasol shut.
			bool parasolOpen = weapon && !manualClosed && (manualOpen || (idleTime >= 3f && !TownClock.IsNight(TownClock.Now))) && !shelter.IsCovered(lady.transform, Time.realtimeSinceStartup);
			bool attacking = lady.Action is KeeperAction.Attack or KeeperAction.SpinAttack;
			// Artefact index 0 is used while aiming or swimming, 1 while fighting or attacking,
			// and 3 otherwise.
			int artefact = aiming || lady.Swimming ? 0 : (lady.Fighting || attacking ? 1 : 3);
			set.Apply(set.hat.activeSelf, set.backpack.activeSelf, artefact);
			string action = lady.Fighting && !attacking ? "Guard" : attacking ? "Attack" : lady.Current;
			set.Present(action, weapon, lady.Airborne, parasolOpen);
			var desired = set.openParasol.activeSelf ? LadyParasolTransition.Mode.OpenHand : set.parasol.activeSelf ? LadyParasolTransition.Mode.ClosedHand : LadyParasolTransition.Mode.Dock;
			// On the frame auto-opening begins, only the time past 3 s is passed on: previousIdle
			// 2.95 with dt 0.1 gives idleTime 3.05 and a delta of 0.05.
			float rainDelta = parasolOpen && !manualOpen && previousIdle < 3f ? Mathf.Min(Mathf.Max(0f, dt), Mathf.Max(0f, idleTime - 3f)) : Mathf.Max(0f, dt);
			transition.Tick(set, lady.CarryPose, desired, rainDelta, aiming || lady.Airborne || lady.Swimming || lady.Fighting || attacking);
			Open = transition.Open;
		}
	}
}
