/*
 * Writes a text report of result times from a trajectory database, all within the constructor. For
 * every group letter A to Z and upgrade level 0 to 5, AnalyzeUpgrade first finds which cars have
 * results. It then sorts each car's trajectories on each track by result time and records the best
 * time and the average of the middle third. Finally it appends a table with one column per track
 * and one row per car. OnMyGUI only shows a title.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;


public class GameStateCarsAnalyzer : GameStates.State
{
    public GameStateCarsAnalyzer(string dbFilename)
    {
        DbTrajectories db = new DbTrajectories(dbFilename);
        Analyze(db);
    }
    public override void      Tick(float stepTimeSec)
    {
    }
    public override void      OnMyGUI()
    {
        float height = 20.0f;
        Rect r = new Rect(20, 20, 200, height);
        GUI.Label(r, "Cars analyzer");
        r.y += 40;
    }
    public override void      Deactivate()
    {
    }

    void Analyze(DbTrajectories db)
    {
        // The report is CarsAnalyze.txt in the persistent data folder. WriteAllText replaces any
        // earlier report, and every table after this is appended to it.
        string rootPath      = Application.persistentDataPath + "/";
        string statsFilename = string.Format("{0}{1}.txt", rootPath, "CarsAnalyze");
        File.WriteAllText(statsFilename, "Analyze started"+"\n");
        // 26 letters times 6 upgrade levels gives 156 calls, each of which adds a table only if
        // some car of that group has results.
        for (char group = 'A'; group <= 'Z'; group++)
        {
            for (int upgrade = 0; upgrade < 6; upgrade++)
            {
                AnalyzeUpgrade(db, statsFilename, group, upgrade);
            }
        }
    }
    int GetColumnPosition(int itemIndex)
    {
        // Column i starts at character 4 + 20*i, so columns begin at 4, 24, 44 and so on.
        return 4+(itemIndex*20);
    }
    private void FillStringBySpacesTillForIndex(ref string txt, int itemIndex)
    {
        int need = GetColumnPosition(itemIndex);
        int curr = txt.Length;
        // Pads only up to the column start. When the text is already longer, nothing is added and
        // the next value follows directly, which shifts the rest of that row.
        for (int i = curr; i < need; i++)
        {
            txt += " ";
        }
    }
    class CarInfo
    {
        public struct S_Times
        {
            public float    m_Best;
            public float    m_AverageOfMiddleThird;
            public S_Times(float best, float average)
            {
                m_Best   = best;
                m_AverageOfMiddleThird = average;
            }
        }
        public string            m_CarFolder;
        public List<S_Times>   m_Times;
        public CarInfo(string carFolder)
        {
            m_CarFolder = carFolder;
            m_Times     = new List<S_Times>();
        }
    }
    private void AnalyzeUpgrade(DbTrajectories db, string logFilename, char group, int upgrade)
    {
        int tracksCount = db.GetTracksCount();
        List<CarInfo>    participants = new List<CarInfo>();
        // A car counts as a participant when its folder, the group letter followed by a digit 0 to
        // 9, has any trajectory on track 0 with engine, tires and body all at this upgrade level.
        for (int i = 0; i < 10; i++ )
        {
            string carFolder = group.ToString() + i.ToString();
            List<DbTrajectories.Trajectory> trajectories = db.GetTrajectoriesFor(db.GetTrack(0), new CarPhysicsCreator.IniConfig(carFolder, upgrade, upgrade, upgrade, Color.white), -1);
            if (trajectories.Count > 0)
            {
                CarInfo info = new CarInfo(carFolder);
                participants.Add(info);
            }
        }
        if (participants.Count > 0)
        {
            TrajectoriesComparer comparer = new TrajectoriesComparer();
            for (int trackIndex = 0; trackIndex < tracksCount; trackIndex++)
            {
                foreach (CarInfo info in participants)
                {
                    List<DbTrajectories.Trajectory> trajectories = db.GetTrajectoriesFor(db.GetTrack(trackIndex), new CarPhysicsCreator.IniConfig(info.m_CarFolder, upgrade, upgrade, upgrade, Color.white), -1);
                    if (trajectories.Count == 0)//no times of this car on this track
                    {
                        // NaN keeps one entry per track, so m_Times stays indexed by track number
                        // for the table written below.
                        info.m_Times.Add(new CarInfo.S_Times(float.NaN, float.NaN));
                        continue;
                    }
                    trajectories.Sort(comparer);
                    float best = trajectories[0].GetResultTime();
                    // After the ascending sort, the middle third runs from index Count/3 to
                    // 2*Count/3 inclusive. For example, 10 results give indices 3 to 6 (four
                    // times), 2 results give both, and a single result gives just index 0.
                    int minIndex = trajectories.Count/3;
                    int maxIndex = 2*trajectories.Count/3;
                    float averageOfMiddleThird = 0.0f;
                    for (int  i = minIndex; i <= maxIndex; i++)
                    {
                        averageOfMiddleThird += trajectories[i].GetResultTime();
                    }
                    averageOfMiddleThird /= (maxIndex-minIndex+1);
                    info.m_Times.Add(new CarInfo.S_Times(best, averageOfMiddleThird));
                }
            }
            File.AppendAllText(logFilename, "\nAnalyze for '"+group+"' group, upgrade "+upgrade+"\n");
            string headerString = string.Empty;
            for (int i = 0; i < tracksCount; i++)
            {
                FillStringBySpacesTillForIndex(ref headerString, i);
                headerString += db.GetTrack(i);
            }
            File.AppendAllText(logFilename, headerString + "\n");
            foreach (CarInfo info in participants)
            {
                // Each row starts with the car folder and puts "average(best)" with one decimal at
                // each track's column; a track with no times prints NaN there.
                string columnString = info.m_CarFolder;
                for (int i = 0; i < tracksCount; i++)
                {
                    FillStringBySpacesTillForIndex(ref columnString, i);
                    columnString += info.m_Times[i].m_AverageOfMiddleThird.ToString("0.0") + "("+info.m_Times[i].m_Best.ToString("0.0")+")";
                }
                File.AppendAllText(logFilename, columnString+"\n");
            }
        }
    }
    private class TrajectoriesComparer : IComparer<DbTrajectories.Trajectory>
    {
        public TrajectoriesComparer()
        {
        }
        int IComparer<DbTrajectories.Trajectory>.Compare(DbTrajectories.Trajectory a, DbTrajectories.Trajectory b)
        {
            // Orders by ascending result time, so after Sort the fastest trajectory comes first.
            if (a.GetResultTime() == b.GetResultTime())
            {
                return 0;
            }
            return (a.GetResultTime() < b.GetResultTime()) ? -1 : 1;
        }
    }
}
