using UnityEngine;

namespace Veldador.Game {
    /// <summary>Keeps concurrent actors from occupying the same spot.</summary>
    public static class WildlifeSpacing {
        /// <summary>
        /// Body radius scales with size: a deer of size 2 gets 1.5, an unlisted species of size 1
        /// gets .6.
        /// </summary>
        public static float Radius(string species,float size) =>
            (species=="deer"?.75f:species=="wolf"||species=="bear"?.9f:.6f)*size;

        // Passive wandering uses the full body circle; combat uses a tighter one.
        public static float CombatRadius(string species,float size) =>
            (species=="deer"?.35f:species=="wolf"||species=="bear"?.6f:.4f)*size;

        /// <summary>Returns the candidate heading for the given detour attempt.</summary>
        public static Vector3 ApproachDirection(Vector3 direction,int attempt,int slot) {
            if(attempt==0) return direction;
            // Attempts 1 and 2 turn 30 degrees, 3 and 4 turn 60, alternating sides.
            float degrees=((attempt+1)/2)*30;
            int side=attempt%2==1?1:-1;
            // Different pack members choose opposite initial detours.
            side*=slot%2==0?1:-1;
            return Quaternion.AngleAxis(degrees*side,Vector3.up)*direction;
        }

        public static bool Clear(
            Vector3 point,Vector3? previous,Vector3 other,float separation) {
            // Returns squared horizontal distance; the separation test squares its threshold to
            // match.
            static float Distance(Vector3 p,Vector3 o) =>
                new Vector2(p.x-o.x,p.z-o.z).sqrMagnitude;
            // A large vertical gap means the bodies do not meaningfully overlap.
            if(Mathf.Abs(point.y-other.y)>3) return true;
            float distance=Distance(point,other);
            if(distance>=separation*separation) return true;
            // Inside the separation, a move is still allowed if it increases the gap, so
            // overlapping bodies can back apart.
            return previous!=null&&
                distance>Distance(previous.Value,other)+.00001f;
        }
    }
}
