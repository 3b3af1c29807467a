using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Graph of one sensor's last values; drawing it is the engine's renderer.
/// </summary>
public class SensorGraph : MonoBehaviour {
  /// <summary>
  /// How many of the last values the graph keeps.
  /// </summary>
  public int maxPoints = 100;
  /// <summary>
  /// Top of the graph.
  /// </summary>
  public float max = 1;
  List<float> points = new List<float> ();

  public void AddPoint(float value) {
    points.Add(value);
    while (points.Count > maxPoints) points.RemoveAt(0);
  }
}
