using System.Xml;

[System.Serializable]
public class GearBox
{
  private float[] m_GearRatio;
  private float   m_FinalRatio;                  // this is gear ratio all considered (multiplied)    
  
  // no default constructor - we must always need to define the source for the gear ratios - e.g. an xml or an existing gearbox
  public GearBox( string xmlFullPath )
  {
    InitFromXml( xmlFullPath );
  }

  // copy constructor - we need to create a replica of the ratios array otherwise
  // any change in the copy will alter the source array (passing the pointer as C++ does)
  public GearBox( GearBox otherGearBox )
  {
    // A fresh array, so tuning the copy leaves the source untouched.
    m_GearRatio = new float[ otherGearBox.m_GearRatio.Length ];
    for ( int i = 0; i < otherGearBox.m_GearRatio.Length; i++ )
    {
      m_GearRatio[ i ] = otherGearBox.m_GearRatio[ i ];
    }
    m_FinalRatio = otherGearBox.m_FinalRatio;
  }

  public float GetEngineRevs( float wheelsRevs, int gear )
  {
    // Example: 10 wheel revs with a 3.0 gear and 4.0 final ratio gives 120 engine revs. Gear 0
    // always yields 0.
    return wheelsRevs * m_GearRatio[ gear ] * m_FinalRatio;
  }

  public int GetLastGearIndex()
  {
    return m_GearRatio.Length - 1;
  }

  public float GetGearRatioInclFinal( int gear )
  {
    return ( m_GearRatio[ gear ] * m_FinalRatio );
  }


  // tuning
  public void SetFinalRatio( float val ) 
  {
    m_FinalRatio = val;
  }

  // tuning
  public void SetGearRatio( int gear, float val ) 
  {
    m_GearRatio[gear] = val;
  }

  // tuning
  public float GetFinalRatio()
  {
    return m_FinalRatio;
  }

  // tuning
  public float GetGearRatio( int gear ) 
  {
    return m_GearRatio[gear];
  }


  private void InitFromXml( string xmlFullPath )
  {
    XmlDocument doc = XmlHelper.ReadXML( xmlFullPath );

    XmlNodeList gearBoxList = doc.GetElementsByTagName ( "GearBox" );
    XmlNodeList gearsList   = gearBoxList[0].ChildNodes;

    // Slot 0 stays 0 for reverse, so 5 Gear elements give an array of 6 and a last gear index of
    // 5.
    int i=1; // start from 1 as it is reverse gear
    // With slot 0 reserved, at most 15 Gear elements fit.
    float[] tempGears = new float[16];
    foreach ( XmlNode childNode in gearsList )
    {
      switch ( childNode.Name )
      {
        case "Gear": 
        float ratio;
        XmlHelper.GetValueOfAttribute( childNode, "ratio", out ratio, true );
        tempGears[i] = ratio;
        i++;
        break;

        case "FinalRatio":
        XmlHelper.GetValueOfAttribute( childNode, "ratio", out m_FinalRatio, true );
        break;
      }
    }
    
    m_GearRatio = new float[i];
    for ( int j=0; j<i; ++j )
    {
      m_GearRatio[j] = tempGears[j];
    }
  }
}
