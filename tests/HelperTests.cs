/*
 * Unit checks of helpers: reading XML from a resource root that holds only an encoded copy,
 * formatting race times, squared point-to-segment distance, and parsing XML attributes and
 * tab-separated tables the same way under any culture. The tests that change process-wide
 * settings, Resources.Root and CurrentCulture, set them back in finally blocks.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class HelperTests
{
	[Fact]
	public void XmlHelperFallsBackToTheEncodedFile()
	{
		string root = Resources.Root, dir = Directory.CreateTempSubdirectory().FullName, plain = Path.Combine(dir, "plain.xml");
		File.WriteAllText(plain, "<Names><Name val=\"Žofie\"/></Names>");
		// Writes the encoded copy next to plain.xml. The directory has no names.xml, so the reads
		// below can succeed only through the encoded file.
		XmlHelper.CodeFile(plain, Path.Combine(dir, "names4c.bytes"), true);
		try
		{
			Resources.Root = dir;
			Assert.Equal("Žofie", XmlHelper.ReadXML("names").GetElementsByTagName("Name")[0].Attributes["val"].Value);
			// read again: the encoded resource decodes to the same value
			Assert.Equal("Žofie", XmlHelper.ReadXML("names").GetElementsByTagName("Name")[0].Attributes["val"].Value);
		}
		finally { Resources.Root = root; }
	}

	[Fact]
	public void RaceTimesShowMinutesAndSeconds()
	{
		RegionSettings.CreateInstance(new UserStatus());
		// 65.25 s is 1 minute and 5.25 s, so the default format gives 1:05.250. The second call
		// passes its own minute and second formats.
		Assert.Equal("1:05.250", RegionSettings.GetInstance().ConvertRaceTimeToString(65.25f));
		Assert.Equal("0:59.99", RegionSettings.GetInstance().ConvertRaceTimeToString(59.99f, "0", "00.00"));
	}

	[Fact]
	public void SegmentDistanceIsSquaredForAZeroLengthSegment()
	{
		float u;
		// With both segment ends at the origin, the distance is the distance to that point: a
		// 3-4-5 triangle, so 25 squared, for both the 3D and the 2D overloads.
		Assert.Equal(25f, MathUtils.DistanceToSegmentSqr(new Vector3(3, 4, 0), Vector3.zero, Vector3.zero, out u));
		Assert.Equal(25f, MathUtils.DistanceToSegmentSqr(new Vector2(3, 4), Vector2.zero, Vector2.zero, out u));
	}

	struct Row : TableReader.I_TableStructure
	{
		public int m_Count;
		public string m_Name;
		public float m_Value;
		/// <summary>
		/// This order differs from the declaration order, so ParseTextInput must place the columns
		/// by this list.
		/// </summary>
		public string[] GetFieldsOrder() { return new[] { "m_Value", "m_Count", "m_Name" }; }
	}

	[Fact]
	public void DataFilesReadTheSameOnACommaDecimalSystem()
	{
		System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
		System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
		doc.LoadXml("<GraphValue x=\"1.5\"/>");
		try
		{
			// German formatting uses a comma as the decimal separator, so parsing with the current
			// culture would not yield 1.5.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			float x;
			XmlHelper.GetValueOfAttribute(doc.DocumentElement, "x", out x);
			Assert.Equal(1.5f, x);
			// columns in GetFieldsOrder's order, CR LF line ends, no line end after the last line
			Assert.Equal(new object[] { new Row { m_Value = 1.5f, m_Count = 7, m_Name = "ab" }, new Row { m_Value = 2.25f, m_Count = 8, m_Name = "cd" } },
				TableReader.ParseTextInput("@float\t@int\t@string\r\n1.5\t7\tab\r\n2.25\t8\tcd", new Row()));
		}
		finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
	}
}
