/*
 * Swaps each skinned renderer of a bat between three generated meshes chosen by camera distance.
 * Attach loads the family's BatLodData and maps every renderer's current mesh name to a slot in
 * meshNames. SetLevel then picks meshes from a flat, level-major array. Update re-checks the level
 * four times a second against the main camera.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game {
    /// <summary>Swaps a skinned bat between exact, reduced, and distant generated bake meshes.</summary>
    public sealed class BatMeshLod : MonoBehaviour {
        BatLodData data;
        SkinnedMeshRenderer[] skins;
        int[] slots;
        float nextCheck;
        public int Level { get; private set; }

        public static void Attach(GameObject model, string family) {
            // A second Attach on the same model does nothing.
            if (model.GetComponent<BatMeshLod>() != null) return;
            BatLodData data = Resources.Load<BatLodData>("BatLods/" + family);
            if (data == null) throw new InvalidOperationException("Missing bat LOD assets: " + family);
            BatMeshLod lod = model.AddComponent<BatMeshLod>();
            lod.data = data;
            lod.skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            lod.slots = new int[lod.skins.Length];
            for (int i = 0; i < lod.skins.Length; i++) {
                // Slots are found from the meshes present at attach time. This has to happen
                // before SetLevel replaces them.
                lod.slots[i] = Array.IndexOf(data.meshNames, lod.skins[i].sharedMesh.name);
                if (lod.slots[i] < 0) throw new InvalidOperationException("Unmapped bat mesh");
            }
            lod.SetLevel(0);
        }

        /// <summary>Distance selection with hysteresis so the bat does not chatter at the boundary.</summary>
        public static int Choose(float distance, int current) {
            // Keeps 0 from 10 up to 14 and keeps 2 from 26 up to 30, so a bat at 28 stays at 2 but
            // moves from 1 to 1.
            if (distance > 30) return 2;
            if (distance < 10) return 0;
            if (current == 2 && distance >= 26) return 2;
            if (current == 0 && distance <= 14) return 0;
            return 1;
        }

        void Update() {
            if (Time.unscaledTime < nextCheck) return;
            // Unscaled time keeps the quarter-second checks running when timeScale is zero.
            nextCheck = Time.unscaledTime + .25f;
            // Objects on layer 29 or higher are held at full detail.
            if (gameObject.layer >= 29) {
                if (Level != 0) SetLevel(0);
                return;
            }
            Camera camera = Camera.main;
            if (!camera) return;
            int level = Choose(Vector3.Distance(camera.transform.position, transform.position), Level);
            if (level != Level) SetLevel(level);
        }

        public void SetLevel(int value) {
            Level = Mathf.Clamp(value, 0, 2);
            // With four mesh names, level 2 and slot 1 read meshes[2 * 4 + 1] = meshes[9].
            for (int i = 0; i < skins.Length; i++) skins[i].sharedMesh = data.meshes[Level * data.meshNames.Length + slots[i]];
        }
    }
}
