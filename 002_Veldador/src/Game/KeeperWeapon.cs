/*
 * Moves equipped weapon transforms between their holsters and the right hand to match the Keeper's
 * combat stance. Initialize records each weapon's holster and local pose. LateUpdate reads the
 * stance from RemoteKeeperCombat when present, otherwise from KeeperActions, and SetDrawn
 * reparents the blades. NativeLady bodies skip this and are read through their own attachments.
 * Gentleman bodies delegate to GentlemanCarryAttachments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Keeps an edged weapon child of its runtime hand bone and mirrors the KeeperActions stance.</summary>
    public sealed class KeeperWeapon : MonoBehaviour
    {
        /// <summary>
        /// Holds the holster parent and local pose, restored when the blade is put away.
        /// </summary>
        sealed class Mount { public Transform Blade, Holster; public Vector3 Position, Scale; public Quaternion Rotation; }
        Transform hand;
        NativeLady native; GentlemanCarryAttachments gentlemanCarry; bool female, drawn;
        KeeperActions actions; RemoteKeeperCombat remote;
        readonly List<Mount> weapons = new List<Mount>();

        /// <summary>
        /// Returns the visible held blade, checking the native attachments first, then the
        /// gentleman knife, then the drawn mounts. Returns null when none is shown.
        /// </summary>
        internal Transform DrawnBlade
        {
            get
            {
                if (native)
                {
                    return native.Attachments && native.Attachments.dagger.activeInHierarchy
                        ? native.Attachments.dagger.transform : null;
                }
                if (gentlemanCarry)
                {
                    return gentlemanCarry.HeldKnife.activeInHierarchy ? gentlemanCarry.HeldKnife.transform : null;
                }
                if (drawn)
                {
                    foreach (Mount mount in weapons)
                    {
                        if (mount.Blade != null && mount.Blade.gameObject.activeInHierarchy) { return mount.Blade; }
                    }
                }
                return null;
            }
        }

        public void Initialize(IReadOnlyDictionary<string, Transform> parts, bool woman)
        {
            native = GetComponent<NativeLady>();
            if (native) { return; }
            female = woman;
            // Right hand found by the _hand_r name suffix. Without it, SetDrawn leaves the mounts
            // untouched.
            hand = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.EndsWith("_hand_r"));
            foreach (KeyValuePair<string, Transform> part in parts)
            {
                // Only parts keyed equipped-weapon- are treated as weapons.
                if (!part.Key.StartsWith("equipped-weapon-")) { continue; }
                Transform blade = part.Value;
                weapons.Add(new Mount { Blade = blade, Holster = blade.parent, Position = blade.localPosition,
                    Rotation = blade.localRotation, Scale = blade.localScale });
            }
        }

        internal bool InitializeGentleman(NativeGentleman keeper, IDictionary<string, Transform> parts, int layer, bool shadows)
        {
            gentlemanCarry = GentlemanCarryAttachments.Ensure(keeper, layer, shadows);
            // Registers the carried knife in the caller's parts map under the weapon key.
            parts.Add("equipped-weapon-knife", gentlemanCarry.HeldKnife.transform);
            return true;
        }
        internal void SetGentlemanKnifeVisible(bool visible) { gentlemanCarry?.SetKnifeVisible(visible); }

        void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope profile = new GraphicsPathDiagnostics.Scope("LateUpdate/KeeperWeapon"))
            {
                if (native) { return; }
                if (actions == null) { actions = GetComponent<KeeperActions>(); }
                if (remote == null) { remote = GetComponent<RemoteKeeperCombat>(); }
                // A remote combat component takes priority, so remote Keepers mirror their
                // fighting state.
                SetDrawn(remote != null ? remote.Fighting : actions != null && actions.WeaponDrawn);
            }
        }
        void SetDrawn(bool value)
        {
            // The gentleman path forwards every frame, even when the value is unchanged.
            if (gentlemanCarry) { drawn = value; gentlemanCarry.SetDrawn(value); return; }
            // Returning on an unchanged value stops the transforms from being reset every frame.
            if (hand == null || drawn == value) { return; }
            drawn = value;
            foreach (Mount mount in weapons)
            {
                if (mount.Blade == null || mount.Holster == null) { continue; }
                mount.Blade.SetParent(value ? hand : mount.Holster, false);
                // A drawn blade takes a fixed hand-local pose per body type; a holstered one gets
                // its recorded pose back.
                mount.Blade.localPosition = value ? (female ? new Vector3(9f, -2f, 0.3f) : new Vector3(10f, -3f, 0f)) : mount.Position;
                mount.Blade.localRotation = value ? Quaternion.Euler(0f, 0f, -90f) : mount.Rotation;
                mount.Blade.localScale = mount.Scale;
            }
        }
        /// <summary>
        /// Disabling holsters the blades.
        /// </summary>
        void OnDisable() { SetDrawn(false); }
    }
}
