/*
 * Shows one platform's live readings each frame: a status line, a cursor at its center of mass,
 * four sensor graphs on one shared vertical scale, and the front, rear and total weights in kg.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;



public class PlatformPanel : MonoBehaviour {
  public KFORCE_GetDataFlow KF_platform;
  public SensorGraph sensor_FL, sensor_FR, sensor_RL, sensor_RR;
  public RectTransform cursor;
  public Text status, weightFront, weightRear, weightTotal;
  /// <summary>
  /// Recent total weights, capped at sensor_FL.maxPoints entries, used to scale all four graphs.
  /// </summary>
  List<float> totalsWeights = new List<float> ();
  // Use this for initialization
  void Start () {
    
  }
  
  // Update is called once per frame
  void Update () {
    status.text = "Status : " + KF_platform.status;
    cursor.anchorMin = cursor.anchorMax = GetAnchorPosition(KF_platform.platformData.GetCenterOfMassRelative());

    sensor_FL.AddPoint(KF_platform.platformData.GetWeightFrontLeft());
    sensor_FR.AddPoint(KF_platform.platformData.GetWeightFrontRight());
    sensor_RL.AddPoint(KF_platform.platformData.GetWeightRearLeft());
    sensor_RR.AddPoint(KF_platform.platformData.GetWeightRearRight());

    totalsWeights.Add(KF_platform.platformData.GetWeightTotal());
    while (totalsWeights.Count > sensor_FL.maxPoints) totalsWeights.RemoveAt(0);
    float totalMax = Mathf.Max(totalsWeights.ToArray());
    // All four graphs share the largest recent total, and a floor of 2 keeps the scale from
    // dropping below 2 when the platform is nearly empty.
    sensor_FL.max = sensor_FR.max = sensor_RL.max = sensor_RR.max = totalMax > 2 ? totalMax : 2f;

    weightFront.text = KF_platform.platformData.GetWeightFront().ToString("F2") + " kg";
    weightRear.text = KF_platform.platformData.GetWeightRear().ToString("F2") + " kg";
    weightTotal.text = "Total weight : " + KF_platform.platformData.GetWeightTotal().ToString("F2") + " kg";
  }

  private Vector2 GetAnchorPosition( Vector2 position )
  {
    // Maps the range [-1,1] to anchor space [0,1]: (-1,-1) becomes (0,0), (0,0) becomes (0.5,0.5),
    // and (1,0) becomes (1,0.5).
    return ( Vector2.one * 0.5f ) + position * 0.5f;
  }
}
