/*
 * HomeRewardDisplay shows each configured set of scene objects only when its reward id is in the
 * state's home.rewarded list. It finds the scene's GameFlow once, then checks every frame and
 * applies changes only when readiness or the state object changes. HomeRewardSummary writes one
 * GUI label per entry in a step's homeRewardPreview array.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Veldador.Game {
public sealed class HomeRewardDisplay:MonoBehaviour {
    [Serializable]public sealed class Set {public string rewardId;public GameObject[] objects=Array.Empty<GameObject>();}
    public Set[] sets=Array.Empty<Set>();
    GameFlow flow;JObject lastState;bool lastReady;

    public static bool Exists(Scene scene)=>scene.GetRootGameObjects().Any(root=>root.GetComponentInChildren<HomeRewardDisplay>(true)!=null);

    void Awake() {
        flow=gameObject.scene.GetRootGameObjects().Select(root=>root.GetComponentInChildren<GameFlow>(true)).FirstOrDefault(value=>value!=null);
        // Every reward object starts hidden until a ready, online session supplies state.
        Show(null);
    }
    void Update() {
        bool ready=flow!=null && flow.Entered && flow.session!=null && flow.session.Ready && flow.session.Online;
        JObject state=ready?flow.session.State:null;
        // This is a reference comparison, so a change inside the same State object is not picked
        // up.
        if(ReferenceEquals(state,lastState) && ready==lastReady) return;
        lastState=state;lastReady=ready;Show(state);
    }
    public void Show(JObject state) {
        var owned=((state?["home"]?["rewarded"] as JArray)?.Values<string>()??null)?.ToHashSet()??new HashSet<string>();
        // The display's own object is skipped, so Update keeps running and can turn the sets back
        // on.
        foreach(Set set in sets) foreach(GameObject item in set.objects) if(item!=null && item!=gameObject) item.SetActive(owned.Contains(set.rewardId));
    }
}

public static class HomeRewardSummary {
    public static void Draw(JToken step) {
        if(!(step?["homeRewardPreview"] is JArray rewards)) return;
        foreach(JToken reward in rewards) GUILayout.Label("Home reward: "+(string)reward["name"]+((bool?)reward["owned"]==true?" (already owned)":""),DialogTheme.Eyebrow);
    }
}
}
