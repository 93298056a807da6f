/*
 * Tracks whether a defeated NPC's corpse has been cleared, treating each distinct expires value as
 * a new defeat. Present returns true only on the call where clearing is first seen.
 */
using Newtonsoft.Json.Linq;
namespace Veldador.Game {
 public sealed class NpcCorpseVisibility{
  double defeat;
  public bool Hidden{get;private set;}
  public bool Present(JObject combat){
   if(combat==null||combat["health"]?.Value<int>()>0){Hidden=false;defeat=0;return false;}
   double expires=((JValue)combat?["expires"])?.Value<double>()??0;
   if(expires!=defeat){defeat=expires;Hidden=false;}
   bool cleared=((JValue)((JObject)combat?["corpseLoot"])?["collected"])?.Value<bool>()==true||((JValue)combat?["corpseCleared"])?.Value<bool>()==true;
   bool transition=!Hidden&&cleared;Hidden|=cleared;return transition;
  }
 }
}
