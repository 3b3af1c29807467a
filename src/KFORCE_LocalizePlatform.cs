/*
 * Finds the serial port for each name in wantedDeviceName by probing every distinct port on its
 * own thread and matching the reply. Probe threads write a matching port into resultsPortName at
 * that name's index. Update on the main thread polls them and fires OnPortsFounded once every slot
 * is filled, or OnError once all threads end without that, optionally retrying after 1 s.
 * isSearching and allSerialPortsFound are the state other components poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class OutputEvent : UnityEvent<string[]> { }

[Serializable]
public class ErrorEvent : UnityEvent<string> { }

/// <summary>
/// Find connected plateform
/// </summary>
public class KFORCE_LocalizePlatform : MonoBehaviour
{
	/// <summary>
	/// Instance of local class
	/// </summary>
	public static KFORCE_LocalizePlatform instance = null;

	/// <summary>
	/// Device name to found
	/// </summary>
	public string[] wantedDeviceName;

	/// <summary>
	/// All threads for searching
	/// </summary>
	private Thread[] _threadSearchForName;

	/// <summary>
	/// Index founded for each threads
	/// </summary>
	private int[] _threadResultsIndex;

	/// <summary>
	/// Port registered for each thread
	/// </summary>
	public string[] resultsPortName;
	[HideInInspector]
	public bool isSearching;
	[HideInInspector]
	public bool allSerialPortsFound;
	public bool loopSearchOnError;

	public OutputEvent OnPortsFounded;
	public ErrorEvent OnError;

	public bool verbose = true;

	private List<string> _currentThreadedPorts = new List<string>();
	/// <summary>
	/// A second component destroys only itself, not its GameObject, and leaves instance unchanged.
	/// </summary>
	public void Awake()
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

	/// <summary>
	/// After a completed search, the cached results are reported again without probing.
	/// </summary>
	public void SearchForPlatformSerialPorts()
	{
		if (allSerialPortsFound)
		{
			OnPortsFounded.Invoke(resultsPortName);
			return;
		}

		if (wantedDeviceName.Length == 0)
		{
			OnError.Invoke("No devices to found!");
			return;
		}

		RefreshPlatformSerialPorts();
	}

	private void Update()
	{
		// DestroySearchingThreads nulls the array, so each search reports success or failure once.
		if (_threadSearchForName != null)
		{
			bool threadIsAlive = false;
			foreach (Thread t in _threadSearchForName)
				threadIsAlive = threadIsAlive || (t != null && t.IsAlive);

			bool allPortFound = true;
			// With no wanted names, nothing is empty and this counts as success.
			foreach (string n in resultsPortName)
				allPortFound = allPortFound && n != string.Empty;

			if (allPortFound)
			{
				allSerialPortsFound = true;
				isSearching = false;
				DestroySearchingThreads();
				OnPortsFounded.Invoke(resultsPortName);
			}
			else if (threadIsAlive == false)
			{
				DestroySearchingThreads();
				OnError.Invoke("Can't find all ports!");

				// isSearching stays true during the delay, so callers keep waiting.
				if (loopSearchOnError)
				{
					// Re-search after 1s
					StartCoroutine(C_WaitAndResearch());
				}
				else
				{
					isSearching = false;
				}
			}
		}
	}

	IEnumerator C_WaitAndResearch()
	{
		yield return new WaitForSecondsRealtime(1f);
		RefreshPlatformSerialPorts();
	}

	public void RefreshPlatformSerialPorts()
	{
		isSearching = true;
		allSerialPortsFound = false;
		// Every search starts from empty slots, so an empty slot means "not found in this search".
		_threadResultsIndex = new int[wantedDeviceName.Length];
		resultsPortName = new string[wantedDeviceName.Length];

		// Start one thread per ports
		string[] portNamesWithDup = SerialPort.GetPortNames();
		// Sized by the raw count, so slots beyond the distinct ports stay null, which Update
		// tolerates.
		_threadSearchForName = new Thread[portNamesWithDup.Length];
		for (int i = 0; i < wantedDeviceName.Length; i++)
		{
			if (verbose)
				UnityEngine.Debug.Log("Start searching for " + wantedDeviceName[i]);
			_threadResultsIndex[i] = -1;
			resultsPortName[i] = string.Empty;
		}

		List<string> portNames = new List<string>();
		// Keeps the first occurrence of each name, in the original order.
		for (int i = 0; i < portNamesWithDup.Length; i++)
		{
			if (portNames.Contains(portNamesWithDup[i]))
				continue;
			else
				portNames.Add(portNamesWithDup[i]);
		}

		UnityEngine.Debug.Log("Remove " + (portNamesWithDup.Length - portNames.Count) + " duplicatas.");

		_currentThreadedPorts.Clear();
		for (int i = 0; i < portNames.Count; i++)
		{
			// Per-iteration copies give each lambda its own index and port name instead of the
			// shared loop variable.
			int threadIndex = i;
			string threadPortName = portNames[i];
			_threadSearchForName[i] = new Thread(() => ThreadCheckDeviceName(threadIndex, threadPortName, wantedDeviceName));
			_threadSearchForName[i].Start();
		}
	}

	public void Debug_PortsFound(string[] strs)
	{
		foreach (string s in strs)
			UnityEngine.Debug.Log("Port found : " + s);
	}

	public void Debug_Error(string str)
	{
		UnityEngine.Debug.Log("Error : " + str);
	}

	/// <summary>
	/// Thread serial port checking for device name
	/// </summary>
	/// <param name="index">Thread index</param>
	/// <param name="portName">Port to check</param>
	/// <param name="devicesName">List of device name if found</param>
	private void ThreadCheckDeviceName(int index, string portName, string[] devicesName)
	{
		SerialPort serialPort = null;
		string prefix = @"\\.\"; // Access device on windows > 7
		string currentPort = prefix + portName;

		// Guards against probing the same port twice; the list is shared between threads, hence the
		// lock.
		lock (_currentThreadedPorts)
		if (_currentThreadedPorts.Contains(portName))
		{
			return;
		}
		else
		{
			_currentThreadedPorts.Add(portName);
		}
		UnityEngine.Debug.Log("New searching thread (" + index + "): " + portName);

		try
		{
			serialPort = new SerialPort(currentPort);
			serialPort.BaudRate = 9600;
			serialPort.Parity = Parity.None;
			serialPort.DataBits = 8;
			serialPort.StopBits = StopBits.One;
			serialPort.WriteTimeout = 2000;
			serialPort.ReadTimeout = 2000;
			// Open throws when the port is missing or busy, which ends in the general catch.
			serialPort.Open();

			if (serialPort.IsOpen)
			{
				if (verbose)
					UnityEngine.Debug.Log(portName + " : Send Message to port : 0x08");

				// Send message to read name
				byte[] message = { 0x08 };
				serialPort.Write(message, 0, 1);

				if (verbose)
					UnityEngine.Debug.Log(portName + " : Wait for data...");

				string result = string.Empty;

				int[] resultsList = new int[devicesName.Length];

				bool ended = true;
				bool found = false;
				// Wait for device information
				while (true)
				{
					// Each byte is taken as one character, then every name is checked. A strict
					// prefix keeps reading (0), an exact match records this port and stops, and
					// anything else rules the name out (-1). For names "AB1" and "AB2", replies
					// 'A', 'B', '1' fill slot 0, while a first byte 'X' rules out both and ends
					// the read.
					int dec = serialPort.ReadByte();
					result += (char)dec;

					ended = true;
					found = false;
					for (int i = 0; i < devicesName.Length; i++)
					{
						resultsList[i] = -1;
						if (result.Length < devicesName[i].Length)
						{
							// On regarde si le message reçu comporte ce que l'on attend...
							if (result == devicesName[i].Substring(0, result.Length))
							{
								resultsList[i] = 0;
								ended = false;
							}
							else
							{
								resultsList[i] = -1;
							}
						}

						// Si l'information est reçu directement
						if (result == devicesName[i])
						{
							resultsList[i] = 1;
							// Written from this worker thread and read by Update; if two ports
							// answer with the same name, the later write wins.
							_threadResultsIndex[i] = index;
							found = true;
							ended = false;
							resultsPortName[i] = portName;
							if (verbose)
								UnityEngine.Debug.Log(currentPort + " Received : " + result);
						}
					}

					// Reading stops once no name remains a possible prefix or one matched; a
					// device that falls silent mid-name ends by read timeout.
					ended = true;
					foreach (int t in resultsList)
						ended = ended && (t == -1);

					if (ended || found)
						break;
				}

				if (verbose)
					UnityEngine.Debug.Log("Data received from " + currentPort + " : " + result);
			}
			else
			{
				UnityEngine.Debug.Log("ERROR : Can't open serial port : " + portName);
			}
		}
		catch (TimeoutException e)
		{
			UnityEngine.Debug.Log("ERROR : Timeout : " + portName);
			if (verbose)
				UnityEngine.Debug.LogException(e);
		}
		catch (Exception e)
		{
			UnityEngine.Debug.Log("ERROR : Can't find serial port : " + portName);
			if (verbose)
				UnityEngine.Debug.LogException(e);
		}
		finally
		{
			// Closed on every exit, leaving the port free for the reading threads.
			if (serialPort != null)
				if (serialPort.IsOpen)
					serialPort.Close();
		}
		UnityEngine.Debug.Log("Close searching thread (" + index + "): " + portName);
	}

	/// <summary>
	/// Also stops Update's polling, by nulling the array.
	/// </summary>
	public void DestroySearchingThreads()
	{
		if (_threadSearchForName != null)
		{
			for (int i = 0; i < _threadSearchForName.Length; i++)
			{
				if (_threadSearchForName[i] != null && _threadSearchForName[i].IsAlive)
				{
					_threadSearchForName[i].Abort();
					if (verbose)
						UnityEngine.Debug.Log("Abort thread " + i);
				}
			}
			_threadSearchForName = null;
		}
	}

	void OnDestroy()
	{
		DestroySearchingThreads();
	}

	void OnApplicationQuit()
	{
		DestroySearchingThreads();
	}
}
