using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Outlines drawn as local corners on a scene object, measured on the ground plane.</summary>
    public static class RegionOutlineGeometry
    {
        /// <summary>
        /// Distance on the X/Z plane from point to the outline of corners placed by owner: 0 inside
        /// or on an edge, otherwise the distance to the nearest edge. Height is ignored. The outline
        /// is measured by WildlifeHabitat as an authored area centred on its first corner, so the
        /// centre distance it starts from never undercuts an edge.
        /// </summary>
        public static float Distance(Transform owner, Vector3[] localBoundary, Vector3 point)
        {
            var corners = new JArray();
            foreach (Vector3 corner in localBoundary)
            {
                Vector3 world = owner.TransformPoint(corner);
                corners.Add(new JArray(world.x, world.z));
            }
            var outline = new WildlifeHabitat(new JObject
            {
                ["x"] = corners[0][0], ["z"] = corners[0][1], ["areaId"] = "outline", ["_boundary"] = corners
            });
            return outline.Distance(new Vector2(point.x, point.z));
        }
    }
}
