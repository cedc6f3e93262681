/*
 * Checks of online features against a local OnlineServer. Since xUnit builds a new instance per
 * test, every test gets its own server on a free loopback port, announced through the WWW_SERVER
 * environment variable, plus a fresh save directory and fresh singletons. Requests return result
 * objects whose state starts at InProgress. Frames pumps Updater and PlayerLoop until a condition
 * holds, and Login and SetScore wrap that wait. Dispose stops the server, clears the variable and
 * sets the platform back to WindowsPlayer, which OpenShop changes to Android. Tests that need
 * other replies stop m_Server and serve the same port themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;
using S = OnlineSystems;

public class OnlineTests : IDisposable
{
	/// <summary>
	/// Each instance gets its own challenges file, which the server reads and some tests rewrite.
	/// </summary>
	readonly string m_Challenges = Path.Combine(Directory.CreateTempSubdirectory().FullName, "challenges.xml");
	readonly OnlineServer m_Server;
	static S Os { get { return S.GetInstance(); } }

	public OnlineTests()
	{
		PlayerLoop.Reset();
		m_Server = new OnlineServer(null, m_Challenges);
		// Port 0 lets the system pick a free port. The listener runs only long enough to read that
		// port and hand it to the server.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		m_Server.Start(port);
		Environment.SetEnvironmentVariable("WWW_SERVER", "http://127.0.0.1:" + port);
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		CpuProfiler.CreateInstance();
		TextsDB.CreateInstance();
		Updater.CreateInstance();
		S.CreateInstance();
	}

	public void Dispose()
	{
		m_Server.Stop();
		Environment.SetEnvironmentVariable("WWW_SERVER", null);
		Application.platform = RuntimePlatform.WindowsPlayer;
	}

	static void Frames(Func<bool> done)
	{
		// Runs up to 2000 rounds of a 0.1 s update, a frame and a 2 ms sleep, giving the server
		// thread time to answer. The assert fails the test if the condition never holds.
		for (int i = 0; i < 2000 && !done(); i++) { Updater.GetInstance().Update(0.1f); PlayerLoop.RunFrame(); Thread.Sleep(2); }
		Assert.True(done());
	}

	static S.E_StateValidateUser Login(string name, string pwd)
	{
		// The password is sent as its MD5 from UserStatus.GetMD5.
		S.I_ValidateUserResult r = Os.ValidateUser(name, UserStatus.GetMD5(pwd));
		Frames(() => r.GetState() != S.E_StateValidateUser.InProgress);
		return r.GetState();
	}

	static S.E_StateLeaderboardSetScore SetScore(string user, int score)
	{
		S.I_LeaderboardSetScoreResult r = Os.LeaderboardSetScore(user, "ev_lb", score, "car1");
		Frames(() => r.GetState() != S.E_StateLeaderboardSetScore.InProgress);
		return r.GetState();
	}

	[Fact]
	public void NewUserLogsInAndWrongPasswordIsRefused()
	{
		// The first login under a name creates the user, the same password then validates, and a
		// different password fails.
		Assert.Equal(S.E_StateValidateUser.NewUserCreated, Login("Driver", "secret"));
		Assert.Equal(S.E_StateValidateUser.Validated, Login("Driver", "secret"));
		Assert.Equal(S.E_StateValidateUser.Failed, Login("Driver", "wrong"));
	}

	[Fact]
	public void BetterScoreIsKeptAndShownAroundUser()
	{
		// A name that never logged in cannot set a score.
		Assert.Equal(S.E_StateLeaderboardSetScore.FailedToSet, SetScore("Nobody", 100));
		Login("Ann", "a");
		Login("Bob", "b");
		Assert.Equal(S.E_StateLeaderboardSetScore.Set, SetScore("Bob", 500));
		// A score lower than the stored 500 is refused, so 500 stays.
		Assert.Equal(S.E_StateLeaderboardSetScore.NotSetAsLower, SetScore("Bob", 400));
		Assert.Equal(S.E_StateLeaderboardSetScore.Set, SetScore("Ann", 450));
		S.I_LeaderboardGetScoresResult r = Os.LeaderboardGetScores("ev_lb", false, "Ann", 2, 2);
		Frames(() => r.GetState() != S.E_StateLeaderboardGetScores.InProgress);
		// Bob's 500 beats Ann's 450, so the two-entry list starts with Bob and gives Ann rank 2.
		Assert.Equal(2, r.GetScoresCount());
		Assert.Equal("Bob", r.GetScore(0).m_UserName);
		Assert.Equal(500, r.GetScore(0).m_Score);
		Assert.Equal(2, r.GetScore(1).m_Rank);
	}

	[Fact]
	public void VersionCheckLetsOnlinePlayThrough()
	{
		S.I_GetXMLResult r = Os.GetXMLFromUrl("http://www.racing-game.example/gamedata/latest_build_id.xml");
		Frames(() => r.GetState() != S.E_StateGetXML.InProgress);
		Assert.True(GameStateMenu2OnlineVersionCheck.IsVersionForOnlineOk(r));
		// An unknown name gives NoData rather than an error.
		S.I_GetXMLResult missing = Os.GetXML("no_such_file");
		Frames(() => missing.GetState() != S.E_StateGetXML.InProgress);
		Assert.Equal(S.E_StateGetXML.NoData, missing.GetState());
	}

	[Fact]
	public void MalformedRepliesEndInError()
	{
		string reply = null;
		HttpListener bad = new HttpListener();
		bad.Prefixes.Add(Environment.GetEnvironmentVariable("WWW_SERVER") + "/");
		// The real server is stopped so the HttpListener can take over its prefix.
		m_Server.Stop();
		bad.Start();
		// Answers each request with the current reply, encoded as UTF-8. The loop reads reply when
		// each request arrives, so setting it in the foreach switches every later answer.
		System.Threading.Tasks.Task.Run(async () => { while (true) { HttpListenerContext c = await bad.GetContextAsync(); c.Response.Close(System.Text.Encoding.UTF8.GetBytes(reply), false); } });
		foreach (string body in new[] { "<html><body>502 Bad Gatew", "<Error/>" })
		{
			reply = body;
			S.I_GetXMLResult x = Os.GetXML("latest_build_id");
			S.I_LeaderboardSetScoreResult s = Os.LeaderboardSetScore("Ann", "ev_lb", 1, "car1");
			S.I_LeaderboardGetScoresResult g = Os.LeaderboardGetScores("ev_lb", false, 1, 10), a = Os.LeaderboardGetScores("ev_lb", false, "Ann", 2, 2);
			S.I_LeaderboardGetRankResult r = Os.LeaderboardGetRank("ev_lb", false, "Ann");
			S.I_GetChallengesResult ch = Os.GetChallenges();
			Frames(() => x.GetState() != S.E_StateGetXML.InProgress && s.GetState() != S.E_StateLeaderboardSetScore.InProgress && g.GetState() != S.E_StateLeaderboardGetScores.InProgress
				&& a.GetState() != S.E_StateLeaderboardGetScores.InProgress && r.GetState() != S.E_StateLeaderboardGetRank.InProgress && ch.GetState() != S.E_StateGetChallenges.InProgress);
			// The well-formed <Error/> still ends the plain XML fetch as Done. The leaderboard and
			// challenge calls end as InternalError for both bodies.
			Assert.Equal(body == "<Error/>" ? S.E_StateGetXML.Done : S.E_StateGetXML.InternalError, x.GetState());
			Assert.Equal(S.E_StateLeaderboardSetScore.InternalError, s.GetState());
			Assert.Equal(S.E_StateLeaderboardGetScores.InternalError, g.GetState());
			Assert.Equal(S.E_StateLeaderboardGetScores.InternalError, a.GetState());
			Assert.Equal(S.E_StateLeaderboardGetRank.InternalError, r.GetState());
			Assert.Equal(S.E_StateGetChallenges.InternalError, ch.GetState());
		}
		bad.Close();
	}

	[Fact]
	public void DestroyedUserStatusHolderValidatesNoMore()
	{
		OnlineUserStatusHolder.CreateInstance();
		// The name and password are stored in the holder, which is then destroyed.
		OnlineUserStatusHolder.GetInstance().GetUserStatus().SetUserNamePassword(true, "Ghost", UserStatus.GetMD5("old"));
		OnlineUserStatusHolder.DestroyInstance();
		int frames = 0;
		// The counter reaches 100 on the 101st check, so 100 frames run. The login with another
		// password must then create the user, so no login with the stored password reached the
		// server.
		Frames(() => frames++ >= 100);
		Assert.Equal(S.E_StateValidateUser.NewUserCreated, Login("Ghost", "new"));
	}

	// Presses the inner end of a side button's caption low on the screen (a title may share it).
	static void Click(string caption)
	{
		Rect r = PlayerLoop.DrawList.Last(d => d.Text == caption && d.Rect.y < Screen.height / 2).Rect;
		Game.PressAndRelease(new Vector3(r.center.x < Screen.width / 2 ? r.xMax - 2 : r.xMin + 2, r.center.y, 0));
	}

	[Fact]
	public void RaceSelectionShowsTheServersChallengesAfterLogin()
	{
		// Uses the shipped challenges file with one title replaced, so its arrival on screen can
		// be detected.
		string challenges = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "challenges.xml")).Replace("Weekly challenge", "Server challenge X");
		File.WriteAllText(m_Challenges, challenges);
		Game.StartAtMainMenu();
		Click("Online");
		Rect[] fields = PlayerLoop.DrawList.Where(d => d.Kind == "TextField").Select(d => d.Rect).ToArray();
		// Fields are filled in draw order: the first gets the name and the second the password.
		// Each is pressed, typed into and given a frame.
		foreach (var (field, text) in fields.Zip(new[] { "Driver", "secret" }))
		{
			Game.PressAndRelease(field.center);
			Input.TypeText(text);
			Game.Frames(1);
		}
		Click("Login");
		Frames(() => PlayerLoop.DrawList.Any(d => d.Text == "Server challenge X"));
		Assert.IsType<GameStateMenu2RaceSelection>(Game.State);
		// a raced challenge the server's file marks as finished is announced at the next start
		OnlineUserStatusHolder.GetInstance().GetUserStatus().SetParticipatedChallenge("ch_week2");
		// Every state 1 in the served file becomes 2. The rebuilt scene must then reach
		// GameStateChallengeClosed for the challenge marked above.
		File.WriteAllText(m_Challenges, challenges.Replace("state=\"1\"", "state=\"2\""));
		Host.BuildScene();
		Frames(() => Game.State is GameStateChallengeClosed);
	}

	[Fact]
	public void UsageRecordIsUploaded()
	{
		UsageStats.CreateInstance();
		UsageStats.GetInstance().AddRecord(new UsageStats.Record("ev1", "@7Driver", "car1", 40, 2500, UsageStats.Record.E_Result.Finished, 61.5f, 2));
		Frames(() => m_Server.m_UsageRecords.Count == 1);
		UsageStats.DestroyInstance();
		// The server stores the time in hundredths of a second, so 61.5 s becomes 6150.
		Assert.Equal("6150", m_Server.m_UsageRecords[0]["time"]);
	}

	static AppBillingAndroid OpenShop()
	{
		// The platform is set before CreateInstance, and readiness is awaited before any product
		// call.
		Application.platform = RuntimePlatform.Android;
		AppBillingAndroid.CreateInstance();
		AppBillingAndroid billing = AppBillingAndroid.GetInstance();
		billing.SetFrequentConnectionTest(true);
		Frames(() => billing.GetUserState() == AppBillingAndroid.E_UserState.ready);
		return billing;
	}

	[Fact]
	public void ShopListsProductsAndPurchaseEndsUnpaid()
	{
		AppBillingAndroid billing = OpenShop();
		Assert.Equal(6, billing.GetSkuItems().Count);
		Assert.Equal("remove_ads", billing.GetSkuItems()[0].m_Name);
		// No payment arrives for this purchase, so it ends Failed and the product is not owned.
		AppBillingAndroid.PurchaseNotification n = billing.PurchaseProduct("buy_money_1");
		Frames(() => n.GetState() != AppBillingAndroid.PurchaseNotification.E_State.inProgress);
		AppBillingAndroid.DestroyInstance();
		Assert.Equal(AppBillingAndroid.PurchaseNotification.E_State.Failed, n.GetState());
		Assert.False(billing.IsSkuPurchased("buy_money_1"));
	}

	[Fact]
	public void PaidMoneyPackIsConsumedIntoMoney()
	{
		OnlineUserStatusHolder.CreateInstance();
		UserStatus user = OnlineUserStatusHolder.GetInstance().GetUserStatus();
		int money = user.GetMoney();
		AppBillingAndroid billing = OpenShop();
		// A paid purchase of the pack adds 10000 money and leaves the product not owned, because
		// it is consumed.
		GoogleIABManager.TestPurchasePaid("buy_money_2");
		Frames(() => user.GetMoney() != money);
		AppBillingAndroid.DestroyInstance();
		Assert.Equal(money + 10000, user.GetMoney());
		Assert.False(billing.IsSkuPurchased("buy_money_2"));
	}

	[Fact]
	public void BannerReceivedAfterLoadingIsShownAtAGoodTime()
	{
		// The listener object exists before the managers are created.
		new GameObject("AdmobAdListener").AddComponent<AdmobAdListener>();
		AppBillingAndroid.CreateInstance();
		AdsManager.CreateInstance();
		Frames(() => AdmobAd.Instance().m_Loaded);
		// The banner that loaded earlier must be shown at this call.
		AdsManager.GetInstance().GoodTimeToShowAd();
		AdsManager.DestroyInstance();
		AppBillingAndroid.DestroyInstance();
		Assert.True(AdmobAd.Instance().m_Shown);
	}

	[Fact]
	public void AutoplayFindsAnEventWhileTheChallengesZoneIsEmpty()
	{
		Game.StartAtMainMenu();
		GameEventsDB evs = new GameEventsDB();
		evs.InitializeFromFile("Ini/Events/onlinemode");
		GameStateMenu2RaceSelection races = new GameStateMenu2RaceSelection(new GameMode(evs, OnlineUserStatusHolder.GetInstance().GetUserStatus()), null, false);
		GameStates.GetInstance().SwitchTo(races);
		int zone, button, selected;
		// The event must be found in zone 1, button 1, even though the challenges zone holds
		// nothing. The selected index is not checked.
		races.AutoplayGetZoneIdAndButtonForEvent("on_ta2", out zone, out button, out selected);
		Assert.Equal((1, 1), (zone, button));
	}

	[Fact]
	public void UpdateButtonStaysAfterOptions()
	{
		string data = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(data, "gamedata"));
		// The served file names build 13, and 12 as the build required for online.
		File.WriteAllText(Path.Combine(data, "gamedata", "latest_build_id.xml"), "<!--TBR-->\n<LatestBuild id=\"13\" requiredForOnline=\"12\"/>");
		m_Server.Stop();
		OnlineServer server = new OnlineServer(data, m_Challenges);
		// A second server on the same port serves the new data directory.
		server.Start(new Uri(Environment.GetEnvironmentVariable("WWW_SERVER")).Port);
		Game.StartAtMainMenu();
		Frames(() => PlayerLoop.DrawList.Any(d => d.Text == "Download update"));
		foreach (string caption in new[] { "Options", "Back" })
			Game.PressAndRelease(PlayerLoop.DrawList.Last(d => d.Text == caption).Rect.center);
		server.Stop();
		Assert.IsType<GameStateMenu2Main>(Game.State);
		// The update button must still be drawn after visiting Options and coming back.
		Assert.Contains(PlayerLoop.DrawList, d => d.Text == "Download update");
	}
}
