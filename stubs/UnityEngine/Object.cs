// Stand-in for the Unity engine, which cannot be had here: only what the scripts call.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Base of the engine's objects. A destroyed object compares equal to null, as in the engine.
	/// </summary>
	public class Object
	{
		bool _destroyed;

		/// <summary>
		/// Destroys at once; a behaviour gets OnDestroy and leaves the player loop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			MonoBehaviour behaviour = obj as MonoBehaviour;
			if (behaviour != null)
				PlayerLoop.Remove(behaviour);
			obj._destroyed = true;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a._destroyed;
			bool bNull = ReferenceEquals(b, null) || b._destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return this == other as Object;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class MonoBehaviour : Component
	{
		internal bool started;

		/// <summary>
		/// Runs the routine at once up to its first yield; the player loop resumes it.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return PlayerLoop.StartCoroutine(this, routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			routine.stopped = true;
		}
	}

	public class GameObject : Object
	{
		readonly List<Component> _components = new List<Component>();

		public Transform transform { get; private set; }

		public GameObject()
		{
			transform = AddComponent<Transform>();
		}

		/// <summary>
		/// A behaviour joins the player loop, and its Awake runs at once.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			_components.Add(component);
			MonoBehaviour behaviour = component as MonoBehaviour;
			if (behaviour != null)
				PlayerLoop.Add(behaviour);
			return component;
		}

		public T GetComponent<T>()
		{
			foreach (Component component in _components)
				if (component is T && component != null)
					return (T)(object)component;
			return default(T);
		}
	}

	public class Transform : Component
	{
		readonly List<Transform> _children = new List<Transform>();
		Transform _parent;

		public Transform parent
		{
			get { return _parent; }
			set
			{
				if (_parent != null)
					_parent._children.Remove(this);
				_parent = value;
				if (value != null)
					value._children.Add(this);
			}
		}

		public Transform GetChild(int index)
		{
			return _children[index];
		}
	}

	public class RectTransform : Transform
	{
		public Vector2 anchorMin;
		public Vector2 anchorMax;
	}
}
