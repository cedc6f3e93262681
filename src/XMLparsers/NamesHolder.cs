/*
 * Loads opponent names from an XML resource when CreateInstance runs, keeps them in document
 * order, and serves them by index or as random picks.
 */
using System;
using System.Collections.Generic;
using System.Xml;

// Singleton.
public class NamesHolder
{
    private static NamesHolder s_Instance;

    private List<string> m_Names = new List<string>();

    private NamesHolder()
    {
        // Get all names.
        string configXML = "ini/opponent_names";
        XmlDocument xmlDocument = XmlHelper.ReadXML(configXML);
        XmlNodeList rootNode = xmlDocument.GetElementsByTagName("Names");
        XmlNodeList rootChilds = rootNode[0].ChildNodes;
        // Only Name elements add an entry, taken from their val attribute.
        foreach (XmlNode node in rootChilds)
        {
            switch (node.Name)
            {
                case "Name":
                    string name;
                    XmlHelper.GetValueOfAttribute(node, "val", out name);
                    m_Names.Add(name);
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

    public static void CreateInstance()
    {
        s_Instance = new NamesHolder();
    }

    public static void DestroyInstance()
    {
        s_Instance = null;
    }

    public static NamesHolder GetInstance()
    {
        return s_Instance;
    }
	
    // Returns random names - one from each third - at least once in delta.
    public List<string> GetNames(int count)
    {
        List<string> ret = new List<string>();
        {
            // Names are taken as consecutive triples, and delta counts the whole triples. Pick i
            // uses slot i % 3 of a random triple from 0 to delta-1, since the int Range excludes
            // its maximum. With 10 names delta is 3, so indices 0..8 can be picked and the tenth
            // never is. With fewer than 3 names delta is 0 and Range returns 0. Picks may repeat.
            int delta = m_Names.Count / 3;
            for (int i = 0; i < count; i++)
            {
                int randomInDelta = UnityEngine.Random.Range(0, delta);
                ret.Add(m_Names[3 * randomInDelta + i % 3]);
            }
        }
        return ret;
    }

    public string GetNameOnIndex(int index)
    {
        return m_Names[index];
    }

    public int GetNamesCount()
    {
        return m_Names.Count;
    }
}
