/*
 * Refresh decides whether the character counts as swimming by comparing the sampled water surface
 * with the feet. Entering needs 65% of the controller height of water above the feet, while
 * staying in needs only 50%. While swimming, the controller's step offset is zeroed, and it is
 * restored on leaving the water, on disable, or on scene load. Velocity relies on the controller
 * and SurfaceHeight that Refresh sets, so Refresh should run first.
 */
using Veldador.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Prototype {
 [RequireComponent(typeof(CharacterController))]
 public sealed class KeeperSwimming : MonoBehaviour {
  [Min(.1f)]public float swimSpeed=2.6f;
  [Min(.1f)]public float verticalSpeed=1.8f;
  GatheringWater water;CharacterController controller;
  float entryStepOffset;bool changedStep;
  [SerializeField]public bool sampleOwnSceneWater;public bool IsSwimming{get;private set;}
  public float SurfaceHeight{get;private set;}
  public float HeadingPitch{get;private set;}
  void OnEnable(){SceneManager.sceneLoaded+=SceneLoaded;}
  void SceneLoaded(Scene scene,LoadSceneMode mode)=>ClearWater();
  /// <summary>
  /// The water sampler is created on first use and disposed by ClearWater whenever a scene loads or
  /// the component is disabled.
  /// </summary>
  GatheringWater Water=>water??=new GatheringWater(sampleOwnSceneWater?gameObject.scene:(Scene?)null);
  public bool Submerged(Vector3 point,float margin=.04f)=>Water.TrySurfaceHeight(point,out float surface)&&point.y<surface-margin;
  public bool Refresh(){
   if(controller==null)controller=GetComponent<CharacterController>();
   float feet=transform.position.y+controller.center.y-controller.height*.5f;
   // Example: with height 2, swimming starts with water more than 1.3 above the feet and continues
   // while it stays above 1.0.
   float headroom=controller.height*(IsSwimming?.5f:.65f);
   bool wants=Water.TrySurfaceHeight(transform.position,out float wetAt)&&wetAt-feet>headroom;
   SurfaceHeight=wetAt;
   if(!wants)HeadingPitch=0;
   IsSwimming=wants;
   if(wants&&!changedStep){entryStepOffset=controller.stepOffset;controller.stepOffset=0;changedStep=true;}
   else if(!wants)RestoreStep();
   return wants;
  }
  public Vector3 Velocity(Vector3 direction,float vertical,bool running,float deltaTime,float multiplier=1){
   // Swimming without running moves at 55% of swimSpeed; e.g. 2.6 becomes 1.43.
   float speed=swimSpeed*(running?1:.55f)*multiplier;
   var velocity=Vector3.ClampMagnitude(direction+Vector3.up*vertical,1)*speed;
   velocity.y=Mathf.Clamp(velocity.y,-verticalSpeed*multiplier,verticalSpeed*multiplier);
   float radius=controller.center.y-controller.height*.5f;
   float ceiling=SurfaceHeight-controller.height*.7f-radius;
   // Rising stops once the keeper reaches the ceiling just below the surface.
   if(deltaTime>0&&velocity.y>0)
    velocity.y=Mathf.Min(velocity.y,Mathf.Max(0,(ceiling-transform.position.y)/deltaTime));
   return velocity;
  }
  public Vector3 Direction(float forward,float strafe,Transform facing,Transform view,bool steering){
   // Pitch follows the view only while steering with forward input; otherwise it is kept until
   // Refresh leaves the water or ResetState runs.
   if(steering&&view!=null&&Mathf.Abs(forward)>.001f)
    HeadingPitch=Mathf.Clamp(Mathf.DeltaAngle(0,view.eulerAngles.x),-80,80);
   return Vector3.ClampMagnitude(
    Quaternion.Euler(HeadingPitch,facing.eulerAngles.y,0)*Vector3.forward*forward+
    Quaternion.Euler(0,facing.eulerAngles.y,0)*Vector3.right*strafe,1);
  }
  public void ResetState(){IsSwimming=false;HeadingPitch=0;RestoreStep();}
  void RestoreStep(){
   if(changedStep&&controller!=null)controller.stepOffset=entryStepOffset;
   changedStep=false;
  }
  void ClearWater(){water?.Dispose();water=null;ResetState();}
  void OnDisable(){SceneManager.sceneLoaded-=SceneLoaded;ClearWater();}
 }
}
