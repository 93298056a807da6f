/*
 * Draws one equipped slot as a card: the slot title, a portrait button with a quality-styled
 * frame, a quality and level line, and a centred row of socket buttons. All positions are relative
 * to rect through a GUI group. Clicks come back through the return value, which the caller
 * compares with selected on later frames to highlight the chosen socket.
 */
using Veldador.Game;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    /// <summary>One compact equipped-item card with its socket cells.</summary>
    internal sealed class OccultArmorCard
    {
        private readonly MooncraftDescriptions data;
        internal OccultArmorCard(MooncraftDescriptions definitions){data=definitions;}

        /// <returns>0 when the item is clicked, the socket's index when a socket is clicked; -1 is no action.</returns>
        internal int Draw(Rect rect,ArmorPresentation.Item item,string slot,JObject state,int selected)
        {
            int result=-1;
            using(new GUI.GroupScope(rect)){
                float midpoint=rect.width/2f;
                bool female=EquipmentLabels.Female(state);
                MooncraftTheme.Center(new Rect(0,0,rect.width,24),EquipmentLabels.Slot(slot,female),17);
                var portrait=new Rect(midpoint-62,28,124,124);
                // The level shows as 1 when the item data has none.
                string title=item==null?"Not equipped":item.Name+" · Level "+(item.Data["level"]??1);
                // The frame is drawn as selected whenever any part of this card is selected.
                GUI.Box(portrait,GUIContent.none,ArmorQualityStyle.Card(DialogTheme.Card,item?.Data,selected>=0));
                var icon=EquipmentPortraitIcons.Get(item?.Data,slot,female,state);
                if(icon!=null)GUI.DrawTexture(new Rect(portrait.x+3,portrait.y+3,118,118),icon,ScaleMode.ScaleToFit,true,0,Color.white,0,5);
                // Clicks on an empty slot are ignored, so they return -1.
                if(WorkshopControllerGui.Button(portrait,new GUIContent("",title),GUIStyle.none)&&item!=null)result=0;

                var quality=new Rect(0,157,rect.width,22);
                MooncraftTheme.Center(quality,item==null?"Not equipped":
                    (WeaponPresentation.Quality(item.Data)??"Standard")+" · Lv "+(item.Data["level"]??1),14,
                    ArmorQualityStyle.Text(item?.Data));
                // An empty slot shows no sockets at all.
                if(item==null)return result;
                var labels=WorkshopSockets.Labels(slot,state);
                // The row is 56-pixel cells with 8-pixel gaps: three sockets span 184 pixels, so
                // the first starts 92 left of centre and each cell steps 64.
                float left=midpoint-(labels.Length*56+(labels.Length-1)*8)/2f;
                for(int i=0;i<labels.Length;i++){
                    var socket=WorkshopSockets.Socket(item.Data,i);
                    var moonshard=(string)socket?["moonshard"];
                    // A socket without a rank counts as rank 1.
                    int rank=(int?)socket?["rank"]??1;
                    var cell=new Rect(left+i*64,185,56,56);
                    bool filled=!string.IsNullOrEmpty(moonshard);
                    // A null socket means the slot is not fitted yet, which differs from a fitted
                    // socket with no moonshard.
                    var label=labels[i]+" · "+(filled?data.Name(moonshard)+" · Rank "+rank:socket==null?"Not fitted":"Empty socket");
                    if(WorkshopControllerGui.Button(cell,new GUIContent("",label),
                        MooncraftTheme.Surface(DialogTheme.Base,selected==i?DialogTheme.Gold:DialogTheme.Border)))
                        result=i;
                    // Filled cells show the moonshard icon with a rank badge in the bottom-right
                    // corner and register a hover tooltip for the cell.
                    if(filled){MooncraftTheme.Image(new Rect(cell.x+4,cell.y+3,48,48),"socket-"+moonshard);var badge=new Rect(cell.xMax-23,cell.yMax-24,21,22);
                        MooncraftTheme.Fill(badge,DialogTheme.Base);
                        MooncraftTheme.Center(badge,rank.ToString(),17,DialogTheme.Text,true);
                        ShardTooltip.Mark(cell,data,moonshard,rank,WeaponPresentation.IsWeapon(item.Data),GuardPresentation.IsOffhand(item.Data));}
                    else{MooncraftTheme.Center(new Rect(cell.x,cell.y+4,56,42),socket==null?"+":"◇",34);
                        MooncraftTheme.Center(new Rect(cell.x-3,cell.yMax+3,62,20),socket==null?"Fit first":"Empty",12);}
                }
            }
            return result;
        }
    }
}
