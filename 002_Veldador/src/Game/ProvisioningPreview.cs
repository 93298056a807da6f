/*
 * Renders a one-off square thumbnail of an object. Each enabled MeshRenderer under the source is
 * copied onto layer 31 inside a hidden hierarchy, and the copies are centred on a point far from
 * the scene. One orthographic camera and one directional light, both limited to that layer, render
 * the copies once into a RenderTexture exposed as Image, and then the hierarchy is deactivated.
 * Whoever creates the preview owns it and must call Dispose to release the texture and destroy the
 * copies.
 */
#region Using Directives
using System;
using System.Linq;
using System.Net.Http;

using Veldador.Prototype;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

internal sealed class ProvisioningPreview : IDisposable
{
    private GameObject root;
    private RenderTexture texture;
    public Texture Image => texture;

    public ProvisioningPreview(Transform source, int size)
    {
        // HideAndDontSave keeps the hierarchy out of the hierarchy view and out of saved scenes,
        // so only Dispose removes it.
        root = new GameObject("Provisioning preview") { hideFlags = HideFlags.HideAndDontSave };
        Bounds bounds = default;
        bool first = true;
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>())
        {
            MeshRenderer sourceRenderer = filter.GetComponent<MeshRenderer>();
            // Filters without an enabled MeshRenderer or without a mesh are skipped.
            if (sourceRenderer == null || !sourceRenderer.enabled || filter.sharedMesh == null) continue;
            GameObject part = new GameObject("Preview mesh") { layer = 31 };
            part.transform.SetParent(root.transform);
            // Each copy takes the source's world position, rotation and lossy scale. The root is
            // still at the origin at this point, so these world values carry over unchanged.
            part.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
            part.transform.localScale = filter.transform.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer copy = part.AddComponent<MeshRenderer>();
            copy.sharedMaterials = sourceRenderer.sharedMaterials;
            // The first copy seeds the bounds so the default zero box at the origin is not merged
            // in. If nothing is copied, the bounds stay zero-sized at the origin.
            if (first) { bounds = copy.bounds; first = false; } else bounds.Encapsulate(copy.bounds);
        }
        // Centre the copy on a fixed point far from the scene.
        root.transform.position = new Vector3(10000f, 10000f, 10000f) - bounds.center;
        Vector3 focus = new Vector3(10000f, 10000f, 10000f);

        GameObject cameraObject = new GameObject("Preview camera");
        cameraObject.transform.SetParent(root.transform);
        Camera camera = cameraObject.AddComponent<Camera>();
        // The camera stays disabled so it renders only through the explicit Render call below.
        camera.enabled = false;
        camera.cullingMask = 1 << 31;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        camera.orthographic = true;
        // Both sizes follow the bounds diagonal. For example, bounds of 2x2x1 have a magnitude of
        // 3, giving an orthographic size of 1.74, a far plane of max(20, 15) = 20, and a camera
        // distance of 20 * 0.45 = 9 along the fixed diagonal.
        camera.orthographicSize = Mathf.Max(0.1f, bounds.size.magnitude * 0.58f);
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = Mathf.Max(20f, bounds.size.magnitude * 5f);
        camera.transform.position = focus + new Vector3(1f, 0.65f, -1f).normalized * camera.farClipPlane * 0.45f;
        camera.transform.LookAt(focus);

        GameObject lightObject = new GameObject("Preview light");
        lightObject.transform.SetParent(root.transform);
        lightObject.transform.rotation = Quaternion.Euler(40f, -35f, 0f);
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.cullingMask = 1 << 31;
        light.intensity = 1.3f;

        texture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
        camera.targetTexture = texture;
        camera.Render();
        // The image stays in the texture after the hierarchy is deactivated.
        root.SetActive(false);
    }

    public void Dispose()
    {
        // The GPU memory is released before the texture object itself is destroyed.
        if (texture != null)
        {
            texture.Release();
            UnityEngine.Object.Destroy(texture);
        }
        if (root != null) UnityEngine.Object.Destroy(root);
    }
}
