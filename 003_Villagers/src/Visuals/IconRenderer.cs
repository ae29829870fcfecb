/*
 * Draws a prefab's visible meshes into a 128-pixel transparent texture and wraps it as a sprite.
 * The meshes are copied into a temporary studio object on an unnamed layer, framed by a disabled
 * camera placed from their bounds, lit by one directional light limited to that layer, then
 * rendered once and read back. A missing graphics device, no free layer, an empty frame or any
 * exception gives null, and the finally block restores the active render texture and destroys
 * every temporary object.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Villagers.Visuals
{
    /// <summary>
    /// Renders a small framed model to a sprite, like the icons of the vanilla
    /// menu pieces, for pieces that have no painted icon.
    /// </summary>
    internal static class IconRenderer
    {
        /// <summary>
        /// Edge length in pixels of both the render target and the icon texture.
        /// </summary>
        private const int Size = 128;
        private const float FieldOfView = 30f;
        /// <summary>
        /// The studio root sits at this fixed point; the camera is placed from the copies' bounds,
        /// so it follows wherever the studio is.
        /// </summary>
        private static readonly Vector3 StudioPosition = new Vector3(0f, 5000f, 0f);

        /// <summary>Returns null if the GPU cannot render (some dedicated servers):
        /// it is only cosmetic, the previous icon is kept.</summary>
        internal static Sprite Render(GameObject prefab)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            // Camera and light see only this layer, so no other scene object appears in or lights
            // the icon; with no unnamed layer there is no icon.
            int layer = FreeLayer();
            if (layer < 0) return null;

            GameObject studio = null;
            GameObject cameraObject = null;
            GameObject lightObject = null;
            RenderTexture target = null;
            RenderTexture previousTarget = RenderTexture.active;
            try
            {
                // Model copy inside the studio.
                studio = new GameObject("Villagers_IconStudio") { transform = { position = StudioPosition } };
                // Combined with each renderer's local-to-world matrix, this gives the part's
                // placement relative to the prefab root, so the copy keeps the model's layout
                // wherever the prefab itself sits.
                Matrix4x4 worldToStudio = prefab.transform.worldToLocalMatrix;
                foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null || !renderer.enabled) continue;
                    // Any inactive object from the renderer up to, but not including, the prefab
                    // root hides it; the root's own flag is not checked, so an inactive prefab
                    // still renders.
                    if (IsHidden(renderer.transform, prefab.transform)) continue;

                    Matrix4x4 location = worldToStudio * renderer.transform.localToWorldMatrix;
                    GameObject part = new GameObject(renderer.name) { layer = layer };
                    part.transform.SetParent(studio.transform, false);
                    // Translation from the last matrix column, then rotation and scale, rebuild
                    // the relative placement under the studio.
                    part.transform.localPosition = location.GetColumn(3);
                    part.transform.localRotation = location.rotation;
                    part.transform.localScale = location.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }

                Renderer[] parts = studio.GetComponentsInChildren<Renderer>();
                // The finally block still runs on this and the later early returns, so the studio
                // is destroyed.
                if (parts.Length == 0) return null;
                Bounds bounds = parts[0].bounds;
                foreach (Renderer renderer in parts.Skip(1)) bounds.Encapsulate(renderer.bounds);

                // 24-bit depth buffer and 4x multisampling to smooth the model's edges.
                target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };

                cameraObject = new GameObject("Villagers_IconCamera");
                Camera camera = cameraObject.AddComponent<Camera>();
                // Disabled so it draws only on the explicit Render call; the clear colour has zero
                // alpha, so the icon's background is transparent.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = 1 << layer;
                camera.fieldOfView = FieldOfView;
                camera.targetTexture = target;
                // Pitched 20 degrees down and turned 205 degrees around Y, so the model is seen
                // from above at an angle.
                Vector3 front = (Quaternion.Euler(20f, 205f, 0f) * Vector3.forward); // camera looking at the model
                // Distance at which a sphere of radius r around the bounds fits the field of view:
                // r divided by sin 15 degrees, about 3.86r, so 3.86 for r=1. The near and far
                // planes then bracket that sphere with a margin of r on either side.
                float dist = bounds.extents.magnitude / Mathf.Sin(FieldOfView * Mathf.Deg2Rad * 0.5f);
                camera.transform.position = bounds.center - front * dist;
                camera.transform.rotation = Quaternion.LookRotation(front);
                camera.nearClipPlane = Mathf.Max(0.05f, dist - bounds.extents.magnitude * 2f);
                camera.farClipPlane = dist + bounds.extents.magnitude * 2f;

                lightObject = new GameObject("Villagers_IconLight");
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.3f;
                light.cullingMask = 1 << layer;
                light.transform.rotation = Quaternion.Euler(35f, 160f, 0f);

                camera.Render();

                // ReadPixels reads from the active render texture, so the target must be active
                // here; the previous one is put back in finally.
                RenderTexture.active = target;
                Texture2D icon = new Texture2D(Size, Size, TextureFormat.ARGB32, false)
                {
                    name = prefab.name + "_icon"
                };
                icon.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                icon.Apply();
                // Counts pixels with alpha above 16; out of 16384 pixels the check fails at 327 or
                // fewer, and the unused texture is destroyed.
                int covered = icon.GetPixels32().Count(pixel => pixel.a > 16);
                if (covered * 50 < Size * Size) // less than 2% of the frame: nothing got rendered
                {
                    VillagersPlugin.Log.LogWarning($"Icon for '{prefab.name}' came out empty: keeping the previous icon.");
                    Object.Destroy(icon);
                    return null;
                }
                return Sprite.Create(icon, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (Exception exception)
            {
                VillagersPlugin.Log.LogWarning($"Icon for '{prefab.name}' not rendered: {exception.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = previousTarget;
                if (studio != null) Object.Destroy(studio);
                if (cameraObject != null) Object.Destroy(cameraObject);
                if (lightObject != null) Object.Destroy(lightObject);
                if (target != null)
                {
                    // Release frees the texture's GPU memory before the object is destroyed; the
                    // icon texture is left alone because the returned sprite uses it.
                    target.Release();
                    Object.Destroy(target);
                }
            }
        }

        private static bool IsHidden(Transform part, Transform root)
        {
            for (Transform current = part; current != null && current != root; current = current.parent)
                if (!current.gameObject.activeSelf) return true;
            return false;
        }

        private static int FreeLayer()
        {
            // Layers 0 to 7 are Unity's built-in layers, so only 8 to 31 are searched, from the
            // top, for one with no name.
            for (int layer = 31; layer >= 8; layer--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
            return -1;
        }
    }
}
