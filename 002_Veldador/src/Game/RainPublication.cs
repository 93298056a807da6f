using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.Workshop;

namespace Veldador.Game
{
    /// <summary>
    /// Follows the rain zones the server publishes for the entered town. The first poll reads the
    /// whole catalog ("unity-rain"); later polls, every 30 seconds, read only its revision
    /// ("unity-rain-revision", whose reply carries "revision") and read the whole catalog again
    /// when the revision moved. Without a session, or while nothing valid is published, Catalog is
    /// null and the scenes' own rain zones apply.
    /// </summary>
    public sealed class RainPublication : IDisposable
    {
        const float PollSeconds = 30f;
        const string BuiltIn = "Built-in weather";
        WorkshopSession session;
        Task<JObject> request;
        bool requestedRevision, wholeCatalogDue = true;
        float nextPoll;
        public string Status { get; private set; } = BuiltIn;
        public RainCatalog Catalog { get; private set; }

        /// <summary>
        /// Called every frame with the session to follow, or null. A different session drops what
        /// the previous one published.
        /// </summary>
        public void Tick(WorkshopSession value)
        {
            if (value != session) { Dispose(); session = value; }
            if (session == null) return;
            if (request != null)
            {
                if (!request.IsCompleted) return;
                Task<JObject> done = request; request = null;
                Receive(done);
            }
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + PollSeconds;
            requestedRevision = Catalog != null && !wholeCatalogDue;
            request = session.ReadRainPublication(requestedRevision);
        }

        void Receive(Task<JObject> done)
        {
            // A failed poll keeps the catalog held so far; the next poll tries again.
            if (done.Status != TaskStatus.RanToCompletion)
            {
                if (Catalog == null) Status = BuiltIn + " (rain publication unavailable: " +
                    (done.Exception?.GetBaseException().Message ?? "cancelled") + ")";
                return;
            }
            // A null reply means the session was not ready or its binding changed.
            JObject response = done.Result;
            if (response == null) return;
            if (requestedRevision)
            {
                // A moved revision is read whole at once.
                if ((int?)response["revision"] != Catalog.Revision) { wholeCatalogDue = true; nextPoll = 0f; }
                return;
            }
            wholeCatalogDue = false;
            try
            {
                Catalog = RainCatalog.Read(response);
                Status = Catalog.Revision > 0 ? "Published rain zones, revision " + Catalog.Revision : BuiltIn;
            }
            catch (FormatException error)
            {
                Catalog = null;
                Status = BuiltIn + " (" + error.Message + ")";
            }
        }

        public void Dispose()
        {
            session = null; request = null; Catalog = null;
            wholeCatalogDue = true; nextPoll = 0f; Status = BuiltIn;
        }
    }
}
