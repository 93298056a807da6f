using UnityEngine;
using UnityEngine.SceneManagement;
namespace Veldador.Game {
// Start-menu presentation stage: its camera and the Keeper's spot.
public sealed class StartBackdrop : MonoBehaviour {
 public Camera view; public Transform keeperSpot;
 void Start() {
  // The startup screen is added only when no game flow runs and the town
  // scene is not loaded.
  if (GameFlow.Current == null && !SceneManager.GetSceneByName("VeldadorTown").isLoaded) gameObject.AddComponent<StartupScreen>();
 }
}
}
