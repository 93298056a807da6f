/*
 * Adds a silver plate and a separate tinted gem to the handle of each equipped weapon part, sized
 * from the handle's bounds, then updates them from the first socket of the worn weapon. Initialize
 * must run first: it loads the moonshard catalogue, creates the two shared materials and records
 * one Mount per qualifying weapon part. Apply then shows or hides each mount, recolours the shared
 * gem material and swaps in a fitted gem mesh. Each mount caches its fitted meshes by effect, so a
 * cut is fitted only once per mount. Dispose destroys the cached meshes, the mount roots and both
 * materials.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace Veldador.Game {
/// <summary>Two-piece pommel setting: a visible silver plate with a separate translucent gem.
/// The fitted catalogue mesh is copied onto the gem and tinted by its effect colour.</summary>
internal sealed class KeeperKnifeGem : IDisposable {
	/// <summary>
	/// Per-weapon-part record: Root holds the plate and the Stone, Diameter comes from the handle
	/// bounds, and Cuts maps an effect name to the mesh already fitted for this mount.
	/// </summary>
	sealed class Mount {
		public GameObject Root, Stone;
		public MeshFilter Filter;
		public float Diameter;
		public readonly Dictionary<string, Mesh> Cuts = new();
	}
	readonly List<Mount> mounts = new();
	Material metal, gemstone;
	JObject catalog;

	/// <summary>
	/// A part is used only if its key starts with "equipped-weapon-", a child MeshFilter name
	/// matches, that filter has a mesh and the derived diameter is positive. Every mount starts
	/// inactive until Apply runs.
	/// </summary>
	internal void Initialize(IReadOnlyDictionary<string, Transform> parts, int layer, bool shadows) {
		catalog = JObject.Parse(Resources.Load<TextAsset>("Hud/catalog").text)["moonshards"] as JObject;
		metal = new Material(Shader.Find("Universal Render Pipeline/Lit")){name="Knife pommel silver"};
		metal.SetColor("_BaseColor", new Color(.52f,.48f,.40f));
		metal.SetFloat("_Metallic", .8f); metal.SetFloat("_Smoothness", .55f);
		gemstone = new Material(Shader.Find("Universal Render Pipeline/Lit")){name="Knife socket gemstone"};
		gemstone.SetFloat("_Metallic", .15f); gemstone.SetFloat("_Smoothness", .85f);
		gemstone.EnableKeyword("_EMISSION");
		foreach (var entry in parts) {
			if (!entry.Key.StartsWith("equipped-weapon-")) continue;
			var blade = entry.Value;
			var handle = blade.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f =>
				f.name.IndexOf("handle", StringComparison.OrdinalIgnoreCase) >= 0 ||
				f.name.IndexOf("handie", StringComparison.OrdinalIgnoreCase) >= 0);
			if (handle == null || handle.sharedMesh == null) continue;
			var bounds = HandleBounds(blade, handle);
			// Uses 90% of the smaller x or y extent in blade space, so a 0.04 by 0.05 handle gives
			// 0.036.
			float diameter = Mathf.Min(bounds.size.x, bounds.size.y) * .9f;
			if (diameter <= 0f) continue;
			var mount = new Mount(){ Diameter=diameter };
			mount.Root = new GameObject("Knife pommel socket"){ layer=layer };
			mount.Root.transform.SetParent(blade, false);
			// Mount on the pommel cap's visible outside so the gem cannot sink into the guard.
			mount.Root.transform.localPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
			var socket = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
			socket.name = "Silver gemstone setting"; socket.layer = layer;
			socket.transform.SetParent(mount.Root.transform, false);
			socket.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			// The 90° turn lays the cylinder's axis along the root's z, and the small y scale
			// flattens it into a thin plate.
			socket.transform.localScale = new Vector3(diameter, diameter * .07f, diameter);
			// The primitive's collider is disabled and then destroyed, so the plate never takes
			// part in physics.
			var collider = socket.GetComponent<Collider>(); collider.enabled = false; Release(collider);
			Style(socket.GetComponent<Renderer>(), metal, shadows);
			mount.Stone = new GameObject("Socketed knife gemstone"){ layer=layer };
			mount.Stone.transform.SetParent(mount.Root.transform, false);
			// Placing the stone 0.22 diameters forward along z keeps it in front of the plate.
			mount.Stone.transform.localPosition = Vector3.forward * diameter * .22f;
			mount.Filter = mount.Stone.AddComponent<MeshFilter>();
			Style(mount.Stone.AddComponent<MeshRenderer>(), gemstone, shadows);
			mount.Root.SetActive(false);
			mounts.Add(mount);
		}
	}

	/// <summary>
	/// Uses the worn weapon's inspectionDetails object when present and reads only the first
	/// socket. The plate shows whenever a socket exists, but the stone shows only when the effect
	/// is allowed and a cut mesh exists.
	/// </summary>
	internal void Apply(JObject state) {
		var item = ArmorPresentation.Equipped(state, "weapon");
		item = item?["inspectionDetails"] as JObject ?? item;
		var slot = ArmorPresentation.Sockets(item).FirstOrDefault();
		string effect = (string)slot?["moonshard"];
		bool show = WeaponPresentation.Allowed(effect);
		var cut = show ? Workshop.MoonshardVisuals.Cut(effect) : null;
		if (show && cut != null) {
			var color = (string)catalog?["attunements"]?[effect]?["color"];
			ColorUtility.TryParseHtmlString(color, out var tint);
			int rank = Mathf.Clamp((int?)slot["rank"] ?? 1, 1, 3);
			gemstone.SetColor("_BaseColor", tint);
			// Rank is clamped to 1..3, so the emission is 0.65, 1.0 or 1.35 times the linear tint.
			// Every mount shares this material, so all gems get the same colour.
			gemstone.SetColor("_EmissionColor", tint.linear * (.65f + (rank - 1) * .35f));
		}
		foreach (var mount in mounts) {
			mount.Root.SetActive(slot != null);
			mount.Stone.SetActive(show && cut != null);
			if (!show || cut == null) continue;
			if (!mount.Cuts.TryGetValue(effect, out var socketed)) {
				// The fit box is 82% of the diameter across and 35% of it deep. For a 0.036 mount
				// that gives 0.02952 by 0.0126.
				float diameter = mount.Diameter * .82f;
				socketed = KeeperMoonshards.Fit(cut,
					new Bounds(Vector3.zero, new Vector3(diameter, diameter, mount.Diameter * .35f)));
				mount.Cuts.Add(effect, socketed);
			}
			mount.Filter.sharedMesh = socketed;
		}
	}

	/// <summary>
	/// Maps the eight corners of the handle mesh bounds into blade-local space, with bits 1, 2 and
	/// 4 of i choosing the sign on each axis. The result is a box aligned to the blade axes even
	/// when the handle is rotated.
	/// </summary>
	internal static Bounds HandleBounds(Transform blade, MeshFilter handle) {
		var mesh = handle.sharedMesh.bounds;
		var toBlade = blade.worldToLocalMatrix * handle.transform.localToWorldMatrix;
		var local = new Bounds(toBlade.MultiplyPoint3x4(mesh.center), Vector3.zero);
		for (int i = 0; i < 8; i++)
			local.Encapsulate(toBlade.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
				new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
		return local;
	}
	static void Style(Renderer renderer, Material material, bool shadows) {
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
	}
	public void Dispose() {
		foreach (var mount in mounts) { foreach (var mesh in mount.Cuts.Values) Release(mesh); Release(mount.Root); }
		mounts.Clear(); Release(metal); Release(gemstone);
	}
	/// <summary>
	/// Destroy is used while playing and DestroyImmediate in edit mode.
	/// </summary>
	static void Release(UnityEngine.Object value) {
		if (value == null) return;
		if (Application.isPlaying) UnityEngine.Object.Destroy(value);
		else UnityEngine.Object.DestroyImmediate(value);
	}
}
}
