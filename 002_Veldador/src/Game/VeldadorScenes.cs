using UnityEngine;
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
        public static readonly string[] Names = { "VeldadorStart", "VeldadorTown", "VeldadorCinderHollows" };

        public static void Build(string scene)
        {
            if (scene == "VeldadorStart") BuildStart();
            else if (scene == "VeldadorTown") BuildTown();
            else if (scene == "VeldadorCinderHollows") BuildCave();
        }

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
            var item = Place(name, position, parent);
            var box = item.AddComponent<BoxCollider>();
            box.center = Vector3.up * size.y / 2;
            box.size = size;
            return item;
        }

        static Terrain Ground(string name, float half)
        {
            var data = new TerrainData { heightmapResolution = 33, size = new Vector3(half * 2, 20, half * 2) };
            var ground = Place(name, new Vector3(-half, 0, -half));
            ground.AddComponent<TerrainCollider>().terrainData = data;
            var terrain = ground.AddComponent<Terrain>();
            terrain.terrainData = data;
            return terrain;
        }

        static void BuildStart()
        {
            var backdrop = Place("StartBackdrop", Vector3.zero).AddComponent<StartBackdrop>();
            var view = Place("Start camera", new Vector3(0, 1.5f, 4.5f), backdrop.transform);
            view.transform.LookAt(backdrop.transform.position + Vector3.up);
            backdrop.view = view.AddComponent<Camera>();
            backdrop.keeperSpot = Place("Keeper spot", Vector3.zero, backdrop.transform).transform;
            Place("Moonlight", new Vector3(0, 10, 0)).AddComponent<Light>().type = LightType.Directional;
            Ground("Start terrain", 20);
            var animals = Place("Start wildlife", new Vector3(-6, 0, -4)).AddComponent<StartWildlifeZone>();
            animals.species = CombatZone.Species.deer;
            animals.boundary = new[] { new Vector3(-3, 0, -3), new Vector3(3, 0, -3), new Vector3(3, 0, 3), new Vector3(-3, 0, 3) };
        }

        static void BuildTown()
        {
            Ground("Town terrain", 100);
            Place("Sun", new Vector3(0, 50, 0)).AddComponent<Light>().type = LightType.Directional;
            var region = Place("Town region", Vector3.zero).AddComponent<UnityWildlifeRegion>();
            region.levelBand = UnityWildlifeRegion.LevelBand.Levels1To15;

            var body = Place("Keeper", Vector3.zero);
            var controller = body.AddComponent<CharacterController>();
            controller.center = Vector3.up * .9f; controller.height = 1.8f; controller.radius = .3f;
            var player = body.AddComponent<DesktopPlayer>();
            player.visual = Place("Keeper visual", Vector3.zero, body.transform).transform;
            var lens = Place("Main Camera", new Vector3(0, 3, -8));
            lens.tag = "MainCamera";
            lens.AddComponent<Camera>();
            lens.AddComponent<AudioListener>();
            var rig = lens.AddComponent<DesktopCamera>();
            rig.target = body.transform;
            player.view = lens.transform;

            var host = Place("GameFlow", Vector3.zero);
            var session = host.AddComponent<WorkshopSession>();
            session.player = body.transform;
            var mouse = host.AddComponent<WorkshopMouse>();
            var panel = host.AddComponent<WorkshopPanel>();
            panel.session = session; panel.mouse = mouse;
            mouse.player = player; mouse.follow = rig; mouse.panel = panel;
            var flow = host.AddComponent<GameFlow>();
            flow.session = session; flow.workshop = panel; flow.player = player; flow.cameraRig = rig;
            host.AddComponent<LaunchPanel>().flow = flow;
            host.AddComponent<KeeperHud>().flow = flow;
            host.AddComponent<DesktopSettings>();

            Bench("restoration", new Vector3(6, 0, 0));
            Bench("mechanical", new Vector3(6, 0, 3));
            Bench("electrical", new Vector3(6, 0, 6));
            Solid(OccultBenchBinding.ObjectId, new Vector3(6, 0, 9), new Vector3(1.6f, .9f, .8f));
        }

        static void Bench(string station, Vector3 position)
        {
            var bench = Solid(WorkbenchNames.Title(station), position, new Vector3(1.6f, .9f, .8f));
            var target = bench.AddComponent<WorkshopTarget>();
            target.station = station;
            target.approach = Place("Approach", new Vector3(0, 0, 1.9f), bench.transform).transform;
        }

        static void BuildCave()
        {
        }
    }
}
