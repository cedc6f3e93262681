// Stand-in for the game's online server: users, leaderboards, challenges, XML files, usage records and /gamedata files, kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

public class OnlineServer
{
	class Entry { public string m_User; public int m_Score; public string m_ExtInfo; }

	readonly string m_DataDir, m_ChallengesFile;
	readonly Dictionary<string, string> m_Users = new Dictionary<string, string>();
	readonly Dictionary<string, List<Entry>> m_Boards = new Dictionary<string, List<Entry>>();
	public readonly List<NameValueCollection> m_UsageRecords = new List<NameValueCollection>();
	HttpListener m_Listener;

	public OnlineServer(string dataDir = null, string challengesFile = null)
	{
		m_DataDir = dataDir ?? Path.Combine(AppContext.BaseDirectory, "data");
		m_ChallengesFile = challengesFile ?? Path.Combine(m_DataDir, "challenges.xml");
	}

	public void Start(int port)
	{
		m_Listener = new HttpListener();
		m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		m_Listener.Start();
		Task.Run(Loop);
	}

	public void Stop()
	{
		m_Listener.Close();
	}

	async Task Loop()
	{
		while (m_Listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = await m_Listener.GetContextAsync(); } catch (Exception) { return; }
			int status = 200;
			string body;
			lock (this)
			{
				try
				{
					if (ctx.Request.HttpMethod == "POST")
					{
						string form = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
						body = Command(HttpUtility.ParseQueryString(form));
					}
					else
					{
						string path = ctx.Request.Url.AbsolutePath;
						string file = Path.Combine(m_DataDir, "gamedata", Path.GetFileName(path));
						body = path.StartsWith("/gamedata/") && File.Exists(file) ? File.ReadAllText(file) : null;
					}
					if (body == null) { status = 404; body = "Not found"; }
				}
				catch (Exception e) { status = 500; body = e.Message; }
			}
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
	}

	static string Escape(string s) { return SecurityElement.Escape(s ?? ""); }

	string Command(NameValueCollection f)
	{
		string user = f["username"];
		switch (f["cmd"])
		{
			case "validateUser":
				{
					string pwd = f["password"];
					if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pwd)) return "<ValidateUser code=\"0\" info=\"missing name or password\"/>";
					string known;
					if (!m_Users.TryGetValue(user, out known)) { m_Users[user] = pwd; return "<ValidateUser code=\"1\" info=\"" + Escape(user) + "\"/>"; }
					return known == pwd ? "<ValidateUser code=\"2\" info=\"" + Escape(user) + "\"/>" : "<ValidateUser code=\"3\" info=\"wrong password\"/>";
				}
			case "setScore":
				return "<SetScore code=\"" + SetScore(user, f["leaderboard"], int.Parse(f["score"]), f["extInfo"]) + "\" info=\"\"/>";
			case "getScores":
				{
					List<Entry> b = Board(f);
					int from = Math.Max(1, int.Parse(f["rankFrom"])), to = Math.Min(b.Count, int.Parse(f["rankTo"]));
					return Scores(b, from, to);
				}
			case "getScoresAround":
				{
					List<Entry> b = Board(f);
					int r = b.FindIndex(e => e.m_User == f["aroundUser"]) + 1;
					if (r == 0) return Scores(b, 1, 0);
					return Scores(b, Math.Max(1, r - int.Parse(f["countBetter"])), Math.Min(b.Count, r + int.Parse(f["countWorst"])));
				}
			case "getRank":
				{
					List<Entry> b = Board(f);
					int r = b.FindIndex(e => e.m_User == user) + 1;
					return r == 0 ? "<GetRank code=\"0\" info=\"not found\"/>" : "<GetRank code=\"1\" info=\"\" rank=\"" + r + "\" score=\"" + b[r - 1].m_Score + "\"/>";
				}
			case "getChallenges":
				return File.ReadAllText(m_ChallengesFile);
			case "getXML":
				{
					string file = Path.Combine(m_DataDir, "gamedata", Path.GetFileName(f["id"] ?? "") + ".xml");
					return File.Exists(file) ? File.ReadAllText(file) : "<FileNotFound id=\"" + Escape(f["id"]) + "\"/>";
				}
			case "addResult":
				m_UsageRecords.Add(f);
				return "<AddResult code=\"1\"/>";
		}
		return null;
	}

	// Codes as OnlineLeaderboards reads them: 0 failed, 1 lower, 2 set, 3 not open yet, 4 closed.
	int SetScore(string user, string lb, int score, string extInfo)
	{
		if (user == null || !m_Users.ContainsKey(user)) return 0;
		switch (ChallengeState(lb))
		{
			case "0": return 3;
			case "2": return 4;
		}
		List<Entry> b;
		if (!m_Boards.TryGetValue(lb, out b)) m_Boards[lb] = b = new List<Entry>();
		Entry e = b.Find(x => x.m_User == user);
		if (e != null && e.m_Score >= score) return 1;
		if (e == null) b.Add(e = new Entry { m_User = user });
		e.m_Score = score;
		e.m_ExtInfo = extInfo;
		b.Sort((x, y) => y.m_Score.CompareTo(x.m_Score));
		return 2;
	}

	// The state (0/1/2) the operator set on the challenge's LimitDate, or null for leaderboards that are no challenge.
	string ChallengeState(string lb)
	{
		if (!File.Exists(m_ChallengesFile)) return null;
		XmlDocument doc = new XmlDocument();
		doc.Load(m_ChallengesFile);
		foreach (XmlElement name in doc.GetElementsByTagName("Name"))
			if (name.GetAttribute("id") == lb)
				foreach (XmlNode n in name.ParentNode.ChildNodes)
					if (n.Name == "LimitDate") return ((XmlElement)n).GetAttribute("state");
		return null;
	}

	// glb=1 is the global board (topOnline): per event board a user earns a point for every driver at or below him.
	List<Entry> Board(NameValueCollection f)
	{
		List<Entry> b;
		if (f["glb"] != "1") return m_Boards.TryGetValue(f["leaderboard"] ?? "", out b) ? b : new List<Entry>();
		return m_Boards.Values.SelectMany(l => l.Select((e, i) => new { e.m_User, p = l.Count - i }))
			.GroupBy(x => x.m_User).Select(g => new Entry { m_User = g.Key, m_Score = g.Sum(x => x.p) })
			.OrderByDescending(e => e.m_Score).ToList();
	}

	static string Scores(List<Entry> b, int from, int to)
	{
		if (b.Count == 0) return "<GetScores code=\"0\" info=\"no data\"/>";
		StringBuilder s = new StringBuilder("<GetScores code=\"1\" info=\"\" firstRank=\"" + from + "\" leaderboardSize=\"" + b.Count + "\">");
		for (int r = from; r <= to; r++)
			s.Append("<Score user=\"" + Escape(b[r - 1].m_User) + "\" val=\"" + b[r - 1].m_Score + "\"" + (b[r - 1].m_ExtInfo != null ? " extInfo=\"" + Escape(b[r - 1].m_ExtInfo) + "\"" : "") + "/>");
		return s.Append("</GetScores>").ToString();
	}
}
