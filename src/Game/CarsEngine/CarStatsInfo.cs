/*
 * Runs a set of simulated driving tests on a CarPhysics, including sprints, a quarter mile, top
 * speed, braking and cornering. It stores the results and formats them as six text lines. Speeds
 * passed to the physics are converted from km/h to m/s by dividing by 3.6.
 */
using System.Collections.Generic;

// container class for physics computed stats, that has to be sent to the 
// javascript html for displaying
public class CarStatsInfo
{
  private float m_AccTimeTo100kmh;
  private float m_DistanceDrivenTo100kmh;
  private float m_AccTimeTo160kmh;
  private float m_DistanceDrivenTo160kmh;
  private float m_QuaterMileFinalSpeed;
  private float m_QuaterMileTimeTo;
  private float m_TopSpeed;
  private float m_DecTimeFrom100kmh;
  private float m_DistanceDrivenFrom100kmh;
  private float m_LateralAccAt60kmh;
  private float m_LateralAccAt120kmh;


  public CarStatsInfo( CarPhysics carPhysics )
  {
    float finalSpeed;
    // 100 km/h / 3.6 ≈ 27.8 m/s. The distance limit is unbounded, so the run ends on speed. If the
    // run fails, both results read 0.
    if ( !carPhysics.CalculateAcceleration( 100.0f / 3.6f, float.MaxValue, out m_DistanceDrivenTo100kmh, out finalSpeed, out m_AccTimeTo100kmh ) )
    {
      m_DistanceDrivenTo100kmh = m_AccTimeTo100kmh = 0.0f;
    }

    if ( !carPhysics.CalculateAcceleration( 160.0f / 3.6f, float.MaxValue, out m_DistanceDrivenTo160kmh, out finalSpeed, out m_AccTimeTo160kmh ) )
    {
      m_DistanceDrivenTo160kmh = m_AccTimeTo160kmh = 0.0f;
    }

    // The speed limit is unbounded and the distance is 402 m, so this gives the quarter-mile time
    // and end speed.
    if ( !carPhysics.CalculateAcceleration( float.MaxValue, 402.0f, out finalSpeed, out m_QuaterMileFinalSpeed, out m_QuaterMileTimeTo ) )
    {
      m_QuaterMileFinalSpeed = m_QuaterMileTimeTo = 0.0f;
    }

    // A 10000 m run, with its end speed taken as top speed. The result is not checked, and
    // finalSpeed just receives the unused outputs.
    carPhysics.CalculateAcceleration( float.MaxValue, 10000, out finalSpeed, out m_TopSpeed, out finalSpeed );
    carPhysics.CalculateDeceleration( 100.0f / 3.6f, out m_DistanceDrivenFrom100kmh, out m_DecTimeFrom100kmh );

    m_LateralAccAt60kmh = 0.1f * carPhysics.CalculateLateralAcc( 60.0f / 3.6f );
    m_LateralAccAt120kmh = 0.1f * carPhysics.CalculateLateralAcc( 120.0f / 3.6f );
  }


  public List<string> GetInfoText()
  {
    List<string> infoTexts = new List<string>( 6 );

    infoTexts.Add( "Acc to 100km/h: " + m_AccTimeTo100kmh.ToString( "0.0" ) + "sec @ " + m_DistanceDrivenTo100kmh.ToString( "0.0" ) + "m" );

    infoTexts.Add( "Acc to 160km/h: " + m_AccTimeTo160kmh.ToString( "0.0" ) + "sec @ " + m_DistanceDrivenTo160kmh.ToString( "0.0" ) + "m" );

    // Speeds are stored in m/s and multiplied by 3.6 for display, so 40 m/s shows as "144.0km/h".
    infoTexts.Add( "1/4 miles: " + m_QuaterMileTimeTo.ToString( "0.0" ) + "sec @ " + ( 3.6f * m_QuaterMileFinalSpeed ).ToString( "0.0" ) + "km/h" );

    infoTexts.Add( "Top speed: " + ( 3.6f * m_TopSpeed ).ToString( "0.0" ) + "km/h" );

    infoTexts.Add( "Dec from 100km/h: " + m_DecTimeFrom100kmh.ToString( "0.0" ) + "sec @ " + m_DistanceDrivenFrom100kmh.ToString( "0.0" ) + "m" );

    infoTexts.Add( "Lateral acc at 60/120 km/h: " + m_LateralAccAt60kmh.ToString( "0.00" ) + "/" + m_LateralAccAt120kmh.ToString( "0.00" ) + "g" );

    return infoTexts;
  }
}
