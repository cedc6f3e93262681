/*
 * Holds a car's wheel and tire limits, read from the first WheelsTires element of an XML file,
 * plus a speed-keyed graph of extra side grip. InitFromXml fills the fields from the child
 * elements, then scales the graph by the tuning's downforce coefficient. ApplyUpgrade blends every
 * value toward a fully upgraded set. GetMaxSideAcceleration adds the graph's value at the car's
 * speed to the base side grip.
 */
using System.Xml;

public class WheelsTires
{
  public float m_WheelRadius;
  public float m_BreakingMaxDeceleration;
  public float m_TireMaxSideAcceleration;
  public float m_TireMaxForwAcceleration;
  public float m_TurnRadiusMin;
  public float m_TurnAbilityMinValue;
  /// <summary>
  /// Null until InitFromXml reads an AddSideAccSpeedBased element. The last step of InitFromXml,
  /// ApplyUpgrade and GetMaxSideAcceleration all call into it.
  /// </summary>
  public LinearGraph m_AddSideAccSpeedBased; // extra side grip by speed (downforce)

  public WheelsTires()
  {
  }

  public void ApplyUpgrade( WheelsTires maxUpgrade, float maxUpgradePower01 )
  {
    // A linear blend: power 0 keeps the current values and power 1 copies maxUpgrade. For example,
    // a radius of 0.30 with an upgrade radius of 0.40 at power 0.25 gives 0.75*0.30 + 0.25*0.40 =
    // 0.325.
    float complPower01 = 1.0f - maxUpgradePower01;

    m_WheelRadius             = complPower01 * m_WheelRadius + maxUpgradePower01 * maxUpgrade.m_WheelRadius;
    m_BreakingMaxDeceleration = complPower01 * m_BreakingMaxDeceleration + maxUpgradePower01 * maxUpgrade.m_BreakingMaxDeceleration;
    m_TireMaxSideAcceleration = complPower01 * m_TireMaxSideAcceleration + maxUpgradePower01 * maxUpgrade.m_TireMaxSideAcceleration;
    m_TireMaxForwAcceleration = complPower01 * m_TireMaxForwAcceleration + maxUpgradePower01 * maxUpgrade.m_TireMaxForwAcceleration;
    m_TurnRadiusMin           = complPower01 * m_TurnRadiusMin + maxUpgradePower01 * maxUpgrade.m_TurnRadiusMin;
    m_TurnAbilityMinValue     = complPower01 * m_TurnAbilityMinValue + maxUpgradePower01 * maxUpgrade.m_TurnAbilityMinValue;
    // The grip graph moves toward the upgrade's graph with the same power.
    m_AddSideAccSpeedBased.InterpolateTo( maxUpgrade.m_AddSideAccSpeedBased, maxUpgradePower01 );
  }

  public float GetMaxSideAcceleration( float carSpeed )
  {
    // For example, a base side grip of 9 plus a graph value of 3 at this speed gives 12.
    return m_TireMaxSideAcceleration + m_AddSideAccSpeedBased.GetValue( carSpeed );
  }

  public void InitFromXml( string xmlFullPath, CarPhysicsCreator.IniConfig.Tuning tuning )
  {
    XmlDocument doc = XmlHelper.ReadXML( xmlFullPath );

    XmlNodeList wheelsList = doc.GetElementsByTagName( "WheelsTires" );
    // Only the first WheelsTires element is read. Children with other names are ignored, and a
    // repeated child overwrites the earlier values.
    XmlNodeList childList  = wheelsList[0].ChildNodes;

    foreach ( XmlNode childNode in childList )
    {
      switch ( childNode.Name )
      {
        case "Wheel":
        XmlHelper.GetValueOfAttribute( childNode, "radius", out m_WheelRadius, true );
        break;

        case "Braking":
        XmlHelper.GetValueOfAttribute( childNode, "maxDeceleration", out m_BreakingMaxDeceleration, true );
        break;

        case "Tires":
        XmlHelper.GetValueOfAttribute( childNode, "maxSideAcceleration", out m_TireMaxSideAcceleration, true );
        XmlHelper.GetValueOfAttribute( childNode, "maxForwAcceleration", out m_TireMaxForwAcceleration, true );
        XmlHelper.GetValueOfAttribute( childNode, "turnRadiusMin", out m_TurnRadiusMin, true );
        XmlHelper.GetValueOfAttribute( childNode, "turnAbilityMinValue", out m_TurnAbilityMinValue, true );
        break;

        case "AddSideAccSpeedBased":
        XmlHelper.GetLinearGraph( childNode, out m_AddSideAccSpeedBased );
        break;
      }
    }

    // downforce tuning scales the speed based grip, the default tuning keeps it as in the file
    float downforceCoef = ( tuning != null ) ? tuning.m_DownforceCoef : CarPhysicsCreator.IniConfig.Tuning.c_DefaultDragCoef;
    // The ratio passed is 1 both for a null tuning and for a coefficient equal to
    // c_DefaultDragCoef. A coefficient twice that default gives 2.
    m_AddSideAccSpeedBased.Multiply( 1.0f, downforceCoef / CarPhysicsCreator.IniConfig.Tuning.c_DefaultDragCoef );
  }
}
