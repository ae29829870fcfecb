// Stand-in for small engine services: Random, Resources, SystemInfo and ColorUtility.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Vector3 onUnitSphere
        {
            get { var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); return v.magnitude < 1e-4f ? Vector3.up : v.normalized; }
        }
    }

    public static class Resources
    {
        // Every live object of the type, in the scene or not (the game stand-in's assets are live objects too).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.AllObjects()) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public static class SystemInfo
    {
        // No window is opened by the stand-in's host, but its GUI objects are built as in a desktop game.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 k = c;
            return $"{k.r:X2}{k.g:X2}{k.b:X2}";
        }
    }
}
