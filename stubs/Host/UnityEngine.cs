// Stand-in for Unity (UnityEngine): only the members the plug-in calls, so its code can run without the engine.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public class MonoBehaviour
    {
        /// <summary>
        /// Calls the named parameterless method on this object, private ones too, as the engine
        /// calls Update each frame.
        /// </summary>
        public void SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }
}
