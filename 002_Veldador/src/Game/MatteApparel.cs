using UnityEngine;

namespace Veldador.Game; // Lighting guard for outfit fabric and non-coat detail.

/// <summary>Keeps cloth and rigid wardrobe detail diffuse under Universal Render Pipeline's default environment.</summary>
public static class MatteApparel
{
    public static void Apply(Material material)
    {
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Smoothness", 0f);
        material.SetFloat("_SpecularHighlights", 0f);
        material.SetFloat("_EnvironmentReflections", 0f);
        // The keywords are enabled as well as the floats.
        material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
    }
}
