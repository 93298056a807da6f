/*
 * Fills a role-keyed Transform dictionary from a NativeGentleman's Mixamo-style joints, and strips
 * Mixamo rig prefixes from bone names.
 */
using System.Collections.Generic;
using UnityEngine;
using Veldador.Game;

namespace Veldador.Game {
internal static class GentlemanTravelBones {
	static readonly (string role, string mixamo)[] Core = {
		("hip", "Hips"), ("spine_01", "Spine"), ("spine_02", "Spine1"), ("spine_03", "Spine2"),
		("neck", "Neck"), ("head", "Head"), ("head_end", "HeadTop_End")
	};
	static readonly (string role, string mixamo)[] Limbs = {
		("upperarm", "Arm"), ("lowerarm", "ForeArm"), ("hand", "Hand"),
		("upperleg", "UpLeg"), ("lowerleg", "Leg"), ("foot", "Foot"), ("foot_end", "ToeBase")
	};

	/// <summary>
	/// Joints the gentleman does not return are skipped, leaving any earlier entry. Limbs expand
	/// per side, so ("upperarm", "Arm") writes upperarm_l from LeftArm and upperarm_r from
	/// RightArm.
	/// </summary>
	internal static void Bind(NativeGentleman gentleman, IDictionary<string, Transform> bones) {
		void Map(string role, string joint) {
			Transform value = gentleman.Bone(joint);
			if (value) bones[role] = value;
		}
		foreach ((string role, string joint) in Core) Map(role, joint);
		foreach ((string role, string joint) in Limbs) {
			Map(role + "_l", "Left" + joint);
			Map(role + "_r", "Right" + joint);
		}
	}

	/// <summary>
	/// Both prefixes are ten characters long, so the same length cuts either one.
	/// </summary>
	internal static string ShortName(string name) =>
		name.StartsWith("mixamorig:") ? name["mixamorig:".Length..] :
		name.StartsWith("mixamorig_") ? name["mixamorig:".Length..] : name;
}
}
