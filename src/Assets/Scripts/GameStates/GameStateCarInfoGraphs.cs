/*
 * Shows two graphs of a car's physics and four lines of stats, with a back button. The constructor
 * samples the car's curves once into point lists and builds both GraphRenderer objects from them.
 * Tick then draws both graphs on every step and queues four text labels for the GUI pass. OnMyGUI
 * draws the back button and runs the supplied callback.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateCarInfoGraphs : GameStates.State
{
    GameStates.ButtonSpecs m_BackButton;
    GraphRenderer m_AccGraph;
    GraphRenderer m_PowerGraph;
    CarStatsInfo m_StatsInfo;

    /// <summary>
    /// This is computed once, when the object is created, using integer division. A later change of
    /// ScreenInfo.height does not resize the button.
    /// </summary>
    int m_ButtonsHeight = ScreenInfo.height / 8;

    public GameStateCarInfoGraphs(CarPhysics carPhysics, GameStates.ButtonSpecs backButton)
    {
        m_BackButton     = backButton;
        CreateGraphs(carPhysics);
        m_StatsInfo = new CarStatsInfo(carPhysics);
    }

    public override void      Tick(float stepTimeSec)
    {
        // Both graphs draw the point lists that CreateGraphs built once in the constructor.
        m_AccGraph.Render(RenderHelper.GetInstance());
        m_PowerGraph.Render(RenderHelper.GetInstance());
        RenderGeneralInfo();
    }

    public override void      OnMyGUI()
    {
        float width = 150;
        // Places a button 150 wide, 20 pixels in from the right and bottom edges, one eighth of
        // the screen height tall.
        Rect  tmpRect = new Rect(ScreenInfo.width - 20 - width, ScreenInfo.height - 20 - m_ButtonsHeight, width, m_ButtonsHeight);
		// A press of the back input counts the same as a click on the button.
		if (GUI.Button(tmpRect, m_BackButton.m_Info) || InputWrapper.GetInstance().IsBackPressed())
		{
			m_BackButton.m_ToExecute.Invoke();
		}
    }

    public override void      Deactivate()
    {
    }

    void CreateGraphs(CarPhysics physics)
    {
        List<Vector2>  pointsAcc        = new List<Vector2>(64);
        List<Vector2>  pointsPower      = new List<Vector2>(64);
        List<Vector2>  pointsAccEngine  = new List<Vector2>(64);
        List<Vector2>  pointsDecEngine  = new List<Vector2>(64);
        List<Vector2>  pointsDecTires   = new List<Vector2>(64);
        float minX  = 0.0f;
        // Speed runs from 0 up to the gearbox top speed in whole steps of 1, so a top speed of
        // 55.5 gives 56 samples at x = 0 through 55. Every curve uses the same x, so their points
        // line up.
        float maxX  = physics.GetEngineGearBoxTopSpeed();
        float stepX = 1.0f;
        for (float x = minX; x <= maxX; x += stepX )
        {
            pointsPower.Add(new Vector2(x, physics.GetEnginePowerAtSpeed(x)));
            pointsAccEngine.Add(new Vector2(x, physics.GetByEngineAcceleration(x)));
            pointsAcc.Add(new Vector2(x, physics.GetPossibleAcceleration(x)));
            // GetAccInfo feeds two curves at once: its m_Acceleration field goes into the green
            // curve and its m_Deceleration field into the blue one.
            CarPhysics.S_AtSpeedAccInfo accInfo;
            physics.GetAccInfo(x, 1.0f, out accInfo);
            pointsDecEngine.Add(new Vector2(x, accInfo.m_Acceleration));
            pointsDecTires.Add(new Vector2(x, accInfo.m_Deceleration));
        }
        GraphRenderer.S_Properties prop = new GraphRenderer.S_Properties();
        prop.m_LeftTopOnScreen      = new Vector2(50, 50);
        prop.m_RightDownOnScreen    = new Vector2(400, 400);
        prop.m_AxesColor            = Color.gray;
        prop.m_XAxeName             = "speed m/s";
        prop.m_YAxeName             = "Acc m/s^2";
        prop.m_XAxeFormat           = "0";
        prop.m_YAxeFormat           = "0.00";
        List<GraphRenderer.S_Graph> graphs = new List<GraphRenderer.S_Graph>(4);
        graphs.Add(new GraphRenderer.S_Graph(pointsAcc, Color.yellow));
        graphs.Add(new GraphRenderer.S_Graph(pointsAccEngine, Color.red));
        graphs.Add(new GraphRenderer.S_Graph(pointsDecEngine, Color.green));
        graphs.Add(new GraphRenderer.S_Graph(pointsDecTires, Color.blue));
        // prop is reused for the power graph below. Only the screen box, the Y axis name and the Y
        // format change, so the gray axes, the X axis name and the X format carry over.
        m_AccGraph = new GraphRenderer(graphs, ref prop);
        prop.m_LeftTopOnScreen      = new Vector2(450, 50);
        prop.m_RightDownOnScreen    = new Vector2(800, 400);
        prop.m_YAxeName             = "kW";
        prop.m_YAxeFormat           = "0.0";
        List<GraphRenderer.S_Graph> graphs2 = new List<GraphRenderer.S_Graph>(1);
        graphs2.Add(new GraphRenderer.S_Graph(pointsPower, Color.red));
        m_PowerGraph = new GraphRenderer(graphs2, ref prop);
    }
    void RenderGeneralInfo()
    {
        // Each tick fetches the texts again and queues four new actions with OnGuiExecution. Each
        // action draws one text 20 pixels below the last, from 100 to 40 pixels above the bottom,
        // so GetInfoText must return at least four entries.
        List<string> infoTexts = m_StatsInfo.GetInfoText();
        System.Action guiAction = () =>
        {
            Rect rect = new Rect(20, ScreenInfo.height - 100, 300, 20);
            GUI.Label(rect, infoTexts[0]);
        };
        OnGuiExecution.GetInstance().AddAction(guiAction);
        guiAction = () =>
        {
            Rect rect = new Rect(20, ScreenInfo.height - 80, 300, 20);
            GUI.Label(rect, infoTexts[1]);
        };
        OnGuiExecution.GetInstance().AddAction(guiAction);
        guiAction = () =>
        {
            Rect rect = new Rect(20, ScreenInfo.height - 60, 300, 20);
            GUI.Label(rect, infoTexts[2]);
        };
        OnGuiExecution.GetInstance().AddAction(guiAction);
        guiAction = () =>
        {
            Rect rect = new Rect(20, ScreenInfo.height - 40, 300, 20);
            GUI.Label(rect, infoTexts[3]);
        };
        OnGuiExecution.GetInstance().AddAction(guiAction);
    }
}
