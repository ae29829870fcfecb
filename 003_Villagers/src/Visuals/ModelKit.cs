using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers.Visuals
{
    /// <summary>
    /// Shared helpers for the village model scripts: copying prefab visuals, measuring bounds,
    /// emitting built meshes, adding colliders and deriving materials.
    /// </summary>
    internal static class ModelKit
    {
        // Materials and meshes built at runtime are session-lifetime assets, kept here until
        // ReleaseCreated destroys them.
        private static readonly List<UnityEngine.Object> Created = new List<UnityEngine.Object>();

        /// <summary>
        /// Registers a runtime-built asset so ReleaseCreated can destroy it later; returns the same
        /// object so calls can be wrapped inline.
        /// </summary>
        internal static T Track<T>(T obj) where T : UnityEngine.Object
        {
            Created.Add(obj);
            return obj;
        }

        internal static void ReleaseCreated()
        {
            // Entries already destroyed elsewhere compare equal to null under Unity's overloaded
            // operator, so they are skipped rather than destroyed twice.
            foreach (var obj in Created)
            {
                if (obj != null)
                {
                    UnityEngine.Object.Destroy(obj);
                }
            }
            // The list is cleared even for skipped entries, so a second call does nothing.
            Created.Clear();
        }

        /// <summary>
        /// Instantiates a prefab's own visual: the root mesh plus the child meshes EXCEPT the
        /// state variants (WearNTear.m_worn and m_broken, unless one of them is m_new).
        /// Colliders are stripped unless requested. Null when the prefab is missing.
        /// </summary>
        internal static GameObject CopyVisual(ZNetScene scene, string prefabName, Transform parent, bool keepColliders)
        {
            // A missing prefab is logged and yields null; callers must handle null, as the pantry
            // does with its plain cylinder.
            var source = scene.GetPrefab(prefabName);
            if (source == null)
            {
                VillagersPlugin.Log.LogWarning("Prefab '" + prefabName + "' not found for a village model.");
                return null;
            }
            return CopyVisual(source, parent, keepColliders);
        }

        internal static GameObject CopyVisual(GameObject prefab, Transform parent, bool keepColliders = false)
        {
            // Instantiated with worldPositionStays false, so the prefab's local transform is kept
            // relative to the parent.
            var visual = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Overrides the "(Clone)" suffix Instantiate adds, so the copy keeps the prefab's own
            // name.
            visual.name = prefab.name;

            var wear = visual.GetComponent<WearNTear>();
            if (wear != null)
            {
                // The WearNTear component is read before the script-stripping pass below destroys
                // it, so its state references must be taken first.
                GameObject[] states = { wear.m_worn, wear.m_broken };
                foreach (var state in states)
                {
                    // If m_worn or m_broken is the same object as m_new, destroying it would
                    // remove the visible model, so it is kept.
                    if (state != null && state != wear.m_new)
                    {
                        // DestroyImmediate is used so the later GetComponentsInChildren passes no
                        // longer see the removed state objects.
                        UnityEngine.Object.DestroyImmediate(state);
                    }
                }
            }

            // Pieces bring behaviour (WearNTear, Destructible, TeleportWorld...): strip every
            // script, then lights, sounds, lens flares and loose particle objects.
            foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            // The list is reversed so child components are handled before their parents. ToList
            // takes a snapshot, so the loop survives objects being destroyed while it runs.
            foreach (var comp in visual.GetComponentsInChildren<Component>(true).Reverse().ToList())
            {
                // Components already destroyed along with an earlier game object show up as null
                // here.
                if (comp == null || comp is Transform)
                {
                    continue;
                }
                // The match is on the type name, so any type with one of these names is treated
                // the same way.
                switch (comp.GetType().Name)
                {
                    case "ParticleSystem":
                    case "ParticleSystemRenderer":
                        // Particle objects that also carry a mesh, or that are the root itself,
                        // are kept; removing them would delete real geometry or the whole copy.
                        if (comp.gameObject != visual && comp.GetComponent<MeshFilter>() == null)
                        {
                            UnityEngine.Object.DestroyImmediate(comp.gameObject);
                        }
                        // Continue skips the component destroy below; the particle object was
                        // either removed whole or left as it is.
                        continue;
                    case "Light":
                    case "AudioSource":
                    case "LensFlare":
                        // Break falls through to destroying just this component while keeping its
                        // game object.
                        break;
                    default:
                        continue;
                }
                UnityEngine.Object.DestroyImmediate(comp);
            }

            // Rigidbodies are always removed, even when colliders stay, so a kept collider is
            // static and never simulated.
            foreach (var rb in visual.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            if (!keepColliders)
            {
                foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }

            // Renderers keep only the structural materials of the prefab: snow/wet overlays are
            // dropped, and a renderer left with none is removed.
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true).Where(r => r != null))
            {
                // Removing overlay materials shifts the remaining ones to lower slots, which can
                // change which submesh each material draws.
                var kept = renderer.sharedMaterials.Where(m => m != null && !IsOverlay(m)).ToArray();
                if (kept.Length == 0)
                {
                    // This destroys the renderer's whole game object, including any children under
                    // it.
                    UnityEngine.Object.DestroyImmediate(renderer.gameObject);
                }
                else if (kept.Length != renderer.sharedMaterials.Length)
                {
                    renderer.sharedMaterials = kept;
                }
            }
            return visual;
        }

        /// <summary>
        /// Scales a copied visual so its height (in `space` units) matches, with a width guard so a
        /// squat structure is not blown out of proportion. Returns the resulting local bounds.
        /// </summary>
        internal static Bounds FitHeight(GameObject visual, Transform space, float height, float maxWidth)
        {
            var bounds = LocalBounds(visual.transform, space);
            // For a flat or empty copy (height at most 0.001) nothing is scaled, which avoids
            // dividing by zero; the unchanged bounds are returned.
            if (bounds.size.y > 0.001f)
            {
                float factor = height / bounds.size.y;
                // Example: bounds 2 high by 1.5 wide with height 0.95 give factor 0.475 and width
                // 0.7125; with maxWidth 0.7 the factor is cut to about 0.4667.
                float width = Mathf.Max(bounds.size.x, bounds.size.z) * factor;
                if (width > maxWidth)
                {
                    factor *= maxWidth / width;
                }
                // The scale is multiplied rather than set, so any scale already on the copy is
                // kept in proportion.
                visual.transform.localScale *= factor;
            }
            // Bounds are measured again after scaling so the caller can place the copy using its
            // scaled size.
            return LocalBounds(visual.transform, space);
        }

        /// <summary>Bounds of every mesh under `root`, expressed in `space` local coordinates.</summary>
        internal static Bounds LocalBounds(Transform root, Transform space)
        {
            // Measuring all eight corners in `space` keeps rotated children correct; transforming
            // a world AABB would overestimate the box.
            var toLocal = space.worldToLocalMatrix;
            var set = false;
            var bounds = new Bounds();
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Mesh filters without a renderer draw nothing and are left out of the measured
                // size.
                if (filter.sharedMesh == null || filter.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                var matrix = toLocal * filter.transform.localToWorldMatrix;
                var mb = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the -/+ sign on x, y and z; 0 to 7 covers every
                    // corner.
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    var point = matrix.MultiplyPoint3x4(corner);
                    if (!set)
                    {
                        // The first point seeds the box, so the origin is not wrongly included.
                        // With no meshes at all, an empty box at the origin is returned.
                        bounds = new Bounds(point, Vector3.zero);
                        set = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return bounds;
        }

        /// <summary>Emits a built mesh as a child object, tracked for release. Null when empty.</summary>
        internal static GameObject Emit(Transform parent, string name, MeshBuilder builder, Material material)
        {
            return Emit(parent, name, builder, material, Vector3.zero, Quaternion.identity);
        }

        internal static GameObject Emit(Transform parent, string name, MeshBuilder builder, Material material,
            Vector3 position, Quaternion rotation)
        {
            // An empty builder produces no object and no tracked mesh, so callers must accept
            // null.
            if (builder.IsEmpty)
            {
                return null;
            }
            var mesh = Track(builder.Build(name));
            // The child takes the parent's layer so it renders and collides like the piece it is
            // attached to.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Box collider child on the parent's layer. Script pieces carry no colliders of their
        /// own, so every structure adds the blocks it needs.
        /// </summary>
        internal static void AddBoxCollider(Transform parent, Vector3 center, Vector3 size, Quaternion rotation)
        {
            // The collider's size is its local box; the child's rotation turns it inside the
            // parent.
            var go = new GameObject("model_collider") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            var bc = go.AddComponent<BoxCollider>();
            bc.size = size;
        }

        internal static Material DarkWood(ZNetScene scene)
        {
            // The prefabs are tried in this order, and Custom/Piece materials are preferred across
            // all of them.
            return FindMaterial(scene, "darkwood_beam", "darkwood_pole", "wood_beam");
        }

        /// <summary>Independent dark metal: copy of a wood template, tinted and made metallic.</summary>
        internal static Material Metal(Material template, string name)
        {
            // Copying the template keeps it unchanged; the shader properties that are set are set
            // only when the shader has them.
            var material = Track(new Material(template) { name = name });
            SetColorIfPresent(material, "_Color", new Color(0.32f, 0.32f, 0.34f));
            SetFloatIfPresent(material, "_Metallic", 0.75f);
            SetFloatIfPresent(material, "_Glossiness", 0.45f);
            return material;
        }

        /// <summary>Independent material: copy of a wood template with one base color.</summary>
        internal static Material Tinted(Material template, string name, Color color)
        {
            var material = Track(new Material(template) { name = name });
            SetColorIfPresent(material, "_Color", color);
            return material;
        }

        /// <summary>
        /// A Tinted copy without the wood grain: _MainTex becomes plain white and _BumpMap is
        /// dropped so the base colour reads flat.
        /// </summary>
        internal static Material Painted(Material template, string name, Color color)
        {
            var material = Tinted(template, name, color);
            // The texture is only replaced on the copy; the template's texture stays untouched.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", null);
            }
            return material;
        }

        /// <summary>
        /// First non-overlay material of the listed prefabs, a Custom/Piece one preferred.
        /// </summary>
        internal static Material FindMaterial(ZNetScene scene, params string[] prefabs)
        {
            // In the first pass only Custom/Piece materials count; the second pass accepts any
            // non-overlay material. Null means nothing matched either pass.
            foreach (var pieceShaderOnly in new[] { true, false })
            {
                foreach (var name in prefabs)
                {
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null)
                    {
                        continue;
                    }
                    // Only MeshRenderers are searched, so skinned or particle renderers are never
                    // used as the source.
                    foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        foreach (var material in renderer.sharedMaterials)
                        {
                            if (material == null || IsOverlay(material))
                            {
                                continue;
                            }
                            if (pieceShaderOnly && material.shader?.name != "Custom/Piece")
                            {
                                continue;
                            }
                            return material;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// First non-overlay material of the listed prefabs whose asset name contains
        /// `namePart` (case-insensitive); names containing "alpha" are taken only when nothing
        /// else matches. The material's texture gets wrap mode Repeat.
        /// </summary>
        internal static Material FindMaterialNamed(ZNetScene scene, string namePart, params string[] prefabs)
        {
            // Names containing "alpha" are taken only in the second pass, so any non-alpha match
            // in any listed prefab wins over them.
            foreach (var allowAlpha in new[] { false, true })
            {
                foreach (var name in prefabs)
                {
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null)
                    {
                        continue;
                    }
                    foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (var material in renderer.sharedMaterials)
                        {
                            if (material == null || IsOverlay(material))
                            {
                                continue;
                            }
                            if (material.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            if (!allowAlpha && material.name.IndexOf("alpha", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                            if (material.HasProperty("_MainTex") && material.mainTexture != null)
                            {
                                // This changes the wrap mode on the shared texture asset itself,
                                // so every user of that texture is affected.
                                material.mainTexture.wrapMode = TextureWrapMode.Repeat;
                            }
                            return material;
                        }
                    }
                }
            }
            VillagersPlugin.Log.LogWarning("No '" + namePart + "' material found in " + string.Join(", ", prefabs) + ".");
            return null;
        }

        private static bool IsOverlay(Material material)
        {
            var name = material.name.ToLowerInvariant();
            var shader = material.shader != null ? material.shader.name.ToLowerInvariant() : string.Empty;
            // "wet" is checked only in the material name, while "snow" is checked in both the name
            // and the shader name.
            return name.Contains("snow") || shader.Contains("snow") || name.Contains("wet");
        }

        private static void SetColorIfPresent(Material material, string property, Color value)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, value);
            }
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }
    }
}
