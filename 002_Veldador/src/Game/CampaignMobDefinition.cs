/*
 * Loads baked campaign mob assets from Resources and builds a mob's model under a new root, adding
 * a second Lycan model when the template defines one. ForZone picks the family name from a zone's
 * species and id. The constructor instances and scales both forms and shows the starting one, and
 * Select swaps forms as the mob's mode changes. Active, Clips and StrideScale follow whichever
 * form is currently shown.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    /// <summary>The baked campaign mob template and its seven playable clips.</summary>
    public sealed class CampaignMobDefinition : ScriptableObject
    {
        public GameObject model;
        public float height;
        /// <summary>
        /// Load rejects a definition unless it has a model and exactly seven clips.
        /// </summary>
        public AnimationClip[] clips;
    }

    /// <summary>Renders the shared campaign server model and, where present, its Lycan form.</summary>
    public sealed class CampaignMobVisuals
    {
        /// <summary>
        /// Only zones of species "npc" get a family: vampire ids map to Ironfang, lycan ids and a
        /// listed set of ids map to RedCourt, and all others return null.
        /// </summary>
        public static string ForZone(JObject zone)
        {
            if ((string)zone["species"] != "npc") return null;
            string id = (string)zone["id"] ?? "";
            if (id.StartsWith("wildlife-vampire-", System.StringComparison.Ordinal))
                return "Ironfang";
            if (id.StartsWith("wildlife-lycan-", System.StringComparison.Ordinal))
                return "RedCourt";
            if (id == "wildlife-hollow-warden" || id == "wildlife-hollow-west" || id == "wildlife-hollow-east"
                || id == "wildlife-05ae00155c96437f9e0fd3e634d00dda"
                || id == "wildlife-17a6c30448b943d3adb1a00b29a0333e") return "RedCourt";
            return null;
        }

        public GameObject Root { get; }
        public GameObject Active => transformed ? lycan : ordinary;
        public AnimationClip[] Clips => transformed ? lycanDefinition.clips : definition.clips;
        public float StrideScale => transformed ? lycanScale : humanScale;

        private readonly CampaignMobDefinition definition, lycanDefinition;
        private readonly GameObject ordinary, lycan;
        private readonly bool startsTransformed;
        private readonly float humanScale, lycanScale;
        private bool transformed;

        public CampaignMobVisuals(Transform parent, JObject template, string family,
                                  string coatIdentity = null)
        {
            Root = new GameObject("Native campaign mob");
            // The root's scale is the placed scale divided by its height component, so (2, 4, 2)
            // becomes (0.5, 1, 0.5); proportions are kept, and height is left to NpcHumanHeight.
            Root.transform.SetParent(parent, false); Vector3 placed = NpcScale.Read(template); Root.transform.localScale = placed / placed.y;
            definition = Load(family);
            ordinary = Object.Instantiate(definition.model, Root.transform, false);
            humanScale = NpcHumanHeight.Campaign(family);
            NpcHumanHeight.Apply(ordinary, humanScale);
            if (NpcActor.IsLycanDefinition(template))
            {
                lycanDefinition = Load("Lycan");
                lycan = Object.Instantiate(lycanDefinition.model, Root.transform, false);
                // The coat comes from the given identity, else the template id, else the template
                // name.
                LycanCoats.Apply(lycan, LycanCoats.ForNpc(coatIdentity ?? (string)template["id"] ?? (string)template["name"]));
                // Scales the Lycan model from its baked height to LycanModel.NpcHeight.
                lycanScale = LycanModel.NpcHeight / lycanDefinition.height;
                NpcHumanHeight.Apply(lycan, lycanScale);
                startsTransformed = (string)template["startingForm"] == "lycan";
                transformed = startsTransformed;
                lycan.SetActive(transformed);
            }
            ordinary.SetActive(!transformed);
            WildlifeMapVisibility.Assign(Root);
        }

        private static CampaignMobDefinition Load(string name)
        {
            var loaded = Resources.Load<CampaignMobDefinition>("CampaignMobs/" + name);
            if (!loaded || !loaded.model || loaded.clips == null || loaded.clips.Length != 7)
                throw new System.InvalidOperationException("Missing native campaign mob: " + name);
            return loaded;
        }

        public bool Select(string mode)
        {
            // Without a Lycan form, or for a dead mob, nothing changes and false is returned.
            if (!lycan || mode == "dead") return false;
            bool threatened = mode == "warn" || mode == "chase" || mode == "windup"
                || mode == "recover" || mode == "combat-ready";
            // A mob that starts as a Lycan stays one; otherwise only the threatening modes
            // transform it.
            bool next = startsTransformed || threatened;
            if (next == transformed) return false;
            transformed = next;
            ordinary.SetActive(!next); lycan.SetActive(next);
            var template = (next ? lycanDefinition : definition).model.transform;
            // The shown model's local position is reset to its template's, scaled by that form's
            // factor, and its rotation to the template's.
            Active.transform.SetLocalPositionAndRotation(
                template.localPosition * (next ? lycanScale : humanScale), template.localRotation);
            return true;
        }
    }
}
