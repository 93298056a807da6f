/*
 * Keeps the server's account portrait in step with the current Keeper. Request decides whether the
 * current portrait key still needs publishing and starts the Capture coroutine. Capture builds an
 * off-screen KeeperPagePreview, renders it, takes a PNG and uploads it. Only one capture runs at a
 * time, and requests that arrive meanwhile are kept in latest and replayed when it finishes.
 * Successful uploads are recorded for each account and slot, and a failed attempt blocks the same
 * key for 30 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Captures and publishes the exact current Keeper portrait off screen.</summary>
    public sealed class KeeperAccountPortrait : MonoBehaviour
    {
        /// <summary>Renders the current portrait off screen and uploads it once per portrait key.</summary>
        public void Request(GameFlow flow)
        {
            latest = flow;
            var session = flow.session;
            var summary = session.KeeperSummary;
            string key = summary?["portraitKey"]?.Value<string>();
            string slot = summary?["storageSlot"]?.Value<string>();
            if (!session.Ready || session.State == null || string.IsNullOrEmpty(key) || slot == null) return;
            string owner = session.Account?["id"]?.ToString() + ":" + slot;
            // For account id "7", slot "a" and key "p1", owner is "7:a" and identity is "7:a:p1".
            string identity = owner + ":" + key;
            // Skips when the server already reports the portrait current, this owner already
            // uploaded this key, the same capture is pending, or a failed attempt is still inside
            // its retry window.
            if (summary["portraitCurrent"]?.Value<bool>() == true
                || completed.TryGetValue(owner, out string completedKey) && completedKey == key
                || identity == pending || identity == retryIdentity && Time.realtimeSinceStartup < retryAfter) return;
            if (capture != null) return;
            Cleanup();
            pending = identity;
            capture = StartCoroutine(Capture(flow, summary, owner, key, slot));
        }
        IEnumerator Capture(GameFlow flow, JObject summary, string owner, string key, string slot)
        {
            // After the two-second real-time wait the summary is checked again. A changed key or
            // slot ends this run and re-requests.
            yield return new WaitForSecondsRealtime(2f);
            var session = flow.session;
            if (!session.Ready || session.IsWorking
                || session.KeeperSummary?["portraitKey"]?.Value<string>() != key
                || session.KeeperSummary?["storageSlot"]?.Value<string>() != slot) { Finish(); if (latest != null && !session.IsWorking) Request(latest); yield break; }
            byte[] png = null; KeeperPagePreview preview = null;
            try {
                previewRoot = new GameObject("Account portrait capture");
                preview = previewRoot.AddComponent<KeeperPagePreview>();
                preview.PrepareAccountCapture();
                preview.Show(flow, new HudSnapshot { State = session.State, Summary = summary }, false);
            } catch (System.Exception exception) { preview = null;
                Debug.LogWarning("Account portrait capture unavailable: " + exception.Message); }
            // Capture only after the preview has rendered a complete frame.
            yield return null;
            yield return new WaitForEndOfFrame();
            try {
                if (preview != null && session.Ready &&
                    session.KeeperSummary?["portraitKey"]?.Value<string>() == key &&
                    session.KeeperSummary?["storageSlot"]?.Value<string>() == slot)
                    png = preview.CaptureAccountPng();
            } catch (System.Exception exception)
            { Debug.LogWarning("Account portrait capture unavailable: " + exception.Message); }
            Cleanup();
            if (png != null)
            {
                var upload = session.PublishKeeperPortrait(slot, key, png);
                while (!upload.IsCompleted) yield return null;
                // A false result or a task that did not run to completion counts as failure and
                // starts the 30-second retry window for this identity.
                if (upload.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && upload.Result)
                    completed[owner] = key;
                else { retryAfter = Time.realtimeSinceStartup + 30f; retryIdentity = owner + ":" + key; }
            } else { retryAfter = Time.realtimeSinceStartup + 30f; retryIdentity = owner + ":" + key; }
            Finish();
            // Replaying the last request picks up any change that arrived while this capture was
            // running.
            if (latest != null) Request(latest);
        }
        void Cleanup() { if (previewRoot != null) { previewRoot.SetActive(false); Destroy(previewRoot); previewRoot=null; } }
        void Finish()
        { Cleanup(); capture = null; pending = null; }
        /// <summary>
        /// Disabling stops any running capture and destroys its preview object, so a later Request
        /// can start fresh.
        /// </summary>
        void OnDisable() { if (capture!=null) StopCoroutine(capture); Finish(); }
        Coroutine capture; GameObject previewRoot; string pending, retryIdentity; float retryAfter;
        GameFlow latest; readonly Dictionary<string,string> completed = new Dictionary<string,string>();
    }
}
