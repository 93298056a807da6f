using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// The world model of a bag a Keeper dropped. A dropped material looks like that material's
    /// gathering pile; anything else is a small cloth sack, tinted with an armor piece's quality.
    /// </summary>
    public static class GroundDropVisual
    {
        static readonly Color Cloth = new Color(.55f, .42f, .27f);

        public static GameObject Create(Transform parent, string itemKey, JObject armor)
        {
            var prefab = itemKey != null && itemKey.StartsWith("material:")
                ? Resources.Load<GameObject>("Gathering/" + itemKey.Substring("material:".Length)) : null;
            if (prefab != null) return Object.Instantiate(prefab, parent, false);
            GameObject sack = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sack.name = "Dropped bag";
            // Layer 2 and no collider of its own: the pile's trigger takes the clicks.
            sack.layer = 2;
            Object.Destroy(sack.GetComponent<Collider>());
            sack.transform.SetParent(parent, false);
            sack.transform.localScale = new Vector3(.42f, .32f, .38f);
            // The material is owned by a component on the sack, so it is destroyed with the pile.
            var material = sack.AddComponent<WorldQuestMaterial>();
            material.Value = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                { name = "Dropped bag cloth", color = armor != null ? ArmorQualityStyle.Accent(armor) : Cloth };
            sack.GetComponent<Renderer>().sharedMaterial = material.Value;
            return sack;
        }
    }
}
