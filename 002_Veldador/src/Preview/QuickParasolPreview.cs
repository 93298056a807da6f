/*
 * Preview component that spawns a lady with a parasol carry and drives both each frame from an
 * on-screen choice list, with a slider to view the result from any angle.
 */
using Veldador.Game;
using System;
using UnityEngine;

namespace Veldador.Preview
{
    public sealed class QuickParasolPreview : MonoBehaviour
    {
        static readonly string[] Choices = { "Open (0.7s)", "Close (0.5s)", "Walk", "Run", "Attack" };
        public int choice = 1;
        int previous = -1;
        [Range(-180f, 180f)] public float viewingAngle;
        NativeLady lady;
        NativeLadyCarry carry;
        float clock;
        void Start()
        {
            lady = NativeLady.Create(transform, 0, true).GetComponent<NativeLady>();
            carry = new NativeLadyCarry(lady);
        }
        void Update()
        {
            // Changing the choice restarts the clock.
            if (previous != choice) { clock = 0; previous = choice; }
            clock += Time.deltaTime;
            // Walk moves at 1.4 and Run at 4; every other choice stands still.
            float speed = choice == 2 ? 1.4f : choice == 3 ? 4 : 0;
            KeeperAction action = choice == 4 ? KeeperAction.Attack : KeeperAction.Idle;
            // The clock is wrapped to 1.5 seconds before being passed to the lady.
            lady.TickNpc(speed, choice == 3, action, Mathf.Repeat(clock, 1.5f), Time.deltaTime);
            // The two carry flags are complements: only the first choice sets the first flag.
            carry.Tick(Time.deltaTime, choice == 0, choice != 0, false);
            transform.localRotation = Quaternion.Euler(0, viewingAngle, 0);
        }
        void OnGUI()
        {
            GUILayout.BeginArea(new Rect(15, 15, 270, 230), GUI.skin.box);
            GUILayout.Label("Quick parasol transition test");
            choice = GUILayout.SelectionGrid(choice, Choices, 1);
            GUILayout.Label("Rotate view");
            viewingAngle = GUILayout.HorizontalSlider(viewingAngle, -180, 180);
            GUILayout.EndArea();
        }
        void OnDestroy() { carry?.Dispose(); }
    }
}
