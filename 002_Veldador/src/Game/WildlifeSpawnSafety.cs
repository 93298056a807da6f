using UnityEngine;

namespace Veldador.Game {
    /// <summary>Checks resident spawns against the same ground and body rules as live wandering.</summary>
    public static class WildlifeSpawnSafety {
        const int LookAheadSamples=3;
        const int DirectionCount=8;
        public static bool CanLeave(TownWildlife world,WildlifeHabitat habitat,Vector3 origin,
            float radius,WildlifeActor self) {
            var start=WildlifeHabitat.Browser(origin);
            // The look-ahead reaches at least 1.2 units, even for very small bodies.
            float distance=Mathf.Max(1.2f,radius+.5f);
            for(int direction=0;direction<DirectionCount;direction++) {
                float angle=direction*Mathf.PI*2/DirectionCount;
                var step=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*distance;
                var previous=start;
                bool clear=true;
                for(int sample=1;sample<=LookAheadSamples;sample++) {
                    var point=start+step*(sample/(float)LookAheadSamples);
                    // A good source is not enough; every readahead point and
                    // the segment between them must also be a good destination.
                    if(!habitat.Segment(previous,point) ||
                        !world.TryGround(point,out var ground,radius,habitat) ||
                        !world.ClearOfAnimals(ground,self,0f,radius))
                    { clear=false; break; }
                    previous=point;
                }
                // One clear direction out of the eight is enough.
                if(clear) return true;
            }
            return false;
        }
        /// <summary>Finds a nearby starting point that passes the ground and body checks and still has a way out.</summary>
        public static bool TryNearby(TownWildlife world,WildlifeHabitat habitat,Vector2 origin,
            float radius,WildlifeActor self,out Vector3 point) {
            point=default;
            // Remote, dead or fighting actors are never moved.
            if(self!=null&&(self.Remote||self.Health<=0||self.Fight.Engaged)) return false;
            // Searches rings at 1 to 6 units, offsetting odd rings by 22.5 degrees so their points
            // fall between those of the even rings.
            for(int ring=1;ring<=6;ring++) {
                for(int direction=0;direction<8;direction++) {
                    float angle=(direction+(ring%2)*.5f)*Mathf.PI/4;
                    var browser=origin+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*ring;
                    // A zero-length segment only checks that the point itself lies inside the
                    // habitat.
                    if(habitat.Segment(browser,browser) &&
                        world.TryGround(browser,out point,radius,habitat)
                        && world.ClearOfAnimals(point,self,0f,radius) &&
                        CanLeave(world,habitat,point,radius,self))
                        return true;
                }
            }
            point=default; return false;
        }
    }
}
