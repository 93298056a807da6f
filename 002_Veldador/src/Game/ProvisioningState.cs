/*
 * Null-tolerant lookups into the saved state JSON. Each one returns the nested object, or null
 * when any level is missing or is not an object.
 */
#region Using Directives
using System.Net.Http;

using Veldador.Prototype;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

/// <summary>
/// Read-only helpers over the saved provisioning state.
/// </summary>
internal static class ProvisioningState
{
    /// <summary>
    /// Reads state.gardening.beds[bedId].
    /// </summary>
    internal static JObject Planting(JObject state, string bedId)
    {
        return ((state?["gardening"] as JObject)?["beds"] as JObject)?[bedId] as JObject;
    }
    internal static JObject CookingJob(JObject state)
    {
        return (state?["cooking"] as JObject)?["job"] as JObject;
    }
}
