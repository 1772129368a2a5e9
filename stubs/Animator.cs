// Stand-in for the engine's Animator (UnityEngine): it keeps its parameters and plays the clips of a
// controller that the scene gives it, sending each clip's events by name to its object.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimatorController
    {
        public readonly Dictionary<string, float> defaults = new Dictionary<string, float>();
        public readonly List<Clip> clips = new List<Clip>();

        public class Clip
        {
            public string name;
            public float length = float.PositiveInfinity;
            public string trigger;             // entered by this trigger...
            public string whenInt;             // ...only while this int parameter...
            public int intValue;               // ...has this value
            public string speedBy;             // runs faster by this float parameter
            public string loopWhile;           // entered, and looped, while this float parameter is above zero
            public (float time, string function)[] events = { };
        }
    }

    public class Animator : Component
    {
        public AnimatorController controller;
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        private AnimatorController.Clip _clip;
        private float _time;

        // The name of the clip playing, for the host.
        public string clip => _clip?.name;

        private float Get(string name) =>
            _values.TryGetValue(name, out var v) ? v : controller != null && controller.defaults.TryGetValue(name, out v) ? v : 0;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInteger(string name, int value) => _values[name] = value;
        public void SetBool(string name, bool value) => _values[name] = value ? 1 : 0;

        public void SetTrigger(string name)
        {
            var next = controller?.clips.Find(c => c.trigger == name && (c.whenInt == null || Get(c.whenInt) == c.intValue));
            if (next != null) Enter(next);
        }

        public void Play(string name) => Enter(controller?.clips.Find(c => c.name == name) ?? new AnimatorController.Clip { name = name });

        private void Enter(AnimatorController.Clip next)
        {
            _clip = next;
            _time = 0;
        }

        internal void Advance(float deltaTime)
        {
            if (_clip == null)
            {
                var looping = controller?.clips.Find(c => c.loopWhile != null && Get(c.loopWhile) > 0);
                if (looping == null) return;
                Enter(looping);
            }
            var playing = _clip;
            var from = _time;
            _time += deltaTime * (playing.speedBy == null ? 1 : Get(playing.speedBy));
            foreach (var e in playing.events)
                if (e.time > from && e.time <= _time) gameObject.Send(e.function);
            if (_clip != playing || _time < playing.length) return;
            if (playing.loopWhile != null && Get(playing.loopWhile) > 0) _time -= playing.length;
            else _clip = null;
        }
    }
}
