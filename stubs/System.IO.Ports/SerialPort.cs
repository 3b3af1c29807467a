// Stand-in for the serial port and the force plate behind it: there is no serial hardware here.
// The plugged devices come from the environment variable SERIAL_PLATES, such as
// "COM3=PLATE-L COM4=PLATE-R COM5=MODEM" (port=device name). A device answers the commands that
// the scripts send, and streams the load written in <PORT>.load in the working directory: four
// numbers in kg, front-left front-right rear-left rear-right, 0 where there is no file.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
	public class SerialPort
	{
		// Raw readings of an unloaded sensor, less the load in units of 1/10000 kg (advanced
		// frames) or of the channel's coefficient (simple frames).
		const int AdvancedBaseline = 8000000;
		const int SimpleBaseline = 24000;
		// Millionths of a kg per unit, as ASCII digits: channel 1 is horizontal (rear), channel 2
		// vertical (front).
		const string Coefficient1 = "010000";
		const string Coefficient2 = "012500";

		readonly string _name;
		readonly Queue<byte> _output = new Queue<byte>();
		string _device;
		bool _advanced;
		bool _streaming;
		byte _lastCommand;
		int _counter;
		DateTime _opened;
		DateTime _nextFrame;

		public SerialPort(string portName)
		{
			_name = portName.StartsWith(@"\\.\") ? portName.Substring(4) : portName;
		}

		public int BaudRate { get; set; }
		public Parity Parity { get; set; }
		public int DataBits { get; set; }
		public StopBits StopBits { get; set; }
		public int ReadTimeout { get; set; }
		public int WriteTimeout { get; set; }
		public bool IsOpen { get; private set; }

		public static string[] GetPortNames()
		{
			return new List<string>(Plugged().Keys).ToArray();
		}

		static Dictionary<string, string> Plugged()
		{
			Dictionary<string, string> devices = new Dictionary<string, string>();
			foreach (string entry in (Environment.GetEnvironmentVariable("SERIAL_PLATES") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] pair = entry.Split('=');
				devices[pair[0]] = pair[1];
			}
			return devices;
		}

		/// <summary>
		/// Opening starts the device afresh: simple frames, not streaming.
		/// </summary>
		public void Open()
		{
			if (!Plugged().TryGetValue(_name, out _device))
				throw new IOException("The port '" + _name + "' does not exist.");
			IsOpen = true;
			_advanced = false;
			_streaming = false;
			_output.Clear();
			_opened = DateTime.Now;
		}

		public void Close()
		{
			IsOpen = false;
		}

		public void Write(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// 0x08 asks the name, 0x21 and 0x31 the coefficients, 0x46 then "V" selects the advanced
		/// frames, 0x11 starts the stream and 0x10 stops it.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				byte command = buffer[i];
				if (command == 0x08)
					Send(Encoding.ASCII.GetBytes(_device));
				else if (command == 0x21)
					Send(Encoding.ASCII.GetBytes(Coefficient1));
				else if (command == 0x31)
					Send(Encoding.ASCII.GetBytes(Coefficient2));
				else if (command == 'V' && _lastCommand == 0x46)
					_advanced = true;
				else if (command == 0x11)
					_streaming = true;
				else if (command == 0x10)
					_streaming = false;
				_lastCommand = command;
			}
		}

		/// <summary>
		/// Waits up to ReadTimeout for a byte; while streaming, a frame comes every 10 ms.
		/// </summary>
		public int ReadByte()
		{
			DateTime deadline = DateTime.Now.AddMilliseconds(ReadTimeout);
			while (_output.Count == 0)
			{
				DateTime now = DateTime.Now;
				if (_streaming && now >= _nextFrame)
				{
					_nextFrame = now.AddMilliseconds(10);
					SendFrame();
				}
				else if (now >= deadline)
					throw new TimeoutException("The operation has timed out.");
				else
					Thread.Sleep(1);
			}
			return _output.Dequeue();
		}

		/// <summary>
		/// Advanced: tick, rear-left, rear-right, front-right, front-left, FF FF FE. Simple: counter,
		/// the rear cell (fed by the rear-left load), the front cell (front-left load), FF FF.
		/// </summary>
		void SendFrame()
		{
			float[] load = Load();
			if (_advanced)
			{
				// Ticks of 10.66 µs since the port opened, wrapping at 18761.
				Send(Bytes((int)((DateTime.Now - _opened).TotalMilliseconds / 0.01066 % 18761), 2));
				foreach (int sensor in new[] { 2, 3, 1, 0 })
					Send(Bytes(AdvancedBaseline - (int)Math.Round(load[sensor] * 10000), 3));
				Send(new byte[] { 0xFF, 0xFF, 0xFE });
			}
			else
			{
				Send(new[] { (byte)(_counter++ % 0xFF) });
				Send(Bytes(SimpleBaseline - (int)Math.Round(load[2] * 1000000 / int.Parse(Coefficient1)), 2));
				Send(Bytes(SimpleBaseline - (int)Math.Round(load[0] * 1000000 / int.Parse(Coefficient2)), 2));
				Send(new byte[] { 0xFF, 0xFF });
			}
		}

		float[] Load()
		{
			float[] load = new float[4];
			string file = _name + ".load";
			if (File.Exists(file))
			{
				string[] values = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < load.Length && i < values.Length; i++)
					float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out load[i]);
			}
			return load;
		}

		/// <summary>
		/// Big-endian; a byte that would be FF, which the frames' terminators use, is sent as FE.
		/// </summary>
		static byte[] Bytes(int value, int count)
		{
			byte[] bytes = new byte[count];
			for (int i = count - 1; i >= 0; i--, value >>= 8)
				bytes[i] = (byte)Math.Min(value & 0xFF, 0xFE);
			return bytes;
		}

		void Send(byte[] bytes)
		{
			foreach (byte b in bytes)
				_output.Enqueue(b);
		}
	}
}
