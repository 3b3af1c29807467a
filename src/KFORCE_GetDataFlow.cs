/*
 * Reads one force platform over a serial port on a background thread and stores its per-corner
 * readings in a PlatformData object that the main thread polls. ListenPlatformSerialPorts fixes
 * the port, optionally from KFORCE_LocalizePlatform's results, and starts one of two flows. The
 * simple flow reads two calibrated channels. The advanced flow reads four raw corner values
 * against a rolling baseline. Both flows turn bytes into hex-text frames split on trailing FF
 * markers, take fixed-offset fields with GetValueFromInformation, and re-zero when the shared
 * _tare countdown reaches 0; _abortInformationThread, set by DestroyReadingThreads, ends the loop.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO.Ports;
using System.Threading;

public class KFORCE_GetDataFlow : MonoBehaviour
{
	/// <summary>
	/// Created in Start and written from the reading thread; the manager reads it every frame.
	/// </summary>
	public PlatformData platformData;
	public string portName;
	private Thread _threadGetInformations = null;
	/// <summary>
	/// Checked after each received byte by both flows; cleared when listening starts and set only
	/// by DestroyReadingThreads.
	/// </summary>
	private bool _abortInformationThread = false;

	/// <summary>
	/// Read only when ListenPlatformSerialPorts creates the thread, so a later change waits for the
	/// next call.
	/// </summary>
	public bool SendVtoPlatform = false;
	KFORCE_LocalizePlatform localizePlatform;

	/// <summary>
	/// -1 keeps portName as set; any other value replaces portName with that slot of the
	/// localizer's resultsPortName when listening starts.
	/// </summary>
	public int portNameFromResultIndex = -1;
	/// <summary>
	/// Only ever added to, by the advanced flow from frame tick deltas.
	/// </summary>
	public float currentTime = 0;
	public bool isReading = false;
	/// <summary>
	/// -1 means no tare pending. Tare() and the start of the advanced flow set it to 10, and each
	/// completed frame decrements it while it is 0 or more. The frame that sees 0, the 11th after
	/// arming, captures the new baseline, and the count then settles at -1.
	/// </summary>
	private int _tare = -1;


	// CACHED data
	public bool verbose = true;
	public string status = "Disabled"; // Which status is the thread ?
	/// <summary>
	/// Rolling windows of the newest 10 raw readings per corner, from which the advanced flow
	/// derives its baselines.
	/// </summary>
	private List<float> list_fl = new List<float>();
	private List<float> list_fr = new List<float>();
	private List<float> list_rl = new List<float>();
	private List<float> list_rr = new List<float>();
	/// <summary>
	/// A value of 0 or below means "no baseline", which makes the next frame capture one.
	/// </summary>
	private float _baseline_fl = -1;
	private float _baseline_fr = -1;
	private float _baseline_rl = -1;
	private float _baseline_rr = -1;

	/// <summary>
	/// Update reads platformData every frame, so it must exist before any thread is started.
	/// </summary>
	void Start()
	{
		platformData = new PlatformData();
		platformData.SetStatus(PlatformData.Status.DISCONNECTED);
	}

	public void ListenPlatformSerialPorts()
	{
		// Cleared first so that an earlier DestroyReadingThreads does not end the new loop at
		// once.
		_abortInformationThread = false;

		localizePlatform = KFORCE_LocalizePlatform.instance;
		if (portNameFromResultIndex != -1)
			portName = localizePlatform.resultsPortName[portNameFromResultIndex];
		if (verbose)
			UnityEngine.Debug.Log("New thread : " + portName);

		status = "Trying to acces to COM port : " + portName;

		if (SendVtoPlatform)
			_threadGetInformations = new Thread(() => ThreadReadingAdvancedFlow());
		else
			_threadGetInformations = new Thread(() => ThreadReadingSimpleFlow());
		platformData.SetPortName(portName);
		_threadGetInformations.Start();
	}

	/// <summary>
	/// Opens the port once, reads two calibration coefficients, starts the stream and converts each
	/// FF FF-terminated frame into front and rear masses until the port closes, abort is requested
	/// or a read throws.
	/// </summary>
	private void ThreadReadingSimpleFlow()
	{
		List<string> theMessage = new List<string>();
		SerialPort serialPort = null;
		string prefix = @"\\.\"; // Access device on windows > 7
		string currentPort = prefix + portName;

		if (verbose)
			UnityEngine.Debug.Log("Try to open port (simple) : " + currentPort);

		try
		{
			serialPort = OpenSerialPort(currentPort);
			if (serialPort.IsOpen)
			{
				float coeff_1 = -1;
				float coeff_2 = -1;
				float baseline_1 = -1;
				float baseline_2 = -1;

				// Get coeff
				SendMessageToPort(serialPort, 0x21, currentPort);
				// Each coefficient arrives as six bytes after its request byte; GetDataFromPort
				// blocks until all six arrive or the 2 s read timeout throws.
				List<string> coeff_1_read = GetDataFromPort(serialPort, 6);
				SendMessageToPort(serialPort, 0x31, currentPort);
				List<string> coeff_2_read = GetDataFromPort(serialPort, 6);

				string temp_1 = string.Empty;
				string temp_2 = string.Empty;

				// Only the second hex digit of each byte is kept, so bytes 00 01 02 03 04 05 give
				// "012345".
				foreach (string s in coeff_1_read)
				{
					if (s.Length > 0)
						temp_1 += s[1];
				}

				foreach (string s in coeff_2_read)
				{
					if (s.Length > 0)
						temp_2 += s[1];
				}

				// Leading zeros go before parsing, so "012345" becomes "12345"; an all-zero reply
				// becomes empty and Parse returns 0.
				while (temp_1.Length > 0 && temp_1[0] == '0')
					temp_1 = temp_1.Substring(1, temp_1.Length - 1);
				while (temp_2.Length > 0 && temp_2[0] == '0')
					temp_2 = temp_2.Substring(1, temp_2.Length - 1);

				// "12345" gives 0.012345. An unparsable reply gives 0, which makes that mass 0 for
				// the whole session.
				coeff_1 = Parse<float>(temp_1, 0) / 1000000;
				coeff_2 = Parse<float>(temp_2, 0) / 1000000;

				if (verbose)
					UnityEngine.Debug.Log("Coefficients : " + coeff_1 + " & " + coeff_2);

				SendMessageToPort(serialPort, 0x11, currentPort);

				// Get data

				if (verbose)
					UnityEngine.Debug.Log(currentPort + " : Wait for data...");

				// The 15 s resend of 0x11 is only checked when a frame completes, so nothing is
				// resent while no frames arrive.
				DateTime _lastSendControl = DateTime.Now;
				while (serialPort.IsOpen)
				{
					platformData.SetStatus(PlatformData.Status.READING);
					isReading = true;

					// Read byte & convert to string
					int dec = serialPort.ReadByte();
					string data = decToHex(dec);
					theMessage.Add(data);
					// A frame ends when the two newest bytes are FF FF and at least two bytes
					// precede them; those bytes form the payload.
					if (theMessage.Count > 3 && theMessage[theMessage.Count - 2] == "FF" && theMessage[theMessage.Count - 1] == "FF")
					{
						// The text has the form "AA BB CC", three characters per byte, which is
						// the layout GetValueFromInformation indexes.
						string information = String.Join(" ", theMessage.ToArray(), 0, theMessage.Count - 2);

						// Offsets count from the start of this text, and every frame after the
						// first begins with the FF FF pair kept from the previous frame.
						int tempHorizontal = GetValueFromInformation(information, 3, 2);
						int tempVertical = GetValueFromInformation(information, 5, 2);
						if (baseline_1 <= 0 || baseline_2 <= 0 || (_tare == 0))
						{
							baseline_1 = tempHorizontal;
							baseline_2 = tempVertical;
						}
						if (_tare >= 0)
							Interlocked.Decrement(ref _tare);

						// The drop below the baseline, times the coefficient, floored at 0. For
						// example, baseline 5000, reading 4000 and coefficient 0.002 give 2;
						// readings above the baseline give 0.
						float mass_1 = Mathf.Max(0, (baseline_2 - tempVertical) * coeff_2);
						float mass_2 = Mathf.Max(0, (baseline_1 - tempHorizontal) * coeff_1);

						// Both front corners carry mass_1 and both rear corners carry mass_2, so
						// PlatformData's front and rear sums are twice these masses.
						platformData.Set(mass_1, mass_1, mass_2, mass_2);

						if (verbose)
							UnityEngine.Debug.Log(currentPort + " DATA : " + information + " (front : " + mass_1 + "kg, rear : " + mass_2 + "kg) (" + tempVertical + " " + tempHorizontal + ")");

						// Keeps only the terminator pair, so the list stays short.
						theMessage.RemoveRange(0, theMessage.Count - 2);

						// SEND n * 15s
						if ((DateTime.Now - _lastSendControl).TotalSeconds >= 15f)
						{
							_lastSendControl = DateTime.Now;
							SendMessageToPort(serialPort, 0x11, currentPort);
						}
					}

					// Abort is noticed only between bytes, so it can wait for a ReadByte bounded
					// by the 2 s timeout.
					if (_abortInformationThread)
					{
						if (verbose)
							UnityEngine.Debug.Log("Auto abort");
						CloseThreadedSerialPort(serialPort);
						break;
					}
				}
			}
			else
			{
				if (verbose)
					UnityEngine.Debug.Log("ERROR : Can't open serial port : " + currentPort);
			}
		} catch (TimeoutException e)
		{
			if (verbose)
			{
				UnityEngine.Debug.Log("ERROR : Timeout : " + currentPort);
				UnityEngine.Debug.LogException(e);
			}
			
			// A timeout, like any other exception, ends this flow with the port closed; it is not
			// reopened.
			CloseThreadedSerialPort(serialPort);
		}
		catch (Exception e)
		{
			if (verbose)
			{
				UnityEngine.Debug.Log("Exception");
				UnityEngine.Debug.LogException(e);
			}

			CloseThreadedSerialPort(serialPort);
		}
		// Runs on every exit path, including after a close already done above, where it only
		// resets status and DISCONNECTED.
		if (verbose)
			UnityEngine.Debug.Log("Close");
		CloseThreadedSerialPort(serialPort);
	}

	/// <summary>
	/// Opens the port, sends the start sequence and decodes FF FF FE-terminated frames into four
	/// corner values. On a timeout or error it closes the port without the stop byte and reopens it
	/// at once. This repeats until _abortInformationThread is set.
	/// </summary>
	private void ThreadReadingAdvancedFlow()
	{
		List<string> theMessage = new List<string>();
		SerialPort serialPort = null;
		// Starting at 0 means the first frame adds its whole tick value to currentTime.
		int _previousTick = 0;
		string prefix = @"\\.\"; // Access device on windows > 7
		string currentPort = prefix + portName;
		UnityEngine.Debug.Log("New reading thread : " + portName);

		// With baselines at -1, the first frame zeroes on a one-sample window. The armed countdown
		// then re-zeroes on the 11th frame, when each window holds 10 samples.
		_tare = 10;
		_baseline_fl = -1;
		_baseline_fr = -1;
		_baseline_rl = -1;
		_baseline_rr = -1;

		while (!_abortInformationThread)
		{
			try
			{
				serialPort = OpenSerialPort(currentPort);
				if (verbose)
					status = "Trying to open COM port : " + portName;
				if (serialPort.IsOpen)
				{
					if (verbose)
						status = "Opened on COM port : " + portName;

					SendMessageToPort(serialPort, 0x46, currentPort);

					SendMessageToPort(serialPort, "V", currentPort);
					SendMessageToPort(serialPort, 0x11, currentPort);

					// Get data
					if (verbose)
						UnityEngine.Debug.Log(currentPort + " : Wait for data...");

					DateTime _lastSendControl = DateTime.Now;
					while (serialPort.IsOpen && !_abortInformationThread)
					{
						platformData.SetStatus(PlatformData.Status.READING);
						isReading = true;
						status = "Reading on COM port : " + portName;

						// Read byte & convert to string
						int dec = serialPort.ReadByte();
						string data = decToHex(dec);
						theMessage.Add(data);
						// The three terminator bytes are left out of the payload but kept in the
						// list, so every later frame's text starts with them.
						if (theMessage.Count > 4 && theMessage[theMessage.Count - 3] == "FF" && theMessage[theMessage.Count - 2] == "FF" && theMessage[theMessage.Count - 1] == "FE")
						{
							string information = String.Join(" ", theMessage.ToArray(), 0, theMessage.Count - 3);

							// Tick is 2 bytes at offset 3. The corner values are 3 bytes each:
							// rear left at 5, rear right at 8, front right at 11 and front left at
							// 14. A field entirely past a short frame reads -1.
							int tick = GetValueFromInformation(information, 3, 2);

							float data_fl = GetValueFromInformation(information, 14, 3);
							float data_fr = GetValueFromInformation(information, 11, 3);
							float data_rl = GetValueFromInformation(information, 5, 3);
							float data_rr = GetValueFromInformation(information, 8, 3);

							currentTime += GetTimerDelta(_previousTick, tick);
							_previousTick = tick;

							// Each window is trimmed to its 10 newest readings, so the baseline
							// reflects at most the last 10 frames.
							list_fl.Add(data_fl);
							while (list_fl.Count > 10)
								list_fl.RemoveAt(0);

							list_fr.Add(data_fr);
							while (list_fr.Count > 10)
								list_fr.RemoveAt(0);

							list_rl.Add(data_rl);
							while (list_rl.Count > 10)
								list_rl.RemoveAt(0);

							list_rr.Add(data_rr);
							while (list_rr.Count > 10)
								list_rr.RemoveAt(0);

							// While any baseline is 0 or below, every frame recomputes all four;
							// otherwise only the frame that sees _tare at 0 does.
							if (_baseline_fl <= 0 || _baseline_fr <= 0 || _baseline_rl <= 0 || _baseline_rr <= 0 || (_tare == 0))
							{
								_baseline_fl = GlobalFunctions.FloatListAverage(list_fl);
								_baseline_fr = GlobalFunctions.FloatListAverage(list_fr);
								_baseline_rl = GlobalFunctions.FloatListAverage(list_rl);
								_baseline_rr = GlobalFunctions.FloatListAverage(list_rr);
							}
							if (_tare >= 0)
								Interlocked.Decrement(ref _tare);

							// Distance from the baseline in either direction, divided by 10000:
							// baseline 820000 and reading 800000 give 2.
							float puissance_fl = Mathf.Abs(_baseline_fl - data_fl) / 10000;
							float puissance_fr = Mathf.Abs(_baseline_fr - data_fr) / 10000;
							float puissance_rl = Mathf.Abs(_baseline_rl - data_rl) / 10000;
							float puissance_rr = Mathf.Abs(_baseline_rr - data_rr) / 10000;

							platformData.Set(puissance_fl, puissance_fr, puissance_rl, puissance_rr);

							if (verbose)
								UnityEngine.Debug.Log(currentPort + " DATA : " + information + " Time = " + currentTime + " Front Left = " + data_fl + " Front Right = " + data_fr + " Rear Left = " + data_rl + " Rear Right = " + data_rr + ")");

							theMessage.RemoveRange(0, theMessage.Count - 3);

							// SEND n * 15s
							if ((DateTime.Now - _lastSendControl).TotalSeconds >= 15f)
							{
								_lastSendControl = DateTime.Now;
								SendMessageToPort(serialPort, 0x11, currentPort);
							}
						}

						// On abort, the stop byte 0x10 goes out before closing, and the outer loop
						// exits on the same flag.
						if (_abortInformationThread)
						{
							UnityEngine.Debug.Log("Force abort");
							SendMessageToPort(serialPort, 0x10, currentPort);
							if (serialPort != null && serialPort.IsOpen)
								serialPort.Close();
							break;
						}
					}
				}
				else
				{
					UnityEngine.Debug.Log("ERROR : Can't open serial port : " + currentPort);
				}
			}
			catch (TimeoutException e)
			{
				// Closed without the stop byte, after which the outer while tries to open the port
				// again straight away.
				UnityEngine.Debug.Log("ERROR : Timeout : " + currentPort);
				UnityEngine.Debug.LogException(e);
				CloseThreadedSerialPort(serialPort, false);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.Log("Exception on " + portName);
				UnityEngine.Debug.LogException(e);
				CloseThreadedSerialPort(serialPort, false);
			}
		}

		UnityEngine.Debug.Log("Close reading thread : " + portName);

		// The port is normally already closed here, so this mostly resets status and DISCONNECTED.
		CloseThreadedSerialPort(serialPort, true);
	}


	/// <summary>
	/// Sends 0x10 only when asked and the port is still open. Status and DISCONNECTED are set even
	/// when serialPort is null, as after a failed open.
	/// </summary>
	void CloseThreadedSerialPort(SerialPort serialPort, bool sendCloseInformation = true)
	{
		status = "Close COM port : " + portName;
		Debug.Log(status);

		if (sendCloseInformation && serialPort != null && serialPort.IsOpen)
			SendMessageToPort(serialPort, 0x10, string.Empty);

		if (serialPort != null && serialPort.IsOpen)
			serialPort.Close();
		platformData.SetStatus(PlatformData.Status.DISCONNECTED);
	}

	/// <summary>
	/// prev 18700 and actual 50 give 50 + 18761 - 18700 = 111 ticks, times 0.01066, about 1.183.
	/// Equal ticks give 0.
	/// </summary>
	float GetTimerDelta(int prev, int actual, float ticksToMiliseconds = 10.66f / 1000, int maxValue = 18761)
	{
		int res = actual - prev;
		if (res < 0)
			res = actual + maxValue - prev;

		return res * ticksToMiliseconds;
	}

	/// <summary>
	/// Until a reading thread exists, this mirrors the localizer's search into the status. Later
	/// checks in the same frame win, so a found port or a finished search shows CONNECTED. Requires
	/// KFORCE_LocalizePlatform.instance. Once a thread has been created this stops, even after the
	/// thread ends.
	/// </summary>
	private void Update()
	{
		if (_threadGetInformations == null)
		{
			platformData.SetStatus(PlatformData.Status.DISCONNECTED);
			isReading = false;
			localizePlatform = KFORCE_LocalizePlatform.instance;
			if (localizePlatform.isSearching)
			{
				platformData.SetStatus(PlatformData.Status.SEARCHING);
				status = "Searching";

				if (portNameFromResultIndex >= 0 && localizePlatform.resultsPortName.Length > portNameFromResultIndex && localizePlatform.resultsPortName[portNameFromResultIndex] != string.Empty)
				{
					status = "Founded on COM port : " + localizePlatform.resultsPortName[portNameFromResultIndex];
					platformData.SetStatus(PlatformData.Status.CONNECTED);
				}
			}
			if (localizePlatform.allSerialPortsFound)
				platformData.SetStatus(PlatformData.Status.CONNECTED);
		}
	}

	/// <summary>
	/// Only arms the countdown; a running flow applies it 11 frames later.
	/// </summary>
	public void Tare()
	{
		_tare = 10;
	}

	/// <summary>
	/// 9600 baud, 8 data bits, no parity, one stop bit, 2 s timeouts; Open throws on failure, which
	/// the callers' catch blocks handle.
	/// </summary>
	private SerialPort OpenSerialPort(string portName)
	{
		SerialPort res = new SerialPort(portName);

		res.BaudRate = 9600;
		res.Parity = Parity.None;
		res.DataBits = 8;
		res.StopBits = StopBits.One;
		res.WriteTimeout = 2000;
		res.ReadTimeout = 2000;

		res.Open();

		return res;
	}

	private void SendMessageToPort(SerialPort serialPort, string message, string portName = "")
	{
		if (verbose)
			UnityEngine.Debug.Log(portName + " : Send Message to port : " + message);
		serialPort.Write(message);
	}

	private void SendMessageToPort(SerialPort serialPort, byte message, string portName = "")
	{
		if (verbose)
			UnityEngine.Debug.Log(portName + " : Send Message to port : " + message);

		byte[] messageToSend = { message };
		serialPort.Write(messageToSend, 0, 1);
	}

	/// <summary>
	/// Wait and read bytes from port
	/// </summary>
	/// <param name="serialPort">Port to listen</param>
	private List<string> GetDataFromPort(SerialPort serialPort, int length = 1, bool verbose = false)
	{
		// Blocks until length bytes have arrived; 0 or 1 still reads one byte. The verbose
		// parameter hides the field of the same name.
		List<string> res = new List<string>();

		while (true)
		{
			int dec = serialPort.ReadByte();
			string hex = decToHex(dec);
			res.Add(hex);

			if (verbose)
				UnityEngine.Debug.Log("New byte readed : " + hex);

			if (res.Count >= length)
				break;
		}
		return res;
	}

	/// <summary>
	/// Pads to two upper-case digits: 10 gives "0A" and 255 gives "FF", matching the marker strings
	/// the flows compare.
	/// </summary>
	private string decToHex(int dec)
	{
		string res = dec.ToString("X");
		if (res.Length == 0)
			return "00";
		else if (res.Length == 1)
			return "0" + res;
		return res;
	}

	/// <summary>
	/// Joins count bytes from byte startIndex, big-endian: in "01 02 03 0A 0B", startIndex 3 and
	/// count 2 give "0A0B", 2571. Bytes past the text are skipped; if none remain, the result is
	/// -1.
	/// </summary>
	private int GetValueFromInformation(string information, int startIndex, int count)
	{
		string hexa = string.Empty;
		for (int i = startIndex * 3; i < Mathf.Min(information.Length, startIndex * 3 + count * 3); i += 3)
			hexa += string.Empty + information[i] + information[i + 1];

		if (hexa == string.Empty)
			return -1;
		else
			return int.Parse(hexa, System.Globalization.NumberStyles.HexNumber);
	}

	/// <summary>
	/// Null, empty or unconvertible input gives defaultValue.
	/// </summary>
	public static T Parse<T>(string str, T defaultValue = default(T))
	{
		if (str == null || str == string.Empty)
			return defaultValue;
		try
		{
			System.ComponentModel.TypeConverter typeConv = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
			return (T)typeConv.ConvertFrom(str);
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}

	/// <summary>
	/// The flag lets either loop leave after its current read; a thread still alive is then
	/// aborted. The field is not cleared, so Update does not resume mirroring.
	/// </summary>
	public void DestroyReadingThreads()
	{
		_abortInformationThread = true;
		if (_threadGetInformations != null)
		{
			if (_threadGetInformations.IsAlive)
			{
				_threadGetInformations.Abort();
				if (verbose)
					UnityEngine.Debug.Log("Abort thread");
			}
		}
	}

	void OnDestroy()
	{
		DestroyReadingThreads();
	}

	void OnApplicationQuit()
	{
		DestroyReadingThreads();
	}
}
