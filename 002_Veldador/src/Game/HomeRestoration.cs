/*
 * Offers the Keeper a restoration dialog while standing on the home's floor and sends restore or
 * offer commands one at a time. Start locates the active player-home object and its floor bounds.
 * Update builds the visuals once the player comes within 40 units, and closes the dialog on
 * leaving the floor, on a slot change or on cancel. OnGUI draws either a launch button or the
 * project list. Open fetches the catalog and Complete sends a command, both through the session
 * and both guarded by a shared loading flag. A static current instance lets other code ask whether
 * the dialog is open or the pointer is over its button.
 */
using System.Linq;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Game;

/// <summary>Shows the home restoration projects and restores one project at a time.</summary>
public sealed class HomeRestoration : MonoBehaviour
{
    /// <summary>
    /// Set by the most recently started instance and cleared only by that same instance when it is
    /// destroyed.
    /// </summary>
    private static HomeRestoration current;
    public static bool IsOpen => current != null && current.open;

    /// <summary>True only while the pointer is over the visible restoration button.</summary>
    public static bool PointerOverUi
    {
        get
        {
            if (current == null || !current.Inside || Mouse.current == null) return false;
            var pointer = Mouse.current.position.ReadValue();
            // Mouse coordinates start at the bottom left and GUI rects at the top left, so y is
            // flipped. button holds the rect from the last time the launch button was drawn.
            return current.button.Contains(new Vector2(pointer.x, Screen.height - pointer.y));
        }
    }
    private readonly DialogContentLayout layout = new();
    private GameFlow flow;
    /// <summary>
    /// Null in scenes with a reward display or without an active player-home, which keeps Inside
    /// false and the visuals unbuilt.
    /// </summary>
    private Transform house;
    /// <summary>
    /// Floor bounds in the house's local space; the size stays zero when TryFloor finds none.
    /// </summary>
    private Bounds floor;
    private HomeRestorationVisuals visuals;
    /// <summary>
    /// loading blocks further Open and Complete calls until the awaited request returns.
    /// </summary>
    private bool open, loading;
    /// <summary>
    /// owner is the town and slot the dialog was opened for.
    /// </summary>
    private string owner, message;
    private JObject catalog;
    private Vector2 scroll;
    private int room;
    private Rect button;

    private void Start()
    {
        current = this;
        flow = GetComponent<GameFlow>();
        if (HomeRewardDisplay.Exists(gameObject.scene)) return;
        // Searches inactive children too, but keeps only a house that is active when Start runs.
        house = gameObject.scene.GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<Transform>(true))
            .FirstOrDefault(t => t.name == "player-home" && t.gameObject.activeInHierarchy);
        if (house == null) return;
        HomeRestorationVisuals.TryFloor(house, out floor);
    }

    public bool Inside
    {
        get
        {
            // Requires visuals, so the player counts as outside until Update has built them.
            if (house == null || visuals == null || flow == null || !flow.Entered || !flow.session.Ready)
                return false;
            // Test in the house's local space so this remains correct when the house is scaled.
            var local = house.InverseTransformPoint(flow.player.transform.position);
            // Checks for 0.3 units inside each floor edge and within 1.5 units of the floor top.
            // For example, a floor spanning x from -5 to 5 accepts x between -4.7 and 4.7.
            return local.x > floor.min.x + .3f && local.x < floor.max.x - .3f
                && local.z > floor.min.z + .3f && local.z < floor.max.z - .3f
                && Mathf.Abs(local.y - floor.max.y) < 1.5f;
        }
    }

    private void Update()
    {
        if (visuals == null)
        {
            // Shared player-home assets may be present elsewhere far from the Keeper. Do
            // the bounded proximity test before building the restoration visuals.
            if (house == null || !flow.Entered
                || floor.size.x <= 0f
                || Vector3.Distance(flow.player.transform.position, house.position) > 40f) return;
            visuals = new HomeRestorationVisuals(house, floor);
        }
        var id = flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
        // Closing here also stops a pending Open from applying its catalog.
        if (!Inside || id != owner || ControllerInput.CancelPressed) open = false;
        // When offline, the visuals get a null state instead of the cached server state.
        visuals.Refresh(flow.Entered && flow.session.Online ? flow.session.State : null);
    }

    private async void Open()
    {
        if (KeeperTravelForm.RequireHuman()) return;
        if (loading || flow.session.IsWorking || flow.session.Blocked) return;
        owner = flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
        // Clearing the catalog hides the old projects while the request runs.
        open = true; loading = true; catalog = null; message = "Loading restoration projects…";
        var response = await flow.session.HomeProjects();
        loading = false;
        // A dialog closed during the request discards the response.
        if (!open) return;
        catalog = response;
        // A null response shows the session's status text, and because catalog stays null the
        // retry button appears.
        message = response == null ? flow.session.Status : "";
    }

    private async void Complete(JObject project)
    {
        // Also rejects the command once the player has stepped off the floor.
        if (loading || !Inside) return;
        loading = true;
        // A pending offer is accepted with home-offer; otherwise the project is restored with
        // home-restore.
        var response = await flow.session.Command(new JObject
        {
            ["command"] = (bool?)project["offerPending"] == true ? "home-offer" : "home-restore",
            ["projectId"] = project["id"]
        }, "workshop-command");
        loading = false;
        if (open && response != null)
        {
            // A response without homeCatalog leaves catalog null, which brings back the retry
            // button.
            catalog = response["homeCatalog"] as JObject;
            message = "Saved to your Keeper’s home.";
        }
        else if (open) message = flow.session.Status;
    }

    private void OnGUI()
    {
        using var lens = GraphicsPathDiagnostics.Gui("HomeRestoration", Event.current);
        // Nothing is drawn off the floor or while the workshop or settings are open.
        if (!Inside || flow.workshop.IsOpen || DesktopSettings.IsOpen) return;
        using var skin = DialogTheme.Use();
        if (!open)
        {
            if (KeeperHud.ModalOpen) return;
            button = new Rect(180, Screen.height - 140, 220, 38);
            if (GUI.Button(button, "Restore your home")) Open();
            return;
        }
        // Shrinks the dialog on screens smaller than 1250×720 and never enlarges it. For example,
        // 1000×720 gives 0.8, so the dialog is laid out on a 1250×900 virtual screen.
        var scale = Mathf.Min(1f, Screen.width / 1250f, Screen.height / 720f);
        var matrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
        var rect = GameplayDialog.Left(Screen.width / scale, Screen.height / scale, 700, 590);
        rect = layout.Fit(rect, null, false);
        var close = false;
        // The finally block restores the GUI matrix and the enabled flag, so an exception in the
        // layout does not leave later GUI scaled or disabled.
        try
        {
            close = GameplayDialog.Begin(rect, "Your home · Restoration", !loading, true);
            layout.Begin(ref scroll); GUILayout.Label("Restore the house one project at a time.", DialogTheme.Body);
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Body);
            if (flow.session.Blocked && GUILayout.Button("Reload server save")) flow.session.Reload();
            var projects = catalog?["projects"] as JArray;
            if (projects != null)
            {
                room = GUILayout.Toolbar(room, new[] { "Living area", "Sleeping area", "Study" }, DialogTheme.Tab);
                // The toolbar labels and these room ids must stay in the same order.
                var roomId = new[] { "sitting", "bedroom", "study" }[room];
                foreach (var p in projects.Where(p => (string)p["room"] == roomId).Select(p => (JObject)p))
                {
                    GUILayout.BeginVertical(DialogTheme.Card);
                    GUILayout.Label((string)p["name"], DialogTheme.Heading);
                    GUILayout.Label((string)p["detail"], DialogTheme.Body);
                    var restored = (bool?)p["owned"] == true;
                    var offered = (bool?)p["offerPending"] == true;
                    if (offered) GUILayout.Label((string)catalog?["offers"]?[(string)p["id"]]?["story"], DialogTheme.Body);
                    if (!restored && !offered)
                    {
                        // Builds a progress line such as "120 / 200 coins   ·   3 / 5 wood"; an
                        // item missing from the inventory shows as 0.
                        var parts = new System.Collections.Generic.List<string> {
                            $"{flow.session.State["coins"]} / {p["coins"]} coins" };
                        foreach (var need in ((p["needs"] as JObject) ?? new JObject()).Properties())
                            parts.Add($"{flow.session.State["inventory"]?[need.Name] ?? 0} / {need.Value} {need.Name}");
                        GUILayout.Label(string.Join("   ·   ", parts), DialogTheme.Body);
                    }
                    var blocked = (string)p["blocker"];
                    if (restored) GUILayout.Label("Restored", DialogTheme.Body);
                    else
                    {
                        if (!string.IsNullOrEmpty(blocked)) GUILayout.Label(blocked, DialogTheme.Small);
                        // Disabled during any request, while the session is busy or blocked, and
                        // whenever the server gives a blocker.
                        GUI.enabled = !loading && !flow.session.IsWorking && !flow.session.Blocked && string.IsNullOrEmpty(blocked);
                        if (GUILayout.Button(offered ? "Accept furniture offer" : "Restore", GUILayout.Height(32))) Complete(p);
                        GUI.enabled = true;
                    }
                    GUILayout.EndVertical();
                }
            }
            else if (!loading && GUILayout.Button("Try loading again")) Open();
        }
        finally
        {
            layout.End();
            GUILayout.EndArea();
            GUI.matrix = matrix; GUI.enabled = true;
        }
        if (close) open = false;
    }

    /// <summary>
    /// Disposes the visuals built in Update, and frees the static slot only if no newer instance
    /// has taken it.
    /// </summary>
    private void OnDestroy() { visuals?.Dispose(); if (current == this) current = null; }
}
