/*
 * Holds the cars manager and a time ordering for per-car result records.
 */
using UnityEngine;

public class InGameResults {

  private CarsManager m_CarsManager;
  
  public InGameResults(CarsManager carsManager)
  {
    m_CarsManager = carsManager;
  }
  
  class C_Record
  {
    public int      m_CarIndex;
    public float    m_Time;
    public C_Record(int index, float time)
    {
      m_CarIndex = index;
      m_Time = time;
    }
  }
  
  /// <summary>
  /// Sorts records in ascending order of time, so the fastest comes first; equal times return 0.
  /// </summary>
  static int CompareRecordsByTime(C_Record a, C_Record b)
  {
    if (a.m_Time < b.m_Time)
    {
      return -1;
    }
    else if (a.m_Time > b.m_Time)
    {
      return 1;
    }
    return 0;
  }
}
