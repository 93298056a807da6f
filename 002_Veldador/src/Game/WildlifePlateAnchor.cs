using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game {
// Finds the posed top height of a skinned animal by baking its meshes, at most ten times a second.
public sealed class WildlifePlateAnchor : MonoBehaviour {
    private SkinnedMeshRenderer[] skins;
    private Mesh scratch;
    private float nextSample, top;
    private readonly List<Vector3> vertices = new List<Vector3>();

    public float Top() {
        if(scratch == null) {
            scratch = new Mesh();
            skins = GetComponentsInChildren<SkinnedMeshRenderer>();
        }
        if(Time.unscaledTime >= nextSample) {
            // Sampling is throttled to every .1 s; between samples the cached top is returned.
            nextSample = Time.unscaledTime + .1f;
            // Starting from the root height means the result is never below the pivot.
            top = transform.position.y;
            foreach(SkinnedMeshRenderer skin in skins) {
                if(!skin.enabled || !skin.gameObject.activeInHierarchy) continue;
                // The baked vertices are local to the skin, so each one is moved to world space
                // before use.
                skin.BakeMesh(scratch, true);
                scratch.GetVertices(vertices);
                foreach(Vector3 point in vertices) top = Mathf.Max(top, skin.transform.TransformPoint(point).y);
            }
        }
        return top;
    } // Top

    void OnDestroy() { if(scratch != null) Destroy(scratch); }
} // WildlifePlateAnchor
} // Veldador.Game
