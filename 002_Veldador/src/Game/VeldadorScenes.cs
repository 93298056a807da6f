/*
 * Build picks one builder by scene name, and each builder makes its objects through Place, Solid,
 * Prop and Block and then sets the components' public fields directly. The static constructor
 * hooks sceneLoaded, so that when the town loads it becomes the active scene. Every start-scene
 * root that is not in the snapshot Build("VeldadorTown") took then moves into the town. This needs
 * an order: the snapshot is taken before BuildTown makes anything, so only what was made from then
 * on moves. The town's terrain spans -100..100 on x and z, and the tree and object positions below
 * are world metres on it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Veldador.Prototype;
using Veldador.Workshop;

namespace Veldador.Game
{
    /// <summary>
    /// The game's start: builds each scene's objects in code and wires the references a scene
    /// would have set. Names lists the scenes in build order; the first one loads at start-up.
    /// Positions follow the town layout the server's catalog uses.
    /// </summary>
    public static class VeldadorScenes
    {
        /// <summary>
        /// Build and the sceneLoaded handler compare against these names as literal strings, not
        /// against this array, so renaming an entry here alone leaves that scene unbuilt and
        /// unmoved.
        /// </summary>
        public static readonly string[] Names = { "VeldadorStart", "VeldadorTown", "VeldadorCinderHollows" };

        // The town is the active scene once it has loaded, so what the game makes with new GameObject lands in it;
        // what its objects made while it loaded (in Awake and OnEnable) went to the start scene and moves to the town.
        static GameObject[] startRoots = new GameObject[0];
        /// <summary>
        /// A static constructor runs once, before the class is first used, so the handler is added
        /// exactly once and stays for the rest of the run.
        /// </summary>
        static VeldadorScenes() => SceneManager.sceneLoaded += (scene, mode) =>
        {
            // The start and cave scenes pass through untouched; only the town's load moves
            // objects.
            if (scene.name != "VeldadorTown") return;
            // After this, new GameObject calls land in the town rather than in the start scene.
            SceneManager.SetActiveScene(scene);
            // startRoots stays empty until Build("VeldadorTown") runs, so if the town loads
            // without it, every start-scene root moves, the start backdrop included.
            foreach (var root in SceneManager.GetSceneByName("VeldadorStart").GetRootGameObjects().Except(startRoots)) SceneManager.MoveGameObjectToScene(root, scene);
        };

        /// <summary>
        /// Any name other than the three in Names builds nothing. For the town, the start scene's
        /// roots are snapshotted before BuildTown so that its objects are told apart from the start
        /// scene's own.
        /// </summary>
        public static void Build(string scene)
        {
            if (scene == "VeldadorStart") BuildStart();
            else if (scene == "VeldadorTown") { startRoots = SceneManager.GetSceneByName("VeldadorStart").GetRootGameObjects(); BuildTown(); }
            else if (scene == "VeldadorCinderHollows") BuildCave();
        }

        /// <summary>
        /// SetParent with false keeps the local values, and localPosition is set after parenting,
        /// so position is relative to the parent, or world position when there is none.
        /// </summary>
        static GameObject Place(string name, Vector3 position, Transform parent = null)
        {
            var item = new GameObject(name);
            if (parent != null) item.transform.SetParent(parent, false);
            item.transform.localPosition = position;
            return item;
        }

        // An object the Keeper can click and bump into: a box collider standing on the ground.
        static GameObject Solid(string name, Vector3 position, Vector3 size, Transform parent = null)
        {
            // The box's bottom sits at the object's origin: a size of (1.6, .9, .8) gives a center
            // of y .45, so the box spans 0..0.9 above the ground.
            var item = Place(name, position, parent);
            var box = item.AddComponent<BoxCollider>();
            box.center = Vector3.up * size.y / 2;
            box.size = size;
            return item;
        }

        /// <summary>
        /// A terrain grows from its corner toward +x and +z, so placing it at (-half, 0, -half)
        /// centres it on the origin. For example, half 100 gives a 200 m square covering -100..100.
        /// </summary>
        static Terrain Ground(string name, float half)
        {
            // Nothing sets the heights, so the ground stays flat at y 0. The collider and the
            // terrain share this one TerrainData.
            var data = new TerrainData { heightmapResolution = 33, size = new Vector3(half * 2, 20, half * 2) };
            var ground = Place(name, new Vector3(-half, 0, -half));
            ground.AddComponent<TerrainCollider>().terrainData = data;
            var terrain = ground.AddComponent<Terrain>();
            terrain.terrainData = data;
            return terrain;
        }

        /// <summary>
        /// Each call loads the prefab and makes a new array. Tree instances use index 0, which is
        /// this one prototype.
        /// </summary>
        static TreePrototype[] Trees() => new[] { new TreePrototype { prefab = Resources.Load<GameObject>("World/tree") } };

        static void BuildStart()
        {
            // The camera is a child of the backdrop, 4.5 m out and 1.5 m up, and looks at a point
            // 1 m above the backdrop's origin.
            var backdrop = Place("StartBackdrop", Vector3.zero).AddComponent<StartBackdrop>();
            var view = Place("Start camera", new Vector3(0, 1.5f, 4.5f), backdrop.transform);
            view.transform.LookAt(backdrop.transform.position + Vector3.up);
            backdrop.view = view.AddComponent<Camera>();
            backdrop.keeperSpot = Place("Keeper spot", Vector3.zero, backdrop.transform).transform;
            Place("Moonlight", new Vector3(0, 10, 0)).AddComponent<Light>().type = LightType.Directional;
            // A 40 m square with the tree prototype set but no tree instances.
            Ground("Start terrain", 20).terrainData.treePrototypes = Trees();
            var animals = Place("Start wildlife", new Vector3(-6, 0, -4)).AddComponent<StartWildlifeZone>();
            animals.species = CombatZone.Species.deer;
            // Boundary corners at ±3 on x and z, a 6 m square.
            animals.boundary = new[] { new Vector3(-3, 0, -3), new Vector3(3, 0, -3), new Vector3(3, 0, 3), new Vector3(-3, 0, 3) };
            Sign("Welcome sign", new Vector3(1.5f, 0, -1), "WELCOME BACK");
        }

        static void BuildTown()
        {
            // Tree positions are normalised to 0..1 over this 200 m terrain as (p + 100) / 200.
            // For example, (-40, -60) becomes (0.3, 0.2).
            var trees = Ground("Town terrain", 100).terrainData;
            trees.treePrototypes = Trees();
            // A stand south of Ashfang's hollow (-40, 0, -30), the cover he runs for, and one tree by the meadow.
            trees.treeInstances = new[] { new Vector3(-40, 0, -60), new Vector3(-37, 0, -58), new Vector3(-43, 0, -58), new Vector3(20, 0, 30) }
                .Select(p => new TreeInstance { position = new Vector3((p.x + 100) / 200, 0, (p.z + 100) / 200), widthScale = 1 }).ToArray();
            Place("Sun", new Vector3(0, 50, 0)).AddComponent<Light>().type = LightType.Directional;
            var region = Place("Town region", Vector3.zero).AddComponent<UnityWildlifeRegion>();
            region.levelBand = UnityWildlifeRegion.LevelBand.Levels1To15;

            var body = Place("Keeper", Vector3.zero);
            // Layer 2 (Ignore Raycast): the game's own casts (camera, footing, lantern) leave the Keeper's body out.
            body.layer = 2;
            var controller = body.AddComponent<CharacterController>();
            // A center of .9 with a height of 1.8 puts the capsule's bottom at the body's origin,
            // so the Keeper's feet stand at y 0.
            controller.center = Vector3.up * .9f; controller.height = 1.8f; controller.radius = .3f;
            var player = body.AddComponent<DesktopPlayer>();
            player.visual = Place("Keeper visual", Vector3.zero, body.transform).transform;
            var lens = Place("Main Camera", new Vector3(0, 3, -8));
            // The MainCamera tag is what Camera.main looks for.
            lens.tag = "MainCamera";
            lens.AddComponent<Camera>();
            lens.AddComponent<AudioListener>();
            var rig = lens.AddComponent<DesktopCamera>();
            rig.target = body.transform;
            player.view = lens.transform;

            // AddComponent runs Awake and OnEnable at once, so these components see their
            // references only when they are assigned below. Anything they read in Awake or
            // OnEnable is still null; it is set by Start.
            var host = Place("GameFlow", Vector3.zero);
            var session = host.AddComponent<WorkshopSession>();
            session.player = body.transform;
            var mouse = host.AddComponent<WorkshopMouse>();
            var panel = host.AddComponent<WorkshopPanel>();
            // The mouse, panel and flow refer to one another in both directions, so all of them
            // are added first and wired afterward.
            panel.session = session; panel.mouse = mouse;
            mouse.player = player; mouse.follow = rig; mouse.panel = panel;
            var flow = host.AddComponent<GameFlow>();
            flow.session = session; flow.workshop = panel; flow.player = player; flow.cameraRig = rig;
            host.AddComponent<LaunchPanel>().flow = flow;
            host.AddComponent<KeeperHud>().flow = flow;
            host.AddComponent<DesktopSettings>();

            // The benches stand in a row at x 6, 3 m apart along z. The occult bench is the
            // fourth, with the same footprint but only a collider and no WorkshopTarget.
            Bench("restoration", new Vector3(6, 0, 0));
            Bench("mechanical", new Vector3(6, 0, 3));
            Bench("electrical", new Vector3(6, 0, 6));
            Solid(OccultBenchBinding.ObjectId, new Vector3(6, 0, 9), new Vector3(1.6f, .9f, .8f));
            var book = Solid("commission-book", new Vector3(-6, 0, 0), new Vector3(.6f, 1f, .4f));
            // The Block below gives the anchor a visible box the same size as its collider.
            book.AddComponent<WorkshopRequestAnchor>();
            Block("Book stand", book.transform, new Vector3(.6f, 1f, .4f));
            var cabinet = Solid("hall-library-jobs", new Vector3(-9, 0, 0), new Vector3(.8f, 1.6f, .5f));
            cabinet.AddComponent<WorkshopRequestAnchor>().completedRequests = true;
            Block("Cabinet body", cabinet.transform, new Vector3(.8f, 1.6f, .5f));
            // Four shelves 2 m apart along x, from -6 to -12, each naming the item it displays by
            // its sku.
            Solid("Hat shelf", new Vector3(-6, 0, 3), new Vector3(1f, 1.6f, .5f)).AddComponent<ApparelDisplay>().sku = "tall-top-hat";
            Solid("Harness shelf", new Vector3(-8, 0, 3), new Vector3(1f, 1.6f, .5f)).AddComponent<ApparelDisplay>().sku = "pet-harness";
            Solid("Cane rack", new Vector3(-10, 0, 3), new Vector3(1f, 1.6f, .5f)).AddComponent<ApparelDisplay>().sku = "warden-cane";
            Solid("Knife rack", new Vector3(-12, 0, 3), new Vector3(1f, 1.6f, .5f)).AddComponent<ApparelDisplay>().sku = "bleeding-knife";
            Bell("Town bell", new Vector3(0, 0, -12), "bell-town-square", "Town Square");
            Bell("Mill bell", new Vector3(-14, 0, -12), "bell-mill-lane", "Mill Lane");
            var grill = Solid("Grill", new Vector3(12, 0, -6), new Vector3(1f, 1f, .7f)).AddComponent<CookingGrill>();
            grill.SetIdentity("grill-00000000000000000000000000000001", "");
            // The effect model is the grill's visible box, so the effect is measured by its
            // rendered bounds.
            grill.SetEffectModel(Block("Grill body", grill.transform, new Vector3(1f, 1f, .7f)).transform);
            var planter = Solid("Planter", new Vector3(10, 0, -6), new Vector3(1.2f, .5f, .8f)).AddComponent<GardeningBox>();
            planter.SetIdentity("planter-00000000000000000000000000000001", "");
            Block("Planter box", planter.transform, new Vector3(1.2f, .5f, .8f));
            var stone = Solid("Resurrection stone", new Vector3(3, 0, -3), new Vector3(.8f, 1.4f, .4f)).AddComponent<ResurrectionStone>();
            // The lettering sits 1.6 m up, just above the stone's 1.4 m collider.
            stone.lettering = Place("Lettering", new Vector3(0, 1.6f, 0), stone.transform).AddComponent<TextMesh>();
            var gate = Place("Sealed gate", new Vector3(-14, 0, 14)).AddComponent<QuestProgressGate>();
            gate.sealedLeaves = Solid("Sealed leaves", Vector3.zero, new Vector3(2.2f, 2.5f, .3f), gate.transform);
            // The hinges sit at ±1.1, half of the leaves' 2.2 m width, so they mark the leaves'
            // outer edges.
            gate.leftHinge = Place("Left hinge", new Vector3(-1.1f, 0, 0), gate.sealedLeaves.transform).transform;
            gate.rightHinge = Place("Right hinge", new Vector3(1.1f, 0, 0), gate.sealedLeaves.transform).transform;
            var portal = Solid("Cave entrance", new Vector3(-20, 0, 20), new Vector3(2f, 2.5f, 1f)).AddComponent<TestDungeonPortal>();
            // As a trigger, the entrance reports the Keeper walking in instead of stopping him.
            portal.GetComponent<BoxCollider>().isTrigger = true;
            // The return point is 3 m in front of the entrance along its local -z.
            portal.returnPoint = Place("Cave return", new Vector3(0, 0, -3), portal.transform).transform;
            var zone = Place("Keeper's home grounds", new Vector3(20, 0, -20)).AddComponent<LocationZone>();
            // The zone has the same centre as Home below, (20, 0, -20), and a 12 × 12 extent.
            zone.placeName = "The Keeper's Home"; zone.size = new Vector2(12, 12); zone.playerRegion = region;
            Sign("Home sign", new Vector3(18, 0, -13), "THE KEEPER'S HOME");
            Home(new Vector3(20, 0, -20));
            Place("Slinkys House", new Vector3(14, 0, -24));
            Place("Moths House", new Vector3(26, 0, -24));
            Place("Pips Roost", new Vector3(26, 0, -14));
            Sign("Slinkys Sign", new Vector3(15.5f, 0, -26), "COMPANION HOUSE");
            Sign("Moths Sign", new Vector3(27.5f, 0, -26), "COMPANION HOUSE");
            Sign("Pips Sign", new Vector3(27.5f, 0, -16), "COMPANION ROOST");
            // The glow point is 3 m up a 3.2 m post, near its top.
            Place("warm-lamp-glow", new Vector3(0, 3, 0), Solid("Lamp post", new Vector3(16, 0, -13), new Vector3(.3f, 3.2f, .3f)).transform);
            var fountain = Place("town-fountain", new Vector3(0, 0, 12));
            Prop("fountain-water", fountain.transform, PrimitiveType.Cylinder);
            Prop("Fountain stone", fountain.transform, PrimitiveType.Cylinder).transform.localScale = new Vector3(1, 2, 1);
            // No parent, so the position set next is in world space.
            var water = Prop("flowing-town-water", null, PrimitiveType.Plane);
            // A pond 2.5 m deep over the ground, to swim in; water is not solid.
            water.transform.position = new Vector3(-30, 2.5f, 0);
            // Destroy takes effect at the end of the frame, so the collider still exists for the
            // rest of this one.
            Object.Destroy(water.GetComponent<Collider>());
            water.GetComponent<Renderer>().sharedMaterial = new Material(Resources.Load<Shader>("World/FlowingWater"));
            var clock = Place("town-hall-clock", new Vector3(-8, 6, 12));
            // The two pivots sit at different depths along the clock's z (.065 and .075), and each
            // hand turns with its own pivot.
            Place("Hour hand", Vector3.zero, Place("Hour pivot", new Vector3(0, 0, .065f), clock.transform).transform);
            Place("Minute hand", Vector3.zero, Place("Minute pivot", new Vector3(0, 0, .075f), clock.transform).transform);
            Place("Rotating_mill_sails", new Vector3(-30, 8, -30));
            // A second wildlife region, 24 m square, around the meadow at (30, 30), apart from the
            // town-wide one above.
            Place("Deer meadow", new Vector3(30, 0, 30)).AddComponent<UnityWildlifeRegion>().size = new Vector2(24, 24);
            Solid("Cliff", new Vector3(-30, 0, 20), new Vector3(8, 10, 2)).AddComponent<ClimbableCliff>();
        }

        static void Bell(string name, Vector3 position, string id, string stopName)
        {
            // Every bell has the same 1 × 2.5 × 1 collider. Its arrival point is 2 m in front
            // along local +z.
            var bell = Solid(name, position, new Vector3(1f, 2.5f, 1f)).AddComponent<BellRoadStop>();
            bell.stopId = id; bell.stopName = stopName;
            bell.arrival = Place("Bell arrival", new Vector3(0, 0, 2), bell.transform).transform;
        }

        static void Sign(string name, Vector3 position, string text)
        {
            var sign = Solid(name, position, new Vector3(1.2f, 1.8f, .1f)).AddComponent<Veldador.FullTown.EditableRoadSign>();
            // The sign's collider is .1 m deep, so its front face is at -.05. Placing the face at
            // -.06 puts the text just in front of it.
            var face = Place("Face", new Vector3(0, 1.5f, -.06f), sign.transform).AddComponent<TextMesh>();
            face.font = Font.CreateDynamicFontFromOSFont(new[] { "Georgia" }, 32);
            // A TextMesh draws its glyphs only with the font's own material.
            face.GetComponent<Renderer>().sharedMaterial = face.font.material;
            sign.signText = text;
            // One face and its 1.1 × .5 area, passed as parallel arrays of equal length.
            sign.Configure(new[] { face }, new[] { new Vector2(1.1f, .5f) });
        }

        // The Keeper's home: a wooden interior floor, the storage cabinet, the story site with the founder's keepsake, and the reward display.
        static void Home(Vector3 position)
        {
            var home = Place("player-home", position);
            var floor = Prop("Interior_floor", home.transform, PrimitiveType.Plane);
            // A Unity plane is 10 m square, so a scale of .8 gives an 8 × 8 m floor.
            floor.transform.localScale = new Vector3(.8f, 1, .8f);
            floor.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Wood" };
            // All of the home's points are local to player-home, so moving Home's position moves
            // the whole interior with it.
            Solid("Storage cabinet", new Vector3(0, 0, -2), new Vector3(1f, 1.8f, .5f), home.transform).AddComponent<HomeStorageCabinet>();
            var story = Place("Home story", Vector3.zero, home.transform).AddComponent<HomeStorySite>();
            story.entrance = Place("Entrance", new Vector3(0, 0, 5), home.transform).transform;
            story.room = Place("Room", new Vector3(0, 0, 0), home.transform).transform;
            story.window = Place("Window", new Vector3(3, 1.2f, 0), home.transform).transform;
            var pane = Prop("Window pane", story.window, PrimitiveType.Quad);
            pane.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "glass" };
            story.music = Place("Music", new Vector3(-3, 0, 2), home.transform).transform;
            story.notes = Place("Notes", new Vector3(-3, 0, -2), home.transform).transform;
            story.reveal = Place("Reveal", new Vector3(0, 0, 2), home.transform).transform;
            story.departure = Place("Departure", new Vector3(0, 0, 8), home.transform).transform;
            // The founder's keepsake, placed for the home story's last step, with the saved id a scene would give it.
            var keepsake = Solid("Founder's keepsake", new Vector3(2, 0, 4), new Vector3(.6f, .5f, .4f), home.transform).AddComponent<QuestInteractionObject>();
            // FromJsonOverwrite writes only the keys present, so objectId changes and the
            // keepsake's other fields keep their values.
            JsonUtility.FromJsonOverwrite("{\"objectId\": \"qobj-f6f8c59f13f04fe58f00a202cff67f6a\"}", keepsake);
            keepsake.displayName = "Founder's keepsake";
        }

        // A plain visible box standing on its parent's ground, for objects the code measures by their rendered bounds.
        static GameObject Block(string name, Transform parent, Vector3 size)
        {
            // CreatePrimitive gives the cube its own collider. Scaled to size, it matches the
            // Solid's box.
            var block = Prop(name, parent, PrimitiveType.Cube);
            // Raised by half its height, so its bottom sits on the parent's origin, like Solid's
            // collider. For example, a height of 1.6 puts the centre at .8.
            block.transform.localPosition = Vector3.up * size.y / 2;
            block.transform.localScale = size;
            return block;
        }

        static GameObject Prop(string name, Transform parent, PrimitiveType shape)
        {
            // The primitive starts at the origin of the active scene. Parenting with false then
            // places it at the parent's origin.
            var item = GameObject.CreatePrimitive(shape);
            item.name = name;
            if (parent != null) item.transform.SetParent(parent, false);
            return item;
        }

        static void Bench(string station, Vector3 position)
        {
            // The GameObject takes its title from the station key, while the WorkshopTarget keeps
            // the key itself.
            var bench = Solid(WorkbenchNames.Title(station), position, new Vector3(1.6f, .9f, .8f));
            var target = bench.AddComponent<WorkshopTarget>();
            target.station = station;
            // The approach point is 1.9 m out along local +z, beyond the bench's .4 m half-depth.
            target.approach = Place("Approach", new Vector3(0, 0, 1.9f), bench.transform).transform;
        }

        // The cave: its layout with the arrival and the way out, and the progress of its sections.
        static void BuildCave()
        {
            // An 80 m flat floor centred on the origin.
            Ground("Cave floor", 40);
            var layout = Place("Cinder Hollows", Vector3.zero).AddComponent<TestDungeonLayout>();
            layout.arrival = Place("Arrival", Vector3.zero, layout.transform).transform;
            var exit = Solid("Cave exit", new Vector3(0, 0, -6), new Vector3(2f, 2.5f, 1f), layout.transform);
            exit.GetComponent<BoxCollider>().isTrigger = true;
            // The exit flag makes this the way back; the town's portal is the same component
            // without it.
            exit.AddComponent<TestDungeonPortal>().exit = true;
            layout.exit = exit.transform;
            var progress = Place("Cinder Hollows progress", Vector3.zero, layout.transform).AddComponent<CinderHollowsProgress>();
            // With the layout and progress at the origin, the section is at z 20, its boss anchor
            // at z 24 and its gate at z 30.
            var section = Place("Section 1", new Vector3(0, 0, 20), progress.transform).AddComponent<CinderHollowsSection>();
            section.number = 1; section.sectionName = "The Ash Gallery"; section.bossName = "Cinder Warden";
            section.bossAnchor = Place("Boss", new Vector3(0, 0, 4), section.transform).transform;
            section.gateAnchor = Place("Gate", new Vector3(0, 0, 10), section.transform).transform;
        }
    }
}
