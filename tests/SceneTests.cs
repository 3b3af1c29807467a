/*
 * Runs the scenes built by Scenes with no port in use, setting plate loads by hand and checking
 * what the panel and managers derive.
 */
using UnityEngine;
using Xunit;

public class SceneTests : SceneTest
{
	[Fact]
	public void PanelShowsItsPlate()
	{
		PlatformPanel panel = Scenes.Panel();
		PlayerLoop.Step();
		PlatformData plate = panel.KF_platform.platformData;

		plate.Set(0.5f, 0.25f, 0.25f, 0);
		PlayerLoop.Step();
		// A 1 kg load still leaves the graph's top at 2; with 60 kg below, it becomes 60, the
		// plate's total.
		Assert.Equal(2f, panel.sensor_RR.max);

		plate.Set(30, 10, 10, 10);
		PlayerLoop.Step();
		Assert.Equal(60f, panel.sensor_FL.max);
		Assert.Equal("Status : Disabled", panel.status.text);
		Assert.Equal("40.00 kg", panel.weightFront.text);
		Assert.Equal("20.00 kg", panel.weightRear.text);
		Assert.Equal("Total weight : 60.00 kg", panel.weightTotal.text);
		// The cursor sits at 0.5 plus half the plate's relative centre: 0.5 − 0.25253 / 2 =
		// 0.37374 and 0.5 + 0.24308 / 2 = 0.62154.
		Near(0.37374f, 0.62154f, panel.cursor.anchorMin);
		Near(0.37374f, 0.62154f, panel.cursor.anchorMax);
	}

	[Fact]
	public void ManagerFollowsItsPlatesThroughSmoothing()
	{
		Scenes.Manager();
		Manager.SearchForPlatformsOnStart = false;
		PlayerLoop.Step();
		Plate(0).Set(30, 10, 10, 10);
		Plate(1).Set(5, 5, 5, 5);
		PlayerLoop.Step();

		Assert.Equal(80f, Manager.GetWeight());
		Assert.Equal(60f, Manager.GetLeftWeight());
		Assert.Equal(20f, Manager.GetRightWeight());
		// Fewer frames than the smoothing window: the raw centre.
		Near(-0.46786f, 0.25f, Manager.GetAxisRaw(false));
		Near(-0.46786f, 0.25f, Manager.GetAxisRaw());
		// Each GetAxis call moves halfway from its last result, starting at zero, toward the raw
		// centre: −0.46786 / 2, then (−0.46786 − 0.23393) / 2.
		Near(-0.23393f, 0.125f, Manager.GetAxis());
		Near(-0.35089f, 0.1875f, Manager.GetAxis());

		Manager.SetSmoothValue(40);
		// Values are truncated and held within 2 to 15.
		Assert.Equal(15, Manager.GetSmoothValue());
		Manager.SetSmoothValue(7.9f);
		Assert.Equal(7, Manager.GetSmoothValue());
		Manager.SetSmoothValue(1);
		Assert.Equal(2, Manager.GetSmoothValue());

		Plate(1).Set(0, 0, 0, 0);
		PlayerLoop.Step();
		Near(-0.87619f, 0.33333f, Manager.GetAxisRaw(false));
		// With a window of 2, the last two raw centres are weighted 1 and 2: (−0.46786 + 2 ×
		// −0.87619) / 3 = −0.74008.
		Near(-0.74008f, 0.30556f, Manager.GetAxisRaw());
	}

	[Fact]
	public void SimplifiedManagerFeedsAnEvenLoad()
	{
		Scenes.Simplified(-1);
		PlayerLoop.Step();
		Assert.Equal(100f, KFORCE_PreManager.instance.GetWeight());
		Assert.Equal(50f, KFORCE_PreManager.instance.GetLeftWeight());
		Assert.Equal(50f, KFORCE_PreManager.instance.GetRightWeight());
	}
}
