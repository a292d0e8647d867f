// Stand-in for the Unity engine, not the engine itself: the camera, the animator (it keeps its
// parameters; Play draws nothing) and particle systems (they count what they emit).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();

        public static int StringToHash(string name) => name.GetHashCode();
        public void SetFloat(int id, float value) => parameters[id] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public float GetFloat(string name) => parameters.TryGetValue(StringToHash(name), out object value) ? (float)value : 0;
        public bool GetBool(string name) => parameters.TryGetValue(StringToHash(name), out object value) && (bool)value;
        public void Play(string stateName, int layer, float normalizedTime) { }
    }

    public class ParticleSystem : Component
    {
        public int emitCount { get; private set; }
        public void Emit(int count) => emitCount += count;
    }
}
