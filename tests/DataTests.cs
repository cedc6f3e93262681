using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares the "Game" collection, and parallel runs are off for the whole assembly, because these
/// tests drive global singletons.
/// </summary>
[Collection("Game")]
public class DataTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this runs before each one. The invariant culture
    /// keeps number parsing and formatting off the machine's locale.
    /// </summary>
    public DataTests()
    {
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        GlobalRandom.CreateInstance();
        TextsDB.CreateInstance();
        if (GameObject.Find("_RuntimeRoot") == null)
            new GameObject("_RuntimeRoot");
        MeshRender.CreateInstance();
        CarsBasicData.CreateInstance();
        TracksManager.CreateInstance();
    }

    [Fact]
    public void CarsLoadAndFasterCategoriesAccelerateHarder()
    {
        float prevTop = 0f;
        foreach (char cat in "ABC")
        {
            float catTop = 0f;
            for (int i = 1; i <= 3; i++)
            {
                CarsBasicData.CarData data = CarsBasicData.GetInstance().GetCarData(cat.ToString() + i);
                Assert.True(data.m_Price > 0 && data.m_Upgrades[2].Count > 1 && data.GetUserName().Length > 0);
                CarPhysics upgraded = CarPhysicsCreator.CreateCarPhysics(new CarPhysicsCreator.IniConfig(data.m_CarFolder, 2, 3, 3, Color.red));
                Assert.True(upgraded.GetPossibleAcceleration(20f) > data.m_CarPhysics.GetPossibleAcceleration(20f));
                float dist, speed, time;
                // 27.8 m/s is 100 km/h (27.8 × 3.6 ≈ 100.1).
                data.m_CarPhysics.CalculateAcceleration(27.8f, 1000f, out dist, out speed, out time);
                Assert.InRange(time, 2f, 12f); // 0-100 km/h
                catTop = System.Math.Max(catTop, data.m_CarPhysics.GetEngineGearBoxTopSpeed());
            }
            // The fastest top speed in each category must rise strictly, A below B below C.
            // prevTop starts at 0, so A only needs a positive one.
            Assert.True(catTop > prevTop);
            prevTop = catTop;
        }
        // Only the nine cars checked above may have a positive price.
        Assert.Equal(9, CarsBasicData.GetInstance().GetDatas().Count(d => d.m_Price > 0));
    }

    [Theory]
    [InlineData("track1")]
    [InlineData("track2")]
    public void TrackIdealLinePassesCheckpointsToTheGoalInsideTheWalls(string trackId)
    {
        TrackHolderVec track = new TrackHolderVec(trackId, false);
        new AreasRender(track);
        Assert.Equal(4, track.GetStartPosCount());
        List<Vector2> helper = track.GetTrackHelper();
        int checkpoint = 0;
        E_RaycastResult result = E_RaycastResult.NoCollision;
        // Walks the helper line segment by segment and stops at the first cast that hits anything.
        for (int i = 1; i < helper.Count && result == E_RaycastResult.NoCollision; i++)
        {
            if (track.CheckpointCrossed(checkpoint, helper[i - 1], helper[i]))
                checkpoint++;
            float dist = (helper[i] - helper[i - 1]).magnitude;
            result = track.Raycast(new Ray(helper[i - 1], (helper[i] - helper[i - 1]).normalized), ref dist, checkpoint, E_RaycastFilter.includeAiObst);
        }
        Assert.Equal(E_RaycastResult.GoalReached, result);
        Assert.Equal(3, checkpoint);
    }

    [Theory]
    [InlineData("Ini/Events/offlinemode")]
    [InlineData("Ini/Events/onlinemode")]
    public void EventsCoverEveryCarCategoryWithRisingExperience(string file)
    {
        GameEventsDB db = new GameEventsDB();
        db.InitializeFromFile(file);
        Assert.Equal(2, db.GetZonesCount());
        int prevLimit = -1;
        // Each category's first event needs a higher experience limit than the one before it.
        // Starting at -1 lets A's limit be 0.
        foreach (char cat in "ABC")
        {
            GameEventDef first = db.GetFirstEventByCarCategory(cat);
            Assert.True(first.m_ExpLimit > prevLimit);
            prevLimit = first.m_ExpLimit;
        }
        for (int i = 0; i < db.GetEventsCount(); i++)
        {
            GameEventDef ev = db.GetEventDef(i);
            Assert.NotNull(TracksManager.GetInstance().GetTrackInfo(ev.m_SingleRaces[0].m_TrackName));
            Assert.True(ev.m_CarToUseByUser == null || CarsBasicData.GetInstance().GetCarData(ev.m_CarToUseByUser.m_CarFolder) != null);
        }
    }

    [Fact]
    public void OpponentNamesAndAiSettingsLoad()
    {
        NamesHolder.CreateInstance();
        Assert.Equal(3, NamesHolder.GetInstance().GetNames(3).Count);
        foreach (string f in new[] { "exp1", "exp3", "exp10", "autogameplay_exp0", "autogameplay_exp1" })
            Assert.True(new AiPathfindSettings("ini/AiSettings/" + f).m_StepsAhead > 0);
    }

    [Fact]
    public void EventCarsWithoutAiCategoriesGiveTheAiTheUsersOnes()
    {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.LoadXml("<Events><Event><Cars user='B'/></Event><Event><Cars user='B' ai='AB'/></Event></Events>");
        // With no ai attribute, the AI gets the user's categories.
        Assert.Equal("B", new GameEventDef(doc.DocumentElement.ChildNodes[0], 0).m_CarCategoriesAi);
        Assert.Equal("AB", new GameEventDef(doc.DocumentElement.ChildNodes[1], 0).m_CarCategoriesAi);
    }

    [Fact]
    public void FourOpponentNamesComeOnePerThird()
    {
        NamesHolder.CreateInstance();
        Random.InitState(1);
        for (int n = 0; n < 10; n++)
        {
            List<string> names = NamesHolder.GetInstance().GetNames(4);
            for (int i = 0; i < 4; i++)
                Assert.Equal(i % 3, Enumerable.Range(0, 6).First(k => NamesHolder.GetInstance().GetNameOnIndex(k) == names[i]) % 3);
        }
    }

    [Fact]
    public void EventStoredWithoutAGhostKeepsALaterGhost()
    {
        Application.persistentDataPath = System.IO.Directory.CreateTempSubdirectory().FullName;
        UserStatus user = new UserStatus();
        // Position 2 with no ghost is stored first, then position 1 with a 30 s ghost. The second
        // one is what must be read back.
        user.UpdateEventStatus("ev", 2, null);
        user.UpdateEventStatus("ev", 1, new UserStatus.GhostRecord(new CarPhysicsCreator.IniConfig("A1", 0, 0, 0, Color.red), 30f));
        int position;
        float time;
        Assert.True(user.GetEventStatus("ev", out position, out time));
        Assert.Equal(1, position);
        Assert.Equal(30f, time);
    }
}
