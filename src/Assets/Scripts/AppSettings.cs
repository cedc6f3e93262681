/*
 * Compile-time build constants: the build id and developer flag, store and server endpoints, the
 * save file name, the Google Play public key used by billing init, and social page links.
 */
using UnityEngine;

public class AppSettings
{
    /// <summary>
    /// Build identifier for this release, compared with nothing in this code.
    /// </summary>
    public const int c_BuildId = 12;
    public const bool c_DeveloperVersion = false;

	public const string c_GameMarketUrl = "market://details?id=com.example.game";
	public const string c_GameUserName = "Turn Based Racing";
    public const string c_SaveFileName = "/gs.dat";

    public const string c_LeaderBoardServerUrl = "https://leaderboards.example/game";
    /// <summary>
    /// Passed to GoogleIAB.init by AppBillingAndroid.InitInternal.
    /// </summary>
    public const string c_AppPublicGooglePlayKey = @"YOUR_GOOGLE_PLAY_PUBLIC_KEY";

    public const string c_UsageStatsServerUrl_Production  = "https://usagestats.example/game";
    public const string c_UsageStatsServerUrl_Development = "https://usagestats-dev.example/game";
    public const string c_WebGameDataUrl = "http://www.game-site.example/gamedata/";

    public const string c_SocialGooglePlus = "https://plus.google.com/u/0/000000000000000000000";
    public const string c_SocialFaceBook = "https://www.facebook.com/ExampleGame";
    public const string c_SocialTwitter = "https://twitter.com/ExampleGame";
}
