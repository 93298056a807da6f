/*
 * Lets the player open the apparel shop from a display object and supplies the shared damask
 * fabric for apparel materials. ApparelDisplay checks game state and player distance before adding
 * the shop dialog to the game flow object. ApparelPattern loads its texture once and applies it,
 * tiled per surface, to a material or a property block.
 */
using System;
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
    [DisallowMultipleComponent]
    public sealed class ApparelDisplay : MonoBehaviour
    {
        public string sku;

        /// <summary>
        /// The black-top-hat entry is resolved through HeadwearVariants by the GameObject's name,
        /// falling back to sku when that yields null.
        /// </summary>
        public string Product
        {
            get
            {
                return sku == "black-top-hat"
                    ? HeadwearVariants.ShelfStyle(gameObject.name) ?? sku
                    : sku;
            }
        }

        /// <summary>
        /// Centre of the attached collider's bounds, the point the player must be near.
        /// </summary>
        public Vector3 Counter
        {
            get { return GetComponent<Collider>().bounds.center; }
        }

        /// <summary>
        /// Within 3 world units, inclusive.
        /// </summary>
        public bool Nearby(Vector3 player)
        {
            return Vector3.Distance(player, Counter) <= 3f;
        }

        public void Click()
        {
            GameFlow flow = GameFlow.Current;
            // Clicks do nothing until the flow has entered outside practice with a ready session.
            if (!flow || !flow.Entered || flow.Practice || !flow.session.Ready)
                return;
            if (!Nearby(flow.player.transform.position))
            {
                flow.workshop.mouse.message = "Move closer to the apparel display.";
                return;
            }
            // Only one shop dialog opens at a time.
            if (!ApparelShopDialog.IsOpen)
                flow.gameObject.AddComponent<ApparelShopDialog>().Open(this, flow);
        }

    }

    /// <summary>
    /// Shared damask texture and per-surface tiling for apparel materials.
    /// </summary>
    public static class ApparelPattern
    {
        public enum Surface
        {
            HatBand,
            Corset,
            GloveBand,
            JacketLapel,
            BootTrim,
            Belt
        }

        static Texture2D texture;

        public static Texture2D Texture
        {
            get
            {
                // Loaded once and cached; a missing resource throws rather than leaving materials
                // untextured.
                if (texture != null) return texture;
                Texture2D damask = Resources.Load<Texture2D>("KeeperEquipment/ApparelDamask");
                if (damask == null)
                    throw new InvalidOperationException("Missing Victorian apparel fabric");
                return texture = damask;
            }
        }

        /// <summary>
        /// Bands and belts repeat 12 or 8 times along their length, lapels twice vertically, and
        /// corsets once.
        /// </summary>
        public static Vector2 Repeat(Surface surface)
        {
            switch (surface)
            {
                case Surface.Belt:
                    return new Vector2(12f, 1f);
                case Surface.HatBand:
                    return new Vector2(12f, 1f);
                case Surface.GloveBand:
                    return new Vector2(8f, 1f);
                case Surface.BootTrim:
                    return new Vector2(8f, 1f);
                case Surface.JacketLapel:
                    return new Vector2(1f, 2f);
                default:
                    return Vector2.one;
            }
        }

        public static void Apply(Material material, Surface surface)
        {
            material.SetTexture("_BaseMap", Texture);
            material.SetTextureScale("_BaseMap", Repeat(surface));
            ClothingRelief.Apply(material, "damask", 0.7f, 0.0012f);
        }

        /// <summary>
        /// Sets both _BaseMap and _MainTex so shaders using either name get the fabric; tiling goes
        /// only into _BaseMap_ST, with zero offset.
        /// </summary>
        public static void Fill(MaterialPropertyBlock block, Surface surface)
        {
            Vector2 repeat = Repeat(surface);
            block.SetTexture("_BaseMap", Texture);
            block.SetTexture("_MainTex", Texture);
            block.SetVector("_BaseMap_ST", new Vector4(repeat.x, repeat.y, 0f, 0f));
        }
    }
}
