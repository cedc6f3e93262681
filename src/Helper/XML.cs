/*
 * Reads typed attribute values and point lists from XML nodes, and loads XML text from Unity
 * Resources, either as a plain TextAsset or, if none is found, as a '4c'-suffixed byte asset that
 * is decoded first. The byte coding is a running sum: EncodeBytes adds a seed to each byte and
 * folds the original byte into the seed, and DecodeBytes undoes this. Both must start from the
 * same seed and walk the bytes in the same order. CodeFile streams a file through either
 * direction. EncodeXmlFiles and DecodeXmlFiles convert every matching file under the Resources
 * folder and delete the source.
 */
using UnityEngine;
using System.Xml;
using System.IO;

public class XmlHelper
{

    /// <summary>
    /// Looks for the first attribute whose name compares equal to attrName; on a miss it returns
    /// false and sets attrValue to null.
    /// </summary>
    public static bool GetValueOfAttribute(XmlNode node, string attrName, out string attrValue, bool assertOnFail = true)
    {
        
        XmlAttributeCollection attributes = node.Attributes;

        for (int i = 0; i < attributes.Count; i++)
        {
            if (attributes[i].Name.CompareTo(attrName) == 0)
            {
                attrValue = attributes[i].Value;
                return true;
            }
        }
        
        attrValue = null;
        return false;
    }

    /// <summary>
    /// A missing attribute gives 0 and false. A present but non-numeric or out-of-range value makes
    /// int.Parse throw instead of returning false.
    /// </summary>
    public static bool GetValueOfAttribute(XmlNode node, string attrName, out int attrIntValue, bool assertOnFail = true)
    {
        
        XmlAttributeCollection attributes = node.Attributes;

        for (int i = 0; i < attributes.Count; i++)
        {
            if (attributes[i].Name.CompareTo(attrName) == 0)
            {
                attrIntValue = int.Parse(attributes[i].Value);
                return true;
            }
        }
        
        attrIntValue = 0;
        return false;
    }
    
    
    
    /// <summary>
    /// Same lookup as the int overload; values outside -32768..32767 make short.Parse throw.
    /// </summary>
    public static bool GetValueOfAttribute(XmlNode node, string attrName, out short attrIntValue, bool assertOnFail)
    {
        
        XmlAttributeCollection attributes = node.Attributes;

        for (int i = 0; i < attributes.Count; i++)
        {
            if (attributes[i].Name.CompareTo(attrName) == 0)
            {
                attrIntValue = short.Parse(attributes[i].Value);
                return true;
            }
        }
        
        attrIntValue = 0;
        return false;
    }


	/// <summary>
	/// Unlike the numeric overloads, a miss yields 'X' rather than zero; the value must be exactly
	/// one character or char.Parse throws.
	/// </summary>
	public static bool GetValueOfAttribute(XmlNode node, string attrName, out char attrCharValue, bool assertOnFail)
    {
        
        XmlAttributeCollection attributes = node.Attributes;

        for (int i = 0; i < attributes.Count; i++)
        {
            if (attributes[i].Name.CompareTo(attrName) == 0)
            {
                attrCharValue = char.Parse(attributes[i].Value);
                return true;
            }
        }
        
        attrCharValue = 'X';
        return false;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads as one and a half whatever the system
    /// locale is.
    /// </summary>
    public static bool GetValueOfAttribute(XmlNode node, string attrName, out float attrFloatValue, bool assertOnFail = true)
    {
        
        XmlAttributeCollection attributes = node.Attributes;

        for (int i = 0; i < attributes.Count; i++)
        {
            if (attributes[i].Name.CompareTo(attrName) == 0)
            {
                attrFloatValue = float.Parse(attributes[i].Value, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
        }
        
        attrFloatValue = 0f;
        return false;
    }
    
    
    
    /// <summary>
    /// Capacity is the count of all child nodes, comments and text included, but only GraphValue
    /// children add vertices. A node with no children yields a null graph, while one holding only
    /// comments yields an empty, non-null graph.
    /// </summary>
    public static void GetLinearGraph(XmlNode node, out LinearGraph graph)
    {
        XmlNodeList graphVertexes = node.ChildNodes;
        if (graphVertexes.Count > 0)
        {
            graph = new LinearGraph(graphVertexes.Count);
            for (int i = 0; i < graphVertexes.Count; i++)
            {
                if (graphVertexes[i].Name.CompareTo("GraphValue") == 0)
                {
                    float x; 
                    // The return values are ignored, so a missing x or y enters the graph as 0.
                    GetValueOfAttribute(graphVertexes[i], "x", out x, true);
                    float y;
                    GetValueOfAttribute(graphVertexes[i], "y", out y, true);

                    graph.AddGraphVertex(x, y);
                }
                else
                {
                    // Any child that is not GraphValue, including comments and whitespace text, is
                    // skipped without effect.
                    switch (graphVertexes[i].Name)
                    {
                    case "#comment": // comment is not a problem
                    case "#text":
                        break;
                    default:
                        break;
                    }
                }
            }
        }
        else
        {
            graph = null;
        }
    }




    /// <summary>
    /// Resources.Load takes a path relative to a Resources folder, without extension. The plain
    /// text asset wins if both forms exist.
    /// </summary>
    public static XmlDocument ReadXML(string xmlFullPath)
    {
		XmlDocument	answer = new XmlDocument();
		// With no resolver, LoadXml does not fetch external DTDs or entities.
		answer.XmlResolver = null;

		string	xmlData;

		TextAsset	nonEncodedFile = Resources.Load(xmlFullPath, typeof(TextAsset)) as TextAsset;
		if (null != nonEncodedFile)
		{
			xmlData = nonEncodedFile.text;
		}
		else
		{
			// This seed must equal the one CodeFile starts from when encoding, otherwise every
			// byte decodes differently.
			const char	seed = '*';
			//encoded files have '4c' postfix added and '.bytes' extension
			string encodedPath = xmlFullPath + "4c";

			TextAsset	encodedFile = Resources.Load(encodedPath, typeof(TextAsset)) as TextAsset;

			//decode (skip unity auto extension storing)
			byte	byteSeed = (byte)seed;
			byte[] encodedXmlData = encodedFile.bytes;
			// Decodes the asset's byte array in place, then reads the result as UTF-8.
			XmlHelper.DecodeBytes(encodedXmlData, ref byteSeed);

			xmlData = System.Text.Encoding.UTF8.GetString(encodedXmlData);
		}

		answer.LoadXml(xmlData);
        
        return answer;
    }



    //*************************************************
    //codes or decodes a file
    public static void CodeFile(string inFile, string outFile, bool encode)
    {
        // Reads in 2048-byte chunks and carries the seed across chunks by ref, so chunk boundaries
        // do not change the output. The loop ends on the first short read. A file of exactly 4096
        // bytes therefore takes a third read that returns 0 and writes nothing.
        FileStream fs = File.OpenRead(inFile);
        FileStream outFs = File.Create(outFile);

        const int byteCount = 2048;
        byte[] data = new byte[byteCount];

        int readCount = 0;
        byte seed = (byte)'*';

        do
        {
            readCount = fs.Read(data, 0, byteCount);

            // The whole buffer is transformed, but only readCount bytes are written. On the final
            // short chunk the leftover bytes are transformed and then dropped.
            if (encode) EncodeBytes(data, ref seed);
            else DecodeBytes(data, ref seed);

            outFs.Write(data, 0, readCount);
        }
        while (readCount == byteCount);


        fs.Close();
        outFs.Close();
    }

    //*************************************************
    public static void EncodeBytes(byte[] data, ref byte seed)
    {
        // Worked example with seed 10 and data {3, 5}: 3 becomes 13 and the seed becomes 13; then
        // 5 becomes 18 and the seed becomes 18. Byte arithmetic wraps modulo 256.
        int length = data.Length;
        for (int i = 0; i < length; i++)
        {
            byte tmp = data[i];
            data[i] = (byte)(tmp + seed);
            seed = (byte)(seed + tmp);
        }
    }

    //*************************************************
    public static void DecodeBytes(byte[] data, ref byte seed)
    {
        // The seed advances by the decoded byte, matching EncodeBytes. With seed 10, {13, 18}
        // gives 13-10=3 (seed 13), then 18-13=5, which restores {3, 5}.
        int length = data.Length;
        for (int i = 0; i < length; i++)
        {
            byte tmp = (byte)(data[i] - seed);
            data[i] = tmp;
            seed = (byte)(seed + tmp);
        }
    }
    
    
    

    //***************************************************************
    // Outdated decoding of XML file as text!
    public static string EncodeString(string inData)
    {
        // The seed starts at the string's length, and char arithmetic wraps modulo 65536.
        string result = string.Empty;

        int length = inData.Length;

        char seed = (char)length;

        for (int i = 0; i < length; i++)
        {
            char val = inData[i];

            result += (char)(val + seed);

            seed += val;
        }

        return result;
    }

    //***************************************************************
    public static string DecodeString(string encodedData, char seed)
    {
        // Reverses EncodeString only when seed is the original length, which equals encodedData's
        // length. Example: characters with values 1 and 2 and seed 2 encode to 3 and 5; decoding
        // gives 3-2=1 (seed 3), then 5-3=2.
        string result = string.Empty;

        int length = encodedData.Length;

        char myseed = seed;

        for (int i = 0; i < length; i++)
        {
            char val = encodedData[i];

            char decoded = (char)(val - myseed);

            result += decoded;

            myseed += decoded;
        }

        return result;
    }

     

    //***************************************************************
    public static void DecodeXmlFiles()
    {
		// Strips the 8-character "4c.bytes" suffix and appends ".xml", so "levels4c.bytes" becomes
		// "levels.xml". The encoded file is deleted afterwards.
		string[] encodedFiles = Directory.GetFiles(Application.dataPath + "/Resources/", "*4c.bytes"
			, SearchOption.AllDirectories);

        foreach (string str in encodedFiles)
        {
            int length = str.Length;
            string outFile = str.Substring(0, length - 8);
            outFile = outFile + ".xml";

            XmlHelper.CodeFile(str, outFile, false);
            File.Delete(str);
        }
    }

    //***************************************************************
    public static void EncodeXmlFiles()
    {
		// Strips ".xml" and appends "4c.bytes", which is the inverse naming of DecodeXmlFiles, so
		// the two round-trip. The plain file is deleted.
		string[] xmlFiles = Directory.GetFiles(Application.dataPath + "/Resources/", "*.xml"
			, SearchOption.AllDirectories);

        foreach (string str in xmlFiles)
        {
            int length = str.Length;
            string outFile = str.Substring(0, length - 4);
            outFile = outFile + "4c.bytes";

            XmlHelper.CodeFile(str, outFile, true);
            File.Delete(str);
        }
    }

}
