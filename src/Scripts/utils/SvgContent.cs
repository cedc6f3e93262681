using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using UnityEngine;

public class SvgContent
{
    public class Path
    {
        private class BezierHelpers
        {
            public Vector2 m_SourceDir;
            public Vector2 m_TargetDir;
        }

        private enum E_ParsePhase : int
        {
            Pos,
            Bezier1,
            Bezier2,
            PosAfterBezier,
        }

        private string m_Id;
        private List<Vector2> m_Vertices;
        private List<BezierHelpers> m_Beziers;
        private bool m_IsLoop;

        public Path(string id, string data, float loopDetectionMaxDist)
        {
            m_Id = id;

            E_ParsePhase parsePhase = E_ParsePhase.Pos;
            bool parseHigh = true;
            int dataIndex = 0;
            Vector2 curParsedPos = new Vector2();
            BezierHelpers helper = new BezierHelpers();

            m_Vertices = new List<Vector2>();
            m_Beziers = new List<BezierHelpers>();

            while (dataIndex < data.Length)
            {
                switch (data[dataIndex])
                {
                    case 'L':
                    case 'M':
                        parsePhase = E_ParsePhase.Pos;
                        break;
                    case 'C':
                        parsePhase = E_ParsePhase.Bezier1;
                        break;
                    case 'z':
                        m_Vertices.Add(m_Vertices[0]);
                        m_Beziers.Add(null);
                        break;
                    case ',':
                    case ' ':
                        break;
                    default:
                        if ((((data[dataIndex] >= '0') && (data[dataIndex] <= '9')) || (data[dataIndex] == '-')))
                        {
                            int readTokenStart = dataIndex;
                            MoveIndexToSeparator(data, ref dataIndex);
                            string parsedToken = data.Substring(readTokenStart, dataIndex - readTokenStart);
                            float parsedTokenAsNum = Single.Parse(parsedToken, CultureInfo.InvariantCulture);

                            if (parseHigh)
                                curParsedPos.x = parsedTokenAsNum;
                            else
                                curParsedPos.y = parsedTokenAsNum;

                            parseHigh = !parseHigh;

                            if (parseHigh)
                            {
                                switch (parsePhase)
                                {
                                    case E_ParsePhase.Pos:
                                        m_Vertices.Add(curParsedPos);
                                        m_Beziers.Add(null);
                                        break;
                                    case E_ParsePhase.Bezier1:
                                        helper.m_SourceDir = curParsedPos;
                                        parsePhase = E_ParsePhase.Bezier2;
                                        break;
                                    case E_ParsePhase.Bezier2:
                                        helper.m_TargetDir = curParsedPos;
                                        m_Beziers.Add(helper);
                                        helper = new BezierHelpers();
                                        parsePhase = E_ParsePhase.PosAfterBezier;
                                        break;
                                    case E_ParsePhase.PosAfterBezier:
                                        m_Vertices.Add(curParsedPos);
                                        parsePhase = E_ParsePhase.Bezier1;
                                        break;
                                    default:
                                        // Unreachable code
                                        break;
                                }
                            }
                            MoveIndexToSeparator(data, ref dataIndex);
                        }
                        break;
                }
                dataIndex++;
            }

            int countVertices = m_Vertices.Count;
            if (countVertices > 1 && (m_Vertices[countVertices - 1] - m_Vertices[countVertices - 2]).magnitude < 0.01f)
                m_Vertices.RemoveAt(countVertices - 1);
            
            m_IsLoop = (m_Vertices[0] - m_Vertices[m_Vertices.Count - 1]).magnitude < loopDetectionMaxDist;
        }

        void MoveIndexToSeparator(string data, ref int dataIndex)
        {
            int strLength = data.Length;
            while (dataIndex < strLength)
            {
                switch (data[dataIndex])
                {
                    case ',':
                    case ' ':
                        return;
                }
                dataIndex++;
            }
        }

        public List<Vector2> GenerateVerticesList(int bezierCount, float pointsOptimizationDelta)
        {
            List<Vector2> points = new List<Vector2>();
            if (m_Vertices.Count > 0)
            {
                points.Add(m_Vertices[0]);
                for (int i = 1; i < m_Vertices.Count; i++)
                {
                    BezierHelpers helper = m_Beziers[i];
                    if (helper != null)
                    {
                        List<Vector2> generatedPoints = Bezier.Generate(m_Vertices[i - 1], m_Vertices[i], helper.m_SourceDir, helper.m_TargetDir, bezierCount, pointsOptimizationDelta);
                        for (int j = 1; j < generatedPoints.Count; j++)
                            points.Add(generatedPoints[j]);
                    }
                    else
                        points.Add(m_Vertices[i]);
                }
            }
            return points;
        }

        public void GenerateVerticesList(int bezierCount, float pointsOptimizationDelta, List<Vector2> result, int fromVertex, int toVertex)
        {
            if (m_Vertices.Count > 1)
            {
                int dir = (fromVertex < toVertex) ? 1 : -1;

                result.Add(m_Vertices[fromVertex]);

                int iSource = fromVertex;
                while (iSource != toVertex)
                {
                    int iTarget = iSource + dir;
                    int iSourceForBezier;
                    int iTargetForBezier;
                    if (dir > 0)
                    {
                        iSourceForBezier = iSource;
                        iTargetForBezier = iTarget;
                    }
                    else
                    {
                        iSourceForBezier = iTarget;
                        iTargetForBezier = iSource;
                    }
                    BezierHelpers helper = m_Beziers[iTargetForBezier];
                    if (helper != null)
                    {
                        List<Vector2> generatedPoints = Bezier.Generate(m_Vertices[iSourceForBezier], m_Vertices[iTargetForBezier], helper.m_SourceDir, helper.m_TargetDir, bezierCount, pointsOptimizationDelta);
                        if (dir > 0)
                        {
                            for (int j = 1; j < generatedPoints.Count; j++)
                                result.Add(generatedPoints[j]);
                        }
                        else
                        {
                            for (int j = generatedPoints.Count - 2; j >= 0; j--)
                                result.Add(generatedPoints[j]);
                        }
                    }
                    else
                        result.Add(m_Vertices[iTarget]);

                    iSource = iTarget;
                }
            }
        }

#if ALLOW_RENDER_HELPER
        public int Render(RenderHelper renderHelper, float scale, Color color, int bezierCount, float pointsOptimizationDelta)
        {
            List<Vector2> points = GenerateVerticesList(bezierCount, pointsOptimizationDelta);
            for (int i = 1; i < points.Count; i++)
            {
                Vector2Int from = new Vector2Int((int)(points[i - 1].x * scale), (int)(points[i - 1].y * scale));
                Vector2Int to = new Vector2Int((int)(points[i].x * scale), (int)(points[i].y * scale));
                renderHelper.AddLine2D(from, to, color);
            }
            return (points.Count - 1);
        }
#endif

        public string GetId()
        {
            return m_Id;
        }

        public int GetVerticesCount()
        {
            return m_Vertices.Count;
        }

        public void SetVertex(int index, Vector2 pos)
        {
            m_Vertices[index] = pos;
        }

        public Vector2 GetVertex(int index)
        {
            return m_Vertices[index];
        }

        public bool DbgGetBezierHelpers(int index, ref Vector2 source, ref Vector2 target)
        {
            if (m_Beziers[index] != null)
            {
                source = m_Beziers[index].m_SourceDir;
                target = m_Beziers[index].m_TargetDir;
                return true;
            }
            return false;
        }

        public bool IsLoop()
        {
            return m_IsLoop;
        }
    };

    List<Path> m_Paths;

    public SvgContent(string xmlPath)
    {
        InitFromXML(xmlPath);
    }

    public void Add(SvgContent toAdd)
    {
        foreach (Path path in toAdd.m_Paths)
            m_Paths.Add(path);
    }

    public void InitFromXML(string xmlPath)
    {
        XmlDocument doc = XmlHelper.ReadXML(xmlPath);
        XmlNodeList pathsNodes = doc.GetElementsByTagName("path");
        m_Paths = new List<Path>();
        foreach (XmlNode pathNode in pathsNodes)
        {
            string id;
            XmlHelper.GetValueOfAttribute(pathNode, "id", out id, true);
            String data;
            XmlHelper.GetValueOfAttribute(pathNode, "d", out data, true);
            Path path = new Path(id, data, 0.1f);
            m_Paths.Add(path);
        }
    }

#if ALLOW_RENDER_HELPER
    public int Render(RenderHelper renderHelper, float scale, int bezierCount, float pointsOptimizationDelta)
    {
        int countSegments = 0;
        foreach (Path path in m_Paths)
            countSegments += path.Render(renderHelper, scale, Color.red, bezierCount, pointsOptimizationDelta);
        return countSegments;
    }
#endif

    public int GetPathsCount()
    {
        return m_Paths.Count;
    }

    public Path GetPath(int index)
    {
        return m_Paths[index];
    }
}
