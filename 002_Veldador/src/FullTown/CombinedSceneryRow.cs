/*
 * A component holding a backup path and a source count, both hidden from the Inspector.
 */
using UnityEngine;

namespace Veldador.FullTown
{
    [DisallowMultipleComponent]
    public sealed class CombinedSceneryRow : MonoBehaviour
    {
        [HideInInspector] public string backupPath;
        [HideInInspector] public int sourceCount;
    }
}
