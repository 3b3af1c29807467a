using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The scripts keep singletons in static fields, so the tests run one at a time and each ends its
/// scene as the engine does on quit.
/// </summary>
public abstract class SceneTest : IDisposable
{
	protected SceneTest()
	{
		CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
	}

	public void Dispose()
	{
		PlayerLoop.Quit();
		Environment.SetEnvironmentVariable("SERIAL_PLATES", null);
		foreach (string file in Directory.GetFiles(".", "*.load"))
			File.Delete(file);
	}

	protected static KFORCE_Manager Manager
	{
		get { return (KFORCE_Manager)KFORCE_PreManager.instance; }
	}

	protected static PlatformData Plate(int index)
	{
		return Manager.transform.GetChild(index).GetComponent<KFORCE_GetDataFlow>().platformData;
	}

	/// <summary>
	/// Runs frames, at least one, until the condition holds, for at most the given seconds.
	/// </summary>
	protected static bool RunUntil(Func<bool> condition, double seconds = 10)
	{
		Stopwatch clock = Stopwatch.StartNew();
		do
		{
			if (clock.Elapsed.TotalSeconds > seconds)
				return false;
			PlayerLoop.Step();
		} while (!condition());
		return true;
	}

	/// <summary>
	/// What the scripts print while run runs.
	/// </summary>
	protected static string Logged(Action run)
	{
		StringWriter log = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(log);
		try
		{
			run();
		}
		finally
		{
			Console.SetOut(console);
		}
		return log.ToString();
	}

	protected static void Run(double seconds)
	{
		RunUntil(() => false, seconds);
	}

	protected static void Near(float x, float y, Vector2 actual)
	{
		Assert.Equal(x, actual.x, 0.001f);
		Assert.Equal(y, actual.y, 0.001f);
	}
}
