/*
 * Finds the occult bench in a scene by its exact object name, including inactive children, and
 * makes sure it has a WorkshopTarget. Returns null when absent and an existing target unchanged;
 * otherwise it adds one marked "occult" with an approach point parented to the bench, 1.91 units
 * along its local z axis.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Veldador.Workshop {
	public static class OccultBenchBinding {
		public const string ObjectId = "object-ef3a4bc1-e4f6-422c-abd0-a16982a8c0b8";
		public static WorkshopTarget Attach(Scene scene) {
			var bench = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true)).FirstOrDefault(t => t.name == ObjectId);
			if (bench == null) return null;
			var target = bench.GetComponent<WorkshopTarget>();
			if (target != null) return target;
			target = bench.gameObject.AddComponent<WorkshopTarget>();
			target.station = "occult"; target.displayName = WorkbenchNames.Title(target.station);
			var mark = new GameObject("Occult approach — moves with bench").transform;
			mark.SetParent(bench, false);
			mark.localPosition = new Vector3(0, 0, 1.9133774f);
			target.approach = mark;
			return target;
		}
	}
}
