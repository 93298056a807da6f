using UnityEngine;

namespace Veldador.Game {

// Saves enough metadata to reproduce a map from orthographic state.
public sealed class FlatMapData : ScriptableObject {
	public Texture2D texture;
	/// <summary>
	/// World-space area covered by the texture; Uv maps positions inside it to texture coordinates.
	/// </summary>
	public Bounds bounds;
}
}
