/*
 * Checks a release manifest for a newer Windows build and shows the result in IMGUI. Create adds
 * one persistent runner in the Windows player, and Start runs the first check. Fetch downloads the
 * manifest and validates it, then sets Status and, when the manifest offers a newer valid version,
 * downloadUrl. DrawControls and DrawLaunch read this state through the static Current instance.
 * Checks are limited to one at a time, with five seconds between the end of one check and the
 * next.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Veldador.Game {
    /// <summary>Checks for a newer Windows build and opens its website download.</summary>
    public sealed class WindowsUpdates : MonoBehaviour {
        // VELDADOR_UPDATE_HOST points the check at another host, such as the stand-in on this
        // machine; without it the public host is used.
        static readonly string Downloads=Environment.GetEnvironmentVariable("VELDADOR_UPDATE_HOST")??"https://releases.example/downloads/";
        /// <summary>
        /// Fetch appends a timestamp query to this address so a cached copy of the manifest is not
        /// reused.
        /// </summary>
        public static readonly string ManifestUrl=Downloads+"windows-latest.json";
        public static WindowsUpdates Current { get; private set; }
        public string Status { get; private set; }="Check for a new Windows version.";
        public bool Busy { get; private set; }
        float nextCheck;
        string downloadUrl;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create() {
            // Does nothing outside the Windows player, and does nothing when a runner already
            // exists.
            if(Application.platform!=RuntimePlatform.WindowsPlayer||Current!=null) return;
            var runner=new GameObject("Veldador updates");
            DontDestroyOnLoad(runner);
            runner.AddComponent<WindowsUpdates>();
        }
        void Awake()=>Current=this;
        void Start()=>Check();
        public void Check() {
            // nextCheck starts at zero, so the first check always proceeds.
            if(Busy||Time.realtimeSinceStartup<nextCheck) return;
            StartCoroutine(Fetch());
        }
        IEnumerator Fetch() {
            Busy=true; downloadUrl=null; Status="Checking for updates…";
            using var request=UnityWebRequest.Get(
                ManifestUrl+"?t="+DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Any redirect makes the request fail, which leaves the "could not check" status.
            request.timeout=10;request.redirectLimit=0;
            yield return request.SendWebRequest();
            // This failure text stays in place unless a parsed manifest overwrites it. A valid
            // manifest that is not newer reports "latest", while an invalid one keeps this text.
            Status="Could not check for updates. You can still play.";
            if(request.result==UnityWebRequest.Result.Success) {
                try {
                    // A response longer than 8192 characters is rejected through the catch below.
                    if(request.downloadHandler.text.Length>8192)
                        throw new FormatException();
                    var release=JObject.Parse(request.downloadHandler.text);
                    if(TryRelease(release,Application.version,out var url)) {
                        downloadUrl=url;
                        Status="Version "+(string)release["version"]+" is available.";
                    } else if(ValidRelease(release))
                        Status="You have the latest Windows version.";
                } catch(Exception) {
                    // Keep launching even if the update file is offline or
                    // malformed.
                }
            }
            Busy=false;
            nextCheck=Time.realtimeSinceStartup+5;
        }
        static bool ValidRelease(JObject release) {
            string version=(string)release["version"];
            // A valid manifest needs a version such as 1.2.3 with one to four digits per part,
            // platform windows-x64, file Veldador-Setup-1.2.3.exe, a positive byte count and a
            // 64-digit hexadecimal sha256.
            return version!=null&&Regex.IsMatch(version,@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")&&
                (string)release["platform"]=="windows-x64"&&
                (string)release["file"]=="Veldador-Setup-"+version+".exe"&&
                (long?)release["bytes"]>0 &&
                Regex.IsMatch((string)release["sha256"]??"",@"^[a-fA-F0-9]{64}$");
        }
        public static bool TryRelease(JObject release,string current,out string url) {
            url=null;
            // Versions are compared by their numbers, not as text, so 1.2.10 is newer than an
            // installed 1.2.3. An unparsable installed version yields no offer.
            if(!ValidRelease(release)||!Version.TryParse(current,out var installed)||
                !Version.TryParse((string)release["version"],out var offer)||offer<=installed)
                return false;
            url=Downloads+(string)release["file"];
            return true;
        }
        public static void DrawControls() {
            if(Current==null) return;
            GUILayout.Label("Veldador "+Application.version,DialogTheme.Small);
            GUILayout.Label(Current.Status,DialogTheme.Small);
            bool wasEnabled=GUI.enabled;
            // The button is disabled while a check is running or during the cooldown. The earlier
            // GUI.enabled value is restored right after the button.
            GUI.enabled&=!Current.Busy&&
                Time.realtimeSinceStartup>=Current.nextCheck;
            if(GUILayout.Button("Check for updates",GUILayout.Height(32))) Current.Check();
            GUI.enabled=wasEnabled;
            if(Current.downloadUrl!=null&&GUILayout.Button("Download update",
                DialogTheme.Primary,GUILayout.Height(34)))
                Application.OpenURL(Current.downloadUrl);
            if(Current.downloadUrl!=null)
                GUILayout.Label("Close the game before running the downloaded installer.",
                    DialogTheme.Small);
        }
        public static void DrawLaunch(float width,float height) {
            // At a width of 1920, maximum is 330, so the label runs from x 1590 and is 282 wide,
            // leaving 48 pixels on the right. It sits 42 pixels above the bottom, with y clamped
            // at 0.
            float maximum=Mathf.Min(330,width-48);
            float y=Mathf.Max(0,height-42);
            GUI.Label(new Rect(width-maximum,y,maximum-48,30),
                "Veldador "+Application.version,HudArt.Label(18,true,true,TextAnchor.MiddleCenter));
        }
        /// <summary>
        /// Another instance's registration is left alone.
        /// </summary>
        void OnDestroy() { if(Current==this) Current=null; }
    }
}
