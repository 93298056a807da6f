/*
 * Picks a background music track from a JSON catalog in Resources, based on whether the player has
 * entered the world and where they are, and crossfades between tracks using two audio slots.
 * MusicRuntime is one persistent host created after the first scene loads. In each LateUpdate it
 * gives MusicPlayback either the catalog's area track or, inside the world when there is none, the
 * background playlist. MusicPlayback's Update loads the desired clip asynchronously into the
 * quieter slot, moves the slot weights toward the target, and unloads clips whose slot has faded
 * to silence. MusicPreferences keeps enabled and volume in PlayerPrefs and delays the disk save
 * until Flush.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
/// <summary>Beta background tracks. Keep resources outside Streaming Assets until a license allows build redistribution.</summary>
[Serializable]
public sealed class MusicTrack { public string area, title, resource; public float gain = 1f; }
[Serializable]
public sealed class MusicCatalog
{
    public MusicTrack[] tracks = Array.Empty<MusicTrack>();
    /// <summary>Ordered playlist used once the player has entered the world.</summary>
    public MusicTrack[] background = Array.Empty<MusicTrack>();
    /// <summary>
    /// A missing asset yields an empty catalog, so every ForArea lookup returns null and the empty
    /// array defaults keep Array.Find from receiving null.
    /// </summary>
    public static MusicCatalog Load() { var asset = Resources.Load<TextAsset>("Music/catalog"); return asset == null ? new MusicCatalog() : JsonUtility.FromJson<MusicCatalog>(asset.text); }
    public MusicTrack ForArea(string area) => Array.Find(tracks, track => track.area == area);
    /// <summary>
    /// Manor and dire-hold tracks take precedence when the catalog has them. Otherwise the region
    /// band decides. For example, place "Dire Hold" with no dire-hold entry and Levels16To30
    /// resolves to "levels-16-30", and a null region resolves to "wilderness". A town place name
    /// does not pick the town track here; only band Levels1To15 does.
    /// </summary>
    public MusicTrack Select(bool entered, string place, UnityWildlifeRegion.LevelBand? region)
    {
        if (!entered) return ForArea("login");
        string area = Area(true, place);
        var special = area == "manor" || area == "dire-hold" ? ForArea(area) : null;
        return special ?? ForArea(region == UnityWildlifeRegion.LevelBand.Levels1To15 ? "town" : region == UnityWildlifeRegion.LevelBand.Levels16To30 ? "levels-16-30" : "wilderness");
    }
    /// <summary>
    /// Place comparisons ignore case, and any other place, including null, maps to "wilderness".
    /// </summary>
    public static string Area(bool entered, string place) => !entered ? "login" : string.Equals(place, WorldPlaceNames.Manor, StringComparison.OrdinalIgnoreCase) ? "manor" : string.Equals(place, "Dire Hold", StringComparison.OrdinalIgnoreCase) ? "dire-hold" : string.Equals(place, WorldPlaceNames.Town, StringComparison.OrdinalIgnoreCase) ? "town" : "wilderness";
}
/// <summary>Plays one current track and crossfades to the next, keeping at most two clips loaded.</summary>
public sealed class MusicPlayback : MonoBehaviour
{
    public const float FadeSeconds = 3f;
    /// <summary>
    /// The three arrays run in parallel: sources[i] plays tracks[i] at fade weight weights[i]. The
    /// slot logic relies on exactly two slots through 1 - slot.
    /// </summary>
    [SerializeField, HideInInspector] AudioSource[] sources = new AudioSource[2];
    [SerializeField, HideInInspector] MusicTrack[] tracks = new MusicTrack[2];
    [SerializeField, HideInInspector] float[] weights = new float[2];
    /// <summary>
    /// Resources that failed to load are skipped by Update and AdvancePlaylist, and nothing in this
    /// class removes them.
    /// </summary>
    readonly System.Collections.Generic.HashSet<string> failed = new System.Collections.Generic.HashSet<string>();
    MusicTrack desired;
    MusicTrack[] playlist;
    int playlistIndex;
    bool loading;
    bool paused;
    /// <summary>
    /// -1 means no slot should be audible, so every slot fades toward silence.
    /// </summary>
    int target = -1;
    public void SelectPlaylist(MusicTrack[] value)
    {
        // The comparison is by reference. Passing the same array every frame, as MusicRuntime
        // does, keeps the current position, while any other array restarts at index 0.
        if (playlist == value) return;
        playlist = value; playlistIndex = 0;
        desired = playlist != null && playlist.Length > 0 ? playlist[0] : null;
    }
    void AdvancePlaylist()
    {
        if (playlist == null || playlist.Length == 0 || loading) return;
        // Advances only when the target slot is already playing the desired track and has at most
        // FadeSeconds+0.5 seconds left, so the next track's crossfade overlaps the end. For
        // example, a 180s clip at 176.6s has 3.4s left, which is ≤3.5, so it advances. A desired
        // track that has failed also triggers the advance.
        bool mayChange = target >= 0 && sources[target].clip != null && tracks[target]?.resource == desired?.resource &&
            sources[target].clip.length - sources[target].time <= FadeSeconds + 0.5f;
        if (!mayChange && (desired == null || !failed.Contains(desired.resource))) return;
        // Each entry is tried at most once, wrapping around. If every entry has failed, desired
        // becomes null and the music fades out. A one-entry playlist wraps back to the same track.
        for (int checked_track = 0; checked_track < playlist.Length; checked_track++)
        {
            playlistIndex = (playlistIndex + 1) % playlist.Length;
            var candidate = playlist[playlistIndex];
            if (candidate != null && !failed.Contains(candidate.resource)) { desired = candidate; return; }
        }
        desired = null;
    }
    public string Title => target >= 0 ? tracks[target]?.title ?? "" : "";
    void Awake() => EnsureSources();
    void OnEnable() { loading = false; EnsureSources(); }
    void EnsureSources()
    {
        // Resizes to exactly two, since every other method indexes slots 0 and 1 only.
        if (sources == null || sources.Length != 2) sources = new AudioSource[2];
        if (tracks == null || tracks.Length != 2) tracks = new MusicTrack[2];
        if (weights == null || weights.Length != 2) weights = new float[2];
        for (int slot = 0; slot < sources.Length; slot++)
        {
            // An existing source is reused only if the other slot doesn't hold it and it matches
            // the settings given to new sources: no playOnAwake, fully 2D, priority 128.
            if (sources[slot] != null) continue;
            // Reuse an existing non-spatial source on this object when possible.
            foreach (var source in GetComponents<AudioSource>())
                if (source != sources[1 - slot] && !source.playOnAwake && source.spatialBlend == 0f &&
                    source.priority == 128) { sources[slot] = source; break; }
            if (sources[slot] != null) continue;
            sources[slot] = gameObject.AddComponent<AudioSource>();
            sources[slot].playOnAwake = false;
            sources[slot].loop = true;
            sources[slot].spatialBlend = 0f;
            sources[slot].volume = 0f;
            sources[slot].priority = 128;
        }
    }
    /// <summary>Plays one track on its own, leaving any playlist.</summary>
    public void Select(MusicTrack track) { playlist = null; desired = track; }
    void Update()
    {
        EnsureSources();
        // While muted, volumes are zeroed but weights are kept, so volume returns on the first
        // audible frame. A load finishing meanwhile discards its clip.
        if (!MusicPreferences.Audible)
        {
            foreach (var source in sources) { source.volume = 0f; if (!paused) source.Pause(); }
            paused = true;
            return;
        }
        if (paused)
        {
            foreach (var source in sources) if (source.clip != null) source.UnPause();
            paused = false;
        }
        AdvancePlaylist();
        int activeSlot = Find(desired);
        // Only one load runs at a time. Until it finishes, target stays on the old slot, so the
        // current track keeps playing.
        if (activeSlot >= 0) target = activeSlot;
        else if (desired != null && !loading && !failed.Contains(desired.resource)) StartCoroutine(Load(desired));
        if (desired == null) target = -1;
        for (int slot = 0; slot < sources.Length; slot++)
        {
            // Weights move 1/FadeSeconds per unscaled second. At 60 fps that is about 0.0056 per
            // frame, so a full fade takes 3s.
            weights[slot] = Mathf.MoveTowards(weights[slot], slot == target ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds);
            // For example, weight 0.5, volume 0.35 and gain 1 give a source volume of 0.175. The
            // clamp caps gains above 1.
            sources[slot].volume = Mathf.Clamp01(weights[slot] * MusicPreferences.Volume * (tracks[slot]?.gain ?? 1f));
            // A fully faded, non-target slot is released, which keeps at most two clips loaded.
            if (slot != target && weights[slot] == 0f && sources[slot].clip != null) Release(slot);
        }
    }
    /// <summary>
    /// Matching is by resource string, so a different MusicTrack object with the same resource
    /// counts as already loaded.
    /// </summary>
    int Find(MusicTrack track)
    {
        if (track == null) return -1;
        for (int slot = 0; slot < sources.Length; slot++)
            if (sources[slot].clip != null && tracks[slot]?.resource == track.resource) return slot;
        return -1;
    }
    System.Collections.IEnumerator Load(MusicTrack requested)
    {
        loading = true;
        var request = Resources.LoadAsync<AudioClip>(requested.resource);
        yield return request;
        var clip = request.asset as AudioClip;
        EnsureSources();
        if (clip == null)
        {
            failed.Add(requested.resource);
            Debug.LogWarning("Music track could not load: " + requested.resource);
        }
        else if (desired == null || desired.resource != requested.resource || !MusicPreferences.Audible)
        {
            // The request went stale or music was muted during the load, so the clip is unloaded
            // unless a slot already holds it.
            if (sources[0].clip != clip && sources[1].clip != clip) Resources.UnloadAsset(clip);
        }
        else
        {
            // The quieter slot is replaced (slot 0 on a tie), so the louder one can keep fading
            // out.
            int inactive = weights[0] <= weights[1] ? 0 : 1;
            Release(inactive);
            sources[inactive].clip = clip;
            tracks[inactive] = requested;
            weights[inactive] = 0f;
            sources[inactive].volume = 0f;
            // With a multi-track playlist the clip doesn't loop, because AdvancePlaylist switches
            // to the next track before it ends.
            sources[inactive].loop = playlist == null || playlist.Length == 1;
            sources[inactive].Play();
            target = inactive;
        }
        loading = false;
    }
    void Release(int slot)
    {
        var clip = sources[slot].clip;
        sources[slot].Stop(); sources[slot].clip = null; tracks[slot] = null; weights[slot] = 0f;
        // The clip is unloaded only when the other slot isn't using the same clip.
        if (clip != null && (sources[1 - slot] == null || sources[1 - slot].clip != clip)) Resources.UnloadAsset(clip);
    }
    void OnDisable()
    {
        StopAllCoroutines();
        loading = false;
        foreach (var source in sources) if (source != null) source.Pause();
        // Setting paused makes the next audible Update unpause sources that still have clips.
        paused = true;
    }
    void OnDestroy()
    {
        StopAllCoroutines();
        for (int slot = 0; slot < sources.Length; slot++) if (sources[slot] != null) Release(slot);
    }
}
public static class MusicPreferences
{
    [Serializable] sealed class Options { public bool enabled = true; public float volume = 0.35f; }
    public const string Key = "veldador.music.v1";
    static Options options; static bool dirty; static float changedAt;
    public static bool Enabled => Current.enabled; public static float Volume => Current.volume;
    public static bool Audible => Enabled && Volume > 0f;
    /// <summary>
    /// Options are read from PlayerPrefs on first access.
    /// </summary>
    static Options Current => options ?? (options = Load());
    static Options Load()
    {
        Options loaded = null;
        // JSON that throws ArgumentException is ignored, and a null result falls back to the
        // defaults of enabled and 0.35.
        try { loaded = JsonUtility.FromJson<Options>(PlayerPrefs.GetString(Key)); }
        catch (ArgumentException) { }
        loaded = loaded ?? new Options();
        loaded.volume = ValidVolume(loaded.volume);
        return loaded;
    }
    /// <summary>
    /// NaN or infinite values become 0.35; anything else is clamped, so 1.4 becomes 1.
    /// </summary>
    static float ValidVolume(float value) => float.IsNaN(value) || float.IsInfinity(value) ? .35f : Mathf.Clamp01(value);
    public static void Set(bool enabled, float volume)
    {
        volume = ValidVolume(volume);
        if (Current.enabled == enabled && Mathf.Approximately(Current.volume, volume)) return;
        // options is non-null here because Current was read on the line above.
        options.enabled = enabled; options.volume = volume;
        // The PlayerPrefs value is set immediately, but writing it to disk waits for Flush.
        PlayerPrefs.SetString(Key, JsonUtility.ToJson(options)); dirty = true; changedAt = Time.realtimeSinceStartup;
    }
    public static void Flush(bool force = false)
    {
        // Without force, saving waits until 0.5s have passed since the last Set, so a dragged
        // slider saves once it stops. Force is used on pause, quit and destroy.
        if (!dirty || (!force && Time.realtimeSinceStartup - changedAt < .5f)) return;
        PlayerPrefs.Save();
        dirty = false;
    }
    /// <summary>
    /// Clears the cached options at startup, so the next read loads them from PlayerPrefs again.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Reload()
    {
        options = null;
        dirty = false;
    }
}
/// <summary>Owns music before/outside the gameplay controller and scene-bound world atmosphere.</summary>
public sealed class MusicRuntime : MonoBehaviour
{
    static MusicRuntime instance;
    public static string NowPlaying => instance == null ? "" : instance.playback.Title;
    MusicCatalog catalog;
    MusicPlayback playback;
    AudioListener startupListener;
    float nextListenerCheck;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => instance = null;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Runs after the first scene loads. Later calls are ignored once an instance exists.
        if (instance != null) return;
        var host = new GameObject("Background music");
        DontDestroyOnLoad(host);
        host.AddComponent<MusicRuntime>();
    }
    void Awake()
    {
        // A duplicate host destroys its whole GameObject, and its OnDestroy then does nothing
        // because instance isn't it.
        if (instance != null && instance != this) { Destroy(gameObject); return; }
        instance = this;
        catalog = MusicCatalog.Load();
        playback = gameObject.AddComponent<MusicPlayback>();
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnloaded;
    }
    void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) { EnsureListener(); }
    void SceneUnloaded(UnityEngine.SceneManagement.Scene scene) { EnsureListener(); }
    void LateUpdate()
    {
        using (GraphicsPathDiagnostics.Scope cost = new GraphicsPathDiagnostics.Scope("LateUpdate/MusicRuntime"))
        {
            var flow = GameFlow.Current;
            bool entered = flow != null && flow.Entered;
            // The place's own track plays where the catalog has one; elsewhere in the world the
            // background playlist does.
            var area = catalog.Select(entered, KeeperHud.CurrentPlace, KeeperHud.CurrentRegion);
            if (entered && area == null) playback.SelectPlaylist(catalog.background);
            else playback.Select(area);
            MusicPreferences.Flush();
            // Listener checks run at most once per unscaled second, as well as on every scene load
            // and unload.
            if (Time.unscaledTime >= nextListenerCheck)
            {
                nextListenerCheck = Time.unscaledTime + 1f;
                EnsureListener();
            }
        }
    }
    /// <summary>
    /// Keeps exactly one of this host's listener or others active: its own is disabled whenever
    /// another active, enabled AudioListener exists, and is created or enabled when none does.
    /// </summary>
    void EnsureListener()
    {
        // Enable the startup listener only while no other active AudioListener exists.
        bool foreignListenerExists = false;
        foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude))
            if (listener != startupListener && listener.isActiveAndEnabled) foreignListenerExists = true;
        if (foreignListenerExists)
        {
            if (startupListener != null) startupListener.enabled = false;
            return;
        }
        if (startupListener == null) startupListener = gameObject.AddComponent<AudioListener>();
        startupListener.enabled = true;
    }
    void OnApplicationPause(bool paused) { if (paused) MusicPreferences.Flush(true); }
    void OnApplicationQuit() { MusicPreferences.Flush(true); }
    void OnDestroy()
    {
        if (instance != this) return;
        MusicPreferences.Flush(true);
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= SceneUnloaded;
        instance = null;
    }
}
}
