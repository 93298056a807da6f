/*
 * Computes a camera pivot that blends from a fixed point above the target toward the character's
 * eyes as the requested distance shrinks. TryEyes caches the eye and head bones it finds under the
 * body and searches again only when the body or its child count changes, or when the bones it
 * found earlier have gone inactive. It first asks NativeGentleman for named bones and otherwise
 * matches transform names. Position falls back to a height from the CharacterController, or a
 * fixed height, when no bone is found.
 */
using UnityEngine;

namespace Veldador.Prototype
{
    /// <summary>Tracks the humanoid bones shared by Gentleman and Hero while falling back for charming simple casting.</summary>
    public sealed class CameraFaceFocus
    {
        public bool TryEyes(Transform body, out Vector3 eyes)
        {
            eyes = default;
            if (!body) return false;
            // Rescans when the body object changed, its child count changed, or bones were found
            // before but the head and left eye are now missing or inactive while the body is
            // active.
            if (visual != body || children != body.childCount ||
                (hadBones && body.gameObject.activeInHierarchy &&
                 (!head || !head.gameObject.activeInHierarchy) &&
                 (!leftEye || !leftEye.gameObject.activeInHierarchy)))
            {
                visual = body;
                children = body.childCount;
                // Inactive bodies are searched including inactive children; active ones see only
                // active children.
                bool hidden = !body.gameObject.activeInHierarchy;
                headTop = null;
                leftEye = rightEye = head = null;
                Veldador.Game.NativeGentleman gentleman = body.GetComponentInChildren<Veldador.Game.NativeGentleman>(hidden);
                if (gentleman) head = gentleman.Bone("Head");
                if (head) headTop = gentleman.Bone("HeadTop_End");
                else foreach (Transform t in body.GetComponentsInChildren<Transform>(hidden))
                {
                    string n = t.name;
                    if (n.EndsWith("_eye_l", System.StringComparison.OrdinalIgnoreCase) || n == "Wolf_l_Eye_01SHJnt") leftEye = t;
                    else if (n.EndsWith("_eye_r", System.StringComparison.OrdinalIgnoreCase) || n == "Wolf_r_Eye_01SHJnt") rightEye = t;
                    else if (n == "head_Armature" || n == "Wolf_Head_TopSHJnt" ||
                             n.EndsWith("_head", System.StringComparison.OrdinalIgnoreCase) || n.Equals("Head", System.StringComparison.OrdinalIgnoreCase)) head = t;
                }
                // Records whether the last scan found anything, so a scan that found nothing does
                // not force a new scan every frame.
                hadBones = head || leftEye;
            }
            // Both eyes give their midpoint. Otherwise the head is used, placed 55% of the way
            // toward HeadTop_End when that bone exists. A lone left eye with no head yields false.
            if (leftEye && rightEye) eyes = (leftEye.position + rightEye.position) * .5f;
            else if (head) eyes = headTop ? Vector3.Lerp(head.position, headTop.position, .55f) : head.position;
            else return false;
            return true;
        }

        public const float FirstPersonDistance = .36f;

        public static bool FirstPerson(float requestedDistance) => requestedDistance <= FirstPersonDistance;

        public Vector3 Position(Transform target, Transform body, float requestedDistance)
        {
            Vector3 fallback = target.TransformPoint(Vector3.up * 1.42f);
            // At 3 or more units the blend weight below would be zero, so the bone search is
            // skipped entirely.
            if (requestedDistance >= 3f) return fallback;
            Vector3 eyes;
            if (!TryEyes(body, out eyes))
            {
                // Caches the CharacterController lookup per target; it sets the eye height to the
                // controller centre plus 40% of its height.
                if (fallbackTarget != target) { fallbackTarget = target; fallbackController = target.GetComponent<CharacterController>(); }
                eyes = fallbackController ? target.TransformPoint(fallbackController.center + Vector3.up * fallbackController.height * .4f)
                    : target.TransformPoint(Vector3.up * 1.70f);
            }
            // Fade the pivot into the actual face by the close framing band.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, .8f, requestedDistance));
            // Example: distance 3 gives t 0, the fallback point; distance 1.9 gives InverseLerp
            // 0.5 and SmoothStep 0.5, a halfway blend; 0.8 or less gives t 1, the eyes.
            return Vector3.Lerp(fallback, eyes, t);
        }

        private Transform visual, leftEye, rightEye, head, headTop;
        private Transform fallbackTarget;
        private CharacterController fallbackController;
        private int children;
        private bool hadBones;
    }
}
