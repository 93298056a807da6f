/*
 * Shows growing crop models on a garden bed while its planting ages. Twice a second it reads the
 * bed's planting and crop data from the session and turns the elapsed time into a stage. It
 * rebuilds the plants only when the crop and stage key changes. The models are placed in a grid
 * sized from the bed's own renderers, leaving out the plants already shown.
 */
using Newtonsoft.Json.Linq;
using Veldador.Prototype;
using Veldador.Workshop;
using System.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public sealed class GardenGrowthVisual : MonoBehaviour
    {
        internal ProvisioningTarget Target;
        GameObject plants;
        string shown;
        float next;

        /// <summary>
        /// Stage is 0 with no planting or crop, then 1 below half grown, 2 from half, and 3 when
        /// fully grown. The crop's seconds are scaled by 1000 to match the units of now and
        /// plantedAt; for example 60 seconds with 30000 elapsed gives 0.5, so stage 2.
        /// </summary>
        internal static int Stage(JToken planting, JToken crop, double now)
        {
            if (planting == null || crop == null)
                return 0;
            var ratio = (now - (double)planting["plantedAt"])
                / ((double)crop["seconds"] * 1000);
            return ratio >= 1 ? 3 : ratio >= 0.5 ? 2 : 1;
        }

        void Update()
        {
            if (Target == null || Target.World == null || Target.Data == null
                || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            var session = Target.World.Flow.session;
            var bed = session.GardenPlanting((string)Target.Data["id"]);
            var crop = (session.Provisioning?["garden"]?["crops"] as JArray)
                ?.FirstOrDefault(c => (string)c["id"] == (string)bed?["crop"]);
            var stage = Stage(bed, crop, session.ProvisionNow);
            // An empty key means no plants; otherwise for example "carrot-2", which also names the
            // resource under Gardening.
            var visual = stage == 0 ? "" : (string)bed["crop"] + "-" + stage;
            if (visual == shown)
                return;

            shown = visual;
            if (plants != null)
            {
                // Destroy takes effect at the end of the frame, so the old plants are hidden at
                // once.
                plants.SetActive(false);
                Destroy(plants);
            }
            if (stage == 0)
                return;
            var asset = Resources.Load<GameObject>("Gardening/" + visual);
            if (asset == null)
            {
                Debug.LogError("Missing crop model: " + visual);
                return;
            }
            plants = new GameObject("Growing " + visual);
            plants.transform.SetParent(transform, false);
            var bounds = LocalBounds();
            // Sizes against a 2.4 by 1.5 reference bed, for example a bed 2.4 wide and 3 deep
            // gives min(1, 2) = 1. A bed with no renderers has zero size and so scale 0.
            var scale = Mathf.Min(bounds.size.x / 2.4f,
                                  bounds.size.z / 1.5f);
            // Six copies form three columns at -0.28, 0 and +0.28 of the width, in two rows at
            // -0.2 and +0.2 of the depth, each turned a further 97 degrees.
            for (var i = 0; i < 6; i++)
            {
                var plant = Instantiate(asset, plants.transform);
                plant.transform.localPosition = new Vector3(
                    bounds.center.x + (i % 3 - 1) * bounds.size.x * 0.28f,
                    bounds.max.y - 0.05f,
                    bounds.center.z + (i / 3 - 0.5f) * bounds.size.z * 0.4f);
                plant.transform.localRotation = Quaternion.Euler(0, i * 97, 0);
                plant.transform.localScale = Vector3.one * scale;
                foreach (var child in plant.GetComponentsInChildren<Transform>())
                    child.gameObject.layer = 2;
                // Colliders are removed so the decorative copies add no physics shapes.
                foreach (var collider in plant.GetComponentsInChildren<Collider>())
                    Destroy(collider);
            }
        }

        /// <summary>
        /// Takes all eight corners of each renderer's local box into this object's space. The first
        /// corner seeds the bounds so the origin is not included, and existing plants are skipped
        /// so they cannot enlarge the bed.
        /// </summary>
        Bounds LocalBounds()
        {
            var total = new Bounds();
            var first = true;
            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                if (plants != null && renderer.transform.IsChildOf(plants.transform))
                    continue;
                var raw = renderer.localBounds;
                for (var i = 0; i < 8; i++)
                {
                    var corner = raw.center + Vector3.Scale(raw.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1,
                                    (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                    var local = transform.InverseTransformPoint(
                        renderer.transform.TransformPoint(corner));
                    if (first) { total = new Bounds(local, Vector3.zero); first = false; }
                    else total.Encapsulate(local);
                }
            }
            return total;
        }

        /// <summary>
        /// Clearing shown and next makes the next Update rebuild at once after a new Target is set.
        /// </summary>
        public void ResetVisual()
        {
            Target = null; shown = null; next = 0;
            if (plants != null) { plants.SetActive(false); Destroy(plants); plants = null; }
        }
        void OnDestroy() { if (plants != null) Destroy(plants); }
    }
}
