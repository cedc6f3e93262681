/*
 * Loads AI pathfinding tuning values from an XML file when the object is constructed. The
 * constructor records the path and then walks the children of the first AiSettings element. Each
 * child is matched by name, and its "val" attribute is read into the matching public field. A
 * field whose element is absent keeps its default, and the density starts at Low before the loop.
 * Elements with other names, XML comments and text nodes are skipped.
 */
using System.Xml;
using UnityEngine;

public class AiPathfindSettings
{
    public AiPathfindSettings(string xmlFullPath)
    {
        m_InitXmlName = xmlFullPath;
        InitFromXml(xmlFullPath);
    }

    void InitFromXml(string xmlFullPath)
    {
        XmlDocument xmlDoc = XmlHelper.ReadXML(xmlFullPath);
        XmlNodeList settingsNodes = xmlDoc.GetElementsByTagName("AiSettings");
        XmlNodeList subnodes = settingsNodes[0].ChildNodes;
        // Set before the loop so a missing or unrecognised PossibleMovesDensity entry still leaves
        // a defined density.
        m_PossibleMovesDensity = PossibleMoves.E_PointsDensity.Low;

        foreach (XmlNode subNode in subnodes)
        {
            switch (subNode.Name)
            {
                case "StepsAhead":
                    XmlHelper.GetValueOfAttribute(subNode, "val", out m_StepsAhead, true);
                    break;
                case "StepsAheadToStorePerSearch":
                    XmlHelper.GetValueOfAttribute(subNode, "val", out m_StepsAheadToStorePerSearch, true);
                    break;
                case "SimilarPosLimit":
                    XmlHelper.GetValueOfAttribute(subNode, "val", out m_SimilarPosLimit, true);
                    break;
                case "SimilarAngleDegLimit":
                    float angleDeg;
                    XmlHelper.GetValueOfAttribute(subNode, "val", out angleDeg, true);
                    // The limit is stored as a cosine, not as degrees, so a larger angle gives a
                    // smaller value: 60 degrees becomes 0.5 and 0 degrees becomes 1.
                    m_SimilarAngleCosLimit = Mathf.Cos(angleDeg * Mathf.PI / 180.0f);
                    break;
                case "SimilarSpeedPercLimit":
                    XmlHelper.GetValueOfAttribute(subNode, "val", out m_SimilarSpeedPercLimit, true);
                    break;
                case "PossibleMovesDensity":
                    
                    int possibleMovesDensity;
                    XmlHelper.GetValueOfAttribute(subNode, "val", out possibleMovesDensity, true);
                    // Only 0, 1 and 2 are mapped; any other number keeps the density already held,
                    // which is Low unless an earlier entry set it.
                    switch (possibleMovesDensity)
                    {
                        case 0:
                            m_PossibleMovesDensity = PossibleMoves.E_PointsDensity.Low;
                            break;
                        case 1:
                            m_PossibleMovesDensity = PossibleMoves.E_PointsDensity.Medium;
                            break;
                        case 2:
                            m_PossibleMovesDensity = PossibleMoves.E_PointsDensity.High;
                            break;
                        default:
                            break;
                    }
                    break;
                // XML comments and whitespace text nodes also appear as children, so they are
                // listed here to be skipped explicitly.
                case "#comment":
                    break;
                case "#text":
                    break;
                default:
                    break;
            }
        }
    }

    public int m_StepsAhead;
    public int m_StepsAheadToStorePerSearch;
    public float m_SimilarPosLimit;
    public float m_SimilarAngleCosLimit;
    public float m_SimilarSpeedPercLimit;
    public PossibleMoves.E_PointsDensity m_PossibleMovesDensity;
    public string m_InitXmlName;
}
