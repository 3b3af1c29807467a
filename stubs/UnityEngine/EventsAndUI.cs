// Stand-in for the Unity engine, which cannot be had here: only what the scripts call. Drawing the
// UI is the engine's renderer, which is not rebuilt.
using System;

namespace UnityEngine.Events
{
	public class UnityEvent<T0>
	{
		Action<T0> _calls;

		public void AddListener(Action<T0> call)
		{
			_calls += call;
		}

		public void Invoke(T0 arg0)
		{
			if (_calls != null)
				_calls(arg0);
		}
	}
}

namespace UnityEngine.UI
{
	public class Text : Component
	{
		public string text;
	}
}
