/*
 * Moves two harness setting transforms off the model onto a new root on the fitted-corset chest
 * bone, adds optional brooch ornaments over them, and switches the settings' frame renderers
 * between a silver material and their remembered originals. Initialize must run first to find the
 * settings. Apply can be called repeatedly: a non-null root and a non-empty ornament list stop the
 * settings and brooch from being attached twice. Dispose destroys that root, which by then parents
 * the settings and ornaments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game {
	/// <summary>Silver corset brooch and settings. The model owns the setting object; we only retexture
	/// its frame renderers while leaving the stone renderers on their original material.</summary>
	internal sealed class KeeperCorsetSockets : IDisposable {
		GameObject model, root;
		readonly List<GameObject> ornaments = new List<GameObject>();
		Transform[] settings;
		Renderer[] frames;
		Material[] originalFrameMaterials;
		Material silver;
		SkinnedMeshRenderer garment;

		public void Initialize(GameObject owner, Dictionary<string, Transform> parts) {
			model = owner;
			// Settings are kept only when both harness parts exist; otherwise settings stays null
			// and Apply never attaches anything.
			if (parts.TryGetValue("socket-harness-0", out var upper) && parts.TryGetValue("socket-harness-1", out var lower))
				settings = new[] { upper, lower };
		}

		public void Apply(bool visible, bool brooch) {
			// If the settings were hidden at first, attach them once the outfit shows a visible corset.
			if (visible && root == null && settings != null) AttachSettings();
			// The brooch is built at most once, only after the settings are attached and only
			// while visible.
			if (visible && brooch && root != null && ornaments.Count == 0) AttachBrooch();
			if (root != null) {
				// The silver material is loaded on the first brooch request and then reused.
				if (brooch && silver == null) silver = Resources.Load<Material>("CorsetBrooch/antique-silver");
				// frames and originalFrameMaterials are built from the same array, so index i
				// matches; turning the brooch off restores each frame's original material.
				for (int i = 0; i < frames.Length; i++)
					if (frames[i] != null) frames[i].sharedMaterial = brooch ? silver : originalFrameMaterials[i];
			}
			// Ornaments are hidden, not destroyed, when the corset or brooch is off.
			foreach (var setting in ornaments) setting.SetActive(visible && brooch);
		}

		/// <summary>Turn the bare settings into cloth attachment points on the fitted-corset chest.
		/// No brooch is created here.</summary>
		void AttachSettings() {
			garment = model.GetComponentsInChildren<SkinnedMeshRenderer>()
				.FirstOrDefault(r => r.name == "fitted-corset");
			// Without the corset mesh, root stays null, so a later Apply tries again.
			if (garment == null) return;
			// Inactive children are included, and renderers named "stone-..." are skipped so the
			// stones keep their own material.
			frames = settings.SelectMany(t => t.GetComponentsInChildren<Renderer>(true))
				.Where(r => !r.name.StartsWith("stone-")).ToArray();
			originalFrameMaterials = frames.Select(r => r == null ? null : r.sharedMaterial).ToArray();
			root = new GameObject("corset-center-sockets") { layer = model.layer };
			// Falls back to the garment's root bone when no bone name ends in spine_02.
			var chest = garment.bones.FirstOrDefault(b => b.name.EndsWith("spine_02"));
			root.transform.SetParent(chest != null ? chest : garment.rootBone, false);
			for (int i = 0; i < settings.Length; i++) {
				var setting = settings[i];
				CorsetSocketSurface.Place(setting, garment, i);
				// Place runs before reparenting, and worldPositionStays keeps that placed pose
				// under the new root.
				setting.SetParent(root.transform, true);
				setting.localScale *= 0.85f;
				setting.gameObject.AddComponent<LapelClothAnchor>().Bind(garment, 1);
			}
		}

		void AttachBrooch() {
			for (int i = 0; i < settings.Length; i++) {
				// Index 0 loads the upper asset and any other index loads the lower one.
				var asset = Resources.Load<GameObject>("CorsetBrooch/" + (i == 0 ? "upper" : "lower"));
				if (asset == null) throw new InvalidOperationException("Missing corset brooch asset.");
				var ornament = UnityEngine.Object.Instantiate(asset, root.transform, false);
				ornament.name = "corset-brooch-" + i;
				// Each ornament copies its setting's world pose and scale; both are children of
				// root, so the local scale carries over unchanged.
				ornament.transform.SetPositionAndRotation(settings[i].position, settings[i].rotation);
				ornament.transform.localScale = settings[i].localScale;
				foreach (var child in ornament.GetComponentsInChildren<Transform>(true))
					child.gameObject.layer = model.layer;
				ornament.AddComponent<LapelClothAnchor>().Bind(garment, 1);
				ornaments.Add(ornament);
			}
		}

		public void Dispose() {
			if (root == null) return;
			// Destroy is deferred and works only in play mode, so edit mode uses DestroyImmediate.
			if (Application.isPlaying) UnityEngine.Object.Destroy(root);
			else UnityEngine.Object.DestroyImmediate(root);
		}
	}
}
