using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>
    /// Tells whether the view is under cover, so rain haze can drop at once: it is when both the
    /// camera and a point raised above the player have something overhead. Each point is tested by
    /// its own ParasolShelter, which casts up from 1.5 m above the transform it is given; a hidden
    /// probe is kept 1.5 m below each point for that. The probes are made in the tested scene on
    /// first use and again after that scene drops them.
    /// </summary>
    public sealed class RainHazeExposure
    {
        readonly ParasolShelter cameraShelter = new ParasolShelter(), targetShelter = new ParasolShelter();
        Transform cameraProbe, targetProbe;

        public void Invalidate() { cameraShelter.Invalidate(); targetShelter.Invalidate(); }

        public bool IsCovered(Scene scene, Vector3 camera, Vector3 raisedTarget, float time) =>
            cameraShelter.IsCovered(Probe(ref cameraProbe, scene, camera), time) &&
            targetShelter.IsCovered(Probe(ref targetProbe, scene, raisedTarget), time);

        static Transform Probe(ref Transform probe, Scene scene, Vector3 point)
        {
            if (probe == null || probe.gameObject.scene != scene)
            {
                if (probe != null) Object.Destroy(probe.gameObject);
                probe = new GameObject("Rain haze cover probe").transform;
                SceneManager.MoveGameObjectToScene(probe.gameObject, scene);
            }
            probe.position = point - Vector3.up * 1.5f;
            return probe;
        }
    }
}
