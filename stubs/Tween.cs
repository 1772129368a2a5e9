// Stand-in for the tween library (DG.Tweening): each tween moves a value linearly from where it is to the
// end over the duration in scaled time; a new tween of the same value replaces the running one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class Tween
    {
        internal UnityEngine.Object target;
        internal string value;
        internal float duration, elapsed;
        internal Action<float> apply;
    }

    public static class ShortcutExtensions
    {
        private static readonly List<Tween> _running = new List<Tween>();

        public static Tween DOFade(this CanvasGroup target, float endValue, float duration)
        {
            var from = target.alpha;
            return Run(target, "alpha", duration, s => target.alpha = from + (endValue - from) * s);
        }

        public static Tween DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            var from = target.localPosition;
            return Run(target, "localPosition", duration, s => target.localPosition = from + (endValue - from) * s);
        }

        public static Tween DOOrthoSize(this Camera target, float endValue, float duration)
        {
            var from = target.orthographicSize;
            return Run(target, "orthographicSize", duration, s => target.orthographicSize = from + (endValue - from) * s);
        }

        private static Tween Run(UnityEngine.Object target, string value, float duration, Action<float> apply)
        {
            // Tweens here are linear, unlike DOTween's default OutQuad ease, and DOTween keeps an
            // earlier tween of the same value running rather than removing it.
            _running.RemoveAll(t => t.target == target && t.value == value);
            var tween = new Tween { target = target, value = value, duration = duration, apply = apply };
            if (duration > 0) _running.Add(tween);
            else apply(1);
            return tween;
        }

        internal static void Update()
        {
            foreach (var t in _running.ToArray())
            {
                t.elapsed += Time.deltaTime;
                if (t.target != null) t.apply(Math.Min(1, t.elapsed / t.duration));
                if (t.target == null || t.elapsed >= t.duration) _running.Remove(t);
            }
        }
    }
}
