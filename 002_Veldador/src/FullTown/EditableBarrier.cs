/*
 * Serializable barrier data: points with a position and height, and edges that join two points by
 * list index, plus a thickness and a default height for new points.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.FullTown
{
    public sealed class EditableBarrier : MonoBehaviour
    {
        [Serializable] public sealed class Point
        {
            public Vector3 position; public float height = 3f;
            public Point(Vector3 position, float height) { this.position = position; this.height = height; }
        }

        [Serializable] public sealed class Edge
        {
            /// <summary>
            /// These are indices into points; BarrierGeometry skips an edge that is disabled or
            /// whose index falls outside the list.
            /// </summary>
            public int a, b; public bool enabled = true;
            public Edge(int a, int b) { this.a = a; this.b = b; }
        }

        [HideInInspector] public Transform generated;
        [HideInInspector] public MeshCollider original;
        public float newPointHeight = 3f, thickness = 0.15f;
        public List<Point> points = new List<Point>();
        public List<Edge> edges = new List<Edge>();
    }
}
