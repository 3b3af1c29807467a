// Stand-in for the Unity engine's player loop, which cannot be had here: the host (the example or a
// test) calls Step once a frame and Quit at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// Runs the behaviours' messages, found by name whether private or public, about 60 frames a
	/// second. An exception thrown by a message or a coroutine is logged and the loop goes on.
	/// </summary>
	public static class PlayerLoop
	{
		static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> _coroutines = new List<Coroutine>();
		static DateTime _lastFrame = DateTime.Now;

		/// <summary>
		/// One frame: Start for the behaviours not started yet, Update for the others, then the
		/// coroutines whose wait is over.
		/// </summary>
		public static void Step()
		{
			TimeSpan wait = _lastFrame.AddSeconds(1 / 60.0) - DateTime.Now;
			if (wait > TimeSpan.Zero)
				Thread.Sleep(wait);
			_lastFrame = DateTime.Now;

			foreach (MonoBehaviour behaviour in _behaviours.ToArray())
			{
				if (!behaviour.started && behaviour != null)
				{
					behaviour.started = true;
					Send(behaviour, "Start");
				}
			}
			foreach (MonoBehaviour behaviour in _behaviours.ToArray())
				if (behaviour.started && behaviour != null)
					Send(behaviour, "Update");

			foreach (Coroutine coroutine in _coroutines.ToArray())
			{
				WaitForSecondsRealtime realtime = coroutine.routine.Current as WaitForSecondsRealtime;
				if (coroutine.stopped || coroutine.owner == null)
					_coroutines.Remove(coroutine);
				else if (realtime == null || !realtime.keepWaiting)
					Resume(coroutine);
			}
		}

		/// <summary>
		/// OnApplicationQuit, then OnDestroy, for every behaviour; all of them are destroyed, so the
		/// next scene starts afresh.
		/// </summary>
		public static void Quit()
		{
			MonoBehaviour[] behaviours = _behaviours.ToArray();
			foreach (MonoBehaviour behaviour in behaviours)
				Send(behaviour, "OnApplicationQuit");
			foreach (MonoBehaviour behaviour in behaviours)
				Object.Destroy(behaviour);
			_coroutines.Clear();
		}

		internal static void Add(MonoBehaviour behaviour)
		{
			_behaviours.Add(behaviour);
			Send(behaviour, "Awake");
		}

		internal static void Remove(MonoBehaviour behaviour)
		{
			if (_behaviours.Remove(behaviour))
				Send(behaviour, "OnDestroy");
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine coroutine = new Coroutine(owner, routine);
			_coroutines.Add(coroutine);
			Resume(coroutine);
			return coroutine;
		}

		static void Resume(Coroutine coroutine)
		{
			try
			{
				if (coroutine.routine.MoveNext())
					return;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			coroutine.stopped = true;
		}

		static void Send(MonoBehaviour behaviour, string message)
		{
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			try
			{
				if (method != null)
					method.Invoke(behaviour, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
		}
	}

	public sealed class Coroutine
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal bool stopped;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
		}
	}

	/// <summary>
	/// Resumes at the loop's next turn, as a null does.
	/// </summary>
	public sealed class WaitForEndOfFrame
	{
	}

	public sealed class WaitForSecondsRealtime
	{
		readonly DateTime _until;

		public WaitForSecondsRealtime(float time)
		{
			_until = DateTime.Now.AddSeconds(time);
		}

		public bool keepWaiting
		{
			get { return DateTime.Now < _until; }
		}
	}
}
