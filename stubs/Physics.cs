// Stand-in for the engine's 2D physics (UnityEngine): axis-aligned boxes, gravity, bodies pushed out of
// static colliders, trigger and collision messages, and the box queries that src/ makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float gravityScale = 1, mass = 1;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) =>
            velocity += force / mass * (mode == ForceMode2D.Impulse ? 1 : Time.fixedDeltaTime);
    }

    public abstract class Collider2D : Component
    {
        public bool isTrigger;
        public Vector2 offset;
        public abstract Bounds bounds { get; }
        public bool IsTouching(Collider2D other) => Physics2D.Overlap(bounds, other.bounds, 0.001f);

        internal Rigidbody2D attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.TryGetComponent(out Rigidbody2D body)) return body;
                return null;
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1, 1);
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(offset), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)));
            }
        }
    }

    public class Collision2D
    {
        public GameObject gameObject { get; internal set; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
    }

    public struct ContactFilter2D
    {
        public bool useLayerMask, useTriggers;
        public LayerMask layerMask;
    }

    public struct PhysicsScene2D
    {
        /// <summary>
        /// The angle is ignored and any scene's colliders are searched, unlike Unity, which rotates
        /// the box by the angle.
        /// </summary>
        public Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter) =>
            Host.All<Collider2D>().FirstOrDefault(c => (filter.useTriggers || !c.isTrigger)
                && (!filter.useLayerMask || Physics2D.InMask(c, filter.layerMask))
                && Physics2D.Overlap(new Bounds(point, size), c.bounds));
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0, -9.81f);
        private static readonly HashSet<(Collider2D, Collider2D)> _touching = new HashSet<(Collider2D, Collider2D)>(),
            _triggered = new HashSet<(Collider2D, Collider2D)>();

        internal static bool InMask(Collider2D c, int mask) => (mask >> c.gameObject.layer & 1) != 0;

        internal static bool Overlap(Bounds a, Bounds b, float margin = 0) =>
            a.min.x < b.max.x + margin && b.min.x < a.max.x + margin && a.min.y < b.max.y + margin && b.min.y < a.max.y + margin;

        // The box swept along the direction hits the first non-trigger collider in the mask.
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
        {
            var swept = new Bounds(origin + direction * (distance / 2),
                size + new Vector2(Math.Abs(direction.x), Math.Abs(direction.y)) * distance);
            return new RaycastHit2D
            {
                collider = Host.All<Collider2D>().FirstOrDefault(c => !c.isTrigger && InMask(c, layerMask) && Overlap(swept, c.bounds))
            };
        }

        // One fixed step: bodies fall and move, are pushed out of static colliders, then messages are sent.
        internal static void Step()
        {
            var colliders = Host.All<Collider2D>().ToList();
            var statics = colliders.Where(c => !c.isTrigger && c.attachedRigidbody == null).ToList();
            foreach (var body in Host.All<Rigidbody2D>())
            {
                body.velocity += gravity * body.gravityScale * Time.fixedDeltaTime;
                body.transform.position += (Vector3)(body.velocity * Time.fixedDeltaTime);
                foreach (var c in colliders.Where(c => !c.isTrigger && c.attachedRigidbody == body))
                    foreach (var s in statics)
                    {
                        PushOut(body, c.bounds, s.bounds);
                        // Bodies collide only with static colliders here, and OnCollisionExit2D is
                        // never sent because the exit name is null; Unity also collides bodies
                        // with each other and sends the exit message.
                        Contact(_touching, c, s, Overlap(c.bounds, s.bounds, 0.001f), "OnCollisionEnter2D", null);
                    }
            }
            for (var i = 0; i < colliders.Count; i++)
                for (var j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i], b = colliders[j];
                    if ((a.isTrigger || b.isTrigger) && a.attachedRigidbody != b.attachedRigidbody)
                        Contact(_triggered, a, b, Overlap(a.bounds, b.bounds), "OnTriggerEnter2D", "OnTriggerExit2D");
                }
            _touching.RemoveWhere(p => !colliders.Contains(p.Item1) || !colliders.Contains(p.Item2));
            _triggered.RemoveWhere(p => !colliders.Contains(p.Item1) || !colliders.Contains(p.Item2));
        }

        private static void PushOut(Rigidbody2D body, Bounds a, Bounds b)
        {
            if (!Overlap(a, b)) return;
            float right = b.max.x - a.min.x, left = a.max.x - b.min.x, up = b.max.y - a.min.y, down = a.max.y - b.min.y;
            if (Math.Min(right, left) < Math.Min(up, down))
            {
                var dx = right < left ? right : -left;
                body.transform.position += new Vector3(dx, 0);
                if (body.velocity.x * dx < 0) body.velocity.x = 0;
            }
            else
            {
                var dy = up < down ? up : -down;
                body.transform.position += new Vector3(0, dy);
                if (body.velocity.y * dy < 0) body.velocity.y = 0;
            }
        }

        private static void Contact(HashSet<(Collider2D, Collider2D)> pairs, Collider2D a, Collider2D b, bool now, string enter, string exit)
        {
            object Arg(Collider2D other) => exit == null ? new Collision2D { gameObject = other.gameObject } : other;
            if (now && pairs.Add((a, b)))
            {
                a.gameObject.Send(enter, Arg(b));
                b.gameObject.Send(enter, Arg(a));
            }
            else if (!now && pairs.Remove((a, b)) && exit != null)
            {
                a.gameObject.Send(exit, b);
                b.gameObject.Send(exit, a);
            }
        }
    }
}
