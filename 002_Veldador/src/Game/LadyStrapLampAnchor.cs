/*
 * Picks one triangle of the backpack strap's second submesh once, then places a lamp on it on each
 * call to Apply, skinning only that triangle's three vertices on the CPU. For() adds the component
 * to a root at most once, using the backpack on the root's attachment set. Initialize caches the
 * bones, bind poses, rest positions and weights that Sample reads later. The search runs in the
 * root's local space against the body's left shoulder rest position, so its result depends on the
 * transforms as they stand when For() first runs.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
	// Finds the actual flat surface the two backpack straps use. The stable mesh indices
	// let the renderer supply normals and lighting while this component supplies its
	// exact bind-weighted vertices, form order, and proven upper-front facing. The lamp
	// belongs to the strap, so it cannot drift across the coat or float on skin.
	public sealed class LadyStrapLampAnchor : MonoBehaviour
	{
		/// <summary>
		/// Filled only by Initialize; points and weights hold the chosen triangle's three rest
		/// vertices in the same order as Indices.
		/// </summary>
		Transform[] bones; Matrix4x4[] bind; Vector3[] points; BoneWeight[] weights;
		public int[] Indices { get; private set; }
		public SkinnedMeshRenderer Strap { get; private set; }
		public static LadyStrapLampAnchor For(Transform root)
		{
			// Returns null when the root has no attachment set or no backpack, so callers must
			// check the result before calling Apply.
			var anchor = root.GetComponent<LadyStrapLampAnchor>(); if (anchor) return anchor;
			var set = root.GetComponent<LadyAttachmentSet>(); if (!set || !set.backpack) return null;
			anchor = root.gameObject.AddComponent<LadyStrapLampAnchor>(); anchor.Initialize(set.backpack.GetComponentInChildren<SkinnedMeshRenderer>(true)); return anchor;
		}
		void Initialize(SkinnedMeshRenderer skin)
		{
			if (!skin || !skin.sharedMesh || skin.sharedMesh.subMeshCount < 2) throw new InvalidOperationException("Lady backpack strap mesh is missing.");
			Strap = skin;
			var mesh = skin.sharedMesh; bones = skin.bones; bind = mesh.bindposes; var vertices = mesh.vertices; var skinning = mesh.boneWeights;
			// Maps strap mesh space into this root's local space, where the x, y and z limits
			// below are measured and where +z matches the transform.forward used in Apply.
			var toAnchor = transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
			var body = GetComponent<LadyBootSet>().body;
			int shoulderIndex = Array.FindIndex(body.bones, bone => bone && bone.name == "LeftShoulder");
			if (shoulderIndex < 0) throw new InvalidOperationException("Lady left shoulder is missing.");
			// The inverse bind pose gives the shoulder bone's rest position in body mesh space;
			// column 3 of the combined matrix is that position in root space.
			var toBodyAnchor = transform.worldToLocalMatrix * body.transform.localToWorldMatrix * body.sharedMesh.bindposes[shoulderIndex].inverse;
			// Mathf.Sign returns 1 for zero, so a shoulder at x = 0 counts as the positive side.
			var shoulder = toBodyAnchor.GetColumn(3); float side = Mathf.Sign(shoulder.x); var shoulderCentre = new Vector3(side * 0.13f, shoulder.y - 0.09f, 0.17f);
			var triangles = mesh.GetTriangles(1); int best = -1; float bestDistance = float.PositiveInfinity;
			for (int i = 0; i < triangles.Length; i += 3)
			{
				var a = toAnchor.MultiplyPoint3x4(vertices[triangles[i]]);
				var b = toAnchor.MultiplyPoint3x4(vertices[triangles[i + 1]]);
				var c = toAnchor.MultiplyPoint3x4(vertices[triangles[i + 2]]);
				var center = (a + b + c) / 3f;
				// Keeps triangles on the shoulder's side by at least 0.035, in front of z = 0.025,
				// and between 0.32 below and 0.02 above the shoulder's height.
				if (center.x * side < 0.035f || center.z < 0.025f || center.y < shoulder.y - 0.32f || center.y > shoulder.y + 0.02f) continue;
				var normal = Vector3.Cross(b - a, c - a);
				// Rejects degenerate triangles and any whose unit normal has an absolute z under
				// 0.65, that is, ones not facing roughly forward or back.
				if (normal.sqrMagnitude < 1e-12f || Mathf.Abs(normal.normalized.z) < 0.65f) continue;
				var difference = center - shoulderCentre;
				// Height errors weigh four times and sideways errors twice as much as depth; an
				// offset of (0.02, 0.05, 0.01) scores 0.0008 + 0.01 + 0.0001 = 0.0109. On a tie
				// the earlier triangle is kept.
				float score = difference.x * difference.x * 2f + difference.y * difference.y * 4f + difference.z * difference.z;
				if (score < bestDistance) { bestDistance = score; best = i; }
			}
			if (best < 0) throw new InvalidOperationException("Lady front-left strap surface was not found.");
			Indices = new[] { triangles[best], triangles[best + 1], triangles[best + 2] };
			points = new[] { vertices[Indices[0]], vertices[Indices[1]], vertices[Indices[2]] };
			weights = new[] { skinning[Indices[0]], skinning[Indices[1]], skinning[Indices[2]] };
		}
		Vector3 Sample(int i)
		{
			var p = points[i]; var w = weights[i];
			// Linear blend skinning: each bind pose moves the rest vertex into a bone's space,
			// TransformPoint takes it to world space, and the four results are mixed by their
			// weights.
			return bones[w.boneIndex0].TransformPoint(bind[w.boneIndex0].MultiplyPoint3x4(p)) * w.weight0
				+ bones[w.boneIndex1].TransformPoint(bind[w.boneIndex1].MultiplyPoint3x4(p)) * w.weight1
				+ bones[w.boneIndex2].TransformPoint(bind[w.boneIndex2].MultiplyPoint3x4(p)) * w.weight2
				+ bones[w.boneIndex3].TransformPoint(bind[w.boneIndex3].MultiplyPoint3x4(p)) * w.weight3;
		}
		public void Apply(Transform lamp)
		{
			var a = Sample(0); var b = Sample(1); var c = Sample(2);
			var normal = Vector3.Cross(b - a, c - a).normalized;
			// Triangle winding sets the sign of the cross product, so the normal is flipped to
			// point along the root's forward.
			if (Vector3.Dot(normal, transform.forward) < 0f) normal = -normal;
			var up = Vector3.ProjectOnPlane(transform.up, normal).normalized;
			// The lamp looks along the normal, keeps the root's up projected into the surface
			// plane, and sits 0.002 units off the surface.
			lamp.SetPositionAndRotation((a + b + c) / 3f + normal * 0.002f, Quaternion.LookRotation(normal, up));
		}
	}
}
