/*
 * Builds and budgets night lighting for the town, then warms window panes by time of day.
 * NightLightingPilot waits until either a preview camera is set or GameFlow reports Entered. On
 * that first frame it scans the scene (or only its own object in preview) once. It adopts authored
 * spot and point lights and spawns extra lights for glass fixtures, glow markers, wall lamps,
 * window spill and workshop doorways, all registered as NightLamp entries in one list. Every
 * quarter second it sorts that list by distance to the camera and marks up to 32 lamps within 65
 * units as visible, with at most 4 shadow casters. NightWindow swaps pane materials for copies and
 * blends their colour and emission by a night factor, and both components undo what they added in
 * OnDestroy.
 */
using System.Collections.Generic;
using System.Linq;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Adds and budgets authored fixture, doorway and window lights for the town at night.</summary>
    public sealed class NightLightingPilot : MonoBehaviour
    {
        /// <summary>
        /// When set, the pilot runs in preview mode: it scans only this GameObject, marks
        /// everything fixedNight, and puts spawned lights on layer 31. Not serialized, so it must
        /// be assigned from code.
        /// </summary>
        [System.NonSerialized] public Camera previewCamera;
        /// <summary>
        /// Set at the start of Build so the scene scan happens once per component.
        /// </summary>
        private bool built;
        /// <summary>
        /// GameObjects spawned by Add; LateUpdate toggles them as a group and OnDestroy destroys
        /// them.
        /// </summary>
        private readonly List<GameObject> additions = new List<GameObject>();
        /// <summary>
        /// Authored lights that received a new NightLamp here; OnDestroy removes only those
        /// NightLamps and leaves ones that already existed.
        /// </summary>
        private readonly List<Light> adoptedLights = new List<Light>();
        private readonly List<NightWindow> windows = new List<NightWindow>();
        private readonly List<NightFixtureEmission> fixtureEmissions = new List<NightFixtureEmission>();
        private readonly List<NightLamp> budget = new List<NightLamp>();
        /// <summary>
        /// Per-lamp cache of position and squared camera distance from the last budget pass; a
        /// mismatch triggers a resort.
        /// </summary>
        private readonly Dictionary<NightLamp,(Vector3 position,float squaredDistance)> budgetPositions =
            new Dictionary<NightLamp,(Vector3,float)>();
        private float nextBudget;
        private Vector3 budgetCamera;
        private bool hasBudgetCamera;

        private void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope profileScope = new GraphicsPathDiagnostics.Scope("LateUpdate/NightLightingPilot"))
            {
                GameFlow flow = GetComponent<GameFlow>();
                // Outside preview, before the game is entered or when no GameFlow exists, spawned
                // lights are deactivated every frame and Build is deferred.
                if (previewCamera == null && (flow == null || !flow.Entered))
                {
                    foreach (GameObject addition in additions) if (addition != null) addition.SetActive(false);
                    return;
                }
                if (!built) Build();
                foreach (GameObject addition in additions)
                    if (addition != null && !addition.activeSelf) addition.SetActive(true);
                // Unscaled time keeps the quarter-second budget running even when timeScale is
                // zero.
                if (Time.unscaledTime < nextBudget) return;
                nextBudget = Time.unscaledTime + 0.25f;
                // flow is non-null here, because a null previewCamera only passes the check above
                // when flow exists and has Entered.
                Transform rig = previewCamera != null ? previewCamera.transform : flow.cameraRig.transform;
                UpdateBudget(rig.position);
            }
        }

        private void UpdateBudget(Vector3 cameraPosition)
        {
            // Destroyed lamps compare equal to null in Unity; removing them also clears the cache
            // so no stale keys remain.
            bool membersChanged = budget.RemoveAll(lamp => lamp == null) > 0;
            if (membersChanged) budgetPositions.Clear();
            bool cameraChanged = !hasBudgetCamera || !budgetCamera.Equals(cameraPosition);
            foreach (NightLamp lamp in budget)
            {
                Vector3 position = lamp.transform.position;
                // An entry is refreshed when it is new, the camera moved, or the lamp moved. For
                // example, with the camera at the origin and a lamp at (3,0,4), the stored squared
                // distance is 25.
                if (!budgetPositions.TryGetValue(lamp, out var tracked)
                    | cameraChanged
                    | !tracked.position.Equals(position))
                {
                    budgetPositions[lamp] = (position, (position - cameraPosition).sqrMagnitude);
                    membersChanged = true;
                }
            }
            budgetCamera = cameraPosition;
            hasBudgetCamera = true;
            // Sorting happens only when something changed, and orders lamps nearest first so the
            // caps below favour the closest ones.
            if (membersChanged)
                using (GraphicsPathDiagnostics.Scope profileScope = new GraphicsPathDiagnostics.Scope("Update/Lighting budget sorting (nested)"))
                    budget.Sort((a, b) => budgetPositions[a].squaredDistance
                        .CompareTo(budgetPositions[b].squaredDistance));

            int highCount = 0, shadowCount = 0;
            foreach (NightLamp lamp in budget)
            {
                // Compared squared, so the 65-unit radius becomes 4225.
                bool near = budgetPositions[lamp].squaredDistance < 65f * 65f;
                // Inactive or dim lamps (Illumination at most 0.005) never take one of the 32
                // slots.
                bool visible = near && lamp.gameObject.activeInHierarchy && lamp.Illumination > 0.005f &&
                    highCount < 32;
                lamp.budgetVisible = visible;
                if (visible) highCount++;
                // Because && short-circuits, shadowCount only advances for visible shadow-casting
                // lamps, so the four nearest of them get shadows.
                lamp.budgetShadows = visible && lamp.castShadows && shadowCount++ < 4;
            }
        }

        private void Build()
        {
            built = true;
            // Inactive children are included, so lights under currently hidden objects are adopted
            // too.
            GameObject[] roots = previewCamera != null ? new[] { gameObject } : gameObject.scene.GetRootGameObjects();
            Transform[] transforms = roots.SelectMany(r =>
                r.GetComponentsInChildren<Transform>(true)).ToArray();
            foreach (Light light in roots.SelectMany(r => r.GetComponentsInChildren<Light>(true)))
            {
                // Skipped are lights that are not spot or point, lights under
                // KeeperPreviewLighting, and lights a KeeperLantern owns. Outside preview, lights
                // on layer 30 or above are also skipped, as are lights whose culling mask misses
                // every layer from 0 to 29, since (1<<30)-1 sets bits 0 through 29.
                if ((light.type != LightType.Spot && light.type != LightType.Point) ||
                    (previewCamera == null && (light.gameObject.layer >= 30 || (light.cullingMask & ((1 << 30) - 1)) == 0)) ||
                    light.GetComponentInParent<KeeperPreviewLighting>() != null ||
                    (light.GetComponentInParent<KeeperLantern>()?.OwnsLight(light) ?? false)) continue;
                NightLamp lamp = light.GetComponent<NightLamp>();
                // A new NightLamp copies the light's intensity, colour, range, enabled state and
                // shadow setting.
                if (lamp == null)
                {
                    lamp = light.gameObject.AddComponent<NightLamp>(); lamp.nightIntensity = light.intensity;
                    lamp.warmth = light.color; lamp.lightRange = light.range; lamp.switchedOn = light.enabled;
                    lamp.castShadows = light.shadows != LightShadows.None; adoptedLights.Add(light);
                }
                lamp.fixedNight = previewCamera != null;
                budget.Add(lamp);
            }
            foreach (MeshRenderer fixture in roots.SelectMany(r => r.GetComponentsInChildren<MeshRenderer>(true)))
            {
                // Fixtures without a glass centre, or that already contain a light, are left
                // alone.
                if (!NightFixtureAnchor.TryCenter(fixture, out Vector3 center) ||
                    fixture.GetComponentInChildren<Light>(true) != null) continue;
                NightLamp lamp = Add(fixture.transform, Vector3.zero, "Warm glass fixture light", 5f, 12f);
                // The world position is set after parenting, placing the light 0.18 below the
                // glass centre.
                lamp.transform.position = center + Vector3.down * 0.18f;
                Vector3 parentScale = fixture.transform.lossyScale;
                // Inverts the parent's world scale so the child ends at unit scale; a parent
                // scaled (2,-0.5,1) gives (0.5,2,1), with signs dropped by Abs.
                lamp.transform.localScale = new Vector3(1f / Mathf.Abs(parentScale.x), 1f / Mathf.Abs(parentScale.y),
                    1f / Mathf.Abs(parentScale.z));
                // Twin street lamps get a light but no glow.
                if (!NightFixtureAnchor.IsTwinStreetLamp(fixture)) AddGlow(lamp, 0.8f);
            }
            List<Vector3> markers = new List<Vector3>();
            foreach (Transform marker in transforms.Where(t => t.name.StartsWith("warm-lamp-glow")))
            {
                // Markers are skipped when their parent has glass already handled above, or
                // already holds a light. That includes lights spawned by the fixture pass, since
                // those were parented earlier.
                if (marker.parent != null && marker.parent.GetComponentsInChildren<MeshRenderer>(true)
                        .Any(NightFixtureAnchor.HasGlass)) continue;
                // Markers within 1.5 units of an accepted one count as duplicates.
                if (markers.Any(p => Vector3.Distance(p, marker.position) < 1.5f)) continue;
                if (marker.parent != null && marker.parent.GetComponentInChildren<Light>(true) != null) continue;
                markers.Add(marker.position);
                NightLamp lamp = Add(marker, Vector3.zero, "Warm fixture light", 5f, 12f);
                lamp.transform.position += Vector3.down * 0.18f;
                AddGlow(lamp, 0.8f);
            }
            // Wall sconces do not carry the lamp-glow naming; their light sits at
            // the centre of the model's bounds rather than at its pivot.
            foreach (Transform lamp in transforms.Where(t => t.name.StartsWith("Model") && t.name.Contains("wall-lamp-")))
            {
                if (lamp.GetComponentInChildren<Light>(true) != null) continue;
                Renderer[] parts = lamp.GetComponentsInChildren<Renderer>(true);
                if (parts.Length == 0) continue;
                // The light goes at the centre of the union of all the model's renderer bounds.
                Bounds bounds = parts[0].bounds;
                foreach (Renderer part in parts.Skip(1)) bounds.Encapsulate(part.bounds);
                NightLamp source = Add(lamp, Vector3.zero, "Warm wall lantern", 3.5f, 8f);
                source.transform.position = bounds.center;
                AddGlow(source, 0.55f);
            }
            // One array serves both the fixture-emission and window passes.
            Renderer[] allRenderers = roots.SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).ToArray();
            foreach (Renderer renderer in allRenderers)
            {
                // Outside preview, renderers on layer 29 or above are ignored.
                if (previewCamera == null && renderer.gameObject.layer >= 29) continue;
                if (!NightFixtureEmission.HasPanes(renderer) ||
                    renderer.GetComponent<NightFixtureEmission>() != null) continue;
                NightFixtureEmission emissive = renderer.gameObject.AddComponent<NightFixtureEmission>();
                emissive.fixedNight = previewCamera != null;
                Vector3 glassCenter = renderer.bounds.center;
                if (renderer is MeshRenderer meshFixture && NightFixtureAnchor.TryCenter(meshFixture, out Vector3 center))
                    glassCenter = center;
                // The nearest lamp within 3 units (9 squared) becomes the source. With lamps at 2
                // and 1.5 units, the second wins (2.25 < 4). Window spill lamps are not yet in the
                // list, and with no lamp in range the source stays unset.
                float bestDistance = 3f * 3f;
                foreach (NightLamp lamp in budget)
                {
                    float distance = (lamp.transform.position - glassCenter).sqrMagnitude;
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    emissive.source = lamp;
                }
                fixtureEmissions.Add(emissive);
            }
            foreach (Renderer renderer in allRenderers)
            {
                if (previewCamera == null && renderer.gameObject.layer >= 29) continue;
                if (!NightWindow.HasPanes(renderer) || renderer.GetComponent<NightWindow>() != null) continue;
                NightWindow window = renderer.gameObject.AddComponent<NightWindow>(); window.fixedNight = previewCamera != null;
                windows.Add(window);
                // Each window surface gets a dim spill light at its bounds centre, with no glow.
                NightLamp spill = Add(renderer.transform, Vector3.zero, "Warm window spill", 1.8f, 6f);
                spill.transform.position = renderer.bounds.center;
            }
            foreach (WorkshopRoom room in roots.SelectMany(r => r.GetComponentsInChildren<WorkshopRoom>(true)))
            {
                if (room.entry == null || room.outside == null) continue;
                // Horizontal direction from entry toward outside; rooms where the two coincide
                // horizontally are skipped.
                Vector3 inward = Vector3.ProjectOnPlane(room.outside.position - room.entry.position, Vector3.up).normalized;
                if (inward.sqrMagnitude < .01f) continue;
                NightLamp lamp = Add(room.entry, Vector3.up * 2.2f, "Warm doorway light", 3f, 7f);
                Light source = lamp.GetComponent<Light>(); source.type = LightType.Spot; source.spotAngle = 105f;
                // Adding 0.65 down to the unit horizontal vector tilts the spot roughly 33 degrees
                // below the horizon.
                lamp.transform.rotation = Quaternion.LookRotation(inward + Vector3.down * .65f);
                // Marked as a shadow caster so it competes for the four shadow slots.
                lamp.castShadows = true;
            }
            // The fixture count covers only glow markers, not glass fixtures or wall lamps.
            Debug.Log("Town night lighting: " + markers.Count + " fixtures, " + windows.Count +
                " window surfaces, " + adoptedLights.Count + " authored lights; 32 nearby lights / 4 shadow lights maximum.");
        }

        private void AddGlow(NightLamp source, float size)
        {
            NightLightGlow glow = source.gameObject.AddComponent<NightLightGlow>();
            glow.size = size; glow.previewCamera = previewCamera;
        }

        /// <summary>
        /// Creates a child light, initially disabled, and registers it in both additions and the
        /// budget.
        /// </summary>
        private NightLamp Add(Transform parent, Vector3 local, string label, float intensity, float range)
        {
            GameObject child = new GameObject(label); child.transform.SetParent(parent, false); child.transform.localPosition = local;
            Light source = child.AddComponent<Light>(); source.type = LightType.Point; source.enabled = false;
            // In preview, int.MinValue sets only bit 31, matching the child's layer 31; otherwise
            // the mask covers layers 0 to 29.
            source.cullingMask = previewCamera != null ? int.MinValue : (1 << 30) - 1;
            if (previewCamera != null) child.layer = 31;
            NightLamp lamp = child.AddComponent<NightLamp>(); lamp.nightIntensity = intensity; lamp.lightRange = range;
            lamp.fixedNight = previewCamera != null;
            additions.Add(child); budget.Add(lamp); return lamp;
        }

        private void OnDestroy()
        {
            // Spawned objects go first; added window and emission components are destroyed next,
            // and adopted lights keep their Light but lose the added NightLamp.
            foreach (GameObject child in additions) if (child != null) Destroy(child);
            foreach (NightWindow window in windows) if (window != null) Destroy(window);
            foreach (NightFixtureEmission emission in fixtureEmissions) if (emission != null) Destroy(emission);
            foreach (Light light in adoptedLights) if (light != null) Destroy(light.GetComponent<NightLamp>());
        }
    }

    /// <summary>Warms window panes at night using a copy of the window glow material.</summary>
    [RequireComponent(typeof(Renderer))]
    public sealed class NightWindow : MonoBehaviour
    {
        /// <summary>
        /// Forces a full night factor of 1 regardless of the clock.
        /// </summary>
        [System.NonSerialized] public bool fixedNight;
        private Renderer surface;
        private Material[] originals, copies;
        private Color[] dayColors;
        private string[] colorProperties, emissionProperties;
        /// <summary>
        /// NaN never equals a number, so the first LateUpdate always applies colours.
        /// </summary>
        private float appliedNight = float.NaN;

        private static string ColorProperty(Material material)
        {
            // Returns the first colour property present, or null if none.
            foreach (string property in new[] { "_BaseColor", "baseColorFactor", "_Color" })
                if (material.HasProperty(property)) return property;
            return null;
        }

        /// <summary>
        /// A material counts as a pane when its name, with " (Instance)" removed, is InteriorSolid3
        /// or glass (any case). On the renderer named workshop-blue-window, every material counts.
        /// </summary>
        public static bool IsPane(Renderer renderer, Material material) =>
            material != null && (material.name.Replace(" (Instance)", "") is "InteriorSolid3" or "glass" ||
                string.Equals(material.name.Replace(" (Instance)", ""), "glass",
                    System.StringComparison.OrdinalIgnoreCase) ||
                renderer.name == "workshop-blue-window");

        public static bool HasPanes(Renderer renderer)
        {
            foreach (Material material in renderer.sharedMaterials)
                if (IsPane(renderer, material)) return true;
            return false;
        }

        private void Start()
        {
            // Clone copies only the array, so untouched slots still reference the originals; later
            // code relies on copies[index] != originals[index] to find replaced panes.
            surface = GetComponent<Renderer>(); originals = surface.sharedMaterials; copies = (Material[])originals.Clone();
            dayColors = new Color[copies.Length]; colorProperties = new string[copies.Length];
            emissionProperties = new string[copies.Length];
            for (int index = 0; index < copies.Length; index++)
            {
                if (!IsPane(surface, copies[index])) continue;
                // If the glow resource cannot be loaded, the pane's own material is duplicated
                // instead.
                copies[index] = new Material(Resources.Load<Material>("Sky/WindowGlow") ?? copies[index]);
                string original = ColorProperty(originals[index]);
                // The day colour is read from the original material, defaulting to white.
                dayColors[index] = original != null ? originals[index].GetColor(original) : Color.white;
                colorProperties[index] = ColorProperty(copies[index]);
                emissionProperties[index] = copies[index].HasProperty("emissiveFactor") ? "emissiveFactor"
                    : copies[index].HasProperty("_EmissionColor") ? "_EmissionColor" : null;
                // Standard-shader emission only renders with this keyword enabled.
                if (emissionProperties[index] == "_EmissionColor") copies[index].EnableKeyword("_EMISSION");
            }
            surface.sharedMaterials = copies;
        }

        private void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope profileScope = new GraphicsPathDiagnostics.Scope("LateUpdate/NightWindow"))
            {
                if (copies == null || dayColors == null) return;
                // Night is 1 when fixed, one minus current daylight once the game is entered, and
                // 0 before that.
                float night = fixedNight ? 1f :
                    GameFlow.Current != null && GameFlow.Current.Entered ? 1f - TownClock.DaylightAt(TownClock.Now) : 0f;
                // Material writes happen only when the night factor changes.
                if (appliedNight == night) return;
                appliedNight = night;
                for (int index = 0; index < copies.Length; index++)
                    if (copies[index] != originals[index])
                    {
                        if (colorProperties[index] != null)
                            copies[index].SetColor(colorProperties[index],
                                Color.Lerp(dayColors[index], new Color(.65f, .31f, .09f), night));
                        if (emissionProperties[index] != null)
                            copies[index].SetColor(emissionProperties[index], new Color(1f, .48f, .13f) * night * .8f);
                    }
            }
        }

        private void OnDestroy()
        {
            if (copies == null) return;
            // Originals are restored before the copies are destroyed, so the renderer never keeps
            // destroyed materials.
            if (surface != null) surface.sharedMaterials = originals;
            for (int index = 0; index < copies.Length; index++) if (copies[index] != originals[index]) Destroy(copies[index]);
        }
    }
}
