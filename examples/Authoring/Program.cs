// Example: the Unity editor's part for the game's authoring components, which only the editor calls. It places
// them in a town scene as an author would, exports them, imports what they exported, prints the JSON, then
// gives one bad input of each kind their code refuses and prints the refusal.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Veldador.Game;
using Loot = Veldador.Game.CombatLootSettings;
using Change = Veldador.Game.NpcTransformationBehavior;

namespace Authoring
{
    /// <summary>
    /// Each refusal check starts from a fresh Osric or zone, so one bad change never carries into
    /// the next check.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // The town scene as the editor opens it, with its terrain: 200 m square round the origin, as the game's town.
            SceneManager.SetActiveScene(SceneManager.CreateScene("VeldadorTown"));
            // The terrain covers -100..100 on x and z. The refusals below that use x 150 or 200
            // and z 300 put points outside it.
            var ground = new GameObject("Town terrain");
            ground.transform.position = new Vector3(-100, 0, -100);
            ground.AddComponent<Terrain>().terrainData = new TerrainData { size = new Vector3(200, 20, 200) };

            AuthoredNpc osric = Osric();
            JObject npc = osric.Export();
            Console.WriteLine("AuthoredNpc.Export:\n" + npc);
            // The zone uses this same Osric as its NPC template.
            CombatZone zone = Zone(osric);
            var population = new JObject();
            CombatZonePopulation.Export(zone, population);
            // Merge adds the population's properties into the row after id and name. The placement
            // and the loot table then add theirs to the same object.
            var row = new JObject { ["id"] = zone.zoneId, ["name"] = zone.zoneName };
            row.Merge(population);
            zone.GetComponent<CombatZonePlacement>().Export(row);
            row["lootTable"] = zone.lootTable.Export();
            Console.WriteLine("Combat zone (CombatZonePopulation.Export, CombatZonePlacement.Export, CombatLootSettings.Export):\n" + row);

            Console.WriteLine("Imported into new components:");
            var copy = new GameObject("Osric").AddComponent<AuthoredNpc>();
            // The exported x is negated back into Unity's x, z is taken as it is, and y is set to
            // the ground.
            copy.transform.position = new Vector3(-(float)npc["x"], 0, (float)npc["z"]);
            copy.ImportIdentity((string)npc["id"]);
            Console.WriteLine("  AuthoredNpc.ImportIdentity: id " + copy.Id + ", number " + copy.NumberLabel);
            copy.transform.localScale = NpcScale.Read(npc);
            Same("NpcScale.Read", npc["unityScale"], NpcScale.Export(copy.transform));
            // The lycan setting is applied before the transformation is read, because Read is
            // given this NPC.
            copy.ConfigureLycan((bool)npc["lycan"]);
            copy.transformationBehavior = Change.Read(copy, (JObject)npc["transformation"]);
            Same("NpcTransformationBehavior.Read", npc["transformation"], copy.transformationBehavior.Export(copy));
            copy.encounter = NpcEncounterSettings.Read(copy, (JObject)npc["encounter"]);
            Same("NpcEncounterSettings.Read", npc["encounter"], copy.encounter.Export(copy));
            Same("CombatLootSettings.Read", npc["lootTable"], Loot.Read(npc["lootTable"]).Export());
            var cellar = new GameObject("Tannery cellar").AddComponent<CombatZone>();
            cellar.zoneName = (string)row["name"];
            // The zone is imported from the whole merged row, but its re-export is compared only
            // with the population part exported above.
            CombatZonePopulation.Import(cellar, row);
            var again = new JObject();
            CombatZonePopulation.Export(cellar, again);
            Same("CombatZonePopulation.Import", population, again);

            Console.WriteLine("Refused:");
            // Moves Osric into a new scene with the cave's name, out of the town.
            Refuse(n => SceneManager.MoveGameObjectToScene(n.gameObject, SceneManager.CreateScene("VeldadorCinderHollows")));
            Refuse(n => n.ImportIdentity("Osric"));
            Refuse(n => n.SetNpcNumber(7));
            Refuse(n => n.displayName = " ");
            Refuse(n => n.greeting = new string('a', 1001));
            // 150 m is beyond the terrain's 100 m edge.
            Refuse(n => n.transform.position = new Vector3(150, 0, 0));
            Refuse(n => n.homeWait = 400);
            Refuse(n => n.patrolSpeed = 5);
            // An empty list replaces Osric's one patrol stop.
            Refuse(n => n.patrolStops = new AuthoredNpc.PatrolStop[0]);
            Refuse(n => n.patrolStops[0].position = new Vector3(200, 0, 0));
            Refuse(n => n.transform.localScale = Vector3.one * 6);
            Refuse(n => n.transformationBehavior.lycanCoat = "purple");
            // 7 matches no named Form value.
            Refuse(n => n.transformationBehavior.startingForm = (Change.Form)7);
            Refuse(n => n.transformationBehavior.escapeSpeed = 9);
            Refuse(n => n.transformationBehavior.escapePoints = new Vector3[0]);
            Refuse(n => n.transformationBehavior.escapePoints[0] = new Vector3(0, 0, 300));
            // Two changes at once: a vampire set to start in lycan form.
            Refuse(n => { n.ConfigureVampire(true); n.transformationBehavior.startingForm = Change.Form.Lycan; });
            Refuse(n => n.transformationBehavior.combat.maxHealth = 5);
            Refuse(n => n.transformationBehavior.combat.lootProfile = (NpcCombatSettings.LootProfile)9);
            Refuse(n => { n.encounter.storyEncounter = true; n.encounter.requiresQuest = false; });
            Refuse(n => n.transformationBehavior.combat.enabled = false);
            Refuse(n => n.ConfigureLycan(false));
            // Two points instead of Osric's four.
            Refuse(n => n.encounter.boundary = new Vector3[2]);
            Refuse(n => n.encounter.boundary[0] = new Vector3(300, 0, 0));
            // Keeping form after talking, combined with no escape points; Osric's accepted setup
            // runs away with one point.
            Refuse(n => { n.transformationBehavior.afterTalking = Change.After.Keep; n.transformationBehavior.escapePoints = new Vector3[0]; });
            // 25 entries, all of them null.
            Refuse(n => n.lootTable.entries = new Loot.Entry[25]);
            // Each entry keeps its defaults apart from the one field shown, and sits alone in a
            // custom table.
            RefuseLoot(new Loot.Entry { chance = 150 });
            RefuseLoot(new Loot.Entry { material = (Loot.Material)5 });
            RefuseLoot(new Loot.Entry { minAmount = 0 });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.armor, maxLevel = 70 });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.weapon, quality = Loot.Quality.exquisite });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.armor, quality = Loot.Quality.fine });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedArmor, name = " " });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedArmor, armor = 0 });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedArmor, effect = Loot.Effect.warding, rank = 4 });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedArmor, apparelStyle = Loot.ApparelStyle.vampireCoat });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedArmor, headwearStyle = "sombrero" });
            RefuseLoot(new Loot.Entry { kind = Loot.Kind.namedWeapon, rank = 0 });
            // These checks go through CombatZonePopulation.Template, not through an export.
            RefuseZone(z => z.zoneName = "Tannery\nlycans");
            RefuseZone(z => z.npcTemplate = null);
            RefuseZone(z => z.npcTemplate.displayName = "");
            RefuseZone(z => z.npcTemplate.SetCharacter(NpcNativeCatalog.Ids[2]));
        }

        // A townsperson as an author sets one up: a towering lycan tanner who patrols, flees after talking and fights in a ring.
        static AuthoredNpc Osric()
        {
            var npc = new GameObject("Osric").AddComponent<AuthoredNpc>();
            npc.transform.position = new Vector3(12, 0, 8);
            // Twice the normal size; this scale is exported and read back above.
            npc.transform.localScale = Vector3.one * 2;
            npc.ImportIdentity("42");
            npc.displayName = "Osric";
            npc.greeting = "Mind the hides.";
            npc.appearance = AuthoredNpc.Appearance.MaleClassic;
            npc.hat = AuthoredNpc.Hat.BlackTopHat;
            npc.ConfigureLycan(true);
            npc.faction.allegiance = FactionSettings.Side.Lycan;
            npc.patrolMode = AuthoredNpc.PatrolMode.BackAndForth;
            // A single stop 4 m along x with a wait of 3, walked back and forth.
            npc.patrolStops = new[] { new AuthoredNpc.PatrolStop { position = new Vector3(4, 0, 0), wait = 3 } };
            npc.transformationBehavior = new Change
            {
                startingForm = Change.Form.Human, beforeTalking = Change.Before.Keep, afterTalking = Change.After.WolfAndRunAway,
                lycanCoat = "grey", escapePoints = new[] { new Vector3(0, 0, 10) }, combat = new NpcCombatSettings { enabled = true }
            };
            npc.encounter = new NpcEncounterSettings
            {
                enabled = true, outcome = NpcEncounterSettings.Ending.Retreat, endForm = NpcEncounterSettings.Form.Wolf,
                boundary = new[] { new Vector3(-4, 0, -4), new Vector3(4, 0, -4), new Vector3(4, 0, 4), new Vector3(-4, 0, 4) }
            };
            npc.lootTable = new Loot
            {
                mode = Loot.Mode.custom,
                entries = new[] { new Loot.Entry { chance = 50, maxAmount = 2 },
                    new Loot.Entry { kind = Loot.Kind.namedArmor, name = "Osric's boots", minLevel = 10, maxLevel = 10, armor = 12 } }
            };
            return npc;
        }

        // A combat zone of Osric's kind in the cellar under the tannery, open once his quest's first step is done.
        static CombatZone Zone(AuthoredNpc template)
        {
            var cellar = new GameObject("Tannery cellar");
            // 4 m below the terrain, matching the placement's underground flag.
            cellar.transform.position = new Vector3(30, -4, -30);
            var zone = cellar.AddComponent<CombatZone>();
            zone.zoneId = "tannery-cellar";
            zone.zoneName = "Tannery lycans";
            zone.population = CombatZone.Population.NPC;
            zone.npcTemplate = template;
            zone.disableHeadwear = true;
            zone.lootTable.mode = Loot.Mode.none;
            var placement = cellar.AddComponent<CombatZonePlacement>();
            placement.underground = true;
            placement.questId = "osric-hides";
            placement.completedStep = "talk";
            return zone;
        }

        static void Same(string import, JToken exported, JToken again)
            => Console.WriteLine("  " + import + ": " + (JToken.DeepEquals(exported, again) ? "exports the same JSON" : "exports " + again.ToString(Formatting.None)));

        /// <summary>
        /// The bad change is made after Osric is built; Export is the call expected to refuse it.
        /// </summary>
        static void Refuse(Action<AuthoredNpc> bad) => Refused(() => { AuthoredNpc npc = Osric(); bad(npc); npc.Export(); });
        static void RefuseLoot(Loot.Entry bad) => Refused(() => new Loot { mode = Loot.Mode.custom, entries = new[] { bad } }.Export());
        static void RefuseZone(Action<CombatZone> bad) => Refused(() => { CombatZone zone = Zone(Osric()); bad(zone); CombatZonePopulation.Template(zone); });

        static void Refused(Action export)
        {
            // Only InvalidOperationException counts as a refusal. Any other exception escapes and
            // ends Main.
            try { export(); Console.WriteLine("  not refused"); }
            catch (InvalidOperationException refusal) { Console.WriteLine("  " + refusal.Message); }
        }
    }
}
