using UnityEngine;
using System.IO.Ports;

/// <summary>
/// Base for platform managers; one instance is expected, published through the static field by
/// subclasses.
/// </summary>
public abstract class KFORCE_PreManager : MonoBehaviour {

  #region Singleton 
  /// <summary>
  /// Static instance of the class 
  /// </summary>
  public static KFORCE_PreManager instance = null;
  #endregion

  /// <summary>
  /// Platform instance of PlatformData
  /// </summary>
  public PlatformsData platformsData;

  #region Methods

  public abstract Vector2 GetAxis( bool smooth = true );

  public abstract Vector2 GetAxisRaw( bool smooth = true );

  /// <summary>
  /// Initialisation of the plateforms
  /// </summary>
  public abstract void PlateformsInitialisation();

  /// <summary>
  /// Get the status of the platforms
  /// </summary>
  /// <returns></returns>
  public abstract PlatformData.Status GetStatus();


  /// <summary>
  /// Tare the two platforms, so it remove all weights to return to 0.
  /// </summary>
  public abstract void TarePlatforms();

  /// <summary>
  /// Return all the weight : 
  /// LeftWeight + RightWeight
  /// </summary>
  /// <returns></returns>
  public virtual float GetWeight()
  {   
    // Needs platformsData to be assigned first; a subclass does it in Start, so calls made earlier
    // throw.
    return platformsData.GetWeightTotal();
  }

  /// <summary>
  /// Return the sum weight of the left platform sensors : 
  /// FrontLeft + RearLeft
  /// </summary>
  /// <returns></returns>
  public virtual float GetLeftWeight()
  {
    return platformsData.GetWeightLeft();
  }

  /// <summary>
  /// Return the sum weight of the right platform sensors : 
  /// FrontRight + RearRight
  /// </summary>
  /// <returns></returns>
  public virtual float GetRightWeight()
  {
    return platformsData.GetWeightRight();
  }
  #endregion
}
