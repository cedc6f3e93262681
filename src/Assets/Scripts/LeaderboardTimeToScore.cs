using UnityEngine;

public class LeaderboardTimeToScore
{
    // Function map time (in seconds) to int value and back, as a score for leaderboard.
    // The function must preserve order.
    // It is also approximately inverse to time.

    // applying !!! WARNING !!! double-to-float conversion !!!
    const float c_MaxTimeValue = 600; //10 minutes from first piece in cup_0
    const float c_PerSecondResolution = 100000;
    const float c_BestScoreValue = 60000000; //60M supposedly fits to any android

    public static int TimeToScore(float time)
    {
        time = MathUtils.Clamp(time, 0, c_MaxTimeValue);
        // Example: 12.5 s gives 60,000,000 − 1,250,000 = 58,750,000. A lower time gives a higher
        // score, and 600 s or more gives 0.
        double score = c_BestScoreValue - time*c_PerSecondResolution;
        score = MathUtils.Clamp(score, 0, c_BestScoreValue);
        return (int)score;
    }

    public static float ScoreToTime(int score)
    {
        double sc = score;
        // Inverse of TimeToScore: 58,750,000 gives 12.5 s. A score of 0 gives 600 s, whatever time
        // produced it.
        double aprox = (c_BestScoreValue - sc)/c_PerSecondResolution;
        return (float)aprox;
    }

    // utility function 
    public static void GetScoreMinMax(out int minScore, out int maxScore)
    {
        minScore = 0;
        maxScore = (int)c_BestScoreValue;
    }
}
