/*
 * Attaches an NpcAnimation to a native NPC body and links it to the native rig component the body
 * carries, also returning that rig's head transform. Rig types are tried in a fixed order and the
 * first match wins. Lady and gentleman are scaled by 1.3 times the body's own z scale, while
 * campaign and priest rigs use the scale passed in.
 */
using System.Linq;using UnityEngine;
namespace Veldador.Game {
 static class NpcNativeMotion {
  internal static bool TryInitialize(GameObject body,Transform actor,Vector3 scale,out NpcAnimation motion,out Transform head) {
   motion=null;head=null;
   if(body.TryGetComponent(out NativeGothicVampire vampire)) {
    head=vampire.Head;motion=body.AddComponent<NpcAnimation>();vampire.Initialize(motion);
   } else if(body.TryGetComponent(out NativeLady lady)) {
    head=lady.NpcHead;motion=body.AddComponent<NpcAnimation>();motion.InitializeLady(lady,1.3f*Mathf.Abs(body.transform.localScale.z));
   } else if(body.TryGetComponent(out NativeGentleman man)) {
    head=man.Bone("HeadTop_End");motion=body.AddComponent<NpcAnimation>();motion.InitializeGentleman(man,1.3f*Mathf.Abs(body.transform.localScale.z));
   } else if(body.TryGetComponent(out NativeCampaignNpc campaign)) {
    head=body.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name.EndsWith("Head"));motion=body.AddComponent<NpcAnimation>();campaign.Initialize(motion,Mathf.Abs(scale.z));
   } else if(body.TryGetComponent(out NativePriest priest)) {
    // Priests return early here, so they never get CharacterFooting attached.
    head=priest.head;motion=body.AddComponent<NpcAnimation>();motion.InitializePriest(priest,Mathf.Abs(scale.z)*NpcHumanHeight.Priest);return true;
   } else return false;
   CharacterFooting.Attach(body,actor);return true;
  }
 }
}
