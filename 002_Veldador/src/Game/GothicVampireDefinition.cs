using UnityEngine;

namespace Veldador.Game {
  /// Shared descriptor for the imported asset, controller and walk test.
  public sealed class GothicVampireDefinition : ScriptableObject {
    /// <summary>
    /// Fixed reference height in the same units as standingHeight.
    /// </summary>
    public const float Height = 2.59f;
    public GameObject model;
    public AnimationClip idle, walk, run, attack;
    public float standingHeight, floor, walkSpeed, runSpeed;

    public static GothicVampireDefinition Load() => Resources.Load<GothicVampireDefinition>("GothicVampire/Definition");
  }
}
