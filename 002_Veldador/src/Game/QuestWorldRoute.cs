/*
 * Unity component holding one quest's route as serialized data: named stops tied to scene objects,
 * and connections between stops by index, some marked as alternatives.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UColor = UnityEngine.Color;
using UnityEngine;
namespace Veldador.Game;

public sealed class QuestWorldRoute : MonoBehaviour
{
    [Serializable] public sealed class Stop { public string stepId, label; public GameObject target; }
    [Serializable] public sealed class Connection { public int from, to; public bool alternative; }

    public string questId, questTitle, source;
    public Stop[] stops = [];
    public Connection[] connections = [];
}
