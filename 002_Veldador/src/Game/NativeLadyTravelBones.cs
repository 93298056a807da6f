/*
 * Fills a role-to-transform dictionary from the bone names of a body hierarchy. Bind uses the
 * fixed table; BindMorph then overwrites spine_01 and spine_02 with shifted spine bones and adds
 * spine_03, head and the toe ends. Inactive transforms are skipped, and when two transforms share
 * a name, the last one found is kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
	public static class NativeLadyTravelBones
	{
		static readonly Dictionary<string, string> Names = new() {
			{"Hips","hip"}, {"Spine01","spine_01"}, {"Spine02","spine_02"},
			{"LeftArm","upperarm_l"}, {"LeftForeArm","lowerarm_l"}, {"LeftHand","hand_l"},
			{"RightArm","upperarm_r"}, {"RightForeArm","lowerarm_r"}, {"RightHand","hand_r"},
			{"LeftUpLeg","upperleg_l"}, {"LeftLeg","lowerleg_l"}, {"LeftFoot","foot_l"},
			{"RightUpLeg","upperleg_r"}, {"RightLeg","lowerleg_r"}, {"RightFoot","foot_r"}
		};
		public static void BindMorph(GameObject body, IDictionary<string, Transform> joints)
		{
			Bind(body, joints);
			foreach (var joint in body.GetComponentsInChildren<Transform>())
			{
				string role = joint.name switch {
					"Spine" => "spine_01",
					"Spine01" => "spine_02",
					"Spine02" => "spine_03",
					"Head" => "head",
					"LeftToeBase" => "foot_end_l",
					"RightToeBase" => "foot_end_r",
					_ => null
				};
				if (role != null)
					joints[role] = joint;
			}
		}
		public static void Bind(GameObject body, IDictionary<string, Transform> joints)
		{
			// Clearing first drops roles left over from a previously bound body.
			joints.Clear();
			foreach (var t in body.GetComponentsInChildren<Transform>()) if (Names.TryGetValue(t.name, out var role)) joints[role] = t;
		}
	}
}
