/*
 * Makes a bat follow its owner's recent path, above and behind it. Step records the owner's
 * movement and takes a point a fixed distance back along that trail from
 * RemoteKeeperCompanion.TrailPoint. It then eases Position and Rotation toward that point. A scale
 * change or a large jump by the owner restarts the trail through Reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    public sealed class BatFlightFollow
    {
        private readonly List<Vector3> route = new List<Vector3>();
        private Vector3 previousOwner, velocity;
        private float size;
        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; }

        /// <summary>
        /// For scale 2, the start point is 2.3 behind the owner and the bat sits 4.1 above it. A
        /// zero or vertical forward falls back to world forward.
        /// </summary>
        public void Reset(Vector3 owner, Vector3 forward, float scale)
        {
            size = Mathf.Max(0.01f, scale);
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            route.Clear();
            route.Add(owner - forward * (1.15f * size));
            route.Add(owner);
            previousOwner = owner;
            velocity = Vector3.zero;
            Position = route[0] + Vector3.up * (2.05f * size);
            Rotation = Quaternion.LookRotation(forward);
        }

        public void Step(Vector3 owner, Vector3 forward, float scale, float deltaTime)
        {
            // The jump limit is 15 units, or 8 × size once that is larger.
            if (route.Count == 0 || Mathf.Abs(scale - size) > 0.001f
                || Vector3.Distance(previousOwner, owner) > Mathf.Max(15f, size * 8f))
            {
                Reset(owner, forward, scale);
            }

            previousOwner = owner;
            if (Vector3.Distance(route[route.Count - 1], owner) >= 0.08f * size)
            {
                route.Add(owner);
            }
            if (route.Count > 256) route.RemoveAt(0);

            // The ordinary remote-companion follower handles turns, pauses and
            // spacing.
            route.Add(owner);
            // The owner is appended for this lookup only, so the stored trail keeps its 0.08 ×
            // size spacing.
            Vector3 target = RemoteKeeperCompanion.TrailPoint(route, 1.15f * size) + Vector3.up * (2.05f * size);
            route.RemoveAt(route.Count - 1);
            if (deltaTime <= 0f) return;

            // Steps over 0.1 s are clamped. The turn blend 1 − e^(−8t) is about 0.55 at 0.1 s.
            float stepSeconds = Mathf.Min(deltaTime, 0.1f);
            Vector3 previous = Position;
            Position = Vector3.SmoothDamp(Position, target, ref velocity, 0.18f,
                float.PositiveInfinity, stepSeconds);
            Vector3 flightDirection = Position - previous;
            flightDirection.y = 0f;
            if (flightDirection.sqrMagnitude > 0.000001f)
            {
                Rotation = Quaternion.Slerp(Rotation, Quaternion.LookRotation(flightDirection),
                    1f - Mathf.Exp(-8f * stepSeconds));
            }
        }
    }
}
