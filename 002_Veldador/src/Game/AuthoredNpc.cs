/*
 * Scene component that authors one town NPC in the editor and turns it into a JSON record for the
 * server. Inspector fields hold identity, look, role flags, patrol route and nested settings
 * objects. Export validates them, reads the transform for position, rotation and scale, calls
 * ExportRoute for the patrol, and asks each nested settings object to write its own part. Identity
 * is a text id plus a server-assigned number, kept in step by ImportIdentity and checked again at
 * export. At runtime Awake hides the placeholder's renderers, colliders and animators.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    [DisallowMultipleComponent]
    [SelectionBase]
    [AddComponentMenu("Veldador/NPC Authoring")]
    public sealed class AuthoredNpc : MonoBehaviour
    {
        public enum Hat
        {
            None,
            BlackTopHat
        }

        /// <summary>
        /// ExportRoute maps these to route modes "stationary", "pingpong" and "loop". Any mode
        /// other than Stationary needs at least one patrol stop.
        /// </summary>
        public enum PatrolMode
        {
            Stationary,
            BackAndForth,
            Loop
        }

        public enum Service
        {
            None,
            ArmorRecovery
        }

        /// <summary>
        /// Used only while appearanceId is empty, through NpcAppearance.Id. InspectorName changes
        /// only the label shown in the editor.
        /// </summary>
        public enum Appearance
        {
            [InspectorName("Female Pink Top / Black Skirt")]
            FemalePlaid,
            [InspectorName("Female Punk Top / Black Skirt")]
            FemalePunk,
            MaleSylelix,
            MaleClassic,
            MaleSkull,
            [InspectorName("Female Black Dress / Periwinkle")]
            FemalePeriwinkle,
            [InspectorName("Female Black Dress / Midnight")]
            FemaleMidnight,
            [InspectorName("Female Black Dress / Goth")]
            FemaleDistressedGoth,
            MaleTattooed,
            MaleNecklaces,
            MaleGothicBlack,
            MaleGothicBlue,
            MaleGothicWine,
            MaleGothicBlackWatch,
            MaleGothicBlueWatch,
            MaleGothicWineWatch,
            MaleBlackVestRedShirt,
            MaleRedVestBlackShirt,
            [InspectorName("Female Burgundy Top / Black Skirt")]
            FemaleBurgundyLace,
            [InspectorName("Female Blue Top / Black Skirt")]
            FemaleBlueLace,
            [InspectorName("Female Ivory Top / Black Skirt")]
            FemaleIvoryLace,
            [InspectorName("Female Red Top / Black Skirt")]
            FemaleRedLace,
            [InspectorName("Female Blue Top / Black Skirt (Alternate)")]
            FemaleBlueLacePants,
            [InspectorName("Female Ivory Top / Black Skirt (Alternate)")]
            FemaleIvoryLacePants,
            [InspectorName("Female Red Top / Black Skirt (Alternate)")]
            FemaleRedLacePants,
            FemaleBlackHighLowDress
        }

        /// <summary>
        /// Position is local to the NPC's transform, so moving or rotating the NPC carries its
        /// stops along. Facing is in degrees added to the NPC's own yaw.
        /// </summary>
        [Serializable]
        public sealed class PatrolStop
        {
            public Vector3 position;
            public bool faceDirection;
            [Range(0f, 300f)]
            public float wait = 2f;
            public float facing;
            public bool curve;
        }

        /// <summary>
        /// npcId is the text identity sent to the server. npcNumber is the server number, and 0
        /// means not yet assigned.
        /// </summary>
        [SerializeField]
        private string npcId;
        [SerializeField, HideInInspector]
        private int npcNumber;
        public Hat hat;
        public PatrolMode patrolMode;
        public PatrolStop[] patrolStops = Array.Empty<PatrolStop>();
        [Range(0.2f, 3f)]
        public float patrolSpeed = 1f;
        [Range(0f, 300f)]
        public float homeWait = 2f;
        public bool homeFaceDirection = true;
        public bool curvedHomeSection = false;
        public float homeFacing;
        public Service service;
        public NpcApparelSettings apparel = new NpcApparelSettings();
        [Tooltip("Show the existing combat level on the nameplate.")]
        public bool displayLevel;
        [Tooltip("Show an elite nameplate badge. This does not change combat strength.")]
        public bool elite;
        [SerializeField]
        private bool lycan;
        [SerializeField]
        private bool vampire;
        /// <summary>
        /// Once ConfigureLycan or ConfigureVampire(true) has set this, the stored lycan flag wins
        /// over the name-based check in IsLycan.
        /// </summary>
        [SerializeField, HideInInspector]
        private bool lycanConfigured;
        public FactionSettings faction = new FactionSettings();
        public bool gardener;
        public bool butcher;
        [Tooltip("Allow conversations, quest interactions and NPC services. Combat uses its separate settings.")]
        public bool interactable = true;
        public string displayName = "New townsperson";
        public NpcTransformationBehavior transformationBehavior = new NpcTransformationBehavior();
        public NpcEncounterSettings encounter = new NpcEncounterSettings();
        [HideInInspector]
        public Appearance appearance;
        [SerializeField, HideInInspector]
        private string appearanceId;
        /// <summary>
        /// Vampire always wins. Otherwise, until a lycan choice is stored, the answer comes from
        /// NpcActor.IsLycanDefinition given a JObject holding only the id and display name.
        /// </summary>
        public bool IsLycan
        {
            get
            {
                if (vampire) return false;
                return lycanConfigured
                    ? lycan
                    : NpcActor.IsLycanDefinition(new JObject { ["id"] = npcId, ["name"] = displayName });
            }
        }
        public bool IsVampire => vampire;
        public bool CanTransform => IsLycan || IsVampire;
        public void ConfigureLycan(bool enabled)
        {
            lycan = enabled;
            lycanConfigured = true;
            if (enabled) vampire = false;
        }

        /// <summary>
        /// Enabling clears lycan and marks the choice as stored. Disabling leaves both lycan fields
        /// as they were.
        /// </summary>
        public void ConfigureVampire(bool enabled)
        {
            vampire = enabled;
            if (enabled)
            {
                lycan = false;
                lycanConfigured = true;
            }
        }

        /// <summary>
        /// A stored appearanceId takes precedence over the enum. Either id passes through
        /// NpcWardrobe.Current, as does any id given to SetCharacter.
        /// </summary>
        public string Character => NpcWardrobe.Current(string.IsNullOrEmpty(appearanceId)
            ? NpcAppearance.Id(appearance) : appearanceId);
        public void SetCharacter(string id) => appearanceId = NpcWardrobe.Current(id);
        [TextArea(3, 8)]
        public string greeting = "Hello. What can I help you with?";
        public CombatLootSettings lootTable = new CombatLootSettings();
        public string Id => npcId;
        public int NpcNumber => npcNumber;
        public string NumberLabel => npcNumber <= 0
            ? "Pending server assignment"
            : npcNumber.ToString();
        /// <summary>
        /// Negative numbers clamp to 0, which NumberLabel shows as pending and Export omits.
        /// </summary>
        public void SetNpcNumber(int number) => npcNumber = Math.Max(0, number);

        /// <summary>
        /// A changed id drops the old number so it is not paired with a new identity. If the id
        /// itself parses to a number, that number is taken. Re-importing an unchanged, unparseable
        /// id keeps the current number.
        /// </summary>
        public void ImportIdentity(string id)
        {
            if (npcId != id)
            {
                npcNumber = 0;
            }
            npcId = id;
            if (NpcNumericIdentity.TryParse(id, out int identityNumber))
            {
                npcNumber = identityNumber;
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so each new NPC
        /// gets a fresh "new-" GUID id and no number.
        /// </summary>
        private void Reset() => NewIdentity();

        public void NewIdentity()
        {
            npcId = "new-" + Guid.NewGuid().ToString("N");
            npcNumber = 0;
        }

        /// <summary>
        /// Inactive children are included, so parts switched on later also stay hidden. Nothing in
        /// this class turns them back on.
        /// </summary>
        private void Awake()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException at the first failed check (scene, identity, name,
        /// greeting, position, then route), so a partial record is never returned.
        /// </summary>
        public JObject Export()
        {
            if (gameObject.scene.name != "VeldadorTown")
            {
                throw new InvalidOperationException("Place NPCs in VeldadorTown before exporting.");
            }

            if (!NpcNumericIdentity.CanExport(npcId))
            {
                throw new InvalidOperationException("This NPC has an invalid identity. Refresh it from Quest Studio.");
            }

            // The mismatch check fires only when the parsed number and npcNumber are both positive
            // and differ, for example 12 against 15.
            NpcNumericIdentity.TryParse(npcId, out int identityNumber);
            if (identityNumber > 0 && npcNumber > 0 && npcNumber != identityNumber)
            {
                throw new InvalidOperationException("NPC identity and number disagree. Refresh from the server.");
            }

            // The name is measured after trimming, so "  Ann  " counts as 3 characters and is
            // exported trimmed. The greeting below is measured before trimming, and a null
            // greeting counts as empty.
            if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 100)
            {
                throw new InvalidOperationException("Give every NPC a name of 1–100 characters.");
            }

            if ((greeting ?? "").Length > 1000)
            {
                throw new InvalidOperationException("Greetings must be at most 1000 characters.");
            }

            Vector3 position = transform.position;
            if (!TownTerrainBounds.Contains(gameObject.scene, position)
                || !Finite(position.y) || Mathf.Abs(position.y) > 1000f)
            {
                throw new InvalidOperationException("NPC position is outside the supported town area.");
            }

            string character = Character;
            NpcAppearance.Resolve(character, out bool armorOnly, out string _);
            // The X axis is mirrored, so a position of (3, 1, 5) exports x = -3 and z = 5.
            // Rotation is the negated yaw in radians: a yaw of 90 degrees gives about -1.571.
            // Apparel comes from this NPC only for "npc-victorian" or non-custom bodies. Other
            // custom bodies export a fresh default NpcApparelSettings.
            var npc = new JObject
            {
                ["id"] = npcId,
                ["name"] = displayName.Trim(),
                ["character"] = character,
                ["lycan"] = IsLycan,
                ["vampire"] = IsVampire,
                ["gardener"] = gardener,
                ["butcher"] = butcher,
                ["interactable"] = interactable,
                ["displayLevel"] = displayLevel,
                ["elite"] = elite,
                ["hat"] = !armorOnly && hat == Hat.BlackTopHat ? "black-top-hat" : "none",
                ["apparel"] = (character == "npc-victorian" || !NpcBodyModels.IsCustom(character) ? apparel : new NpcApparelSettings()).Export(armorOnly),
                ["x"] = -position.x,
                ["z"] = position.z,
                ["rotation"] = -transform.eulerAngles.y * Mathf.Deg2Rad,
                ["service"] = service == Service.ArmorRecovery ? "armor-recovery" : "none",
                ["unityHeight"] = position.y,
                ["greeting"] = (greeting ?? "").Trim()
            };
            npc["lootTable"] = lootTable.Export();
            if (npcNumber > 0)
            {
                npc["npcNumber"] = npcNumber;
            }
            npc["route"] = ExportRoute();
            npc["unityScale"] = NpcScale.Export(transform);
            npc["transformation"] = transformationBehavior.Export(this);
            npc["encounter"] = encounter.Export(this);
            // unityHeight is written above and removed here for patrolling NPCs, so only
            // stationary NPCs carry a height.
            if (patrolMode != PatrolMode.Stationary)
            {
                npc.Remove("unityHeight");
            }
            // faction writes straight into npc rather than returning a value, after every other
            // key is set.
            faction.Export(npc);
            return npc;
        }

        /// <summary>
        /// Checks the home values, the stop count and the speed first. It then converts each stop
        /// to world space and checks it. Any failure throws before anything is returned.
        /// </summary>
        public JObject ExportRoute()
        {
            if (!Finite(homeWait) || homeWait < 0f || homeWait > 300f
                || !Finite(homeFacing))
            {
                throw new InvalidOperationException("Home wait must be 0–300 seconds and facing must be a finite angle.");
            }

            if (patrolStops.Length > 50
                || !Finite(patrolSpeed) || patrolSpeed < 0.2f || patrolSpeed > 3f)
            {
                throw new InvalidOperationException("Use up to 50 patrol stops and a speed of 0.2–3 m/s.");
            }

            // Stationary with stops is allowed, and those stops are still validated and exported.
            if (patrolMode != PatrolMode.Stationary && patrolStops.Length == 0)
            {
                throw new InvalidOperationException("Add at least one patrol stop or choose Stationary.");
            }

            var stops = new JArray();
            foreach (PatrolStop stop in patrolStops)
            {
                // Bounds are tested after conversion to world space, so moving the NPC can
                // invalidate stops that were valid before.
                Vector3 world = transform.TransformPoint(stop.position);
                if (!TownTerrainBounds.Contains(gameObject.scene, world)
                    || !Finite(stop.wait) || stop.wait < 0f || stop.wait > 300f
                    || !Finite(stop.facing))
                {
                    throw new InvalidOperationException("Patrol stops must remain within town; waits must be 0–300 seconds.");
                }

                // For example, an NPC yaw of 350 and a stop facing of 20 give 370, which
                // DeltaAngle wraps to 10. That exports as about -0.175 radians. With faceDirection
                // off, the value is null.
                stops.Add(new JObject
                {
                    ["x"] = -world.x,
                    ["z"] = world.z,
                    ["wait"] = stop.wait,
                    ["facing"] = stop.faceDirection ? (JToken)(-Mathf.DeltaAngle(0f, transform.eulerAngles.y + stop.facing) * Mathf.Deg2Rad) : JValue.CreateNull(),
                    ["shape"] = stop.curve ? "curve" : "straight"
                });
            }

            // Home facing uses the same yaw-plus-offset wrap as stop facing, and is null when
            // homeFaceDirection is off.
            return new JObject
            {
                ["mode"] = patrolMode == PatrolMode.Loop ? "loop" : patrolMode == PatrolMode.BackAndForth ? "pingpong" : "stationary",
                ["speed"] = patrolSpeed,
                ["homeWait"] = homeWait,
                ["homeFacing"] = homeFaceDirection ? (JToken)(-Mathf.DeltaAngle(0f, transform.eulerAngles.y + homeFacing) * Mathf.Deg2Rad) : JValue.CreateNull(),
                ["homeShape"] = curvedHomeSection ? "curve" : "straight",
                ["stops"] = stops
            };
        }

        /// <summary>
        /// Needed because NaN fails every comparison, so the range checks alone would let it pass.
        /// </summary>
        private static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Editor marker: a small sphere at the NPC and a line one unit along its forward
        /// direction.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.84f, 0.72f, 0.47f);
            Gizmos.DrawWireSphere(transform.position, 0.18f);
            Gizmos.DrawLine(transform.position, transform.position + transform.forward);
        }
    }
}
