/*
 * Moves a retreating wildlife actor along an escape route found by breadth-first search over a
 * one-unit grid around its start point. Tick is driven by its owner: it clears the actor's fight
 * state and resets everything when Generation or Epoch changes. It then starts the search
 * coroutine if no path exists and the retry time has passed, otherwise stepping toward the next
 * corner. A failed move retries after one second and a failed search after five.
 */
using Newtonsoft.Json.Linq;using UnityEngine;using System.Collections;using System.Collections.Generic;
namespace Veldador.Game{
public sealed class AshfangEscape:MonoBehaviour
{
	/// <summary>
	/// Eight neighbors, diagonals included.
	/// </summary>
	static readonly Vector2Int[] Neighbors=
	{
		new Vector2Int(0,-1),new Vector2Int(-1,-1),new Vector2Int(1,-1),new Vector2Int(-1,0),
		new Vector2Int(1,0),new Vector2Int(-1,1),new Vector2Int(1,1),new Vector2Int(0,1)
	};
	WildlifeActor actor;TownWildlife world;List<Vector3> path;int corner;bool searching;float retryAt;
	int generation=-1,epoch=-1;
	/// <summary>
	/// True only after a path exists and every corner has been passed.
	/// </summary>
	public bool Arrived=>path!=null&&corner>=path.Count;
	public void Initialize(WildlifeActor animal,TownWildlife owner) { actor=animal;world=owner; }
	public void Tick(float dt)
	{
		actor.Fight.Reset();
		if(generation!=actor.Generation||epoch!=actor.Epoch) { StopAllCoroutines();searching=false;path=null;generation=actor.Generation;epoch=actor.Epoch;retryAt=0; }
		if(path==null) { if(!searching&&Time.unscaledTime>=retryAt) StartCoroutine(FindPath());return; }
		while(corner<path.Count&&Vector3.Distance(actor.GroundPosition,path[corner])<.2f)corner++;if(corner>=path.Count)return;
		if(!actor.MoveEscape(path[corner],dt,3.1f)) { path=null;retryAt=Time.unscaledTime+1; }
	}
	bool SafeSegment(Vector3 start,Vector3 end)
	{
		// Samples the segment every 0.3 units or less, e.g. a diagonal of 1.414 gives 5 checks.
		int steps=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(start,end)/.3f));
		for(int i=1;i<=steps;i++) if(!world.TryGround(WildlifeHabitat.Browser(Vector3.Lerp(start,end,(float)i/steps)),out _)) return false;
		return true;
	}
	IEnumerator FindPath()
	{
		searching=true;Vector3 start=actor.GroundPosition;
		// The goal is any point at least 24 units lower in z than the origin, or than the start if
		// no origin is set.
		JObject origin=actor.RetreatState?["origin"] as JObject;float endZ=origin==null?start.z-24:(float)origin["z"]-24;
		var queue=new Queue<Vector2Int>();var parents=new Dictionary<Vector2Int,Vector2Int>();var points=new Dictionary<Vector2Int,Vector3>();
		var visited=new HashSet<Vector2Int>();queue.Enqueue(Vector2Int.zero);visited.Add(Vector2Int.zero);points[Vector2Int.zero]=start;float time=Time.realtimeSinceStartup;
		// The search stops once 6500 cells are accepted.
		while(queue.Count>0&&visited.Count<6500)
		{
			// Aborts without setting retryAt, so the next Tick may search again at once.
			if(actor==null||actor.Remote||!actor.Retreating) { searching=false;yield break; }
				Vector2Int current=queue.Dequeue();Vector3 point=points[current];
				if(point.z<=endZ&&world.HasTreeCover(point))
			{
				path=new List<Vector3>{point};
				// Follows parent links back to the start cell, then reverses them into
				// start-to-goal order.
				while(parents.TryGetValue(current,out Vector2Int parent)) { current=parent;path.Add(points[current]); }
				path.Reverse();corner=0;searching=false;yield break;
			}
			foreach(var offset in Neighbors)
			{
				Vector2Int next=current+offset;
				// Grid bounds are x -30..30 and y -48..12 cells from the start.
				if(Mathf.Abs(next.x)>30||next.y>12||next.y<-48||visited.Contains(next)) continue;
					Vector3 candidate=start+new Vector3(next.x,0,next.y);
					// Candidates more than 55 units from the origin are skipped.
					if(origin!=null&&Vector2.Distance(WildlifeHabitat.Browser(candidate),new Vector2((float)origin["x"],(float)origin["z"]))>55) continue;
					if(!world.TryGround(WildlifeHabitat.Browser(candidate),out Vector3 grounded)||!SafeSegment(point,grounded)) continue;
				// Only accepted cells are marked visited, so a rejected cell can be retested from
				// another neighbor.
				visited.Add(next);points[next]=grounded;parents[next]=current;queue.Enqueue(next);
			}
			// Yields a frame once a slice exceeds 2 ms.
			if(Time.realtimeSinceStartup-time>.002f) { yield return null;time=Time.realtimeSinceStartup; }
		}
		searching=false;retryAt=Time.unscaledTime+5;
		Debug.LogWarning("Draven has no clear northbound escape route. Check the authored terrain and colliders near his patrol.");
	}
	void OnDisable() { StopAllCoroutines();searching=false;path=null; }
}
}
