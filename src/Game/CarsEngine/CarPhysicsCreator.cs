/*
 * Turns a car description (folder name, three upgrade levels, colour and optional tuning) into a
 * CarPhysics object. IniConfig can be built from plain values, XML, a binary stream or a copy of
 * another config. CreateCarPhysics reads the car's base XML files from "ini/cars/<folder>/" and,
 * for each part with an upgrade level above zero, blends in the matching "1_" file. The tuning's
 * gearbox, once filled by ActivateTuning, replaces the XML gearbox.
 */
using System.Xml;
using System.IO;
using System;

// Builds the carphysics from provided values
public class CarPhysicsCreator
{
  /// <summary>
  /// Holds one car's setup. Equals, Save/Load, ToString and GetExtInfoForScore use only the folder
  /// and the three upgrade levels. Colour and tuning are left out of all of them.
  /// </summary>
  [Serializable]
  public class IniConfig
  {
    /// <summary>
    /// Tuning is null until ActivateTuning creates it. The default constructor leaves m_GearBox
    /// null, and ActivateTuning then loads it from the car's XML.
    /// </summary>
    [Serializable]
    public class Tuning
    {
      public const float c_DefaultDragCoef = 0.5f;

      public float m_DownforceCoef;
      public GearBox m_GearBox;

      public Tuning()
      {
        m_DownforceCoef = c_DefaultDragCoef;
      }

      public Tuning(Tuning other)
      {
        m_DownforceCoef = other.m_DownforceCoef;
        // Copies the gearbox through GearBox's copy constructor, so changing a copied tuning's
        // ratios leaves the source untouched.
        m_GearBox = new GearBox(other.m_GearBox);
      }
    }

    public string m_CarFolder;
    public short  m_BodyUpgrade;
    public short  m_EngineUpgrade;
    public short  m_TiresUpgrade;
    public Tuning m_Tuning;
    /// <summary>
    /// These defaults survive only in the Stream constructor, because Load sets no colour.
    /// </summary>
    public float  m_ColorR = 1.0f;
    public float  m_ColorG = 0.3f;
    public float  m_ColorB = 0.3f;


    // from GameDB
    public IniConfig( string carFolder, int bodyUpgrade, int engineUpgrade, int tiresUpgrade, UnityEngine.Color carColor )
    {
      m_CarFolder     = carFolder;
      m_BodyUpgrade   = (short) bodyUpgrade;
      m_EngineUpgrade = (short) engineUpgrade;
      m_TiresUpgrade  = (short) tiresUpgrade;
      m_ColorR        = carColor.r;
      m_ColorG        = carColor.g;
      m_ColorB        = carColor.b;
    }


    // copy
    public IniConfig( IniConfig other )
    {
      m_CarFolder     = other.m_CarFolder;
      m_BodyUpgrade   = other.m_BodyUpgrade;
      m_EngineUpgrade = other.m_EngineUpgrade;
      m_TiresUpgrade  = other.m_TiresUpgrade;
      // Tuning is duplicated rather than shared, so two configs never edit the same gearbox.
      m_Tuning        = other.m_Tuning == null ? null : new Tuning(other.m_Tuning);
      m_ColorR        = other.m_ColorR;
      m_ColorG        = other.m_ColorG;
      m_ColorB        = other.m_ColorB;
    }


    // from xml
    public IniConfig( XmlNode xmlNode )
    {
      // first read the bodywork - this is the car folder name, for consistency with Kexi it should be named "type"
      XmlHelper.GetValueOfAttribute( xmlNode, "type", out m_CarFolder, true );
      XmlHelper.GetValueOfAttribute( xmlNode, "body", out m_BodyUpgrade, true );
      XmlHelper.GetValueOfAttribute( xmlNode, "engine", out m_EngineUpgrade, true );
      XmlHelper.GetValueOfAttribute( xmlNode, "tires", out m_TiresUpgrade, true );

      // The XML stores colour as 0–255 and the code scales it to 0–1, so colorR="255" gives 1.0.
      // When colorR is present, colorG and colorB are required. When it is absent, the colour
      // falls back to pure red.
      bool bHasExtraColor = XmlHelper.GetValueOfAttribute( xmlNode, "colorR", out m_ColorR, false );
      if ( !bHasExtraColor )
      {
        m_ColorR = 1.0f;          // e.g. start red)
        m_ColorG = 000.0f;
        m_ColorB = 000.0f;
      }
      else
      {
        m_ColorR /= 255.0f;
        XmlHelper.GetValueOfAttribute( xmlNode, "colorG", out m_ColorG, true );
        m_ColorG /= 255.0f;
        XmlHelper.GetValueOfAttribute( xmlNode, "colorB", out m_ColorB, true );
        m_ColorB /= 255.0f;
      }
    }


    public IniConfig( Stream stream )
    {
      // Only the folder and upgrades come from the stream, and m_Tuning stays null.
      Load( stream );
    }


    // Extra info that must not be taken into account with EQUALS 
    public string GetExtInfoForScore()
    {
      // No separators are added, so folder "car" with upgrades 1, 2, 3 gives "car123".
      return m_CarFolder + m_BodyUpgrade + m_EngineUpgrade + m_TiresUpgrade;
    }


    /// <summary>
    /// Writes the layout that Load reads back. It is an int32 character count, then each char as
    /// two bytes in memory order, then three int16 upgrades. For example, "abc" takes 4 + 6 + 2 + 2
    /// + 2 = 16 bytes. The byte order is BitConverter's platform order.
    /// </summary>
    public void Save( Stream stream )
    {
      //write length
      byte[] bytes = BitConverter.GetBytes( m_CarFolder.Length );
      stream.Write( bytes, 0, bytes.Length );
      //write text
      bytes = new byte[ m_CarFolder.Length * 2 ];
      Buffer.BlockCopy( m_CarFolder.ToCharArray(), 0, bytes, 0, bytes.Length );
      stream.Write( bytes, 0, bytes.Length );
      bytes = BitConverter.GetBytes( m_BodyUpgrade );
      stream.Write( bytes, 0, bytes.Length );
      bytes = BitConverter.GetBytes( m_EngineUpgrade );
      stream.Write( bytes, 0, bytes.Length );
      bytes = BitConverter.GetBytes( m_TiresUpgrade );
      stream.Write( bytes, 0, bytes.Length );
    }


    public void Load( Stream stream )
    {
      int length = 0;
      byte[] bytes = BitConverter.GetBytes( length );
      stream.Read( bytes, 0, bytes.Length );
      length = BitConverter.ToInt32( bytes, 0 );
      bytes = new byte[ length * 2 ];
      stream.Read( bytes, 0, bytes.Length );
      char[] chars = new char[ length ];
      Buffer.BlockCopy( bytes, 0, chars, 0, bytes.Length );
      m_CarFolder = new string( chars );
      bytes = BitConverter.GetBytes( m_BodyUpgrade );
      stream.Read( bytes, 0, bytes.Length );
      m_BodyUpgrade = System.BitConverter.ToInt16( bytes, 0 );
      stream.Read( bytes, 0, bytes.Length );
      m_EngineUpgrade = System.BitConverter.ToInt16( bytes, 0 );
      stream.Read( bytes, 0, bytes.Length );
      m_TiresUpgrade = System.BitConverter.ToInt16( bytes, 0 );
    }


    public override string ToString()
    {
      return m_CarFolder + "-" + m_BodyUpgrade + "/" + m_EngineUpgrade + "/" + m_TiresUpgrade;
    }


    /// <summary>
    /// Two configs that differ only in colour or tuning compare equal.
    /// </summary>
    public bool Equals( IniConfig other )
    {
      bool isEqual = true;

      if ( other.m_CarFolder != m_CarFolder )
        isEqual = false;
      if ( other.m_BodyUpgrade != m_BodyUpgrade )
        isEqual = false;
      if ( other.m_EngineUpgrade != m_EngineUpgrade )
        isEqual = false;
      if ( other.m_TiresUpgrade != m_TiresUpgrade )
        isEqual = false;

      return isEqual;
    }


    // Category of the car - chapter character 
    public bool IsInCategories( string carCategories )
    {
      // The category is the first character of the folder name. An empty folder name throws
      // IndexOutOfRangeException.
      char carCategory = m_CarFolder[ 0 ];
      for ( int i = 0; i < carCategories.Length; ++i )
        if ( carCategories[ i ] == carCategory )
          return true;

      return false;
    }



    public void ActivateTuning()
    {
      if ( m_Tuning == null )
      {
        m_Tuning = new Tuning();
        // Passes the field by ref so that the newly loaded gearbox is stored straight into
        // m_Tuning.
        FillDefaultGearboxTuning( ref m_Tuning.m_GearBox, m_CarFolder );
      }
    }



    public enum E_UpgradeType : int
    {
      Body   = 0,
      Engine = 1,
      Tires  = 2,

      _First = Body,
      _Count = Tires + 1
    }

    public short GetUpgrade( E_UpgradeType type )
    {
      switch ( type )
      {
        case E_UpgradeType.Body:   return m_BodyUpgrade;
        case E_UpgradeType.Engine: return m_EngineUpgrade;
        case E_UpgradeType.Tires:  return m_TiresUpgrade;
      }

      // Values outside Body, Engine and Tires, such as _Count, return 0. SetUpgrade ignores them.
      return 0;
    }


    public void SetUpgrade( E_UpgradeType type, short upgValue )
    {
      switch ( type )
      {
        case E_UpgradeType.Body:   m_BodyUpgrade   = upgValue; break;
        case E_UpgradeType.Engine: m_EngineUpgrade = upgValue; break;
        case E_UpgradeType.Tires:  m_TiresUpgrade  = upgValue; break;
      }
    }


    public void SetColor(UnityEngine.Color color)
    {
      m_ColorR        = color.r;
      m_ColorG        = color.g;
      m_ColorB        = color.b;
    } 


    public UnityEngine.Color GetColor()
    {
      return new UnityEngine.Color(m_ColorR, m_ColorG, m_ColorB, 1.0f);
    } 
  }



  /// <summary>
  /// Each part is loaded from its "0_" XML file. When that part's upgrade is above zero, the part
  /// is interpolated toward the "1_" file.
  /// </summary>
  public static CarPhysics CreateCarPhysics( IniConfig iniConf )
  {
    string folderPath = "ini/cars/" + iniConf.m_CarFolder + "/";

    CarsBasicData.CarData carData = null;
    // The upgrade table from CarsBasicData is needed only to scale non-zero upgrades, so it is
    // looked up only then.
    if ( iniConf.m_BodyUpgrade + iniConf.m_EngineUpgrade + iniConf.m_TiresUpgrade > 0 )
    {
      carData = CarsBasicData.GetInstance().GetCarData( iniConf.m_CarFolder );
    }

    // create the body
    CarBody body = new CarBody();
    body.InitFromXml( folderPath + "0_body", iniConf.m_Tuning );
    if ( iniConf.m_BodyUpgrade > 0 )
    {
      CarBody upgradedBody = new CarBody();
      upgradedBody.InitFromXml( folderPath + "1_body", iniConf.m_Tuning );
      
      // The level is turned into a 0–1 fraction of the last table index. For example, level 2 with
      // 5 entries gives 2 / 4 = 0.5. Index 0, 1 and 2 match Body, Engine and Tires.
      float upgrade01 = (float) iniConf.m_BodyUpgrade / (float) (carData.m_Upgrades[0].Count-1);
      body.ApplyUpgrade( upgradedBody, upgrade01 );
    }
    
    // create the engine
    Engine engine = new Engine();
    engine.InitFromXml( folderPath + "0_engine" );
    if ( iniConf.m_EngineUpgrade > 0 )
    {
      Engine upgradedEngine = new Engine();
      upgradedEngine.InitFromXml( folderPath + "1_engine" );

      float upgrade01 = (float) iniConf.m_EngineUpgrade / (float) (carData.m_Upgrades[1].Count-1);
      engine.ApplyUpgrade( upgradedEngine, upgrade01 );
    }

    // create the wheels
    WheelsTires wheelsTires = new WheelsTires();
    wheelsTires.InitFromXml( folderPath + "0_wheels", iniConf.m_Tuning );
    if ( iniConf.m_TiresUpgrade > 0 )
    {
      WheelsTires upgradedWheelsTires = new WheelsTires();
      upgradedWheelsTires.InitFromXml( folderPath + "1_wheels", iniConf.m_Tuning );

      float upgrade01 = (float) iniConf.m_TiresUpgrade / (float) (carData.m_Upgrades[2].Count-1);
      wheelsTires.ApplyUpgrade( upgradedWheelsTires, upgrade01 );
    }

    // create the gear box
    GearBox gearBox = iniConf.m_Tuning == null ? new GearBox( folderPath + "0_gearBox" ) 
                                               : new GearBox( iniConf.m_Tuning.m_GearBox );
    
    // With tuning active, the gearbox is a copy of the tuned one, not the one from "0_gearBox".
    CarPhysics carPhysics = new CarPhysics( engine, gearBox, wheelsTires, body );
    

    return carPhysics;
  }



  /// <summary>
  /// Loads the stock gearbox XML and stores it through the ref parameter.
  /// </summary>
  public static void FillDefaultGearboxTuning( ref GearBox gearBox, string carFolder )
  { 
    string folderPath = "ini/cars/" + carFolder + "/";
    gearBox = new GearBox( folderPath + "0_gearBox" );
  }
}
