using UnityEngine;
namespace Veldador.Prototype{
 /* A real descending interval is the fall shown to network peers, while
    touching ground or water ends it. */
 public sealed class KeeperFallMotion{
  bool airborne;float departureY,peakY,descending;
  public bool Active{get;private set;}public float Elapsed{get;private set;}
  /// <summary>
  /// Touching ground or water clears all tracking, so each airborne stretch starts fresh.
  /// </summary>
  public void Observe(bool grounded,bool swimming,bool jumping,float beforeY,float afterY,float dt){
   if(grounded||swimming){Reset();return;}
   if(!airborne){airborne=true;departureY=peakY=beforeY;}peakY=Mathf.Max(peakY,afterY);
   // Descent time counts only unbroken frames falling over 1 mm; any flat or rising frame resets
   // it to zero.
   bool down=afterY<beforeY-.001f;descending=down?descending+dt:0;
   // During a jump the drop is measured from take-off height, otherwise from the highest point,
   // and must exceed 0.3 m.
   bool displacement=jumping?afterY<departureY-.3f:peakY-afterY>.3f;
   if(!Active&&descending>=.1f&&displacement)Active=true;if(Active)Elapsed+=dt;
  }
  public void Reset(){airborne=Active=false;departureY=peakY=descending=Elapsed=0;}
 }
}
