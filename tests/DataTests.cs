/*
 * Checks the arithmetic of PlatformData and PlatformsData on fixed loads. A left plate holds 30,
 * 10, 10 and 10 kg, a right one holds 5 kg per sensor, and the two are joined in a pair. The tests
 * cover totals, sides and centres of mass, the zero and fallback cases under light loads, the
 * smoothing window and the localized status strings. Each test gets fresh data from the
 * constructor, and the SceneTest base resets the culture and ends the scene.
 */
using UnityEngine;
using System.Globalization;
using Xunit;

public class DataTests : SceneTest
{
	readonly PlatformData _left = new PlatformData();
	readonly PlatformData _right = new PlatformData();
	readonly PlatformsData _both = new PlatformsData();

	public DataTests()
	{
		new GameObject().AddComponent<KFORCE_Settings>();
		// The pair is linked to its plates before they are loaded, yet the later Set calls still
		// show in its sums.
		_both.Set(_left, _right);
		_left.Set(30, 10, 10, 10);
		_right.Set(5, 5, 5, 5);
	}

	[Fact]
	public void WeightsAndCentresOfMassFollowTheSettings()
	{
		Assert.Equal(80f, _both.GetWeightTotal());
		Assert.Equal(60f, _both.GetWeightLeft());
		Assert.Equal(20f, _both.GetWeightRight());
		// Front is the first two arguments of each Set, 30 + 10 + 5 + 5 = 50, and rear is the last
		// two, 10 + 10 + 5 + 5 = 30.
		Assert.Equal(50f, _both.GetWeightFront());
		Assert.Equal(30f, _both.GetWeightRear());
		Near(-20.8333f, 39.5f, _left.GetCenterOfMassAbsolute());
		Near(-0.25253f, 0.24308f, _left.GetCenterOfMassRelative());
		// x is (second + fourth − first − third) / total and y is (front − rear) / total, so (20 −
		// 40) / 60 = −0.333 and (40 − 20) / 60 = 0.333; the pair's y is (50 − 30) / 80 = 0.25.
		Near(-0.33333f, 0.33333f, _left.GetCenterOfMassRelativeSensor());
		Near(-81.875f, 29.625f, _both.GetCenterOfMassAbsolute());
		Near(-0.38081f, 0.18231f, _both.GetCenterOfMassRelative());
		Near(-0.40407f, 0.25f, _both.GetCenterOfMassRelativeSensor());
		Near(-81.875f, 29.625f, _both.GetCenterOfMassTriangularAbsolute());
		Near(-0.38081f, 0.18231f, _both.GetCenterOfMassTriangularRelative());
		Near(-0.46786f, 0.25f, _both.GetCenterOfMassTriangularRelativeSensor());
		Assert.Equal("Total left weight :\n60kg\n\nLeftFront  weight :\n40kg\n\nLeftRear  weight :\n20kg", _left.ToString("LEFT"));
		Assert.Equal("Total  weight :\n60kg\n\nFront  weight :\n40kg\n\nRear  weight :\n20kg", _left.ToString(""));
	}

	[Fact]
	public void LightLoadsGiveTheCentreOrTheMiddle()
	{
		// A side of 1 kg or less puts its triangular point in the middle of its two sensors.
		_left.Set(1, 0, 20, 20);
		Near(-45.6148f, -75.7623f, _both.GetCenterOfMassTriangularAbsolute());

		// With nothing on any front sensor, the centre is that of the rear points, not NaN.
		_left.Set(0, 0, 30, 10);
		_right.Set(0, 0, 5, 5);
		Near(-104.5f, -118.5f, _both.GetCenterOfMassTriangularAbsolute());

		// Under 2 kg in all, every centre is zero.
		_left.Set(0.5f, 0.5f, 0.5f, 0);
		_right.Set(0, 0, 0, 0);
		Near(0, 0, _left.GetCenterOfMassAbsolute());
		Near(0, 0, _both.GetCenterOfMassAbsolute());
		Near(0, 0, _both.GetCenterOfMassRelativeSensor());
		Near(0, 0, _both.GetCenterOfMassTriangularAbsolute());
	}

	[Fact]
	public void SmoothingGivesTheRawValueThenTheWeightedAverage()
	{
		_both.CalculateSmoothCenterOfMass(new Vector2(3, 0), 3);
		_both.CalculateSmoothCenterOfMass(new Vector2(6, 0), 3);
		// With two values and a window of 3, the result is the newest raw value. At three values
		// they are weighted 1, 2 and 3: (3 + 12 + 27) / 6 = 7 and (0 + 0 + 9) / 6 = 1.5.
		Near(6, 0, _both.currentSmoothValue);
		_both.CalculateSmoothCenterOfMass(new Vector2(9, 3), 3);
		Near(7, 1.5f, _both.currentSmoothValue);
	}

	[Fact]
	public void StatusesAreLocalizedAndThePairIsItsLeastAdvancedPlate()
	{
		string[] english = { "Disconnected", "Searching...", "Connected", "Reading..." };
		for (int i = 0; i < english.Length; i++)
		{
			_left.SetStatus((PlatformData.Status)i);
			Assert.Equal(english[i], _left.GetStringStatus());
		}
		_right.SetStatus(PlatformData.Status.CONNECTED);
		// The left plate was last set to READING, so the pair reports CONNECTED, the less advanced
		// of the two, and words it as Found rather than the single plate's Connected.
		Assert.Equal(PlatformData.Status.CONNECTED, _both.GetStatus());
		Assert.Equal("Found", _both.GetStringStatus());

		// This culture change outlives the test; SceneTest's constructor sets the invariant
		// culture back for the next one.
		CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
		Assert.Equal("Trouvé", _both.GetStringStatus());
	}
}
