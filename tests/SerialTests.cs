using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// The scenes on the stand-in serial port, with its plates plugged in through SERIAL_PLATES.
/// </summary>
public class SerialTests : SceneTest
{
	string[] _found;
	string _error;

	KFORCE_LocalizePlatform Search(string plates, bool loopSearchOnError = false)
	{
		Environment.SetEnvironmentVariable("SERIAL_PLATES", plates);
		Scenes.Manager();
		Manager.SearchForPlatformsOnStart = false;
		KFORCE_LocalizePlatform localize = KFORCE_LocalizePlatform.instance;
		localize.loopSearchOnError = loopSearchOnError;
		// These listeners come after the ones Scenes adds, so the debug output still runs; the
		// first Step runs Start before the search is asked for.
		localize.OnPortsFounded.AddListener(ports => _found = ports);
		localize.OnError.AddListener(error => _error = error);
		PlayerLoop.Step();
		localize.SearchForPlatformSerialPorts();
		return localize;
	}

	/// <summary>
	/// The manager's automatic start, run past the tare it makes 1 s after the readers start.
	/// </summary>
	static void StartPlates()
	{
		Environment.SetEnvironmentVariable("SERIAL_PLATES", "COM3=PLATE-L COM4=PLATE-R COM5=MODEM");
		Scenes.Manager();
		Assert.True(RunUntil(() => Manager.GetStatus() == PlatformData.Status.READING));
		Run(1.5);
	}

	static void Load(string port, string kilograms)
	{
		File.WriteAllText(port + ".load", kilograms);
	}

	[Fact]
	public void FindsBothPlatesInWantedOrder()
	{
		Search("COM3=PLATE-R COM4=MODEM COM5=PLATE-L");
		Assert.True(RunUntil(() => _found != null));
		// Results follow the wanted names, PLATE-L then PLATE-R, not the port order, and the modem
		// is left out.
		Assert.Equal(new[] { "COM5", "COM3" }, _found);
	}

	[Fact]
	public void ReportsAMissingPlate()
	{
		KFORCE_LocalizePlatform localize = Search("COM3=PLATE-L COM4=MODEM");
		Assert.True(RunUntil(() => _error != null));
		Assert.Equal("Can't find all ports!", _error);
		Assert.False(localize.isSearching);
		Assert.Null(_found);
	}

	[Fact]
	public void SearchesAgainUntilAPlateIsPluggedIn()
	{
		Search("COM3=PLATE-L", true);
		Assert.True(RunUntil(() => _error != null));
		Environment.SetEnvironmentVariable("SERIAL_PLATES", "COM3=PLATE-L COM4=PLATE-R");
		// The error comes with only PLATE-L plugged in; a later search, made with no further call,
		// sees the new variable.
		Assert.True(RunUntil(() => _found != null));
		Assert.Equal(new[] { "COM3", "COM4" }, _found);
	}

	[Fact]
	public void ManagerStartsBothReadersAndReadsTheLoad()
	{
		StartPlates();
		Load("COM3", "10 20 30 40");
		Load("COM4", "5 5 5 5");
		// The four sensors of the advanced protocol; the simple one would read 80 on the left.
		Assert.True(RunUntil(() => Math.Abs(Manager.GetWeight() - 120) < 0.05));
		// Left is 10 + 20 + 30 + 40 = 100 and right is 5 × 4 = 20; the tolerance covers rounding
		// in the frames.
		Assert.Equal(100f, Manager.GetLeftWeight(), 0.05f);
		Assert.Equal(20f, Manager.GetRightWeight(), 0.05f);
		Run(0.5);
		// The heavier left plate pulls the axis toward negative x.
		Assert.True(Manager.GetAxis().x < -0.1f);
	}

	[Fact]
	public void TareZeroesTheLoadOnThePlates()
	{
		StartPlates();
		Load("COM3", "10 10 10 10");
		Assert.True(RunUntil(() => Math.Abs(Manager.GetWeight() - 40) < 0.05));
		Manager.TarePlatforms();
		Assert.True(RunUntil(() => Manager.GetWeight() < 0.05));
		Run(0.5);
		Assert.Equal(0f, Manager.GetWeight(), 0.05f);

		Load("COM3", "15 15 15 15");
		// The tare keeps the 40 kg as zero: 4 × 15 − 40 = 20.
		Assert.True(RunUntil(() => Math.Abs(Manager.GetWeight() - 20) < 0.05));
	}

	[Fact]
	public void StopEndsTheReaders()
	{
		StartPlates();
		Manager.Stop();
		Run(0.5);
		Load("COM3", "10 10 10 10");
		Run(0.5);
		Assert.Equal(PlatformData.Status.DISCONNECTED, Plate(0).GetStatus());
		Assert.Equal(PlatformData.Status.DISCONNECTED, Plate(1).GetStatus());
		Assert.Equal(0f, Manager.GetWeight());

		// Stopped during its start, the manager starts again when asked.
		Manager.PlateformsInitialisation();
		Manager.Stop();
		Manager.PlateformsInitialisation();
		Assert.True(RunUntil(() => Manager.GetStatus() == PlatformData.Status.READING));
	}

	[Fact]
	public void SimpleProtocolUsesEachChannelsCoefficient()
	{
		Environment.SetEnvironmentVariable("SERIAL_PLATES", "COM3=PLATE-L");
		PlatformPanel panel = Scenes.Panel();
		KFORCE_GetDataFlow fixedPort = new GameObject().AddComponent<KFORCE_GetDataFlow>();
		PlayerLoop.Step();
		string log = Logged(() =>
		{
			KFORCE_LocalizePlatform.instance.SearchForPlatformSerialPorts();
			PlayerLoop.Step();
		});
		// A plate with no result index only shows the search.
		Assert.Equal("Searching", fixedPort.status);
		Assert.DoesNotContain("Exception", log);
		PlatformData plate = panel.KF_platform.platformData;
		Assert.True(RunUntil(() => plate.GetStatus() == PlatformData.Status.READING));
		Run(0.3);

		Load("COM3", "8 0 6 0");
		Assert.True(RunUntil(() => plate.GetWeightTotal() > 1));
		Run(0.3);
		Assert.Equal(8f, plate.GetWeightFrontLeft(), 0.02f);
		// Simple frames carry only the front-left and rear-left cells, each on its own
		// coefficient: 8 kg at 0.0125 kg a unit is 640 units and 6 kg at 0.01 is 600, and both
		// must come back as kilograms.
		Assert.Equal(6f, plate.GetWeightRearLeft(), 0.02f);
	}

	/// <summary>
	/// Its given port, or with none the listed ports it probes, answer the plate's name.
	/// </summary>
	[Theory]
	[InlineData(3)]
	[InlineData(-1)]
	public void SimplifiedManagerReadsItsPort(int portIndex)
	{
		Environment.SetEnvironmentVariable("SERIAL_PLATES", "COM3=PLATE-L");
		string log = Logged(() =>
		{
			Scenes.Simplified(portIndex);
			PlayerLoop.Step();
			KFORCE_PreManager.instance.PlateformsInitialisation();
			Run(1);
		});
		string answer = string.Empty;
		// Each logged received byte ends in its character, and these characters spell the name the
		// port answers.
		foreach (Match m in Regex.Matches(log, @"DATA Recived \(COM3\) : \w\w \(\d+ : '(.)'\)"))
			answer += m.Groups[1].Value;
		Assert.Equal("PLATE-L", answer);
	}
}
