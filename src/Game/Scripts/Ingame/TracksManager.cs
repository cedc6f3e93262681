/*
 * Loads the track descriptions from the XML at "Ini/tracks" once, when the single instance is
 * created, and serves lookups by id. CreateInstance must run before GetInstance is used, since
 * TrackHolderVec's constructor fetches its TrackInfo through it. Each "Track" child of the first
 * "Tracks" element becomes one TrackInfo; comments, text and other nodes are skipped.
 */
using System.Collections.Generic;
using System.Xml;

// Class that holds all tracks info.
// It uses XML file in Ini folder.

public class TracksManager
{
    public class TrackInfo
    {
        public readonly string m_Id;
        public readonly string m_MapBase;
        public readonly string m_MapExtension;
        private readonly int m_LongUserNameId;
        public readonly string m_TextureName;
        
        public TrackInfo(string id, string mapBase, string mapExtension, int longUserNameId, string textureName)
        {
            m_Id          = id;
            m_MapBase     = mapBase;
            m_MapExtension= mapExtension;
            m_LongUserNameId = longUserNameId;
            m_TextureName = textureName;
        }

        /// <summary>
        /// A non-zero id fetches the text from TextsDB; otherwise the map extension name is
        /// returned, which is null for a track with no extension.
        /// </summary>
        public string GetLongUsername()
        {
            if (m_LongUserNameId != 0)
            {
                return TextsDB.Get(m_LongUserNameId);
            }
            
            return m_MapExtension;
        }
    }
    
    private static TracksManager s_Instance;
    
    /// <summary>
    /// The m_Tracks field initializer runs before this body, so FillTracks has a list to add to.
    /// </summary>
    private TracksManager()
    {
        FillTracks("Ini/tracks", ref m_Tracks);
    }
    
    public static void CreateInstance()
    {
        s_Instance = new TracksManager();
    }
    
    public static void DestroyInstance()
    {
        s_Instance = null;
    }
    
    public static TracksManager GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Linear scan: with duplicate ids the first entry listed wins, and an unknown id returns null.
    /// </summary>
    public TrackInfo GetTrackInfo(string id)
    {
        foreach (TrackInfo trackInfo in m_Tracks)
        {
            if (trackInfo.m_Id == id)
            {
                return trackInfo;
            }
        }
        return null;
    }
    
    private void FillTracks(string xmlFullPath, ref List<TrackInfo> tracks)
    {
        XmlDocument xmlDocument = XmlHelper.ReadXML(xmlFullPath);
        XmlNodeList assetElements = xmlDocument.GetElementsByTagName("Tracks");
        // Only the first "Tracks" element is read, and at least one must exist.
        XmlNodeList assetElementList = assetElements[0].ChildNodes;
        
        foreach (XmlNode track in assetElementList)
        {
            switch (track.Name)
            {
                case "Track":
                {
                    string id;
                    XmlHelper.GetValueOfAttribute(track, "id", out id, true);
                    string mapBase;
                    XmlHelper.GetValueOfAttribute(track, "mapBase", out mapBase, true);
                    string mapExtension;
                    XmlHelper.GetValueOfAttribute(track, "mapExtension", out mapExtension, false);
                    int longUserNameId;
                    XmlHelper.GetValueOfAttribute(track, "longUserName", out longUserNameId, false);
                    string textureName;
                    XmlHelper.GetValueOfAttribute(track, "texture", out textureName, false);
                    
                    m_Tracks.Add(new TrackInfo(id, mapBase, mapExtension, longUserNameId, textureName));
                }
                    break;
                case "#comment":
                    break;
                case "#text":
                    break;
                default:
                    break;
            }
        }
    }

    List<TrackInfo> m_Tracks = new List<TrackInfo>(32);
}
