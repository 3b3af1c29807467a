/*
 * Serves as the shared platform manager: it provides both platforms' weights and a 2D axis that
 * can be smoothed. Start creates two PlatformData objects and hands them to platformsData; each
 * frame Update writes weights computed from an input vector into those same objects, so the weight
 * getters read back what Update wrote. PlateformsInitialisation starts a coroutine that tests the
 * configured COM port, or else probes every listed port on worker threads, and then starts one
 * thread that reads bytes from the chosen port. The worker threads and the main thread share
 * portIndex, the status flags and the abort flag, which OnDestroy and OnApplicationQuit set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO.Ports;
using System;
using System.Threading;
using System.Linq;

public class KFORCE_SimplifiedManager : KFORCE_PreManager {
  
  /// <summary>
  /// Set by the start coroutine. The reading thread clears _isReading when its port fails to open
  /// or when its loop ends.
  /// </summary>
  private bool _isSearching;
  private bool _isReading;

  /// <summary>
  /// COM port number to use, where -1 means none has been chosen: a value of 3 targets COM3. A
  /// search thread may write it, and the coroutine polls it once per frame.
  /// </summary>
  public int portIndex = -1;

  private Thread _threadReadingCOMPort = null;
  /// <summary>
  /// Every read loop checks this before each byte, so setting it true lets both search and reading
  /// threads leave their loops.
  /// </summary>
  private bool _forceAbortingThread = false;

  private PlatformData _leftData, _rightData;

  /// <summary>
  /// Number of newest samples averaged by GetAxisRaw; zero or less averages all of them.
  /// </summary>
  private int _smoothValue = 10;
  private List<Vector2> _previousModifiers = new List<Vector2>();
  /// <summary>
  /// Last value returned by GetAxis, kept between calls so each call moves halfway from it toward
  /// the new raw axis.
  /// </summary>
  private Vector2 _currentAxisValue = new Vector2();

  #region Methods

  /// <summary>
  /// The first manager to wake becomes the shared KFORCE_PreManager.instance; any later one removes
  /// only this component, leaving its GameObject in place.
  /// </summary>
  void Awake()
  {
    if ( KFORCE_PreManager.instance == null )
    {
      KFORCE_PreManager.instance = this;
    }
    else
    {
      Destroy( this );
    }
  }

  /// <summary>
  /// Unity runs Start before the first Update, so _leftData and _rightData exist before Update
  /// fills them.
  /// </summary>
  void Start()
  {
    _leftData = new PlatformData();
    _rightData = new PlatformData();

    platformsData = new PlatformsData();
    platformsData.Set(_leftData, _rightData);
  }

  void Update()
  {
    Vector2 input = new Vector2();
    float x = input.x;
    float y = input.y;

    float maximalFill = 10;


    // Cap to max & to 0
    float xMin = maximalFill * ( 1f - x ) / 2;
    // Splits a total of 10 between the sides: for x = 0.6, xMin = 10 * 0.4 / 2 = 2 goes to the
    // left and xMax = 8 to the right; x = 0 gives 5 and 5.
    float xMax = maximalFill - xMin;

    float yMin = maximalFill * ( 1 - y ) / 2;
    float yMax = maximalFill - yMin;


    // Each side's share is split again by yMax for the first two values and yMin for the last two,
    // then halved, so the eight values sum to 10 * (xMin + xMax) = 100 whatever x and y are.
    _leftData.Set( yMax * xMin / 2, yMax * xMin / 2, yMin * xMin / 2, yMin * xMin / 2 );
    _rightData.Set( yMax * xMax / 2, yMax * xMax / 2, yMin * xMax / 2, yMin * xMax / 2 );
  }

  /// <summary>
  /// Tare the two platforms, so it remove all weights to return to 0.
  /// </summary>
  public override void TarePlatforms()
  {

  }



  public void SetSmooth( int s ){
    _smoothValue = s;
  }

  public int GetSmooth(){
    return _smoothValue;
  }

  /// <summary>
  /// Initialisation of the plateforms
  /// </summary>
  public override void PlateformsInitialisation()
  {
    // The coroutine runs across frames, so the port search can wait on worker threads without
    // blocking the main thread.
    StartCoroutine( C_StartReadingPort() );
  }

  public override Vector2 GetAxis( bool smooth = true ){
    // Moves halfway toward the raw axis on each call: from (0,0) toward (1,0) it returns 0.5, then
    // 0.75, then 0.875, so the result depends on how often it is called.
    _currentAxisValue = Vector2.Lerp( _currentAxisValue, GetAxisRaw( smooth ), .5f);
    return _currentAxisValue;
  }

  public override Vector2 GetAxisRaw( bool smooth = true ){
    if (_previousModifiers.Count <= 0) return new Vector2();
    if (smooth){
      return MovingArithmeticAverage(_previousModifiers, _smoothValue);
    }
    else{
      // Unsmoothed, the value is the newest sample, which is the last one in the list.
      return _previousModifiers[_previousModifiers.Count - 1];
    }
  }
  /// <summary>
  /// Get the status of the platforms
  /// </summary>
  /// <returns></returns>
  public override PlatformData.Status GetStatus()
  {
    return PlatformData.Status.DISCONNECTED;
  }



  /// <summary>
  /// Return all the weight : 
  /// LeftWeight + RightWeight
  /// </summary>
  /// <returns></returns>
  public override float GetWeight()
  {   
    return platformsData.GetWeightTotal();
  }

  /// <summary>
  /// Return the sum weight of the left platform sensors : 
  /// FrontLeft + RearLeft
  /// </summary>
  /// <returns></returns>
  public override float GetLeftWeight()
  {
    return platformsData.GetWeightLeft();
  }

  /// <summary>
  /// Return the sum weight of the right platform sensors : 
  /// FrontRight + RearRight
  /// </summary>
  /// <returns></returns>
  public override float GetRightWeight()
  {
    return platformsData.GetWeightRight();
  }

  #region Threads clever things

  private IEnumerator C_StartReadingPort()
  {
    // The system returns port names as strings such as "COM3".
    string[] ports = SerialPort.GetPortNames();

    _isSearching = true;
    _isReading = false;

    bool canOpenPort = false;
    // The configured port is tried only if the system lists its name; it is opened through its
    // \\.\ form.
    if ( portIndex >= 0 && ports.ToList().Contains( "COM" + portIndex )){
      try{
        string FullPort = @"\\.\COM" + portIndex;
        SerialPort _serialPort = new SerialPort( FullPort );

        _serialPort.BaudRate = 9600;
        _serialPort.Parity = Parity.None;
        _serialPort.DataBits = 8;
        _serialPort.StopBits = StopBits.One;
        _serialPort.WriteTimeout = 2000;
        _serialPort.ReadTimeout = 2000; 
        // Opening and then closing only checks that the port can be opened; the reading thread
        // opens it again later.
        _serialPort.Open();
        _serialPort.Close();

        canOpenPort = true;
      }catch (Exception e)
      {
          // Any failure leaves canOpenPort false, which falls through to searching all ports.
          Debug.Log( "Error on port : " + portIndex );
      }
    }

    if (!canOpenPort){


      // Otherwise probes every listed port on its own thread, numbered as in its name (COM3 is 3).
      Thread[] threads = new Thread[ports.Length];

      for ( int i = 0; i < threads.Length; i++ )
      {
        int threadIndex = int.Parse( ports[i].Substring( 3 ) );
        // threadIndex is declared inside the loop so each lambda captures its own port number
        // rather than the shared loop variable i.
        threads[i] = new Thread( () => ThreadSearchingCOMPort( threadIndex ) );
        threads[i].Start();
      }

      bool allThreadClosed = false;
      // Polls once per frame until portIndex is set or every thread has ended. With no listed
      // ports the array is empty, so the loop ends after one frame.
      while ( portIndex < 0 && allThreadClosed == false )
      {
        yield return new WaitForEndOfFrame();

        allThreadClosed = true;
        foreach ( Thread thread in threads )
        {
          allThreadClosed = allThreadClosed && ( thread == null || !thread.IsAlive );
        }
      }

      if (portIndex >= 0){
        canOpenPort = true;
      }

    }


    if (canOpenPort){
      _isReading = true;
      _isSearching = false;
      // The lambda reads the portIndex field when the thread starts, after the search above has
      // finished.
      _threadReadingCOMPort = new Thread( () => ThreadReadingCOMPort(portIndex) );
      _threadReadingCOMPort.Start( );
    }

    yield return null;
  }

  private void ThreadSearchingCOMPort( int index )
  {
    SerialPort _serialPort;
    string FullPort = @"\\.\COM" + index;
    string PortName = "COM" + index;

    try
    {
      Debug.Log( "Open serial port : " + PortName );
      _serialPort = new SerialPort( FullPort );

      _serialPort.BaudRate = 9600;
      _serialPort.Parity = Parity.None;
      _serialPort.DataBits = 8;
      _serialPort.StopBits = StopBits.One;
      _serialPort.WriteTimeout = 2000;
      _serialPort.ReadTimeout = 2000;
      _serialPort.Open(); 
    }catch (Exception e)
    {
        _serialPort = null;
        Debug.Log( "Catch exception on port opening :" );
        Debug.LogException(e);
        return;
    }

    Debug.Log( "Serial port "+ FullPort +" opened" );

    try
    {
      // Sends byte 0x08 right after opening, before any read.
      SendMessageToPort( _serialPort, 0x08 );

      String message = String.Empty;
      // Each ReadByte blocks for up to ReadTimeout (2000 ms); a TimeoutException goes to the catch
      // below and ends the probe of this port.
      while ( _serialPort.IsOpen && _forceAbortingThread == false ){
        Int32 messageReceived = _serialPort.ReadByte();

        String messageHex = decToHex( messageReceived );
        bool end = false;

        Debug.Log( "DATA Recived (" + PortName + ") : " + messageHex + " (" + messageReceived + " : '" + (char)messageReceived + "')" );
        message += (char)messageReceived;

        if ( end ){ 
          portIndex = index;
          CloseThreadedSerialPort(_serialPort);
          return;
        }
      }
    }
    catch (Exception e){
      Debug.Log( "Catch exception on reading thread :" );
      Debug.LogException(e);
    }
    
    // Reached after a read error or once the abort flag is set; the port is closed here rather
    // than left open.
    CloseThreadedSerialPort(_serialPort);
  }

  /// <summary>
  /// The portIndex parameter hides the field of the same name, so this method uses only the value
  /// passed in.
  /// </summary>
  private void ThreadReadingCOMPort( int portIndex )
  {
    SerialPort _serialPort = null;
    string FullPort = @"\\.\COM" + portIndex;
    string PortName = "COM" + portIndex;

    try
    {
      Debug.Log( "Open serial port : " + PortName );
      _serialPort = new SerialPort( FullPort );

      _serialPort.BaudRate = 9600;
      _serialPort.Parity = Parity.None;
      _serialPort.DataBits = 8;
      _serialPort.StopBits = StopBits.One;
      _serialPort.WriteTimeout = 2000;
      _serialPort.ReadTimeout = 2000; 
      _serialPort.Open();
    }
    catch ( Exception e )
    {
      _serialPort = null;
      Debug.Log( "Catch exception on port opening :" );
      Debug.LogException( e );
      _isReading = false;
      return;
    }
    
    Debug.Log( "Serial port " + PortName + " opened" );
    try
    {

      SendMessageToPort( _serialPort, 0x08 );

      while ( _serialPort.IsOpen && _forceAbortingThread == false )
      {
        Int32 messageReceived = _serialPort.ReadByte();
        String messageHex = decToHex( messageReceived );
        Debug.Log( "DATA Recived (" + PortName + ") : " + messageHex + " (" + messageReceived + " : '" + (char)messageReceived + "')" );

        bool end = false;
        if (end) Debug.Log("Line");

      }
    }
    catch ( Exception e )
    {
      Debug.Log( "Catch exception on reading thread :" );
      Debug.LogException( e );
    }
    finally
    {
      // The finally block runs on a normal exit and after an error alike, so the port is closed
      // and _isReading is cleared either way.
      CloseThreadedSerialPort(_serialPort);
      _isReading = false;
    }
  }

  /// <summary>
  /// Formats a byte as uppercase hex padded to two digits: 10 gives "A" and then "0A", while 255
  /// gives "FF".
  /// </summary>
  private String decToHex( int dec ){
      string hex = dec.ToString("X");
      if (hex.Length == 0) return "00";
      if (hex.Length == 1) return "0" + hex;
      else return hex;

  }

  #region serial port manager "message"

  private void CloseThreadedSerialPort( SerialPort serialPort )
  {
    // While the port is still open, byte 0x10 is sent before it is closed.
    if ( serialPort.IsOpen ){
      SendMessageToPort( serialPort, 0x10 );
    }
    
    if ( serialPort != null && serialPort.IsOpen )
      serialPort.Close();
  }

  void SendMessageToPort( SerialPort serialPort, string message, string portName = "" )
  {
    serialPort.Write( message );
  }

  void SendMessageToPort( SerialPort serialPort, byte message, string portName = "" )
  {
    byte[] data = new byte[] { message };
    serialPort.Write( data, 0, 1 );
  }

  #endregion
  
  #region Smooth-related

  /// <summary>
  /// Weighted average of the newest n samples, where the newest weighs n and the oldest weighs 1:
  /// for samples a, b, c and count 2, the result is (2c + b) / 3. An empty list returns (0,0)
  /// before the division, so denom is never 0.
  /// </summary>
  private Vector2 MovingArithmeticAverage( List<Vector2> list, int count )
  {
    if ( list == null )
      return new Vector2();

    int n = count <= 0 ? list.Count : Mathf.Min( list.Count, count );
    if ( n == 0 )
      return new Vector2();

    Vector2 sum = Vector2.zero;
    float denom = 0;
    for ( int i = 0; i < n; i++ )
    {
      float index = ( n - i );
      denom += index;
      sum += list[list.Count - 1 - i] * index;
    }
    sum /= denom;

    return sum;
  }
  #endregion

  private void DestroyReadingThreads()
  {
    // The flag stops the search threads at their next byte or timeout; only the reading thread is
    // also aborted.
    _forceAbortingThread = true;
    if ( _threadReadingCOMPort != null && _threadReadingCOMPort.IsAlive )
    {
      _threadReadingCOMPort.Abort();
    }
  }
  #endregion

  /// <summary>
  /// Both destroying the component and quitting the application tell the worker threads to stop.
  /// </summary>
  void OnDestroy()
  {
    DestroyReadingThreads();
  }

  private void OnApplicationQuit()
  {
    DestroyReadingThreads();
  }
  #endregion
}
