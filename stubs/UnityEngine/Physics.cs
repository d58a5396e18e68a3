// Stand-in for the Unity engine's 2D physics components and camera: they hold their values, and a
// collider's bounds come from its object's position and scale. No solver moves anything.
using System.Linq;

namespace UnityEngine
{
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
    }

    public sealed class Rigidbody2D : Component
    {
        public float angularVelocity { get; set; }
    }

    public abstract class Collider2D : Component
    {
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds => new Bounds(transform.position, new Vector3(size.x * transform.localScale.x, size.y * transform.localScale.y, 0f));
    }

    public sealed class Collision2D { }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        /// <summary>The first camera on an active object.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
