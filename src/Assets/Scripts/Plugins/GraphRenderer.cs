/*
 * Plots one or more lists of 2D points as connected line strips inside a screen rectangle, with
 * axes crossing at the data origin. The constructor scans every point once to find the data
 * bounds, then fixes the screen position of the origin and a per-axis pixels-per-unit scale.
 * Render reuses those values to map each point through GetOnScreenCoord, sends line segments to
 * the RenderHelper, and queues axis labels as GUI actions.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class GraphRenderer
{
    public struct S_Graph
    {
        public readonly List<Vector2> m_Values;
        public readonly Color m_GraphColor;

        public S_Graph(List<Vector2> values, Color color)
        {
            m_Values = values;
            m_GraphColor = color;
        }
    }

    public struct S_Properties
    {
        public Vector2 m_LeftTopOnScreen;
        public Vector2 m_RightDownOnScreen;
        public Color m_AxesColor;

        public string m_XAxeName, m_YAxeName;
        public string m_XAxeFormat, m_YAxeFormat;
    }

    readonly List<S_Graph> m_Graphs;
    /// <summary>
    /// Holds a copy of the caller's struct, so later changes to the caller's variable do not reach
    /// this renderer.
    /// </summary>
    readonly S_Properties m_Properties;

    /// <summary>
    /// Screen pixel where data value (0,0) lands. Axes are drawn through this point.
    /// </summary>
    readonly Vector2 m_ZeroOnScreen;
    readonly Vector2 m_ScaleOnScreen;
    readonly Vector2 m_InfoMaxValues;

    public GraphRenderer(List<S_Graph> graphs, ref S_Properties properties)
    {
        m_Graphs = graphs;
        m_Properties = properties;

        Vector2 minValues = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 maxValues = new Vector2(float.MinValue, float.MinValue);
        for (int graphInd = 0; graphInd < m_Graphs.Count; graphInd++)
        {
            List<Vector2> vals = m_Graphs[graphInd].m_Values;
            for (int valInd = 0; valInd < vals.Count; valInd++)
            {
                if (vals[valInd].x < minValues.x)
                    minValues.x = vals[valInd].x;
                if (vals[valInd].x > maxValues.x)
                    maxValues.x = vals[valInd].x;
                if (vals[valInd].y < minValues.y)
                    minValues.y = vals[valInd].y;
                if (vals[valInd].y > maxValues.y)
                    maxValues.y = vals[valInd].y;
            }
        }
        // Per-axis maximum passed through MathUtils.ClampToMin with 0. It is only used as the
        // number printed beside each axis name.
        m_InfoMaxValues = new Vector2(MathUtils.ClampToMin(maxValues.x, 0), MathUtils.ClampToMin(maxValues.y, 0));

        Vector2 rangeValues = maxValues - minValues;
        // Fraction of the data range at which zero lies. For x from -2 to 8 the range is 10, so
        // zeroX = 0.2. When all values share one sign the result falls outside 0..1 and is
        // clamped, which pins the origin to an edge.
        float zeroX = 0 - minValues.x / rangeValues.x;
        float zeroY = 0 - minValues.y / rangeValues.y;
        zeroX = MathUtils.Clamp(zeroX, 0.0f, 1.0f);
        zeroY = MathUtils.Clamp(zeroY, 0.0f, 1.0f);

        Vector2 rangeOnScreen = m_Properties.m_RightDownOnScreen - m_Properties.m_LeftTopOnScreen;
        // Y is measured up from the bottom edge because screen y grows downward. With left 100 and
        // right 600, zeroX 0.2 gives x = 200.
        m_ZeroOnScreen = new Vector2(m_Properties.m_LeftTopOnScreen.x + zeroX * rangeOnScreen.x,
            m_Properties.m_RightDownOnScreen.y - zeroY * rangeOnScreen.y);

        m_ScaleOnScreen = new Vector2(0, 0);
        // Data that is all positive maps 0..max onto the full width from the clamped origin. For x
        // from 2 to 10 over 500 pixels, the scale is 50.
        if (minValues.x > 0)
        {
            m_ScaleOnScreen.x = rangeOnScreen.x / Mathf.Abs(maxValues.x);
        }
        else if (maxValues.x < 0)
        {
            m_ScaleOnScreen.x = rangeOnScreen.x / Mathf.Abs(minValues.x);
        }
        else
        {
            // Data with mixed signs maps the whole min..max range onto the width. For x from -2 to
            // 8 over 500 pixels, the scale is 50.
            m_ScaleOnScreen.x = rangeOnScreen.x / rangeValues.x;
        }
        if (minValues.y > 0)
        {
            m_ScaleOnScreen.y = rangeOnScreen.y / Mathf.Abs(maxValues.y);
        }
        else if (maxValues.y < 0)
        {
            m_ScaleOnScreen.y = rangeOnScreen.y / Mathf.Abs(minValues.y);
        }
        else
        {
            m_ScaleOnScreen.y = rangeOnScreen.y / rangeValues.y;
        }
    }

    public void Render(RenderHelper renderHelper)
    {
        for (int graphInd = 0; graphInd < m_Graphs.Count; graphInd++)
        {
            List<Vector2> vals = m_Graphs[graphInd].m_Values;
            // Each point is joined to its predecessor, so a list of n points yields n-1 segments.
            Vector2Int prevVal = GetOnScreenCoord(vals[0]);
            for (int valInd = 1; valInd < vals.Count; valInd++)
            {
                Vector2Int curVal = GetOnScreenCoord(vals[valInd]);

                renderHelper.AddLine2D(prevVal, curVal, m_Graphs[graphInd].m_GraphColor);

                prevVal = curVal;
            }
        }

        // Gui [draw axes]
        renderHelper.AddLine2D(new Vector2Int((int)m_Properties.m_LeftTopOnScreen.x, (int)m_ZeroOnScreen.y),
            new Vector2Int((int)m_Properties.m_RightDownOnScreen.x, (int)m_ZeroOnScreen.y), m_Properties.m_AxesColor);
        renderHelper.AddLine2D(new Vector2Int((int)m_ZeroOnScreen.x, (int)m_Properties.m_LeftTopOnScreen.y),
            new Vector2Int((int)m_ZeroOnScreen.x, (int)m_Properties.m_RightDownOnScreen.y), m_Properties.m_AxesColor);

        // Gui [draw axes names]
        if (m_Properties.m_XAxeName != null)
        {
            // GUI.Label works only during Unity's GUI pass, so the label is wrapped in an action
            // and handed to OnGuiExecution.
            Action drawGui = () => GUI.Label(new Rect(m_Properties.m_RightDownOnScreen.x, m_ZeroOnScreen.y, 100, 20),
                m_Properties.m_XAxeName + " " + m_InfoMaxValues.x.ToString(m_Properties.m_XAxeFormat));
            OnGuiExecution.GetInstance().AddAction(drawGui);
        }
        if (m_Properties.m_YAxeName != null)
        {
            Action drawGui = () => GUI.Label(new Rect(m_ZeroOnScreen.x, m_Properties.m_LeftTopOnScreen.y, 100, 20),
                m_Properties.m_YAxeName + " " + m_InfoMaxValues.y.ToString(m_Properties.m_YAxeFormat));
            OnGuiExecution.GetInstance().AddAction(drawGui);
        }
    }

    Vector2Int GetOnScreenCoord(Vector2 graphItem)
    {
        // The y term is subtracted so that larger values appear higher on screen. Casting to int
        // truncates toward zero.
        return new Vector2Int((int)(m_ZeroOnScreen.x + graphItem.x * m_ScaleOnScreen.x),
            (int)(m_ZeroOnScreen.y - graphItem.y * m_ScaleOnScreen.y));
    }
}
