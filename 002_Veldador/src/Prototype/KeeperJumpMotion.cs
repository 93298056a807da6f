/*
 * Tracks one jump: TryStart begins it only on a grounded press while none is active, and Advance
 * adds time and ends it on landing.
 */
using UnityEngine;

namespace Veldador.Prototype {
 // One keypress, one fixed arc.
 public sealed class KeeperJumpMotion {
  public const float Duration=.65f,Height=.7f;
  /// <summary>
  /// Gravity is about 13.25 and LaunchSpeed about 4.31, so the arc peaks at Height halfway through
  /// Duration.
  /// </summary>
  public const float Gravity=8*Height/(Duration*Duration);
  public const float LaunchSpeed=4*Height/Duration;
  public bool Active{get;private set;}
  public float Elapsed{get;private set;}
  public bool TryStart(bool pressed,bool grounded){
   if(!pressed||!grounded||Active)return false;
   Active=true;Elapsed=0;return true;
  }
  public void Advance(float dt,bool landed){
   if(!Active)return;
   Elapsed+=Mathf.Max(0,dt);
   if(landed)Reset();
  }
  public void Reset(){Active=false;Elapsed=0;}
 }
}
