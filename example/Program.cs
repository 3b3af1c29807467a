using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds what a scene would hold, with the inspector values set in code.
/// </summary>
public static class Scenes
{
	/// <summary>
	/// Settings, the localizer and the manager on one object, the two plates on its children, and a
	/// panel watching the left plate, which is returned; the manager is KFORCE_PreManager.instance.
	/// </summary>
	public static PlatformPanel Manager()
	{
		GameObject root = new GameObject();
		root.AddComponent<KFORCE_Settings>();
		KFORCE_LocalizePlatform localize = Localizer(root, "PLATE-L", "PLATE-R");
		localize.OnPortsFounded.AddListener(localize.Debug_PortsFound);
		root.AddComponent<KFORCE_Manager>();

		KFORCE_GetDataFlow left = Plate(root, 0);
		Plate(root, 1);
		return Panel(left);
	}

	/// <summary>
	/// A child of the manager's object reading the localizer's result at index.
	/// </summary>
	static KFORCE_GetDataFlow Plate(GameObject root, int index)
	{
		GameObject child = new GameObject();
		child.transform.parent = root.transform;
		KFORCE_GetDataFlow plate = child.AddComponent<KFORCE_GetDataFlow>();
		plate.portNameFromResultIndex = index;
		plate.verbose = false;
		return plate;
	}

	/// <summary>
	/// One plate on the simple protocol, listened to once the localizer has found it.
	/// </summary>
	public static PlatformPanel Panel()
	{
		GameObject root = new GameObject();
		root.AddComponent<KFORCE_Settings>();
		KFORCE_LocalizePlatform localize = Localizer(root, "PLATE-L");
		KFORCE_GetDataFlow plate = root.AddComponent<KFORCE_GetDataFlow>();
		plate.portNameFromResultIndex = 0;
		localize.OnPortsFounded.AddListener(ports => plate.ListenPlatformSerialPorts());
		return Panel(plate);
	}

	public static KFORCE_SimplifiedManager Simplified(int portIndex)
	{
		GameObject root = new GameObject();
		root.AddComponent<KFORCE_Settings>();
		KFORCE_SimplifiedManager manager = root.AddComponent<KFORCE_SimplifiedManager>();
		manager.portIndex = portIndex;
		return manager;
	}

	static KFORCE_LocalizePlatform Localizer(GameObject root, params string[] wantedDeviceName)
	{
		KFORCE_LocalizePlatform localize = root.AddComponent<KFORCE_LocalizePlatform>();
		localize.wantedDeviceName = wantedDeviceName;
		localize.OnPortsFounded = new OutputEvent();
		localize.OnError = new ErrorEvent();
		localize.OnError.AddListener(localize.Debug_Error);
		return localize;
	}

	static PlatformPanel Panel(KFORCE_GetDataFlow plate)
	{
		GameObject ui = new GameObject();
		PlatformPanel panel = ui.AddComponent<PlatformPanel>();
		panel.KF_platform = plate;
		panel.sensor_FL = ui.AddComponent<SensorGraph>();
		panel.sensor_FR = ui.AddComponent<SensorGraph>();
		panel.sensor_RL = ui.AddComponent<SensorGraph>();
		panel.sensor_RR = ui.AddComponent<SensorGraph>();
		panel.status = ui.AddComponent<Text>();
		panel.weightFront = ui.AddComponent<Text>();
		panel.weightRear = ui.AddComponent<Text>();
		panel.weightTotal = ui.AddComponent<Text>();
		panel.cursor = new GameObject().AddComponent<RectTransform>();
		return panel;
	}
}

/// <summary>
/// Does the engine's part for one scene: Example.exe [manager|panel|simplified] [seconds] [portIndex].
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		string scene = args.Length > 0 ? args[0] : "manager";
		float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 20;
		PlatformPanel panel = null;
		if (scene == "manager")
			panel = Scenes.Manager();
		else if (scene == "panel")
			panel = Scenes.Panel();
		else if (scene == "simplified")
			Scenes.Simplified(args.Length > 2 ? int.Parse(args[2]) : -1);
		else
		{
			Console.WriteLine("Usage: Example.exe [manager|panel|simplified] [seconds] [portIndex]");
			return 1;
		}

		// The first frame starts the behaviours; then the panel's button, or the game's call.
		PlayerLoop.Step();
		if (scene == "panel")
			KFORCE_LocalizePlatform.instance.SearchForPlatformSerialPorts();
		else if (scene == "simplified")
			KFORCE_PreManager.instance.PlateformsInitialisation();

		Stopwatch clock = Stopwatch.StartNew();
		for (int second = 1; clock.Elapsed.TotalSeconds < seconds; PlayerLoop.Step())
		{
			if (clock.Elapsed.TotalSeconds < second)
				continue;
			second++;
			if (scene != "panel")
				PrintGame();
			if (panel != null)
				PrintPanel(panel);
		}
		PlayerLoop.Quit();
		return 0;
	}

	static void PrintGame()
	{
		KFORCE_PreManager game = KFORCE_PreManager.instance;
		Vector2 axis = game.GetAxis();
		Console.WriteLine("== game: {0}, weight {1:F2} kg (left {2:F2}, right {3:F2}), axis ({4:F2}, {5:F2})",
			game.GetStatus(), game.GetWeight(), game.GetLeftWeight(), game.GetRightWeight(), axis.x, axis.y);
	}

	static void PrintPanel(PlatformPanel panel)
	{
		Console.WriteLine("== panel: {0} | front {1} | rear {2} | {3} | cursor ({4:F2}, {5:F2})",
			panel.status.text, panel.weightFront.text, panel.weightRear.text, panel.weightTotal.text,
			panel.cursor.anchorMin.x, panel.cursor.anchorMin.y);
	}
}
