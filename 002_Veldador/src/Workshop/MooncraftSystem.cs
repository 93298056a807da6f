/*
 * Builds the moonshard workshop screens. Stone keys carry an effect name and an optional rank
 * after '@', and MooncraftCombination turns two such keys into a fused result and a coin price
 * using the catalog JSON. MooncraftCradle draws the attunement panel, where a raw shard is placed,
 * given a nature and tuned with a resonance slider. MooncraftFusion draws the fusion panel and
 * leaves selection and pricing to its draft, recipe and list helpers. MooncraftInventoryPicker
 * lists owned stones, and MooncraftDescriptions loads the one catalog they all read. The draw
 * methods run each GUI frame, read the state object and act only through the command callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.UI;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Veldador.Workshop {
internal static class MooncraftCombination {
    /// <summary>
    /// Takes the text before the first '@', so "vitality@3" gives "vitality"; a key without '@' is
    /// returned whole.
    /// </summary>
    internal static string Effect(string key) => key.Split('@')[0];
    /// <summary>
    /// A key without '@' counts as rank 1; "vitality@3" gives 3, and a non-numeric suffix makes
    /// int.Parse throw.
    /// </summary>
    internal static int Rank(string key) => key.Contains("@") ? int.Parse(key.Split('@')[1]) : 1;
    /// <summary>
    /// Rank 1 and below add no suffix, so Key("warding",1) is "warding" and matches the plain key
    /// Rank reads as 1; Key("warding",2) is "warding@2".
    /// </summary>
    internal static string Key(string effect, int rank) => effect + (rank > 1 ? "@" + rank : "");
    /// <summary>
    /// The rank suffix is shown only when the effect has no componentRanks object, which includes
    /// effects missing from the catalog.
    /// </summary>
    internal static string Label(MooncraftDescriptions data, string key) => data.Name(Effect(key)) + (data.Effects[Effect(key)]?["componentRanks"]==null?" · Rank "+Rank(key):"");

    /// <summary>
    /// Breaks a stone into base parts with ranks: componentRanks is used as given, else each listed
    /// ingredient gets the key's rank, else the effect alone does. "warding@2" with no ingredients
    /// gives {warding:2}.
    /// </summary>
    private static Dictionary<string,int> Parts(MooncraftDescriptions data,string key) {
        JToken effect=data.Effects[Effect(key)];
        if(effect?["componentRanks"] is JObject full) return full.Properties().ToDictionary(p=>p.Name,p=>(int)p.Value);
        JArray ingredients=effect?["ingredients"] as JArray;
        return (ingredients?.Select(p=>(string)p)??new[]{Effect(key)}).ToDictionary(p=>p,_=>Rank(key));
    }

    internal static bool Quote(MooncraftDescriptions data,string first,string second,out string result,out int coins) {
        result=null;
        coins=0;
        if(first==null||second==null) return false;
        Dictionary<string,int> parts=Parts(data,first);
        Dictionary<string,int> secondParts=Parts(data,second);
        // The price bracket comes from each stone's strongest part and is taken before the merge
        // below changes the ranks.
        int lower=Math.Min(parts.Values.Max(),secondParts.Values.Max());
        int higher=Math.Max(parts.Values.Max(),secondParts.Values.Max());
        // Ranks of shared parts add up: {warding:1} plus {warding:2} becomes {warding:3}, while
        // new parts are added.
        foreach(KeyValuePair<string,int> part in secondParts) parts[part.Key]=(parts.TryGetValue(part.Key,out int existing)?existing:0)+part.Value;
        // More than two distinct parts, or any summed rank above maxRank, gives no result.
        if(parts.Count>2||parts.Values.Max()>data.MaxRank) return false;
        if(parts.Count==1) result=Key(parts.Keys.First(),parts.Values.First());
        else foreach(JProperty recipe in data.Effects.Properties()) if(recipe.Value["baseEffect"]==null&&recipe.Value["ingredients"] is JArray ingredients) {
            string firstIngredient=(string)ingredients[0],secondIngredient=(string)ingredients[1];
            // Equal ranks give an ordinary key such as "name@2"; unequal ranks give "name~1-3",
            // listing the first ingredient's rank first.
            if(parts.ContainsKey(firstIngredient)&&parts.ContainsKey(secondIngredient)) {result=parts[firstIngredient]==parts[secondIngredient]?Key(recipe.Name,parts[firstIngredient]):recipe.Name+"~"+parts[firstIngredient]+"-"+parts[secondIngredient];break;}
        }
        // Costs are looked up as "lower-higher", so stones of strongest rank 1 and 3 use "1-3"; a
        // missing entry gives 0.
        coins=(int?)data.Catalog["combineCosts"]?[$"{lower}-{higher}"]??0;
        // The quote holds only when a result was found and the cost is positive, so an unpriced
        // pair is rejected.
        return result!=null&&coins>0;
    }
}

/// <summary>
/// Holds the cradle's local state: whether a shard sits in it, the chosen nature and the slider
/// value, which goes back to 22 whenever a shard is placed or the nature changes.
/// </summary>
internal sealed class MooncraftCradle {
    private readonly MooncraftDescriptions data;
    internal bool Loaded;
    internal string Effect="warding";
    internal int Resonance=22;
    internal const float Height=550f;

    internal MooncraftCradle(MooncraftDescriptions definitions) {data=definitions;}

    /// <summary>
    /// Returns the cradle to its empty starting state of warding at resonance 22.
    /// </summary>
    internal void Reset() {Loaded=false;Resonance=22;Effect="warding";}

    internal void Draw(Rect rect,JObject state,Action<string,JObject> command) {
        using GUI.GroupScope group=new(rect);float w=rect.width,left=w*0.362f;
        int stock=WorkshopSockets.Stock(state,Effect);
        // Picks the highlighted tab: 1 while a shard is loaded, 2 when stones of this nature are
        // ready to set, else 0.
        int step=Loaded?1:stock>0?2:0;
        MooncraftTheme.Box(new(0,0,w,Height),MooncraftTheme.ColorOf("#0f1b22"),MooncraftTheme.Line,12);
        for(int index=0;index<3;index++) {
            Rect segment=new(index*w/3f,0,w/3f,36);
            if(step==index) {MooncraftTheme.Fill(segment,MooncraftTheme.Tray);MooncraftTheme.Fill(new(segment.x,34,segment.width,2),MooncraftTheme.Gold);}
            MooncraftTheme.Center(new(segment.x,11,segment.width,20),new[]{"01 · Place","02 · Attune","03 · Set"}[index],12,step==index?MooncraftTheme.Gold:DialogTheme.Muted);
        }
        MooncraftTheme.Fill(new(1,36,left-1,513),MooncraftTheme.Tray);MooncraftTheme.Fill(new(left,36,1,514),MooncraftTheme.Line);MooncraftTheme.Fill(new(0,36,w,1),MooncraftTheme.Line);
        MooncraftTheme.Text(new(16,58,left-32,24),"Your moonshards",18,null,true);
        // GUI.enabled is saved and narrowed here, then restored after the shard button so later
        // controls are not disabled; a missing moonshards count compares false.
        bool enabled=GUI.enabled;GUI.enabled&=!Loaded&&(int?)state["moonshards"]>0;
        // Placing the shard only sets local state; nothing is spent until the attune command is
        // sent.
        if(WorkshopControllerGui.Button(new(16,92,left-32,84),GUIContent.none,MooncraftTheme.Surface(MooncraftTheme.Ink,MooncraftTheme.Line))) {Loaded=true;Resonance=22;}
        MooncraftTheme.Image(new(18,94,56,80),"gem-raw");
        MooncraftTheme.Text(new(68,107,left-88,20),"Raw moonshard",13,null,bold:true);MooncraftTheme.Text(new(68,128,left-88,18),$"{state["moonshards"]??(JToken)0} in your bag",11,DialogTheme.Muted);MooncraftTheme.Text(new(68,151,left-88,18),Loaded?"Shard in cradle":"Place in cradle ↗",11,MooncraftTheme.Gold);
        GUI.enabled=enabled;
        MooncraftTheme.Text(new(16,200,left-32,25),"Choose its nature",18,null,true);
        float offset=234;
        // Only entries without ingredients are offered as natures; fused effects are left out.
        foreach(JProperty choice in data.Effects.Properties()) if(choice.Value["ingredients"]==null) {
            Rect row=new(16,offset,left-32,0);string description=(string)choice.Value["description"];
            float descriptionHeight=MooncraftTheme.Label(11).CalcHeight(new(description),left-52);
            // Each row's height follows its wrapped description, and offset moves down by that
            // height plus an 8-pixel gap.
            row.height=28+descriptionHeight+25;offset+=row.height+8;Color color=data.Color(choice.Name);
            if(WorkshopControllerGui.Button(row,GUIContent.none,MooncraftTheme.Surface(Effect==choice.Name?MooncraftTheme.Ink:MooncraftTheme.Tray,Effect==choice.Name?color:Color.clear))) {Effect=choice.Name;Resonance=22;}
            MooncraftTheme.Text(new(row.x+10,row.y+9,left-52,18),(string)choice.Value["name"],14,color);
            MooncraftTheme.Text(new(row.x+10,row.y+28,left-52,descriptionHeight),description,11,DialogTheme.Muted);
            MooncraftTheme.Text(new(row.x+10,row.y+31+descriptionHeight,left-52,18),$"{WorkshopSockets.Stock(state,choice.Name)} ready to set",11,DialogTheme.Muted);
        }
        Instrument(new(left+20,55,w-left-40,495),state,command);
    }

    private void Instrument(Rect rect,JObject state,Action<string,JObject> command) {
        using GUI.GroupScope group=new(rect);float w=rect.width;Color color=data.Color(Effect);
        // Aligned needs a loaded shard and a distance from target within tolerance; with target 50
        // and tolerance 5, values 45 to 55 count.
        int target=(int)data.Catalog["resonance"]["target"],tolerance=(int)data.Catalog["resonance"]["tolerance"];bool aligned=Loaded&&Mathf.Abs(Resonance-target)<=tolerance;
        MooncraftTheme.Text(new(0,0,w-90,20),"THE RESONANCE CRADLE",10,DialogTheme.Muted);MooncraftTheme.Text(new(w-100,0,100,20),data.Name(Effect),16,color,true,false,TextAnchor.UpperRight);
        Rect feature=new((w-170)/2,28,170,170);MooncraftTheme.Image(feature,"dial-"+(aligned?Effect:"empty"));
        // The marker turns 2.2 degrees per point off target on a 61-pixel radius, pointing
        // straight up at the target value.
        float angle=(Resonance-target)*2.2f*Mathf.Deg2Rad;Vector2 marker=feature.center+new Vector2(Mathf.Sin(angle),-Mathf.Cos(angle))*61;MooncraftTheme.Box(new(marker.x-4,marker.y-8,8,16),color,color,4);
        if(Loaded) MooncraftTheme.Image(new(feature.center.x-32,feature.center.y-32,64,64),"gem-"+Effect);else MooncraftTheme.Center(new(feature.center.x-15,feature.center.y-10,30,24),"+",18);
        MooncraftTheme.Center(new(0,204,w,20),!Loaded?"A W A I T I N G   A   S H A R D":aligned?"I N   H A R M O N Y":"A L I G N   T H E   M O O N L I G H T",10,DialogTheme.Muted);
        MooncraftTheme.Text(new(0,238,140,22),"Resonance",16);MooncraftTheme.Text(new(w-100,238,100,22),Resonance+" / 100",16,color,false,false,TextAnchor.UpperRight);
        // The band starts at target minus tolerance as a percentage of the track width and spans
        // twice the tolerance.
        MooncraftTheme.Fill(new(0,275,w,4),MooncraftTheme.Line);Color band=color;band.a=.45f;MooncraftTheme.Box(new(w*(target-tolerance)/100f,269,w*tolerance*2/100f,16),band,Color.clear,3);
        // The slider stays disabled until a shard is loaded, and its value is rounded to a whole
        // number.
        bool settingEnabled=GUI.enabled;GUI.enabled&=Loaded;Resonance=Mathf.RoundToInt(WorkshopControllerGui.Slider(new(0,265,w,24),Resonance,0,100,GUIStyle.none,GUI.skin.horizontalSliderThumb));GUI.enabled=settingEnabled;
        MooncraftTheme.Text(new(0,295,90,18),"Quiet",10,DialogTheme.Muted);MooncraftTheme.Text(new(w-90,295,90,18),"Bright",10,DialogTheme.Muted,false,false,TextAnchor.UpperRight);
        int shards=WorkshopSockets.Stock(state,Effect);
        string prompt=!Loaded?(shards>0?$"{shards} {data.Name(Effect)} ready. Open Socketing to set it, or place another raw shard.":"Place a raw moonshard in the cradle."):aligned?"The rings are aligned. Seal this attunement when ready.":$"Move the slider into the glowing band ({target-tolerance}–{target+tolerance}). Mistakes cost nothing.";
        MooncraftTheme.Text(new(0,320,w,40),prompt,13,DialogTheme.Muted);
        // Attuning needs alignment, at least one raw shard and enough coins; the command carries
        // the nature and the current resonance.
        bool enabled=aligned&&(int?)state["moonshards"]>0&&(int?)state["coins"]>=(int)data.Catalog["attuneCoins"];
        if(MooncraftTheme.Button(new(0,366,w,42),$"Attune {data.Name(Effect)}",enabled)) command("moon-attune",new JObject{["effect"]=Effect,["resonance"]=Resonance});
        int cost=(int)data.Catalog["attuneCoins"],coins=(int?)state["coins"]??0,raw=(int?)state["moonshards"]??0;
        MooncraftTheme.Box(new(0,412,w,80),MooncraftTheme.Ink,MooncraftTheme.Gold,8);
        MooncraftTheme.Text(new(12,421,w-24,22),$"Cost: 1 raw moonshard + {cost} coins",15,MooncraftTheme.Gold,false,true);
        MooncraftTheme.Text(new(12,445,w-24,20),$"In your bag: {raw} raw shards · {coins} coins",14,MooncraftTheme.Paper);
        // The combined shortage is checked first, so lacking both shard and coins shows one
        // message naming both.
        string status=raw<1&&coins<cost?$"Need 1 raw shard and {cost-coins} more coins":raw<1?"Need 1 raw moonshard":coins<cost?$"Need {cost-coins} more coins":"You have enough to attune.";
        MooncraftTheme.Text(new(12,469,w-24,20),status,14,raw<1||coins<cost?MooncraftTheme.ColorOf("#efa6a0"):MooncraftTheme.Paper);
    }
}

internal sealed class MooncraftDescriptions {
    /// <summary>
    /// Parsed once when the type is first used; every instance shares this same JObject.
    /// </summary>
    private static readonly JObject CachedCatalog=JObject.Parse(Resources.Load<TextAsset>("Workshop/moonshards").text);
    internal readonly JObject Catalog=CachedCatalog;
    internal JObject Effects=>(JObject)Catalog["attunements"];
    internal int MaxRank=>(int)Catalog["maxRank"];
    /// <summary>
    /// Unknown effects fall back to showing their key.
    /// </summary>
    internal string Name(string key)=>(string)Effects[key]?["name"]??key;
    internal Color Color(string key)=>MooncraftTheme.ColorOf((string)Effects[key]?["color"]??"#81c9ff");
    /// <summary>
    /// Each bonus is multiplied by rank and given a unit by its name, so warding 3 at rank 2 reads
    /// "+6 armor"; other names get no unit and an effect without bonuses gives "".
    /// </summary>
    internal string Description(string key,int rank=1)=>Effects[key]?["bonuses"] is JObject bonuses?string.Join(" · ",bonuses.Properties().Select(p=>{string unit=p.Name switch{"warding"=>" armor","vitality"=>" maximum health","fortune"=>"% extra-material chance","renewal"=>"% recovery outside combat",_=>""};return "+"+(int)p.Value*rank+unit;})):"";
}

/// <summary>
/// Lays out the fusion panel and keeps selection, quoting and the attuning state in the draft; this
/// class passes input and sends the final command.
/// </summary>
internal sealed class MooncraftFusion {
    private readonly MooncraftDescriptions data;
    private readonly ShardcraftDraft draft;
    private readonly ShardcraftRecipes recipes;
    private readonly ShardcraftStoneLists lists=new();
    internal MooncraftFusion(MooncraftDescriptions definitions) {data=definitions;draft=new(data);recipes=new(data);}
    internal float Height=>650f;
    /// <summary>
    /// Clears the draft and cancels any list interaction in progress.
    /// </summary>
    internal void Reset() {draft.Reset();lists.Cancel();}
    internal void Collected(){Reset();}
    internal void Draw(Rect rect,JObject state,Action<string,JObject> command) {
        // The draft re-reads the state at the start of every frame, before anything is drawn from
        // it.
        draft.Read(state);
        using GUI.GroupScope group=new(rect);
        float w=rect.width,side=w*0.26f,middle=w-2*side-24;
        recipes.Draw(w,data,draft);
        MooncraftTheme.Text(new(0,192,side,22),"Your stones - left",14,null,false,true);MooncraftTheme.Text(new(w-side,192,side,22),"Your stones - right",14,null,false,true);MooncraftTheme.Center(new(side+12,192,middle,22),"Combine two stones",17);
        // Stone lists accept input only when the GUI is enabled and no attunement is running.
        lists.Begin(GUI.enabled&&!draft.Attuning);
        lists.Draw(new(0,220,side,154),true,data,draft);
        lists.Draw(new(w-side,220,side,154),false,data,draft);
        Rect first=new(side+12,220,(middle-10)/2,132),second=new(first.xMax+10,220,first.width,132);
        Slot(first,true);Slot(second,false);
        MooncraftTheme.Center(new(side+12,356,middle,20),"Uses one from each slot. Click a slot to clear.",12);
        string result=draft.Result;
        if(result!=null) {
            string effect=MooncraftCombination.Effect(result);MooncraftTheme.Image(new(12,388,58,58),"socket-"+effect);MooncraftTheme.Center(new(76,380,w-152,40),MooncraftCombination.Label(data,result),16);MooncraftTheme.Center(new(76,420,w-152,22),data.Description(effect,MooncraftCombination.Rank(result)),14);MooncraftTheme.Center(new(0,442,w,22),$"{draft.Coins} coins. Both selected stones are consumed when collected.",13);
        } else MooncraftTheme.Center(new(0,396,w,54),draft.First==null||draft.Second==null?"Choose two stones to preview the result.":"This pair exceeds two attunements or Rank IV.",16);
        float center=w/2;
        if(MooncraftTheme.Button(new(center-110,470,220,34),draft.Attuning?"Attuning stone...":"Attune stone",draft.CanAfford&&!draft.Attuning)) draft.Begin();
        if(draft.Attuning&&MooncraftTheme.Button(new(center+122,470,110,34),"Cancel",true,false)) draft.Cancel();
        int target=(int)data.Catalog["resonance"]["target"],tolerance=(int)data.Catalog["resonance"]["tolerance"];
        float gaugeWidth=Mathf.Min(460,w-24),gaugeX=(w-gaugeWidth)/2;
        MooncraftTheme.Text(new(gaugeX,512,gaugeWidth,22),$"Resonance: {draft.Resonance} / 100    Target: {target-tolerance} to {target+tolerance}",13,null,false,false,TextAnchor.UpperLeft);
        MooncraftTheme.Fill(new(gaugeX,549,gaugeWidth,4),DialogTheme.Border);MooncraftTheme.Fill(new(gaugeX+gaugeWidth*(target-tolerance)/100f,544,gaugeWidth*tolerance*2/100f,14),DialogTheme.Gold);
        // The slider moves only while attuning; the value is kept in the draft.
        bool enabled=GUI.enabled;GUI.enabled&=draft.Attuning;draft.Resonance=Mathf.RoundToInt(WorkshopControllerGui.Slider(new(gaugeX,540,gaugeWidth,24),draft.Resonance,0,100,GUIStyle.none,GUI.skin.horizontalSliderThumb));GUI.enabled=enabled;
        // Collection can return null, and then no command is sent.
        if(MooncraftTheme.Button(new(center-110,578,220,34),"Collect stone",draft.Attuning&&draft.Aligned&&draft.CanAfford)) {JObject submitted=draft.Collection();if(submitted!=null) command("moon-fuse",submitted);}
        // A shortage for a valid result is shown ahead of the attuning hints.
        string status=result!=null&&!draft.CanAfford?draft.Shortage:draft.Attuning?(draft.Aligned?"Aligned. Collect to save the stone to your bag.":"Move the marker into the gold band. Nothing has been spent."):"Attune, align, then collect. Closing before collection costs nothing.";
        MooncraftTheme.Center(new(0,618,w,28),status,13,result!=null&&!draft.CanAfford?WorkshopRequirements.MissingColor:DialogTheme.Text);
        // Runs after both slots are drawn and receives their rectangles.
        lists.Finish(first,second,data,draft);
    }

    /// <summary>
    /// Clicking a slot clears it; clicks are blocked while attuning.
    /// </summary>
    private void Slot(Rect rect,bool left) {
        string effect=left?draft.First:draft.Second;
        bool enabled=GUI.enabled;GUI.enabled&=!draft.Attuning;
        if(WorkshopControllerGui.Button(rect,GUIContent.none,MooncraftTheme.Surface(DialogTheme.Base,DialogTheme.Gold))) draft.Select(left,null);
        GUI.enabled=enabled;
        if(effect==null) {MooncraftTheme.Center(new(rect.x+8,rect.y+45,rect.width-16,45),left?"Drop left stone":"Drop right stone",14);return;}
        MooncraftTheme.Image(new(rect.center.x-28,rect.y+8,56,56),"socket-"+MooncraftCombination.Effect(effect));MooncraftTheme.Center(new(rect.x+6,rect.y+70,rect.width-12,55),MooncraftCombination.Label(data,effect),13);
    }
}

internal sealed class MooncraftInventoryPicker {
    private Vector2 scroll;
    /// <summary>
    /// Returns the selected key, changed by a click this frame, so the caller must store the return
    /// value.
    /// </summary>
    internal string Draw(Rect rect,JObject state,MooncraftDescriptions data,string selected,bool weapon=false,bool offhand=false,bool harness=false) {
        // A state without shards is treated as an empty stock.
        JObject stock=state["mooncraft"]?["shards"] as JObject??new JObject();int visible=0;
        // Visible rows are counted first to size the scroll content at 66 pixels per row.
        foreach(JProperty entry in stock.Properties()) if(Visible(entry,data,weapon)) visible++;
        // The position saved here is passed to RevealCurrent after the scroll view closes.
        float listWidth=rect.width-22;int savedScroll=Veldador.Game.QuestControllerActions.Position;
        scroll=GUI.BeginScrollView(rect,scroll,new(0,0,listWidth,Mathf.Max(rect.height,visible*66)));
        int index=0;foreach(JProperty entry in stock.Properties()) if(Visible(entry,data,weapon)) {
            string effect=MooncraftCombination.Effect(entry.Name);Rect row=new(0,index++*66,listWidth,62);
            if(WorkshopControllerGui.Button(row,GUIContent.none,MooncraftTheme.Surface(DialogTheme.Raised,selected==entry.Name?DialogTheme.Gold:DialogTheme.Border))) selected=entry.Name;
            MooncraftTheme.Image(new(5,row.y+7,42,42),"socket-"+effect);MooncraftTheme.Text(new(54,row.y+5,listWidth-60,52),MooncraftCombination.Label(data,entry.Name)+$"\n{entry.Value} owned · requires level {GemRankPolicy.RequiredLevel(data,entry.Name)}",13);
            // Tooltips are skipped in harness mode.
            if(!harness) ShardTooltip.Mark(row,data,effect,MooncraftCombination.Rank(entry.Name),weapon,offhand);
        }
        if(visible==0) MooncraftTheme.Text(new(8,8,listWidth-16,140),harness?"No loose combat gems. Attune a moonshard at this table first.":weapon?"No loose weapon-compatible stones. Attune a raw stone in Moon shards first. Weapons accept the four base attunements.":"No loose attuned stones in your bag.\n\nOpen Moon shards to attune raw stones into Warding, Vitality, Fortune or Renewal.\n\nStones fitted to equipment must be removed in Socketing first.",14);
        GUI.EndScrollView();Veldador.Game.QuestControllerActions.RevealCurrent(ref scroll,rect.size,savedScroll);
        ShardTooltip.Restrict(rect);
        return selected;
    }

    /// <summary>
    /// A stone is listed when its count is a positive integer and its effect is in the catalog, and
    /// for weapons only when WeaponPresentation allows the effect.
    /// </summary>
    private static bool Visible(JProperty entry,MooncraftDescriptions data,bool weapon)=>entry.Value.Type==JTokenType.Integer&&(int)entry.Value>0&&data.Effects[MooncraftCombination.Effect(entry.Name)]!=null&&(!weapon||Veldador.Game.WeaponPresentation.Allowed(MooncraftCombination.Effect(entry.Name)));
}
}
