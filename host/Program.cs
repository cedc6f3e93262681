// Does Unity's part: builds the scene, runs frames at a fixed step and reads a script of input commands.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class Host
{
	// The scene main.cs and the screens expect.
	public static GameObject BuildScene()
	{
		PlayerLoop.Reset();
		// Numbers that the game parses and prints no longer change with the machine's locale.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		new GameObject("_RuntimeRoot");
		GameObject cam = new GameObject("Main Camera");
		// Camera.main picks this camera by its tag.
		cam.tag = "MainCamera";
		cam.AddComponent<Camera>();
		cam.AddComponent<RtsCamera>();
		// the car's control area: orthographic cameras (the game sets only their orthographicSize)
		Camera control = new GameObject("ExternalControlCamera").AddComponent<Camera>(), controlBackground = new GameObject("ExternalControlCameraBackground").AddComponent<Camera>();
		control.depth = 1;
		// The control camera gets the higher depth, so it ranks above its background when cameras
		// are ordered by depth.
		controlBackground.depth = 0.5f;
		control.orthographic = controlBackground.orthographic = true;
		GameObject game = new GameObject("main");
		// AddComponent on this active object sends Awake and OnEnable at once, so main is awake
		// before GuiScript is attached.
		game.AddComponent<main>();
		game.AddComponent<GuiScript>();
		new GameObject("AdmobAdListener").AddComponent<AdmobAdListener>();
		return game;
	}

	public static void Main(string[] args)
	{
		// Defaults to the same folder as Application.persistentDataPath. The options --data DIR
		// and --size WxH (e.g. --size 800x600) each take the next argument; any other argument
		// names the script file, and the last one wins.
		string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".turnbasedracing"), file = null;
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--data") data = args[++i];
			else if (args[i] == "--size") { string[] s = args[++i].Split('x'); Screen.width = int.Parse(s[0]); Screen.height = int.Parse(s[1]); }
			else file = args[i];
		}
		// Set before BuildScene so that Awake code run while the scene is built sees the chosen
		// folder.
		Application.persistentDataPath = data;
		Resources.Root = Path.Combine(AppContext.BaseDirectory, "Resources");
		BuildScene();
		Run(file == null ? Console.In : new StreamReader(file), Console.Out);
	}

	static bool Frame() { return PlayerLoop.RunFrame(); }

	public static void Run(TextReader script, TextWriter output)
	{
		string line;
		while ((line = script.ReadLine()) != null)
		{
			// Splits off the command word: "type hello world" gives "type" and "hello world". An
			// empty or unknown command matches no case and runs no frame.
			string[] w = line.Trim().Split(' ', 2);
			string arg = w.Length > 1 ? w[1] : "";
			bool alive = true;
			switch (w[0])
			{
				case "frames": for (int n = int.Parse(arg); n > 0 && alive; n--) alive = Frame(); break;
				case "click":
				case "press":
					string[] xy = arg.Split(' ');
					// Coordinates are screen pixels with the origin at the bottom left; the GUI
					// stub flips y against Screen.height.
					Input.SetMousePosition(new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0));
					Input.SetMouseButton(0, true);
					// A click takes two frames: one with the button held, then the release frame,
					// where GUI.Button sees GetMouseButtonUp. A press stops after the first frame.
					alive = Frame();
					if (w[0] == "press") break;
					goto case "release";
				// The release frame is skipped when the press frame has already ended the game.
				case "release": Input.SetMouseButton(0, false); alive = alive && Frame(); break;
				// The button, key and type commands each queue input and then run one frame so the
				// game sees it.
				case "button": Input.SetButtonDown(arg); alive = Frame(); break;
				case "key": Input.PressKey(arg); alive = Frame(); break;
				case "type": Input.TypeText(arg); alive = Frame(); break;
				// Prints without advancing a frame.
				case "screen": PrintScreen(output); break;
				case "quit": alive = false; break;
			}
			if (!alive || PlayerLoop.QuitRequested) break;
		}
		// Quits through Application.Quit only if the game has not already asked to quit, so
		// OnDisable is sent once.
		if (!PlayerLoop.QuitRequested) Application.Quit();
	}

	public static void PrintScreen(TextWriter output)
	{
		GameStates.State state = GameStates.GetInstance() == null ? null : GameStates.GetInstance().GetCurrentState();
		output.WriteLine(state == null ? "(no state)" : state.GetType().Name);
		foreach (DrawItem d in PlayerLoop.DrawList)
		{
			// GUI-kind entries with neither text nor texture are left out of the listing.
			if (d.Kind.StartsWith("GUI") && string.IsNullOrEmpty(d.Text) && d.Texture == null) continue;
			// Each item prints as, e.g., '  Button "Play" at 100,200 300x50'. The text is quoted
			// with newlines escaped to keep it on one line, otherwise the bare texture name is
			// shown, and the rect is rounded to whole pixels.
			output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1} at {2:0},{3:0} {4:0}x{5:0}", d.Kind,
				d.Text == null ? d.Texture : "\"" + d.Text.Replace("\n", "\\n") + "\"", d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height));
		}
		if (AdmobAd.Instance().m_Shown) output.WriteLine("  AdBanner " + AdmobAd.Instance().m_Type + " at " + AdmobAd.Instance().m_Layout);
		foreach (string url in Application.OpenedURLs) output.WriteLine("  OpenURL " + url);
		// Cleared so each opened URL is printed only once.
		Application.OpenedURLs.Clear();
	}
}
