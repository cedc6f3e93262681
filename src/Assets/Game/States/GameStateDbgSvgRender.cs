using UnityEngine;

public class GameStateDbgSvgRender : GameStates.State {
    private SvgContent m_Svg;
    private int m_LinesRendered;
    private float m_Scale = 0.6f;
    private float m_RenderOptimValue = 0.1f;

    public GameStateDbgSvgRender() {
        m_Svg = new SvgContent("VectorTracks/oval_small");
    }

    public override void Tick(float stepTimeSec) {
#if ALLOW_RENDER_HELPER
        m_LinesRendered = m_Svg.Render(RenderHelper.GetInstance(), m_Scale, 10, m_RenderOptimValue);
#endif
    }

    public override void OnMyGUI() {
        float height = 20.0f;
        float width = 300.0f;
        Rect rect = new Rect(20.0f, 20.0f, width, height);

        GUI.Label(rect, "Svg Render");

        rect.y += height * 2.0f;
        m_RenderOptimValue = GUI.HorizontalSlider(rect, m_RenderOptimValue, 0.0f, 20.0f);
        rect.y += height;
        GUI.Label(rect, "Bezier optimDelta: " + m_RenderOptimValue.ToString("0.00") + " lines: " + m_LinesRendered);

        rect.y += height * 2.0f;
        m_Scale = GUI.HorizontalSlider(rect, m_Scale, 0.1f, 10.0f);
        rect.y += height;
        GUI.Label(rect, "Scale: " + m_Scale);
    }

    public override void Deactivate() {
    }
}
