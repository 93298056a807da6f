using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Veldador.UI;
using Veldador.Game;
using UnityEngine;
namespace Veldador.Workshop{public sealed class WorkshopSockets{readonly WorkshopPanel panel;readonly RestorationSocketCards cards=new RestorationSocketCards();public WorkshopSockets(WorkshopPanel owner){panel=owner;}public void Draw(){cards.Draw(panel.session.State,panel.Identity("sockets"),panel.Command);}internal static int Stock(JObject state,string effect,int rank=1){return(int?)state["mooncraft"]?["shards"]?[effect+(rank>1?"@"+rank:"")]??0;}internal static JObject Socket(JToken item,int index){var list=item["sockets"]as JArray;if(list!=null)return index<list.Count?list[index] as JObject:null;return index==0&&(bool?)item["socket"]==true?new JObject{["moonshard"]=item["moonshard"]?.DeepClone()}:null;}internal static string[] Labels(string slot,JObject state=null){return EquipmentLabels.Sockets(slot,EquipmentLabels.Female(state));}internal static List<JToken> Armor(JObject state){var items=state["armorItems"]as JObject;var output=items==null?null:items.Properties().Select(p=>p.Value).ToList();if(output==null)output=new List<JToken>();var leatherVest=(int?)state["inventory"]?["leatherVest"]??0;if(leatherVest>0)output.Add(new JObject{["id"]="leatherVest",["name"]="Black formal hat",["slot"]="arms"});return output;}}}
