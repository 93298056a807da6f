/*
 * Attaches a coat prefab from Resources to a character model and toggles it. IsCoat reads an
 * item's apparelStyle, ApplyTo adds this component only when the coat must be shown, and Show
 * builds the garment on its first visible call. Show parents the garment under a dense skinned
 * mesh of the model and copies that mesh's bones, so the coat deforms with the existing skeleton;
 * later calls only activate or deactivate it.
 */
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    public sealed class VampireCoatEquipment : MonoBehaviour
    {
        /// <summary>
        /// Null until the first Show(true), then reused for every later toggle.
        /// </summary>
        GameObject garment;

        /// <summary>
        /// Null before the garment exists; otherwise the first child renderer, inactive ones
        /// included, whose name matches; First throws if none does.
        /// </summary>
        public SkinnedMeshRenderer Jacket =>
            garment == null ? null : System.Linq.Enumerable.First(garment.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                x => x.name.Contains("Jacket 05"));

        public static bool IsCoat(JObject item)
        {
            // Reads apparelStyle from the nested inspectionDetails object when present, else from
            // the item itself; a null item or a missing field gives false.
            if ((item?["inspectionDetails"] as JObject ?? item)?["apparelStyle"] is not JToken token) return false;
            return (string)token == "vampireCoat";
        }

        public static void ApplyTo(GameObject model, bool visible)
        {
            VampireCoatEquipment equipment = model.GetComponent<VampireCoatEquipment>();
            // Hiding a model that has no component does nothing, so hiding never adds one.
            if (equipment == null && !visible) return;
            if (equipment == null) equipment = model.AddComponent<VampireCoatEquipment>();
            equipment.Show(visible);
        }

        public void Show(bool visible)
        {
            if (garment == null && visible)
            {
                // Takes the first renderer whose shared mesh has more than 2000 vertices; First
                // throws if none qualifies.
                SkinnedMeshRenderer bound = System.Linq.Enumerable.First(GetComponentsInChildren<SkinnedMeshRenderer>(),
                    r => r.sharedMesh != null && r.sharedMesh.vertexCount > 2000);
                GameObject prefab = Resources.Load<GameObject>("VampireCoat/male");
                if (prefab == null) throw new System.InvalidOperationException("Missing wearable vampire coat.");
                garment = Instantiate(prefab, bound.transform, false);
                garment.name = "wearable-vampire-coat";
                foreach (Transform child in garment.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = bound.gameObject.layer;
                foreach (SkinnedMeshRenderer renderer in garment.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Sharing the bone array and root bone makes the coat skin against the model's
                    // own rig.
                    renderer.bones = bound.bones;
                    renderer.rootBone = bound.rootBone;
                    renderer.shadowCastingMode = bound.shadowCastingMode;
                    renderer.updateWhenOffscreen = true;
                }
            }
            if (garment != null) garment.SetActive(visible);
        }
    }
}
