/*
 * Models an engine as a power-by-revs curve plus a red-line rev limit, loaded from XML. It can be
 * interpolated toward an upgraded engine's values.
 */
using System.Xml;

public class Engine
{
  private LinearGraph m_PowerCurve; // how much power in (horses,rev)
  private float m_RedLineRevs;
  private float m_RevsSoundMin;

  public Engine() 
  {   
  }

  public Engine( string xmlFullPath )
  {
    InitFromXml( xmlFullPath );
  }
  
  public Engine( Engine otherEngine )
  {
    // The curve is copied rather than shared, so ApplyUpgrade on the copy leaves the source engine
    // unchanged.
    m_PowerCurve  = new LinearGraph( otherEngine.m_PowerCurve );
    m_RedLineRevs = otherEngine.m_RedLineRevs;
    m_RevsSoundMin = otherEngine.m_RevsSoundMin;
  }

  /// <summary>
  /// This is a linear blend toward the upgraded engine. For example, red lines of 6000 and 8000 at
  /// 0.25 give 0.75 × 6000 + 0.25 × 8000 = 6500. m_RevsSoundMin is not blended.
  /// </summary>
  public void ApplyUpgrade( Engine maxUpgrade, float maxUpgradePower01 )
  {
    float complPower01  = 1.0f - maxUpgradePower01;
    
    m_PowerCurve.InterpolateTo( maxUpgrade.m_PowerCurve, maxUpgradePower01 );
    m_RedLineRevs   = complPower01 * m_RedLineRevs + maxUpgradePower01 * maxUpgrade.m_RedLineRevs;
  }


  public float GetRedLineRevs()
  {
    return m_RedLineRevs;
  }

  public float GetRevsSoundMin()
  {
    return ( m_RevsSoundMin );
  }

  public float GetPowerAtRevs( float revs )
  {
    return m_PowerCurve.GetValue( revs );
  }


  public void InitFromXml( string xmlFullPath )
  {                           
    XmlDocument doc = XmlHelper.ReadXML( xmlFullPath );

    // Only the first Engine element is read. Unknown child elements are skipped.
    XmlNodeList engineList = doc.GetElementsByTagName ( "Engine" );
    XmlNodeList childList  = engineList[0].ChildNodes;

    foreach ( XmlNode childNode in childList )
    {
      switch ( childNode.Name )
      {
        case "PowerCurve":
        XmlHelper.GetLinearGraph( childNode, out m_PowerCurve );
        break;
        
        case "RedLine":
        XmlHelper.GetValueOfAttribute( childNode, "rev", out m_RedLineRevs, true );
        if ( !XmlHelper.GetValueOfAttribute( childNode, "soundMin", out m_RevsSoundMin, false ) )
        { 
          // Used when the RedLine element has no soundMin attribute.
          m_RevsSoundMin = 3500.0f;
        }
        break;
      }
    }
  }
}
