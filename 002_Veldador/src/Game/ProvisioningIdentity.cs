#region Using Directives
using System.Net.Http;

using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

/// <summary>
/// Identifies a provisioning object by its id.
/// </summary>
public sealed class ProvisioningIdentity : MonoBehaviour
{
    /// <summary>
    /// Used to look up the object's provisioning id.
    /// </summary>
    public string objectId;
}
