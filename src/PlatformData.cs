/*
 * Holds one platform's four corner values and connection status. KFORCE_GetDataFlow writes them
 * from its reading thread, and the manager reads them on the main thread. Side sums and a centre
 * of mass are derived from the corners using distances from KFORCE_Settings.instance.
 */
using UnityEngine;

/// <summary>
/// Classe over KFORCE_GetDataFlow to store data for each platform
/// </summary>
[System.Serializable]
public class PlatformData
{
	/// <summary>
	/// Set by KFORCE_GetDataFlow: SEARCHING and CONNECTED mirror the localizer, and READING means
	/// frames are arriving.
	/// </summary>
	public enum Status
	{
		DISCONNECTED,
		SEARCHING,
		CONNECTED,
		READING
	}

	private Status _status = Status.DISCONNECTED;

	private float weightFrontLeft = 0;
	private float weightFrontRight = 0;
	private float weightRearLeft = 0;
	private float weightRearRight = 0;

	/// <summary>
	/// Port name, debug information
	/// </summary>
	private string _portName = string.Empty;

	public PlatformData()
	{
	}

	/// <summary>
	/// Stored as given; the simple flow passes each of its two masses twice.
	/// </summary>
	public void Set(float fl, float fr, float rl, float rr)
	{
		this.weightFrontLeft = fl;
		this.weightFrontRight = fr;
		this.weightRearLeft = rl;
		this.weightRearRight = rr;
	}

	public void SetPortName(string portName)
	{
		_portName = portName;
	}

	/// <summary>
	/// Each label goes through GlobalFunctions.Localize with the French text first; an unknown
	/// value gives an empty string.
	/// </summary>
	public string GetStringStatus()
	{
		switch (_status)
		{
			case Status.DISCONNECTED:
				return GlobalFunctions.Localize("Déconnecté", "Disconnected");
			case Status.SEARCHING:
				return GlobalFunctions.Localize("Recherche...", "Searching...");
			case Status.CONNECTED:
				return GlobalFunctions.Localize("Connecté", "Connected");
			case Status.READING:
				return GlobalFunctions.Localize("Lecture en cours...", "Reading...");
			default:
				return string.Empty;
		}
	}

	public void SetStatus(Status s)
	{
		_status = s;
	}

	public Status GetStatus()
	{
		return _status;
	}

	public float GetWeightFrontLeft()
	{
		return weightFrontLeft;
	}

	public float GetWeightFrontRight()
	{
		return weightFrontRight;
	}

	public float GetWeightRearLeft()
	{
		return weightRearLeft;
	}

	public float GetWeightRearRight()
	{
		return weightRearRight;
	}

	public float GetWeightFront()
	{
		return this.weightFrontLeft + this.weightFrontRight;
	}

	public float GetWeightRear()
	{
		return this.weightRearLeft + this.weightRearRight;
	}

	public float GetWeightLeft()
	{
		return this.weightFrontLeft + this.weightRearLeft;
	}

	public float GetWeightRight()
	{
		return this.weightFrontRight + this.weightRearRight;
	}

	public float GetWeightTotal()
	{
		return this.weightFrontLeft + this.weightFrontRight + this.weightRearLeft + this.weightRearRight;
	}

	public Vector2 GetCenterOfMassAbsolute()
	{
		// A total of 2 or less returns zero, the centre. Otherwise x is the right corners' share
		// and y the front corners' share of the total, each scaled by the sensor distance and
		// shifted so that 0 is the middle. For example, distance 40 with 30 on the right and 10 on
		// the left gives 40 * 30 / 40 - 20 = 10.
		if (GetWeightTotal() > 2f)
		{
			return new Vector2(((KFORCE_Settings.instance.SensorDistanceHorizontal * (weightFrontRight + weightRearRight))) / GetWeightTotal() - KFORCE_Settings.instance.SensorDistanceHorizontal / 2f, ((KFORCE_Settings.instance.SensorDistanceVertical * (weightFrontLeft + weightFrontRight))) / GetWeightTotal() - KFORCE_Settings.instance.SensorDistanceVertical / 2f);
		}
		else
			return Vector2.zero;
	}

	public Vector2 GetCenterOfMassRelative()
	{
		Vector2 com = GetCenterOfMassAbsolute();

		// Divided by half the platform size: 10 with width 50 gives 0.4.
		return new Vector2(com.x / (KFORCE_Settings.instance.PlatformSizeHorizontal / 2),
							com.y / (KFORCE_Settings.instance.PlatformSizeVertical / 2));
	}

	public Vector2 GetCenterOfMassRelativeSensor()
	{
		Vector2 com = GetCenterOfMassAbsolute();

		// Divided by half the sensor distance, so all weight on one side gives 1 or -1: 10 with
		// distance 40 gives 0.5.
		return new Vector2(com.x / (KFORCE_Settings.instance.SensorDistanceHorizontal / 2),
							com.y / (KFORCE_Settings.instance.SensorDistanceVertical / 2));
	}

	/// <summary>
	/// side is capitalised in the English labels; the default "" gives no side.
	/// </summary>
	public string ToString(string side = "")
	{
		// "LEFT" becomes "Left" here, while the total label uses the lower-cased side, "left".
		string title = side.Length > 0 ? side[0].ToString().ToUpper() + side.Substring(1, side.Length - 1).ToLower() : side;
		string tot = GlobalFunctions.Localize("Poids total " + side.ToLower(), "Total " + side.ToLower() + " weight");
		string front = GlobalFunctions.Localize("Poids avant " + side.ToLower(), title + "Front " + " weight");
		string back = GlobalFunctions.Localize("Poids arrière " + side.ToLower(), title + "Rear " + " weight");

		return tot + " :\n" +
			GetWeightTotal() + "kg\n\n" +
			front + " :\n" +
			GetWeightFront() + "kg\n\n" +
			back + " :\n" +
			GetWeightRear() + "kg";
	}
}
