// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components and the
// transform hierarchy, only what the mod and a scene set-up call. Not the engine.
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
	private static int _lastId;
	private readonly int _id = ++_lastId;
	private bool _destroyed;

	public virtual string name { get; set; }

	public int GetInstanceID() => _id;

	/// <summary>A destroyed game object takes its components and its children with it.</summary>
	public static void Destroy(Object obj)
	{
		// Takes effect at once in this stub, so a check right after Destroy already sees the
		// object as null, unlike Unity, which destroys it at the end of the current frame.
		if (obj is GameObject gameObject)
		{
			gameObject.transform.SetParent(null);
			Kill(gameObject);
		}
		else if (obj is Component component)
		{
			component.gameObject.Components.Remove(component);
			component._destroyed = true;
		}
	}

	private static void Kill(GameObject gameObject)
	{
		gameObject._destroyed = true;
		foreach (Component component in gameObject.Components)
		{
			component._destroyed = true;
		}
		foreach (Transform child in gameObject.transform.Children)
		{
			Kill(child.gameObject);
		}
	}

	/// <summary>As in the engine, a destroyed object equals null.</summary>
	public static bool operator ==(Object a, Object b)
	{
		bool aGone = a is null || a._destroyed;
		return aGone ? b is null || b._destroyed : ReferenceEquals(a, b);
	}

	public static bool operator !=(Object a, Object b) => !(a == b);

	public override bool Equals(object other) => other is Object obj && this == obj;

	public override int GetHashCode() => _id;
}

public sealed class GameObject : Object
{
	internal readonly List<Component> Components = new();

	public GameObject(string name)
	{
		this.name = name;
		transform = AddComponent<Transform>();
	}

	public Transform transform { get; }
	/// <summary>
	/// Always true in this stub, since nothing can change it, unlike Unity, where SetActive
	/// switches it.
	/// </summary>
	public bool activeSelf { get; } = true;
	public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

	public T AddComponent<T>() where T : Component, new()
	{
		// Only constructs the component here, unlike Unity, which also runs Awake and OnEnable on
		// an added MonoBehaviour.
		T component = new() { gameObject = this };
		Components.Add(component);
		return component;
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }

	public Transform transform => gameObject.transform;

	public override string name { get => gameObject.name; set => gameObject.name = value; }

	public T GetComponent<T>()
	{
		List<T> found = GetComponents<T>();
		return found.Count > 0 ? found[0] : default;
	}

	public List<T> GetComponents<T>()
	{
		List<T> found = new();
		foreach (Component component in gameObject.Components)
		{
			if (component is T match)
			{
				found.Add(match);
			}
		}
		return found;
	}
}

public class Behaviour : Component
{
	public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

/// <summary>Position, rotation and scale, each relative to the parent.</summary>
public sealed class Transform : Component
{
	internal readonly List<Transform> Children = new();

	public Transform parent { get; private set; }
	public Vector3 localPosition { get; set; }
	public Quaternion localRotation { get; set; } = Quaternion.identity;
	public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

	public int childCount => Children.Count;

	public Transform GetChild(int index) => Children[index];

	public void SetParent(Transform newParent, bool worldPositionStays = true)
	{
		Vector3 worldPosition = position;
		Quaternion worldRotation = rotation;
		parent?.Children.Remove(this);
		parent = newParent;
		newParent?.Children.Add(this);
		if (worldPositionStays)
		{
			SetPositionAndRotation(worldPosition, worldRotation);
		}
	}

	public Vector3 position
	{
		get => parent == null ? localPosition : parent.TransformPoint(localPosition);
		set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
	}

	public Quaternion rotation
	{
		get => parent == null ? localRotation : parent.rotation * localRotation;
		set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
	}

	public Vector3 lossyScale
	{
		get
		{
			Vector3 scale = parent == null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
			return new Vector3(scale.x * localScale.x, scale.y * localScale.y, scale.z * localScale.z);
		}
	}

	public Vector3 forward => rotation * Vector3.forward;
	public Vector3 right => rotation * Vector3.right;
	public Vector3 up => rotation * Vector3.up;

	public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
	{
		position = worldPosition;
		rotation = worldRotation;
	}

	public Vector3 TransformPoint(Vector3 point)
	{
		Vector3 scale = lossyScale;
		return position + rotation * new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z);
	}

	public Vector3 InverseTransformPoint(Vector3 point)
	{
		Vector3 scale = lossyScale;
		Vector3 local = Quaternion.Inverse(rotation) * (point - position);
		return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
	}
}
