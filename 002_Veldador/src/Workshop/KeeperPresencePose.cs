/*
 * Reads the Keeper's presence pose: whether it is in combat, and which way it faces.
 */
using Veldador.Game;
using Veldador.Prototype;
using UnityEngine;

namespace Veldador.Workshop {
    internal static class KeeperPresencePose {
        internal static bool InCombat() {
            GameFlow flow = GameFlow.Current;
            // Reports no combat while there is no flow, before entry, or while the Keeper is down,
            // even if fights are still going on.
            if(flow == null || !flow.Entered || WildlifeCombat.KeeperDown) return false;
            WildlifeCombat wildlife = flow.GetComponent<WildlifeCombat>();
            return NpcCombat.Fighting || (flow.GetComponent<TownWildlife>()?.Fighting ?? false) ||
                wildlife?.RingTarget != null;
        }

        internal static float Yaw(Transform root) {
            DesktopPlayer controller = root.GetComponent<DesktopPlayer>();
            Transform visual = controller != null && controller.visual != null ? controller.visual : root;
            // Takes the yaw from the first active direct child that has a facing component; if
            // there is none, the visual's own yaw is used.
            foreach(Transform child in visual)
                if(child.gameObject.activeSelf && child.GetComponent<KeeperLocomotionFacing>() != null)
                    return child.eulerAngles.y;
            return visual.eulerAngles.y;
        }
    }
}
