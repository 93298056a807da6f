/*
 * Keeps a set of TextMesh faces showing signText and scales each face to fit its paired size.
 * Configure supplies the faces and sizes. Update refreshes whenever signText differs from the
 * value last applied. In edit mode, text typed into a face is taken back into signText. When a
 * font atlas is rebuilt, its texture is copied into the materials of the faces using that font.
 */
using System;
using UnityEngine;

namespace Veldador.FullTown
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class EditableRoadSign : MonoBehaviour
    {
        [TextArea(1, 3), Tooltip("Lettering shown on both sides of this sign.")]
        public string signText = "Road sign";
        [SerializeField, HideInInspector] private TextMesh[] faces;
        [SerializeField, HideInInspector] private Vector2[] sizes;
        /// <summary>
        /// This is the text last written to the faces; resetting it to null forces the next Update
        /// to refresh.
        /// </summary>
        private string applied;

        public void Configure(TextMesh[] labels, Vector2[] dimensions)
        {
            faces = labels; sizes = dimensions; Refresh();
        }

        private void OnEnable()
        {
            // A sign still holding the placeholder text takes over the first face's existing
            // non-blank text.
            if (signText == "Your building name" && faces != null && faces.Length > 0 &&
                faces[0] != null && !string.IsNullOrWhiteSpace(faces[0].text))
            {
                signText = faces[0].text;
            }
            applied = null;
            Font.textureRebuilt += AtlasChanged;
        }
        private void OnDisable() { Font.textureRebuilt -= AtlasChanged; }

        private void AtlasChanged(Font font)
        {
            if (faces == null) return;
            foreach (TextMesh face in faces)
                if (face != null && face.font == font)
                    face.GetComponent<Renderer>().sharedMaterial.mainTexture = font.material.mainTexture;
        }

        private void Update()
        {
            // Outside play mode, once signText has been applied, a face whose text differs from
            // the trimmed signText is copied back into signText. The refresh below then writes
            // that text to every face.
            if (!Application.isPlaying && applied == signText && faces != null)
                foreach (TextMesh face in faces)
                    if (face != null && face.text != (signText ?? "").Trim())
                    {
                        AdoptAuthoredText(face.text);
                        break;
                    }
            if (applied != signText) Refresh();
        }

        private void AdoptAuthoredText(string text)
        {
            signText = text;
        }

        public void Refresh()
        {
            if (faces == null || sizes == null) return;
            applied = signText;
            // Faces are only processed for indices that both arrays share.
            for (int index = 0; index < faces.Length && index < sizes.Length; index++)
            {
                TextMesh face = faces[index]; if (face == null) continue;
                face.text = (signText ?? "").Trim(); AtlasChanged(face.font);
                face.transform.localScale = Vector3.one;
                Vector3 bounds = face.GetComponent<Renderer>().localBounds.size;
                // A uniform fit factor fills the size on its limiting axis. A size of (2, 0.5)
                // over bounds of (4, 0.25) gives min(0.5, 2) = 0.5. The result is then capped at
                // the size's height.
                float fit = Mathf.Min(sizes[index].x / Mathf.Max(0.001f, bounds.x),
                                      sizes[index].y / Mathf.Max(0.001f, bounds.y));
                face.transform.localScale = Vector3.one * Mathf.Min(fit, sizes[index].y);
            }
        }
    }
}
