/*
 * Coordinates two platforms, child 0 as left and child 1 as right, each a KFORCE_GetDataFlow. It
 * runs the port search, starts both readers once all ports are found and tares them a second
 * later. Every frame it copies both platforms' data into the inherited platformsData and
 * recomputes the smoothed centre of mass, which the overrides expose as axis and weight values.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using UnityEngine;

[RequireComponent(typeof(KFORCE_LocalizePlatform))]
public class KFORCE_Manager : KFORCE_PreManager
{
	private KFORCE_GetDataFlow _plateformLeft = null;
	private KFORCE_GetDataFlow _plateformRight = null;

	public bool SearchForPlatformsOnStart = true;
	bool _advancedMode = true;
	bool _started = false;
	string _status;
	Coroutine _coroutine = null;

	private int _smooth = 10;

	private Vector2 _currentAxisValue = new Vector2();

	private void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}
		else
		{
			Destroy(this);
		}
	}

	void Start()
	{
		// Both children must exist and carry KFORCE_GetDataFlow, or Start throws.
		_plateformLeft = transform.GetChild(0).GetComponent<KFORCE_GetDataFlow>();
		_plateformRight = transform.GetChild(1).GetComponent<KFORCE_GetDataFlow>();

		// _advancedMode is always true here, so both readers use the four-corner flow.
		_plateformLeft.SendVtoPlatform = _advancedMode;
		_plateformRight.SendVtoPlatform = _advancedMode;

		platformsData = new PlatformsData();
		platformsData.Set(_plateformLeft.platformData, _plateformRight.platformData);
	}

	private void Update()
	{
		// _started is set in the coroutine's first step, which runs inside StartCoroutine, so the
		// automatic start happens once; Stop does not reset it.
		if (_started == false)
		{
			if (SearchForPlatformsOnStart)
			{
				if (_coroutine == null)
					_coroutine = StartCoroutine(C_AutomaticStart());
			}
		}

		platformsData.Set(_plateformLeft.platformData, _plateformRight.platformData);
		platformsData.CalculateSmoothCenterOfMassTriangularRelativeSensor(_smooth);
	}

	public override PlatformData.Status GetStatus()
	{
		return platformsData.GetStatus();
	}

	IEnumerator C_AutomaticStart()
	{
		_started = true;
		Debug.Log("Start automatic platform listener");
		KFORCE_LocalizePlatform.instance.SearchForPlatformSerialPorts();
		Debug.Log("Search for ports");

		// Polled about every half second, also while the localizer waits to retry.
		while (KFORCE_LocalizePlatform.instance.isSearching)
		{
			yield return new WaitForEndOfFrame();
			yield return new WaitForSecondsRealtime(0.5f);
		}

		if (KFORCE_LocalizePlatform.instance.allSerialPortsFound)
		{
			Debug.Log("Ports found, trying to listen");
			_plateformLeft.ListenPlatformSerialPorts();
			_plateformRight.ListenPlatformSerialPorts();

			// Readers get 1 s to open their ports before the tare is armed.
			yield return new WaitForSecondsRealtime(1f);

			Debug.Log("Tare listeners");
			_plateformLeft.Tare();
			_plateformRight.Tare();
		}
		else
		{
			Debug.Log("Can't find ports");
		}
		// Cleared so that PlateformsInitialisation can start another attempt.
		_coroutine = null;
	}

	public override void TarePlatforms()
	{
		_plateformLeft.Tare();
		_plateformRight.Tare();
	}

	public void SetSmoothValue(float value)
	{
		// Clamped, then truncated: 7.9 gives 7, 20 gives 15 and 0 gives 2.
		_smooth = (int)Mathf.Clamp(value, 2, 15);
	}

	public override Vector2 GetAxisRaw(bool smooth = true)
	{
		if (smooth)
			return platformsData.currentSmoothValue;
		else
			return platformsData.GetCenterOfMassTriangularRelativeSensor();
	}

	public override Vector2 GetAxis(bool smooth = true)
	{
		Vector2 current = new Vector2();
		if (smooth)
			current = platformsData.currentSmoothValue;
		else
			current = platformsData.GetCenterOfMassTriangularRelativeSensor();

		// Moves halfway per call, so from 0 toward 1 it returns 0.5, 0.75, 0.875; the lag depends
		// on how often it is called.
		_currentAxisValue = Vector2.Lerp(_currentAxisValue, current, 0.5f);

		return _currentAxisValue;
	}

	public override float GetWeight()
	{
		return platformsData.GetWeightTotal();
	}

	public override float GetLeftWeight()
	{
		return platformsData.GetWeightLeft();
	}

	public override float GetRightWeight()
	{
		return platformsData.GetWeightRight();
	}

	public PlatformsData GetPlatformsData()
	{
		return platformsData;
	}

	public override void PlateformsInitialisation()
	{
		if (_coroutine == null)
			_coroutine = StartCoroutine(C_AutomaticStart());
	}

	public void Stop()
	{
		// Stops the search, both readers and the start coroutine; Update will not restart
		// automatically afterwards.
		KFORCE_LocalizePlatform.instance.DestroySearchingThreads();
		_plateformLeft.DestroyReadingThreads();
		_plateformRight.DestroyReadingThreads();

		if (_coroutine != null)
			StopCoroutine(_coroutine);
		_coroutine = null;
	}

	public int GetSmoothValue()
	{
		return _smooth;
	}

	public void OnApplicationQuit()
	{
		Stop();
	}
}
