/*
 * Runs an orbiting follow camera that moves between third and first person around a target,
 * usually the player. Each LateUpdate, UpdatePose reads distance and pitch from CameraFraming and
 * adds mouse and controller look to the desired yaw and pitch. It eases the real yaw and pitch
 * toward them, then calls Place. Place finds the focus point through CameraFaceFocus and hides or
 * shows the body through CameraBodyVisibility. It then sphere-casts backward so walls pull the
 * camera in. RestoreView undoes the body hiding and the near-clip change when the camera is
 * disabled, destroyed or left without a target.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.Game;
namespace Veldador.Prototype
{
    /// <summary>
    /// Order 550 makes this LateUpdate run after scripts with lower execution order, including the
    /// default 0.
    /// </summary>
    [DefaultExecutionOrder(550)]
    public sealed class DesktopCamera:MonoBehaviour
    {
        public Transform target;
        /// <summary>
        /// yaw and pitch are the smoothed angles that are actually applied. desiredYaw and
        /// desiredPitch are the targets they ease toward.
        /// </summary>
        public float yaw, pitch=17f, distance=8f;
        [Min(.1f)] public float zoomSpeed=1f;
        private float desiredYaw,desiredPitch;
        /// <summary>
        /// NaN never equals a number, so the first UpdatePose always takes the pitch from
        /// CameraFraming.
        /// </summary>
        private float framingPitch=float.NaN;
        private DesktopPlayer player;
        private bool initialized;
        private Camera lens;
        private readonly CameraFaceFocus faceFocus=new CameraFaceFocus();
        private readonly CameraBodyVisibility bodyVisibility=new CameraBodyVisibility();
        private TravelFormVisual travelVisual;
        /// <summary>
        /// NaN means the lens's own near clip plane has not been captured yet.
        /// </summary>
        private float originalNearClip=float.NaN;
        private float lastFacing;
        /// <summary>
        /// This static buffer is shared by all instances, and ClearDistance grows it when it fills.
        /// </summary>
        private static RaycastHit[] collisionHits=new RaycastHit[32];
        /// <summary>While set, the camera ignores mouse and controller look input.</summary>
        public bool InputBlocked{get;set;}
        /// <summary>True while any live OnGUI surface owns the mouse pointer.</summary>
        internal bool PointerOverUi{get;private set;}

        internal void SetInputState(bool blocked,bool pointerOverUi)
        {
            InputBlocked=blocked;
            PointerOverUi=pointerOverUi;
        }

        /// <summary>Distance after terrain/wall protection, distinguishing true first person from pulling.</summary>
        public float ActualDistance{get;private set;}
        public bool IsFirstPerson{get;private set;}

        /// <summary>
        /// Restore runs before the form is swapped, so a body hidden under the old form becomes
        /// visible again.
        /// </summary>
        internal void ChangeCameraForm(TravelFormVisual visual)
        {
            bodyVisibility.Restore();
            travelVisual=visual;
        }

        private void Start()
        {
            if(GetComponent<UnderwaterAtmosphere>()==null) gameObject.AddComponent<UnderwaterAtmosphere>();
            if(GetComponent<LightRainController>()==null) gameObject.AddComponent<LightRainController>();
            SnapToTarget();
        }
        public void SnapToTarget()
        {
            if(target==null) return;
            player=target.GetComponent<DesktopPlayer>(); lens=GetComponent<Camera>();
            if(lens!=null&&float.IsNaN(originalNearClip)) originalNearClip=lens.nearClipPlane;
            // Seeding lastFacing makes the first first-person turn delta zero.
            lastFacing=player!=null&&player.visual!=null?player.visual.eulerAngles.y:yaw;
            distance=CameraFraming.Distance;pitch=framingPitch=CameraFraming.Pitch;
            // Clearing initialized makes Place snap ActualDistance to the cast result instead of
            // easing toward it.
            desiredYaw=yaw;desiredPitch=pitch;initialized=false;Place(1f);
        }
        private void LateUpdate()
        {
            using(new GraphicsPathDiagnostics.Scope("LateUpdate/DesktopCamera"))
                UpdatePose(Application.isFocused,Time.deltaTime,Time.unscaledDeltaTime);
        }

        internal void UpdatePose(bool focused,float deltaTime,float unscaledDeltaTime)
        {
            if(target==null){RestoreView();return;}
            if(player==null||player.transform!=target) player=target.GetComponent<DesktopPlayer>();
            distance=CameraFraming.Distance;
            // desiredPitch is overwritten only when the framing pitch itself changes, so pitch the
            // user set by hand survives other frames.
            if(framingPitch!=CameraFraming.Pitch) desiredPitch=framingPitch=CameraFraming.Pitch;
            if(lens==null) lens=GetComponent<Camera>();
            lens.fieldOfView=CameraFraming.VerticalFov(lens.aspect);
            Mouse mouse=Mouse.current;bool pointerLook=false;
            // Mouse look applies only when controller pointer mode is off and no UI or modal state
            // owns the pointer.
            if((!ControllerInput.Available||!ControllerInput.PointerMode)
               &&!InputBlocked&&!PointerOverUi&&!GameFlow.BlocksWorld&&!KeeperHud.PointerOverUi&&!DesktopSettings.IsOpen&&!DesktopSettings.PointerOverButton
               &&focused && mouse!=null)
            {
                // Holding either mouse button counts as looking, which also turns off auto-follow
                // and the first-person turn coupling below.
                pointerLook=mouse.leftButton.isPressed||mouse.rightButton.isPressed;
                float wheel=mouse.scroll.ReadValue().y;
                if(wheel!=0f)
                {
                    CameraFraming.Zoom(distance-wheel*zoomSpeed);
                    distance=CameraFraming.Distance;
                }
                // The delta from the frame a button goes down is ignored, so rotation starts on
                // the next frame.
                if(pointerLook&&!mouse.leftButton.wasPressedThisFrame&&!mouse.rightButton.wasPressedThisFrame)
                {
                    Vector2 delta=mouse.delta.ReadValue();
                    desiredYaw+=delta.x*.344f*ControlPreferences.Sensitivity;
                    // Pitch ranges from -80 to 80 while swimming and from -8.6 to 66 otherwise.
                    desiredPitch=Mathf.Clamp(desiredPitch-delta.y*.229f*ControlPreferences.Sensitivity,player!=null&&player.IsSwimming?-80:-8.6f,player!=null&&player.IsSwimming?80:66);
                }
            }

            if(!InputBlocked&&!GameFlow.BlocksWorld&&!DesktopSettings.IsOpen&&!KeeperHud.ModalOpen&&focused)
            {
                Vector2 look=ControllerInput.Look;
                if(look.sqrMagnitude>0){
                    pointerLook=true;
                    // The stick rate is in degrees per unscaled second, so Time.timeScale does not
                    // affect it. At Sensitivity 120, full deflection turns 120° per second.
                    desiredYaw+=look.x*ControllerPreferences.Sensitivity*unscaledDeltaTime;
                    desiredPitch+=look.y*(ControllerPreferences.InvertY?1:-1)*ControllerPreferences.Sensitivity*unscaledDeltaTime;
                    desiredPitch=Mathf.Clamp(desiredPitch,player!=null&&player.IsSwimming?-80:-8.6f,player!=null&&player.IsSwimming?80:66);
                }
            }

            // Turning the avatar in first person turns the view with it.
            if(player!=null&&player.visual!=null)
            {
                float facing=player.visual.eulerAngles.y;
                // DeltaAngle handles wraparound, so a facing change from 350 to 10 adds +20.
                if(CameraFaceFocus.FirstPerson(distance) &&!pointerLook&&player.Turning)
                    desiredYaw+=Mathf.DeltaAngle(lastFacing,facing);
                // lastFacing is updated every frame, even when it is not used, so a stale angle
                // never causes a jump later.
                lastFacing=facing;
            }
            // At 60 fps the follow factor is 1-exp(-8/60), which is about 0.125 per frame.
            if(!CameraFaceFocus.FirstPerson(distance)&&CameraFraming.AutoFollow&&!pointerLook&&player!=null&&player.visual!=null&&(player.MoveAmount>.02f||player.Turning))
                desiredYaw=Mathf.LerpAngle(desiredYaw,player.visual.eulerAngles.y,1f-Mathf.Exp(-8f*deltaTime));
            // This re-clamps to the land range once the player leaves the water.
            if(player==null||!player.IsSwimming) desiredPitch=Mathf.Clamp(desiredPitch,-8.6f,66f);
            float smoothing=ControlPreferences.Smoothing;
            // Smoothing works as a time constant. With .1 at 60 fps, blend is about 0.15, and a
            // value of 0 or less snaps.
            float blend=smoothing<=0f?1f:1f-Mathf.Exp(-deltaTime/smoothing);
            yaw=Mathf.LerpAngle(yaw,desiredYaw,blend);
            pitch=Mathf.Lerp(pitch,desiredPitch,blend);
            Place(1f-Mathf.Exp(-6f*deltaTime));
        }

        /// <summary>Farthest camera distance in [0,requested] before a solid blocker.</summary>
        public static float ClearDistance(Vector3 focus,Vector3 direction,float requested)
        {
            // Backface hits let the cast detect surfaces it starts inside of.
            bool previous=Physics.queriesHitBackfaces;
            // The previous setting is restored in finally, even if the cast throws.
            Physics.queriesHitBackfaces=true;
            int count;
            try{
                while(true)
                {
                    // The cast uses a sphere of radius .22, leaves out layer 2 (Unity's Ignore
                    // Raycast) and ignores triggers.
                    count=Physics.SphereCastNonAlloc(focus,.22f,direction,collisionHits,requested,~(1<<2),QueryTriggerInteraction.Ignore);
                    if(count<collisionHits.Length)break;
                    // A full buffer may have dropped hits; grow it and cast again.
                    Array.Resize(ref collisionHits,collisionHits.Length*2);
                }
                float clear=requested;
                for(int i=0;i<count;i++)
                {
                    RaycastHit hit=collisionHits[i];
                    // NPC colliders are skipped, so passing NPCs never pull the camera in.
                    if(hit.collider.GetComponentInParent<NpcActor>()!=null) continue;
                    // The camera stops .04 short of each hit and never goes below 0. A hit at 3.0
                    // gives 2.96, and a sphere that starts inside a surface gives 0.
                    clear=Mathf.Min(clear,Mathf.Max(0f,hit.distance-.04f));
                }
                return clear;
            }finally{Physics.queriesHitBackfaces=previous;}
        }

        private void Place(float blend)
        {
            if(target==null)return;
            // was holds the previous first-person state. Leaving first person then snaps to the
            // distance instead of easing.
            bool was=IsFirstPerson;
            IsFirstPerson=CameraFaceFocus.FirstPerson(distance);
            // A camera-form can own the focus model and camera body; otherwise
            // the player's visual (or the target) is used.
            Transform tapBody=player!=null?player.visual:target;
            GameObject cameraModel=travelVisual?.CameraModel;
            Transform cameraBody=travelVisual?.CameraBody;
            // The form's model is used only when its camera body is a direct child of the target.
            bool cameraFocused=cameraModel&&cameraBody&&cameraBody.parent==target;
            Vector3 focus=faceFocus.Position(target,cameraFocused?cameraModel.transform:tapBody,distance);
            bodyVisibility.Apply(cameraFocused?cameraBody:tapBody,IsFirstPerson,cameraFocused);
            if(lens!=null)
            {
                if(float.IsNaN(originalNearClip)) originalNearClip=lens.nearClipPlane;
                // Below a distance of 1, the near plane drops to at most .04 so the nearby body
                // and geometry are not clipped. Min keeps a smaller original value.
                lens.nearClipPlane=distance<1f?Mathf.Min(originalNearClip,.04f):originalNearClip;
            }
            Quaternion rotation=Quaternion.Euler(pitch,yaw,0);
            Vector3 direction=rotation*Vector3.back;
            float requested=IsFirstPerson?0f:ClearDistance(focus,direction,distance);
            // Pull in immediately when blocked; ease back out when the way clears.
            ActualDistance=IsFirstPerson||was||!initialized||requested<ActualDistance?requested:Mathf.Lerp(ActualDistance,requested,blend);
            transform.SetPositionAndRotation(focus+direction*ActualDistance,rotation);
            initialized=true;
        }

        private void RestoreView()
        {
            // IsFirstPerson is cleared so the next Place does not count this as leaving first
            // person.
            bodyVisibility.Restore();
            IsFirstPerson=false;
            if(lens!=null&&!float.IsNaN(originalNearClip)) lens.nearClipPlane=originalNearClip;
        }
        private void OnDisable() => RestoreView();
        private void OnDestroy() => RestoreView();
    }
}
