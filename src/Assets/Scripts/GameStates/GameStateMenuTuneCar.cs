/*
 * Lets the player adjust gear ratios and downforce of the selected car and compares the result
 * with the untuned car. The constructor builds physics and stats for the selected car and a
 * tunable copy of its configuration. Any slider or button change rebuilds the tuned physics, its
 * stats and the power-over-speed graph, which Tick renders every frame. OK writes the tuned
 * settings into the user's selected car and saves. Cancel or the back input leaves the selected
 * car untouched, and both paths call the back action.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameStateMenuTuneCar : GameStates.State
{
    public GameStateMenuTuneCar(UserStatus userStatus, System.Action backAction)
    {
        m_UserStatus = userStatus;
        m_BackAction = backAction;
        // OnInit must run first, because OnTuneChange reads the tunable copy and the selected
        // car's physics that it creates.
        OnInit();
        OnTuneChange();
    }
    public override void Tick(float stepTimeSec)
    {
        m_PowerGraph.Render(RenderHelper.GetInstance());
    }
    public override void OnMyGUI()
    {
        float heightInPixels = 20;
        Rect rect = new Rect(ScreenInfo.width - 200, 20, 400, heightInPixels);
        GUI.Label(rect, registry.gui.money + ": " + m_UserStatus.GetMoney());

        rect = new Rect(20, 20, 400, heightInPixels);
        GUI.Label(rect, registry.gui.tuneCar);
        rect.y += 40;
        // The left column shows the selected car and the column 350 pixels to the right shows the
        // tuned copy; both start 40 pixels below the title.
        OnGuiCarInfo(new Rect(rect), heightInPixels, m_UserStatus.GetSelectedCar(), m_CarStatsInfo);
        rect.x += 350;
        OnGuiCarInfo(rect, heightInPixels, m_TunedCar, m_TunedCarStatsInfo);
        OnGuiBackButton();

        OnGuiGearBoxSliders();
        OnDownForceSlider();
    }
    public override void Deactivate()
    {
    }
    // ---- implementation details ----------------------------------------
    private void OnTuneChange()
    {
        m_TunedCarPhs = CarPhysicsCreator.CreateCarPhysics(m_TunedCar);
        m_TunedCarStatsInfo = new CarStatsInfo(m_TunedCarPhs);
        CreateGraphs(m_SelectedCarPhs, m_TunedCarPhs);
    }
    private void OnInit()
    {
        m_SelectedCarPhs = CarPhysicsCreator.CreateCarPhysics(m_UserStatus.GetSelectedCar());
        m_CarStatsInfo = new CarStatsInfo(m_SelectedCarPhs);
        m_TunedCar = new CarPhysicsCreator.IniConfig(m_UserStatus.GetSelectedCar());
        m_TunedCar.ActivateTuning(); // add tuning params
    }
    private void OnGuiCarInfo(Rect rect, float height, CarPhysicsCreator.IniConfig carIni, CarStatsInfo carStats)
    {
        GUI.Label(rect, m_SelectedCarPhs.GetBodyName() + " BodyUpg: " + carIni.m_BodyUpgrade + " EngineUpg: " + carIni.m_EngineUpgrade + " TiresUpg: " + carIni.m_TiresUpgrade);
        rect.y += height;
        List<string> infoText = carStats.GetInfoText();
        foreach (string info in infoText)
        {
            GUI.Label(rect, info);
            rect.y += height;
        }
    }
    private void OnGuiBackButton()
    {
        float height = ScreenInfo.height * 0.08f;
        float width = ScreenInfo.width / 7;
        Rect buttonRect = new Rect(ScreenInfo.width - 20 - width, ScreenInfo.height - 20 - height, width, height);
        if (GUI.Button(buttonRect, registry.gui.ok))
        {
            // Only the tuning part of the copy is written back before saving; the rest of the
            // selected car's configuration stays as it was.
            m_UserStatus.GetSelectedCar().m_Tuning = m_TunedCar.m_Tuning;
            m_UserStatus.DoSave();
            m_BackAction();
        }
        buttonRect.x -= width + 20;
        if (GUI.Button(buttonRect, registry.gui.cancel) || InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
        }
    }
    /// <summary>
    /// Draws a slider over ratioMin..ratioMax, then clamps the picked value to minLimit..maxLimit,
    /// which may be narrower than the track. wasModified is only ever set, never cleared, so one
    /// flag collects changes from several sliders. The label to the right shows the value passed
    /// in, e.g. "Gear2: 2.50".
    /// </summary>
    private float DrawSlider(Rect screenPos, float inputValue, float ratioMin, float ratioMax, ref bool wasModified, float minLimit, float maxLimit, string infoTxt)
    {
        float outputValue = GUI.HorizontalSlider(screenPos, inputValue, ratioMin, ratioMax);
        outputValue = MathUtils.Clamp(outputValue, minLimit, maxLimit);
        if (outputValue != inputValue)
        {
            wasModified = true;
        }
        screenPos.x += screenPos.width; // move on right
        GUI.Label(screenPos, infoTxt + ": " + inputValue.ToString("0.00"));
        return outputValue;
    }
    private void OnGuiGearBoxSliders()
    {
        float minSliderRange = 0.1f;
        float maxSliderRange = 5f;
        GearBox tunedGearBox = m_TunedCar.m_Tuning.m_GearBox;

        float height = ScreenInfo.height / 20;
        Rect screenPos = new Rect(20, ScreenInfo.height / 2, ScreenInfo.width / 4, height);
        bool slidersModified = false;
        tunedGearBox.SetFinalRatio(DrawSlider(screenPos, tunedGearBox.GetFinalRatio(), minSliderRange, maxSliderRange, ref slidersModified,
                                              minSliderRange, maxSliderRange, "Final ratio"));
        screenPos.y += height;

        const float c_Eps = 0.01f;
        // Gear ratios must fall as the gear index rises: each gear stays at least 0.01 above the
        // next gear and 0.01 below the previous one. For example, with gear 1 at 3.0 and gear 3 at
        // 1.5, gear 2 stays within 1.51..2.99. The first gear is capped only by 5 and the last
        // gear floored only by 0.1.
        for (int gi = 1; gi <= tunedGearBox.GetLastGearIndex(); ++gi)
        {
            float minVal = (gi == tunedGearBox.GetLastGearIndex()) ? minSliderRange : tunedGearBox.GetGearRatio(gi + 1) + c_Eps;
            float maxVal = (gi == 1) ? maxSliderRange : tunedGearBox.GetGearRatio(gi - 1) - c_Eps;
            tunedGearBox.SetGearRatio(gi, DrawSlider(screenPos, tunedGearBox.GetGearRatio(gi),
                                                     minSliderRange, maxSliderRange, ref slidersModified, minVal, maxVal,
                                                     "Gear" + gi));
            screenPos.y += height;
        }
        if (GUI.Button(screenPos, registry.gui.revert))
        {
            // Revert copies the gearbox back from the selected car's physics and restores the
            // saved downforce, or 0.5 when the car has no saved tuning.
            m_SelectedCarPhs.ApplyGearboxSettingsTo(ref m_TunedCar.m_Tuning.m_GearBox);
            m_TunedCar.m_Tuning.m_DownforceCoef = (m_UserStatus.GetSelectedCar().m_Tuning == null) ? 0.5f : m_UserStatus.GetSelectedCar().m_Tuning.m_DownforceCoef;
            slidersModified = true;
        }
        screenPos.y += height;
        if (GUI.Button(screenPos, registry.gui.setDefaults))
        {
            // Defaults are looked up by the car's folder, and downforce goes to 0.5.
            CarPhysicsCreator.FillDefaultGearboxTuning(ref m_TunedCar.m_Tuning.m_GearBox, m_UserStatus.GetSelectedCar().m_CarFolder);
            m_TunedCar.m_Tuning.m_DownforceCoef = 0.5f;
            slidersModified = true;
        }
        // Rebuilding once after all sliders and buttons keeps the tuned physics in step with every
        // change made this frame.
        if (slidersModified)
        {
            OnTuneChange();
        }
    }
    private void OnDownForceSlider()
    {
        float height = ScreenInfo.height / 20;
        // Sits two rows above the gear sliders, on the same left strip.
        Rect screenPos = new Rect(20, ScreenInfo.height / 2 - 2 * height, ScreenInfo.width / 4, height);
        bool slidersModified = false;
        m_TunedCar.m_Tuning.m_DownforceCoef = DrawSlider(screenPos, m_TunedCar.m_Tuning.m_DownforceCoef,
                                                         0f, 1f, ref slidersModified, 0f, 1f, registry.gui.dowmforce);
        if (slidersModified)
        {
            OnTuneChange();
        }
    }
    /// <summary>
    /// Samples engine power at every 1 m/s from 0 up to the higher top speed of the two cars, so
    /// both curves share one x range; e.g. a top speed of 60.4 gives 61 points, 0 to 60. The blue
    /// curve is the selected car and the red one is the tuned car.
    /// </summary>
    private void CreateGraphs(CarPhysics physics1, CarPhysics physics2)
    {
        List<Vector2> graph1 = new List<Vector2>(64);
        List<Vector2> graph2 = new List<Vector2>(64);
        float min = 0f;
        float max = MathUtils.MaxValue(physics1.GetEngineGearBoxTopSpeed(), physics2.GetEngineGearBoxTopSpeed());
        float step = 1f;
        for (float v = min; v <= max; v += step)
        {
            graph1.Add(new Vector2(v, physics1.GetEnginePowerAtSpeed(v)));
            graph2.Add(new Vector2(v, physics2.GetEnginePowerAtSpeed(v)));
        }
        GraphRenderer.S_Properties props = new GraphRenderer.S_Properties();
        props.m_LeftTopOnScreen = new Vector2(ScreenInfo.width * 0.5f, ScreenInfo.height * 0.4f);
        props.m_RightDownOnScreen = new Vector2(ScreenInfo.width * 0.9f, ScreenInfo.height * 0.85f);
        props.m_AxesColor = Color.gray;
        props.m_XAxeName = "speed m/s";
        props.m_XAxeFormat = "0";
        props.m_YAxeName = "kW";
        props.m_YAxeFormat = "0.0";
        List<GraphRenderer.S_Graph> graphs = new List<GraphRenderer.S_Graph>(1);
        graphs.Add(new GraphRenderer.S_Graph(graph1, Color.blue));
        graphs.Add(new GraphRenderer.S_Graph(graph2, Color.red));
        m_PowerGraph = new GraphRenderer(graphs, ref props);
    }

    private UserStatus m_UserStatus;
    private System.Action m_BackAction;
    private CarPhysics m_SelectedCarPhs;
    private CarStatsInfo m_CarStatsInfo;
    private CarPhysicsCreator.IniConfig m_TunedCar;
    private CarPhysics m_TunedCarPhs;
    private CarStatsInfo m_TunedCarStatsInfo;
    private GraphRenderer m_PowerGraph;
}
