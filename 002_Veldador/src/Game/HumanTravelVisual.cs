/*
 * Keeps one travel presentation on a body. When the traveler or form changes, it tears down the
 * old one, builds a direwolf mount if asked, and attaches a HumanTravelPose. Every call then
 * passes on the speed and keeps the mount under the anchor. Clear undoes all of it, including the
 * copied mount materials.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Veldador.Game;

namespace Veldador.Game {
public sealed class HumanTravelVisual {
	GameObject mount;
	WildlifeMotion motion;
	HumanTravelPose pose;
	readonly List<Material> materials = new List<Material>();
	Transform model;
	string shown;

	public void Present(string form, Transform anchor, Transform body, float speed, float dt) {
		KeeperEquipment keeper = body != null ? body.GetComponentInChildren<KeeperEquipment>() : null;
		Transform traveler = keeper != null ? keeper.transform : body;
		if (traveler == null) { Clear(); return; }
		if (model != traveler || shown != form) {
			Clear(); model = traveler; shown = form;
			if (form == "direwolf") {
				mount = new GameObject("Keeper direwolf mount");
				mount.transform.SetParent(anchor, false);
				Vector3 scale = anchor.lossyScale;
				// Inverting the anchor's world scale cancels it, so an anchor at scale 2 gives the
				// mount .5 and the wolf keeps its own size.
				mount.transform.localScale = new Vector3(1 / scale.x, 1 / scale.y, 1 / scale.z);
				mount.transform.rotation = Quaternion.Euler(0, body.eulerAngles.y, 0);
				motion = mount.AddComponent<WildlifeMotion>();
				motion.Initialize("wolf", 1.5882353f, false);
				foreach (Collider collider in mount.GetComponentsInChildren<Collider>()) collider.enabled = false;
				// Keeper's directional vanilla lights are warm. Keep the wolf neutral.
				foreach (Renderer renderer in mount.GetComponentsInChildren<Renderer>()) {
					// Each material is copied before the matte policy edits it, and the copy is
					// tracked so Clear destroys it.
					renderer.sharedMaterials = renderer.sharedMaterials.Select(source => {
						Material copy = new Material(source);
						WorldMattePolicy.Apply(copy, false);
						materials.Add(copy);
						return copy;
					}).ToArray();
				}
			}
			pose = model.gameObject.AddComponent<HumanTravelPose>();
			pose.Bind(form, anchor, mount != null ? mount.transform : null);
		}
		pose.Speed = speed;
		if (mount != null) {
			mount.transform.position = anchor.position;
			mount.transform.rotation = Quaternion.Euler(0, body.eulerAngles.y, 0);
			motion.Animate(dt, speed > .08f, false, speed, "idle");
		}
	}

	public void Clear() {
		// Restore runs first so hidden props and the original pose come back before the component
		// is destroyed.
		if (pose != null) { pose.Restore(); Dispose(pose); }
		if (mount != null) { mount.SetActive(false); Dispose(mount); }
		foreach (Material material in materials) Dispose(material);
		materials.Clear();
		pose = null; model = null; mount = null; motion = null; shown = null;
	}

	internal static void Dispose(Object value) {
		// Destroy is for play mode; edit mode needs DestroyImmediate.
		if (Application.isPlaying) Object.Destroy(value);
		else Object.DestroyImmediate(value);
	}
}
}
