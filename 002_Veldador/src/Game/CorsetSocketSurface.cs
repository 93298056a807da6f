/*
 * Places a setting on a skinned corset: it finds where a fixed socket point in the mesh's rest
 * pose lies on submesh 1, then carries that point through the current bone pose. Place searches
 * the triangles in rest space, builds one skin matrix per bone, blends them per vertex by bone
 * weight and across the chosen triangle by barycentric weight, and applies the result to a point
 * lifted along the surface normal.
 */
using UnityEngine;

namespace Veldador.Game
{
	static class CorsetSocketSurface
	{
		public static void Place(Transform setting, SkinnedMeshRenderer garment, int index)
		{
			// Intersect the local (x, y) socket with the skinned rest surface so
			// the setting is placed rigidly just off the garment surface.
			Mesh rest = garment.sharedMesh;
			Vector3[] vertices = rest.vertices;
			Vector3[] normals = rest.normals;
			BoneWeight[] weights = rest.boneWeights;
			int[] triangles = rest.GetTriangles(1);
			// Socket coordinates are in mesh rest space; index 0 sits at y 1.188 and any other
			// index at 1.14.
			const float x = 0.0347f;
			float y = index == 0 ? 1.188f : 1.14f;
			float best = float.NegativeInfinity;
			int a = -1, b = -1, c = -1;
			Vector3 b2 = default;
			for (int i = 0; i < triangles.Length; i += 3)
			{
				int p = triangles[i], q = triangles[i + 1], r = triangles[i + 2];
				Vector3 p0 = vertices[p], qp = vertices[q] - p0, rp = vertices[r] - p0;
				// Triangles are projected onto the xy plane, and a near-zero 2D determinant marks
				// an edge-on triangle, which is skipped.
				float determinant = qp.x * rp.y - qp.y * rp.x;
				if (Mathf.Abs(determinant) < 1e-8f) continue;
				// u weights vertex q and v weights r, so the hit point is p0 + u·qp + v·rp; the
				// small edge tolerance keeps points that lie on a shared edge.
				float u = ((x - p0.x) * rp.y - (y - p0.y) * rp.x) / determinant;
				float v = (qp.x * (y - p0.y) - qp.y * (x - p0.x)) / determinant;
				const float edge = 0.0001f;
				if (u < -edge || v < -edge || u + v > 1f + edge) continue;
				float depth = p0.z + u * qp.z + v * rp.z;
				// Of all triangles covering the socket, the one with the largest z is kept, which
				// is the outermost layer along +z.
				if (depth <= best) continue;
				best = depth;
				a = p; b = q; c = r;
				b2 = new Vector3(1f - u - v, u, v);
			}
			if (a < 0) throw new System.InvalidOperationException("Corset center socket surface is missing.");

			Matrix4x4[] matrices = new Matrix4x4[garment.bones.Length];
			// Reads matrices, so it may only be called after the loop below fills them.
			Matrix4x4 Skin(int vertex)
			{
				BoneWeight weight = weights[vertex];
				Matrix4x4 matrix = new Matrix4x4();
				for (int element = 0; element < 16; element++)
					matrix[element] =
					    matrices[weight.boneIndex0][element] * weight.weight0 +
					    matrices[weight.boneIndex1][element] * weight.weight1 +
					    matrices[weight.boneIndex2][element] * weight.weight2 +
					    matrices[weight.boneIndex3][element] * weight.weight3;
				return matrix;
			}

			Matrix4x4[] bindposes = rest.bindposes;
			for (int i = 0; i < matrices.Length; i++)
				matrices[i] = garment.bones[i].localToWorldMatrix * bindposes[i];
			Matrix4x4 surface = default;
			var ma = Skin(a); var mb = Skin(b); var mc = Skin(c);
			for (int i = 0; i < 16; i++)
				surface[i] = ma[i] * b2.x + mb[i] * b2.y + mc[i] * b2.z;
			Vector3 normal = (normals[a] * b2.x + normals[b] * b2.y + normals[c] * b2.z).normalized;
			// The normal is turned toward +z so the 0.018 offset moves away from the surface.
			if (normal.z < 0f) normal = -normal;
			Vector3 point = new Vector3(x, y, best) + normal * 0.018f;
			setting.SetPositionAndRotation(
			    surface.MultiplyPoint3x4(point),
			    Quaternion.LookRotation(
			        surface.MultiplyVector(normal), surface.MultiplyVector(Vector3.up)));
		}
	}
}
