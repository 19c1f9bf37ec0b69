// Stand-in for the game engine (UnityEngine): objects that hold components, a clock and a frame step
// that the host drives, and a GUI that records what it drew in place of a screen. It renders nothing
// and runs no physics.
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine;

public class Object
{
	private bool destroyed;

	public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

	/// <summary>
	/// Marks the object destroyed; a GameObject takes its components with it, and a MonoBehaviour
	/// gets OnDestroy.
	/// </summary>
	public static void Destroy(Object value)
	{
		// Destruction takes effect at once in this stub: the object tests false and its components
		// are removed before Destroy returns. Unity defers Object.Destroy until after the current
		// frame's update loop.
		if (value.destroyed) return;
		value.destroyed = true;
		if (value is GameObject gameObject) {
			GameObject.Live.Remove(gameObject);
			foreach (var component in gameObject.Components.ToArray()) Destroy(component);
		}
		else if (value is Component component) {
			component.gameObject.Components.Remove(component);
			if (component is MonoBehaviour) Engine.Send(component, "OnDestroy");
		}
	}

	public static T? FindObjectOfType<T>() where T : Object =>
		GameObject.Live.SelectMany(gameObject => gameObject.Components).OfType<T>().FirstOrDefault();
}

public sealed class GameObject : Object
{
	internal static readonly List<GameObject> Live = new();
	internal readonly List<Component> Components = new();
	public string name;
	public Transform transform { get; }

	public GameObject(string name)
	{
		this.name = name;
		Live.Add(this);
		transform = AddComponent<Transform>();
	}

	public T AddComponent<T>() where T : Component
	{
		// Interop components are made with the native pointer constructor; the host has no pointers.
		var interop = typeof(T).GetConstructor([typeof(nint)]);
		var component = interop is null ? Activator.CreateInstance<T>() : (T)interop.Invoke([(nint)0]);
		component.gameObject = this;
		Components.Add(component);
		return component;
	}

	public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

	/// <summary>
	/// This stub returns only this object's own components and ignores includeInactive. Unity also
	/// searches child objects and, when includeInactive is false, skips inactive ones.
	/// </summary>
	public T[] GetComponentsInChildren<T>(bool includeInactive) => Components.OfType<T>().ToArray();
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; } = null!;
	public Transform transform => gameObject.transform;
	public T? GetComponent<T>() => gameObject.GetComponent<T>();
	public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component
{
	public Vector3 position;
}

public class Behaviour : Component
{
	public bool enabled = true;
	public bool isActiveAndEnabled => enabled && this;
}

public class MonoBehaviour : Behaviour
{
	public MonoBehaviour() { }
	public MonoBehaviour(nint pointer) { }
}

public class Renderer : Component
{
	public bool enabled = true;
	public bool forceRenderingOff;
}

public class Collider2D : Behaviour { }

public class Rigidbody2D : Component
{
	public Vector2 velocity;
	public Vector2 position {
		get => transform.position;
		set => transform.position = new Vector3(value.x, value.y, transform.position.z);
	}
}

/// <summary>
/// The host's side of the engine: one call steps a frame as the player loop does.
/// </summary>
public static class Engine
{
	private static readonly string[] Messages = ["FixedUpdate", "Update", "LateUpdate", "OnGUI"];

	public static void Frame(double seconds)
	{
		Time.Now += seconds;
		// Each message goes out exactly once per frame here. Unity runs FixedUpdate zero or more
		// times a frame by Time.fixedDeltaTime, and calls OnGUI once per event, at least a Layout
		// pass and then a Repaint.
		foreach (var message in Messages) {
			if (message == "OnGUI") Event.current = new Event { type = EventType.Repaint };
			foreach (var component in GameObject.Live.SelectMany(gameObject => gameObject.Components).ToArray())
				if (component && (component is not Behaviour behaviour || behaviour.enabled)) Send(component, message);
		}
	}

	internal static void Send(Component component, string message) =>
		component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
			?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
}

public static class Time
{
	internal static double Now;
	public static float realtimeSinceStartup => (float)Now;
	public static double realtimeSinceStartupAsDouble => Now;
	public static float unscaledTime => (float)Now;
	public static float fixedDeltaTime = 0.02f;
}

public record struct Vector2(float x, float y)
{
	public static Vector2 zero => default;
	public float sqrMagnitude => x * x + y * y;
	public float magnitude => MathF.Sqrt(sqrMagnitude);
	public static float Distance(Vector2 from, Vector2 to) => (from - to).magnitude;
	public static Vector2 ClampMagnitude(Vector2 vector, float maxLength) =>
		vector.sqrMagnitude > maxLength * maxLength ? vector * (maxLength / vector.magnitude) : vector;
	public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.x - right.x, left.y - right.y);
	public static Vector2 operator *(Vector2 vector, float scale) => new(vector.x * scale, vector.y * scale);
	public static implicit operator Vector2(Vector3 vector) => new(vector.x, vector.y);
	public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
}

public record struct Vector3(float x, float y, float z)
{
	public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public record struct Rect(float x, float y, float width, float height)
{
	public float xMin => x;
	public float yMin => y;
}

public record struct Color(float r, float g, float b, float a);

public static class Mathf
{
	public static float Abs(float value) => Math.Abs(value);
	public static float Max(float first, float second) => Math.Max(first, second);
	public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
	public static int RoundToInt(float value) => (int)Math.Round(value);
}

public static class Screen
{
	public static int height = 1080;
	public static Rect safeArea = new(0, 0, 1920, 1080);
}

public static class Application
{
	public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
}

public static class SystemInfo
{
	public static string operatingSystem => RuntimeInformation.OSDescription;
	/// <summary>
	/// What the engine reports when it runs with no graphics device, as here.
	/// </summary>
	public static string graphicsDeviceName => "Null Device";
}

public enum EventType { Layout, Repaint }

public sealed class Event
{
	public static Event current = new();
	public EventType type;
}

public enum TextAnchor { UpperLeft, LowerLeft }

public sealed class GUIStyle
{
	public int fontSize;
	public TextAnchor alignment;
	public bool wordWrap;
	public bool richText;

	public GUIStyle() { }

	public GUIStyle(GUIStyle other)
	{
		fontSize = other.fontSize;
		alignment = other.alignment;
		wordWrap = other.wordWrap;
		richText = other.richText;
	}
}

public sealed class GUISkin
{
	public GUIStyle label = new();
}

public readonly record struct DrawnLabel(string Text, Rect Position, Color Color, int Depth, int FontSize);

public static class GUI
{
	public static GUISkin skin = new();
	public static Color color = new(1, 1, 1, 1);
	public static int depth;
	/// <summary>
	/// Each label drawn, in order, for the host to read in place of a screen.
	/// </summary>
	public static readonly List<DrawnLabel> Drawn = new();

	public static void Label(Rect position, string text, GUIStyle style) =>
		Drawn.Add(new DrawnLabel(text, position, color, depth, style.fontSize));
}
