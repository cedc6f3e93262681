/*
 * Reads the first PrecalcSettings element of an XML file into lists of tracks, cars and AI
 * settings, then serves them by count and by index. Child elements are handled in document order,
 * and elements with other names are skipped. Each Track element adds one entry to both the name
 * list and the start-speed list, so the two lists share indexes. Callers loop from 0 to the
 * matching Count.
 */
using System.Collections.Generic;
using System.Xml;

// Definition of precalculation: tracks, cars and AI settings to calculate trajectories for
public class PrecalcSettings
{
    public PrecalcSettings(string xmlFullPath)
    {
        XmlDocument xmlDoc = XmlHelper.ReadXML(xmlFullPath);
        // Only the first PrecalcSettings element is read. A file without one gives a null node
        // here and fails with a null reference.
        XmlNodeList subnodes = xmlDoc.GetElementsByTagName("PrecalcSettings")[0].ChildNodes;

        foreach (XmlNode subNode in subnodes)
        {
            switch (subNode.Name)
            {
                case "OnlyRecalcTracks":
                    int onlyRecalcTracks;
                    XmlHelper.GetValueOfAttribute(subNode, "val", out onlyRecalcTracks, true);
                    // Any nonzero value turns the mode on, so val="2" also gives true. When the
                    // element appears more than once, the last one wins.
                    m_OnlyRecalcTracksMode = onlyRecalcTracks != 0;
                    break;
                case "Track":
                    string trackName;
                    float startSpeed;
                    XmlHelper.GetValueOfAttribute(subNode, "id", out trackName, true);
                    XmlHelper.GetValueOfAttribute(subNode, "startSpeed", out startSpeed, false);
                    // The name and the speed are added together so GetTrackName(i) and
                    // GetTrackStartSpeed(i) describe the same track. A repeated id is kept as a
                    // separate entry.
                    m_TrackNames.Add(trackName);
                    m_TrackStartSpeeds.Add(startSpeed);
                    break;
                case "Car":
                    // The car's config is built from the Car node itself.
                    m_Cars.Add(new CarPhysicsCreator.IniConfig(subNode));
                    break;
                case "AiSettings":
                    string aiFile;
                    XmlHelper.GetValueOfAttribute(subNode, "file", out aiFile, true);
                    m_AiSettings.Add(new AiPathfindSettings(aiFile));
                    break;
                default:
                    break;
            }
        }
    }

    public int TracksCount { get { return m_TrackNames.Count; } }
    public int CarsCount { get { return m_Cars.Count; } }
    public int AiSettingsCount { get { return m_AiSettings.Count; } }
    public bool OnlyRecalcTracksMode { get { return m_OnlyRecalcTracksMode; } }

    /// <summary>
    /// The index must be below TracksCount, or the List indexer throws ArgumentOutOfRangeException;
    /// the same holds for the other getters and their counts.
    /// </summary>
    public string GetTrackName(int index) { return m_TrackNames[index]; }
    public float GetTrackStartSpeed(int index) { return m_TrackStartSpeeds[index]; }
    public CarPhysicsCreator.IniConfig GetCar(int index) { return m_Cars[index]; }
    public AiPathfindSettings GetAiSetting(int index) { return m_AiSettings[index]; }

    /// <summary>
    /// Stays false unless an OnlyRecalcTracks element sets it.
    /// </summary>
    bool m_OnlyRecalcTracksMode;
    List<string> m_TrackNames = new List<string>();
    List<float> m_TrackStartSpeeds = new List<float>();
    List<CarPhysicsCreator.IniConfig> m_Cars = new List<CarPhysicsCreator.IniConfig>();
    List<AiPathfindSettings> m_AiSettings = new List<AiPathfindSettings>();
}
