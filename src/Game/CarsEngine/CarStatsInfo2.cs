/*
 * Computes the same driving tests as CarStatsInfo for a base car and, optionally, an upgraded car.
 * It uses the region's speed units and returns text where each value shows as "base -> upgraded",
 * or as one value when the two match. Index 0 of every array is the base car and index 1 is the
 * upgraded car.
 */
using System.Collections.Generic;
using UnityEngine;

// container class for physics computed stats, that has to be sent to the 
// javascript html for displaying
public class CarStatsInfo2
{
  public class InfoPerComponent
  {
    public readonly string[] m_Component;

    public InfoPerComponent(string label, string value)
    {
      // Slot 0 is the label and slot 1 is the formatted value.
      m_Component = new string[2];
      m_Component[0] = label;
      m_Component[1] = value;
    }
  }

  private bool    m_UpgradeAvailable;
  private float[] m_AccTimeTo100kmh       = new float[2];
  private float[] m_DistanceDrivenTo100kmh= new float[2];
  private float[] m_AccTimeTo160kmh       = new float[2];
  private float[] m_DistanceDrivenTo160kmh= new float[2];
  private float[] m_QuaterMileFinalSpeed  = new float[2];
  private float[] m_QuaterMileTimeTo      = new float[2];
  private float[] m_TopSpeedKmh           = new float[2];
  private float[] m_DecTimeFrom100kmh     = new float[2];
  private float[] m_DistanceDrivenFrom100kmh = new float[2];
  private float[] m_SkidPad40mSpeedKmh    = new float[2];


  public CarStatsInfo2( CarPhysics carPhysics, CarPhysics upgradedPhysics )
  {
    // With no upgraded physics, the loop below runs only once and index 1 is filled afterwards.
    m_UpgradeAvailable = (null != upgradedPhysics);

    for (int i=0; i<(m_UpgradeAvailable ? 2 : 1); ++i )
    {
      CarPhysics carPhys = (i == 0 ? carPhysics : upgradedPhysics);

      bool bIsMetric = RegionSettings.GetInstance().IsMetricUnits();
      // The sprint targets depend on units: 100/160 km/h for metric, otherwise 60/100 mph, all
      // converted to m/s. The "kmh" field names are kept for both systems.
      float acc0to100Speed =  bIsMetric ? RegionSettings.ConvertKmhToMetersPerSecond(100.0f) : RegionSettings.ConvertMphToMetersPerSecond(60.0f);
      float acc0to160Speed =  bIsMetric ? RegionSettings.ConvertKmhToMetersPerSecond(160.0f) : RegionSettings.ConvertMphToMetersPerSecond(100.0f);
      float finalSpeed;
      if ( !carPhys.CalculateAcceleration( acc0to100Speed, float.MaxValue, out m_DistanceDrivenTo100kmh[i], out finalSpeed, out m_AccTimeTo100kmh[i] ) )
      {
        m_DistanceDrivenTo100kmh[i] = m_AccTimeTo100kmh[i] = 0.0f;
      }

      if ( !carPhys.CalculateAcceleration(acc0to160Speed, float.MaxValue, out m_DistanceDrivenTo160kmh[i], out finalSpeed, out m_AccTimeTo160kmh[i] ) )
      {
        m_DistanceDrivenTo160kmh[i] = m_AccTimeTo160kmh[i] = 0.0f;
      }

      if ( !carPhys.CalculateAcceleration( float.MaxValue, 402.0f, out finalSpeed, out m_QuaterMileFinalSpeed[i], out m_QuaterMileTimeTo[i] ) )
      {
        m_QuaterMileFinalSpeed[i] = m_QuaterMileTimeTo[i] = 0.0f;
      }

      // The top speed comes out in m/s and is converted to the region's units on the next line.
      carPhys.CalculateAcceleration( float.MaxValue, 10000, out finalSpeed, out m_TopSpeedKmh[i], out finalSpeed );
      m_TopSpeedKmh[i] = RegionSettings.GetInstance().ConvertMeterPerSecondToSpeedUnits(m_TopSpeedKmh[i]);
      // Braking starts from the same speed as the first sprint, so it is 100 km/h for metric and
      // 60 mph otherwise.
      carPhys.CalculateDeceleration( acc0to100Speed, out m_DistanceDrivenFrom100kmh[i], out m_DecTimeFrom100kmh[i] );

      float lateralAcc = carPhys.CalculateLateralAcc( 60.0f / 3.6f );
      // This is the corner speed on a 40 m radius, v = sqrt(a·r). For example, a = 9 m/s² gives
      // sqrt(360) ≈ 19 m/s, about 68 km/h.
      m_SkidPad40mSpeedKmh[i] = RegionSettings.GetInstance().ConvertMeterPerSecondToSpeedUnits( Mathf.Sqrt(lateralAcc * 40.0f) );
    }
    
    if (!m_UpgradeAvailable)
    {
      // Copying base values into slot 1 makes MakeCompound print a single number. Only the
      // displayed fields are copied.
      m_AccTimeTo100kmh[1] = m_AccTimeTo100kmh[0];
      m_AccTimeTo160kmh[1] = m_AccTimeTo160kmh[0];
      m_QuaterMileTimeTo[1] = m_QuaterMileTimeTo[0];      
      m_TopSpeedKmh[1] = m_TopSpeedKmh[0];
      m_DecTimeFrom100kmh[1] = m_DecTimeFrom100kmh[0];
      m_SkidPad40mSpeedKmh[1] = m_SkidPad40mSpeedKmh[0];
    }
  }



  public List<string> GetInfoText()
  {
    List<string> infoTexts = new List<string>( 6 );

    string speedUnit = RegionSettings.GetInstance().GetSpeedUnitsName();
    bool bIsMetric = RegionSettings.GetInstance().IsMetricUnits();

    infoTexts.Add((bIsMetric ? "0-100" : "0-60") + speedUnit + ": " + MakeCompound(m_AccTimeTo100kmh, "0.0") + " sec");

    infoTexts.Add((bIsMetric ? "0-160" : "0-100") + speedUnit + ": " + MakeCompound(m_AccTimeTo160kmh, "0.0") + " sec");

    infoTexts.Add("1/4 miles: " + MakeCompound(m_QuaterMileTimeTo, "0.0") + " sec");

    infoTexts.Add("Top speed: " + MakeCompound(m_TopSpeedKmh, "0.0") + " " + speedUnit);

    infoTexts.Add((bIsMetric ? "100-0" : "60-0") + speedUnit + ": " + MakeCompound(m_DecTimeFrom100kmh, "0.00") + " sec");

    infoTexts.Add("SkidPad: " + MakeCompound(m_SkidPad40mSpeedKmh, "0.0") + " " + speedUnit);

    return infoTexts;
  }



  public List<InfoPerComponent> GetInfoTextsPerComponent( int count )
  {
    List<InfoPerComponent> newList = new List<InfoPerComponent>( count );

    string speedUnit    = " " + RegionSettings.GetInstance().GetSpeedUnitsName();
    string secondString = " s";
    
    bool bIsMetric = RegionSettings.GetInstance().IsMetricUnits();
    if (bIsMetric)
    {
      newList.Add(new InfoPerComponent("0-100" + speedUnit, MakeCompound(m_AccTimeTo100kmh, "0.0") + secondString));
      // A count of 6 adds the second sprint row, and any other count gives five rows.
      if (count == 6)
      {
        newList.Add(new InfoPerComponent("0-160" + speedUnit, MakeCompound(m_AccTimeTo160kmh,  "0.0") + secondString));
      }
      // The rows for the quarter mile, top speed and skid pad take their labels from TextsDB.
      newList.Add(new InfoPerComponent(TextsDB.Get(153), MakeCompound(m_QuaterMileTimeTo, "0.0") + secondString));
      newList.Add ( new InfoPerComponent(TextsDB.Get(154), MakeCompound(m_TopSpeedKmh,    "0.0") + speedUnit) );
      newList.Add ( new InfoPerComponent("100-0" + speedUnit, MakeCompound(m_DecTimeFrom100kmh, "0.00") + secondString));
      newList.Add ( new InfoPerComponent(TextsDB.Get(155), MakeCompound(m_SkidPad40mSpeedKmh, "0.0") + speedUnit));
    }
    else
    {
      newList.Add(new InfoPerComponent("0-60" + speedUnit, MakeCompound(m_AccTimeTo100kmh, "0.0") + secondString));
      if (count == 6)
      {
        newList.Add(new InfoPerComponent("0-100" + speedUnit, MakeCompound(m_AccTimeTo160kmh,  "0.0") + secondString) );
      }
      newList.Add(new InfoPerComponent(TextsDB.Get(153), MakeCompound(m_QuaterMileTimeTo, "0.0") + secondString));
      newList.Add ( new InfoPerComponent(TextsDB.Get(154), MakeCompound(m_TopSpeedKmh,    "0.0") + speedUnit) );
      newList.Add ( new InfoPerComponent("60-0" + speedUnit,   MakeCompound(m_DecTimeFrom100kmh, "0.00") + secondString));
      newList.Add ( new InfoPerComponent(TextsDB.Get(155), MakeCompound(m_SkidPad40mSpeedKmh, "0.0") + speedUnit));
    }

    return newList;
  }


  private string MakeCompound(float[] twoFloats, string formatStr)
  {
    string a = twoFloats[0].ToString(formatStr);
    string b = twoFloats[1].ToString(formatStr);
    // Comparison uses the formatted strings, so 5.41 and 5.44 with "0.0" both give "5.4" and show
    // once. Otherwise the result is "5.4 -> 6.1".
    if (a == b)
    {
      return a;
    }
    else
    {
      return a + " -> " + b;
    }
  }
}
