using UnityEngine;

/// <summary>
/// Platform geometry in centimetres, read through the static instance by the centre-of-mass
/// calculations, so one must exist in the scene before they run.
/// </summary>
public class KFORCE_Settings : MonoBehaviour {
  
  #region Settings

  #region Singleton 
  /// <summary>
  /// Static instance of the class 
  /// </summary>
  public static KFORCE_Settings instance = null;
  #endregion

  /// <summary>
  /// The distance in CM between sensors in X direction ("horizontal")
  /// </summary>
  public float SensorDistanceHorizontal = 125; //cm X

  /// <summary>
  /// The distance in CM between sensors in Y direction ("vertical")
  /// </summary>
  public float SensorDistanceVertical = 237; //cm Y

  /// <summary>
  /// The size of one platform in CM in X direction ("horizontal")
  /// </summary>
  public float PlatformSizeHorizontal = 165; //cm X

  /// <summary>
  /// The size of one platform in CM in Y direction ("vertical")
  /// </summary>
  public float PlatformSizeVertical = 325; //cm Y

  /// <summary>
  /// The distance in CM between the two platforms
  /// </summary>
  public float PlatformSpace = 100; //cm

  #endregion

  #region Methods

  private void Awake()
  {
    // Keeps the first instance; later copies remove only this component, not their GameObject.
    if ( instance == null )
    {
      instance = this;
    }
    else
    {
      Destroy( this );
    }
  }

  #endregion
}
