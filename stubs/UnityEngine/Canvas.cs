// Stand-in for Canvas, Camera and RectTransformUtility: screen-space projection, no rendering.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool overrideSorting { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Camera.main here is a plain settable property that stays null until assigned, whereas
        /// Unity's is read-only and finds the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Render has an empty body and draws nothing, unlike Unity, where it renders the camera's
        /// view into its target.
        /// </summary>
        public void Render() { }
        /// <summary>
        /// The pixel size is always the screen size in this stub, while Unity's depends on the
        /// camera's viewport rect and its targetTexture.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Perspective projection of the camera's transform onto the screen (z is the distance in front).
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (local.z == 0f) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            return new Vector3(Screen.width / 2f + local.x * f / local.z, Screen.height / 2f + local.y * f / local.z, local.z);
        }
        public Ray ScreenPointToRay(Vector3 s)
        {
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            Vector3 dir = new Vector3(s.x - Screen.width / 2f, s.y - Screen.height / 2f, f);
            return new Ray(transform.position, transform.TransformDirection(dir.normalized));
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        // The screen point in the rectangle's own plane (an overlay canvas's world space is screen space).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world = screenPoint;
            if (cam != null)
            {
                // Where the camera's ray through the point meets the rectangle's plane.
                Ray ray = cam.ScreenPointToRay(screenPoint);
                float facing = Vector3.Dot(ray.direction, rect.forward);
                if (Mathf.Abs(facing) < 1e-6f) return false;
                world = ray.GetPoint(Vector3.Dot(rect.position - ray.origin, rect.forward) / facing);
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 p, Camera cam = null)
        {
            var c = new Vector3[4]; rt.GetWorldCorners(c);
            Vector2 a = WorldToScreenPoint(cam, c[0]), b = WorldToScreenPoint(cam, c[2]);
            return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y;
        }
    }
}
