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
		Assert.Equal("1:05.250", RegionSettings.GetInstance().ConvertRaceTimeToString(65.25f));
		Assert.Equal("0:59.99", RegionSettings.GetInstance().ConvertRaceTimeToString(59.99f, "0", "00.00"));
	}

	[Fact]
	public void SegmentDistanceIsSquaredForAZeroLengthSegment()
	{
		float u;
		Assert.Equal(25f, MathUtils.DistanceToSegmentSqr(new Vector3(3, 4, 0), Vector3.zero, Vector3.zero, out u));
		Assert.Equal(25f, MathUtils.DistanceToSegmentSqr(new Vector2(3, 4), Vector2.zero, Vector2.zero, out u));
	}
}
