/*
 * Hangs a lantern from the side of a character's backpack. Find locates the backpack mesh and
 * fixes an attachment point on its bounds. Handle turns that point into a world position for the
 * caller to place the lantern. The first time Show makes the lantern visible, it builds a leather
 * tab and brass ring under it from line renderers. ReleaseHardware destroys them and their
 * materials.
 */
using System.Linq;
using UnityEngine;
namespace Veldador.Game
{
    internal sealed class BackpackLanternMount
    {
        /// <summary>
        /// The tab's top end sits Drop above the lantern, matching how far Handle places the
        /// lantern below the attachment point. Radius sizes the ring.
        /// </summary>
        private const float Drop = 0.095f, Out = 0.045f, Radius = 0.019f;
        static Material Finish(string name, Color tint)
        {
            Material material = NpcApparelVisuals.Material(name, tint, 0f);
            WorldMattePolicy.Apply(material, false);
            return material;
        }

        private readonly Transform bag;
        private readonly Vector3 attachment;
        private GameObject hardware;
        private Material leather, brass;
        /// <summary>
        /// Uses mesh-local space: the +X edge of the bounds, 30 percent of the way up, centred in
        /// depth. Bounds from y -0.2 to 0.3 give y = -0.05.
        /// </summary>
        private BackpackLanternMount(MeshFilter panel)
        {
            bag = panel.transform;
            Bounds b = panel.sharedMesh.bounds;
            attachment = new Vector3(b.max.x,
                Mathf.Lerp(b.min.y, b.max.y, 0.30f),
                b.center.z);
        }

        /// <summary>
        /// Returns null when there is no "inventory-backpack" transform, or no "Backpack" filter
        /// with a mesh under it. Inactive children are included in both searches.
        /// </summary>
        internal static BackpackLanternMount Find(Transform visual)
        {
            Transform pack = visual.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "inventory-backpack");
            MeshFilter panel = pack
                ? pack.GetComponentsInChildren<MeshFilter>(true)
                    .FirstOrDefault(f => f.name == "Backpack" && f.sharedMesh)
                : null;
            return panel ? new BackpackLanternMount(panel) : null;
        }

        internal bool Available => bag && bag.gameObject.activeInHierarchy;
        internal Vector3 Handle(Transform facing)
            => bag.TransformPoint(attachment) - facing.right * Out - Vector3.up * Drop;

        /// <summary>
        /// Hardware is built only on the first request to show it. Later calls just toggle it.
        /// </summary>
        internal void Show(Transform lantern, bool visible)
        {
            if (!hardware && visible)
            {
                hardware = new GameObject("Backpack lantern hanger");
                hardware.transform.SetParent(lantern, false);
                leather = Finish("Dark leather lantern tab",
                    new Color(0.18f, 0.095f, 0.05f));
                brass = Finish("Antique brass lantern ring",
                    new Color(0.64f, 0.43f, 0.19f));

                LineRenderer tab = Band("Leather tab", leather, 0.024f, 2);
                tab.SetPosition(0, new Vector3(0.049f, Drop, 0f));
                tab.SetPosition(1, Vector3.up * 0.03325f);

                // Forms a closed 20-point circle in the lantern's local YZ plane, centred 0.84 ×
                // Radius above the origin.
                LineRenderer ring = Band("Handle ring", brass, 0.007f, 20);
                ring.loop = true;
                for (int i = 0; i < ring.positionCount; i++)
                {
                    float angle = i * Mathf.PI * 2f / ring.positionCount;
                    ring.SetPosition(i, new Vector3(0f,
                        Radius * (0.84f + Mathf.Cos(angle)), Radius * Mathf.Sin(angle)));
                }
            }
            if (hardware && hardware.activeSelf != visible) hardware.SetActive(visible);
        }

        private LineRenderer Band(string name, Material material, float width, int count)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(hardware.transform, false);
            LineRenderer line = part.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.generateLightingData = true;
            line.widthMultiplier = width;
            line.positionCount = count;
            line.sharedMaterial = material;
            return line;
        }

        /// <summary>
        /// After this call, showing the lantern again rebuilds the hardware and both materials.
        /// </summary>
        internal void ReleaseHardware()
        {
            if (hardware) Object.Destroy(hardware);
            if (leather) Object.Destroy(leather);
            if (brass) Object.Destroy(brass);
            hardware = null;
        }
    }
}
