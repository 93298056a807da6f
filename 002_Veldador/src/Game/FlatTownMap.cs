using UnityEngine;

namespace Veldador.Game {

// Stores only several picture metadata fields and byte data in the
// runtime asset. Full editing metadata lives in the source workshop scene.
// Validation: fetched bounds cover terrain/island contents; runtime drawing is exercised by the
// live player when clicking a filtered map object or map administrator.
public sealed class FlatTownMap {
	private FlatMapData data;
	private RenderTexture roundTexture;
	private Rect previous;
	private bool ready;
	/// <summary>
	/// U and V are measured from the max edge, so they increase toward decreasing x and z. E.g.
	/// bounds 100 wide, range 10, aspect 1 give a span of 0.2; a centre at max.x - 50 gives U from
	/// 0.4 to 0.6.
	/// </summary>
	public static Rect Uv(Bounds bounds, Vector3 center, float range, float aspect) {
		Vector2 span = new(2 * range * aspect / bounds.size.x, 2 * range / bounds.size.z);
		return new Rect(new Vector2((bounds.max.x - center.x) / bounds.size.x,
			(bounds.max.z - center.z) / bounds.size.z) - span / 2, span);
	}
	public void Prepare(Camera projection) {
		data ??= Resources.Load<FlatMapData>("Hud/FlatMap/Overview");
		if (data == null) return;
		var current = Uv(data.bounds, projection.transform.position,
			projection.orthographicSize, projection.aspect);
		// Allocated once at 384 x 384 and reused; Dispose releases it.
		if (roundTexture == null) roundTexture = new RenderTexture(384, 384, 0) { name = "Flat minimap crop" };
		// Cropping a 4K terrain texture costs more than the scene render itself;
		// repeat only when the position, zoom, or aspect produce a new pan region.
		if (!ready || (current.position - previous.position).sqrMagnitude > 1e-8f || current.size != previous.size) {
			var active = RenderTexture.active;
			try {
				Graphics.Blit(data.texture, roundTexture, current.size, current.position);
			} finally { RenderTexture.active = active; }
			previous = current; ready = true;
		}
	}
	public void Draw(Rect area, Camera projection, bool round = false) {
		if (Event.current.type != EventType.Repaint) return;
		data ??= Resources.Load<FlatMapData>("Hud/FlatMap/Overview");
		if (data == null) return;
		// Clamping the whole match bounds to terrain area while centring picks
		// the wrong half of a wide Winchester map and half to two-thirds of a tall
		// one. Use the player's actual orthographic range and across-map aspect.
		if (round) {
			// Clip the crop to a disc.
			if (ready) GUI.DrawTexture(area, roundTexture, ScaleMode.StretchToFill, true, 0,
				Color.white, 0, area.width / 2);
			return;
		}
		// The square style samples the full texture directly with the current UV, so it needs no
		// Prepare.
		GUI.DrawTextureWithTexCoords(area, data.texture,
			Uv(data.bounds, projection.transform.position,
				projection.orthographicSize, projection.aspect));
	}
	public void Dispose() {
		if (roundTexture == null) return;
		roundTexture.Release();
		Object.Destroy(roundTexture);
		roundTexture = null;
	}
}
}
