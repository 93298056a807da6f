/*
 * Lets the player open personal storage by clicking the cabinet while within 3 units and signed in
 * online. Click records an identity made of the account, town and slot and requests the listing.
 * Update and OnGUI close the dialog when the player moves away, the identity changes or the
 * session goes offline. Send numbers each command, so a reply that arrives after a newer request
 * or a close is dropped. Reload refreshes the session and then asks for the list again.
 */
using System;
using UnityEngine;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;

namespace Veldador.Game {
public sealed class HomeStorageCabinet:MonoBehaviour {
    public const string CabinetId="keeper-home-storage";
    GameFlow Flow=>GameFlow.Current;
    static HomeStorageCabinet current;
    /// <summary>
    /// The static field tracks the cabinet opened last; a cabinet clears it only when it is the one
    /// closing.
    /// </summary>
    public static bool IsOpen=>current!=null && current.open;
    readonly HomeStorageDialog dialog=new HomeStorageDialog();
    bool open,loading;
    string owner,message;
    JObject view;
    int request;
    string Identity=>Flow==null?"":(string)Flow.session.Account?["id"]+":"+Flow.session.SelectedTownId+":"+Flow.session.SelectedSlot;
    bool Nearby=>Flow!=null && Flow.Entered && Flow.session.Ready && Vector3.Distance(Flow.player.transform.position,transform.position)<=3f;
    internal bool CursorAvailable=>Nearby && Flow.session.Online;
    public void Click() {
        if(KeeperTravelForm.RequireHuman() || Flow==null || !Flow.Entered || KeeperHud.ModalOpen || Flow.workshop.IsOpen || DesktopSettings.IsOpen || WildlifeCombat.KeeperDown) return;
        if(!Nearby || !Flow.session.Online) {
            var mouse=Flow.GetComponent<Veldador.Workshop.WorkshopMouse>();
            if(mouse!=null) mouse.message=!Nearby?"Move closer to the storage cabinet, then click it.":"Sign in with a saved Keeper to use personal storage.";
            return;
        }
        current=this;owner=Identity;open=true;view=null;dialog.Reset();Send("storage-list",null);
    }
    void Update() {
        if(!open) return;
        if(!Nearby || Identity!=owner || !Flow.session.Online || WildlifeCombat.KeeperDown || ControllerInput.CancelPressed) {Close();return;}
        dialog.PollController();
    }
    async void Send(string command,JArray items) {
        if(loading || !Nearby || Identity!=owner || Flow.session.Blocked) return;
        loading=true;message=command=="storage-list"?"Loading your cabinet…":"Saving transfer…";
        int ticket=++request;var session=Flow.session;
        JObject result=await session.Command(new JObject{["command"]=command,["cabinetId"]=CabinetId,["items"]=items},"workshop-command");
        // A newer Send or a Close raises request, so the reply to an older call is ignored;
        // this==null catches a cabinet that was destroyed while waiting.
        if(this==null || ticket!=request) return;
        loading=false;
        if(!open || Identity!=owner) return;
        // A reply with no homeStorageView keeps the previous view on screen.
        view=result?["homeStorageView"] as JObject ?? view;
        // A null result shows the session's status text instead of the success message.
        message=result==null?session.Status:command=="storage-list"?"":"Selected items transferred.";
        if(result!=null && command!="storage-list") dialog.ClearSelection();
    }
    void OnGUI() {
        using GraphicsPathDiagnostics.Scope guiDiagnostic=GraphicsPathDiagnostics.Gui("HomeStorageCabinet",Event.current);
        if(!open || !Nearby || Identity!=owner) return;
        // Input is disabled while a command, session work or a block is in progress; Draw
        // returning true closes the dialog.
        if(dialog.Draw(view,message,loading || Flow.session.IsWorking || Flow.session.Blocked,Send,Flow.session.Blocked,Reload,EquipmentLabels.Female(Flow.session.State))) Close();
    }
    async void Reload() {if(loading) return;loading=true;await Flow.session.Reload();loading=false;if(open && Identity==owner && !Flow.session.Blocked) Send("storage-list",null);}
    /// <summary>
    /// Raising request here makes any reply still in flight be discarded.
    /// </summary>
    void Close(){open=false;loading=false;request++;if(current==this)current=null;}
    void OnDisable()=>Close();
}
}
