/*
 * Builds a track's geometry from one or two SVG files and answers race queries against it. The
 * constructor loads the base SVG plus an optional extension, and AnalyzeSvg sorts each path by its
 * id into border lines, AI-only obstacles, checkpoints, goal, start points, a helper trajectory
 * and marker objects. LinesList stores each group as segments and tests movement segments against
 * them; only the border list gets a spatial grid. The helper trajectory carries a cumulative
 * distance per point, so callers can measure progress along the track and step positions forward
 * by metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Class that holds info about tracks. It holds vector data.
// Tracks info is taken from top view .svg image.
// This class is also used for collide detection of car with track.

public class TrackHolderVec
{
    /// <summary>
    /// One sampled point of the helper path with the path length from the first point up to it; the
    /// list of these forms the polyline that progress is measured on.
    /// </summary>
    private struct S_TrajectoryHelper
    {
        public readonly Vector2 m_Pos;
        public readonly float m_DistanceFromStart;

        public S_TrajectoryHelper(Vector2 pos, float distanceFromStart)
        {
            m_Pos              = pos;
            m_DistanceFromStart= distanceFromStart;
        }
    }

    /// <summary>
    /// Several polylines kept as one flat list of segments, each holding its start and the vector
    /// to its end. Finalize is optional: without it collision tests scan every segment, with it
    /// they test only the segments the grid returns.
    /// </summary>
    public class LinesList
    {
        public LinesList()
        {
            m_Lines        = new List<LineSegment2>();
        }
        /// <summary>
        /// Turns n vertices into n-1 segments joining consecutive points, with no closing segment
        /// back to the first point; at least one vertex is required. Segments are appended, so
        /// several paths can share one list.
        /// </summary>
        public void AddVertices(List<Vector2> vertices)
        {
            Vector3 prev = new Vector3(vertices[0].x, vertices[0].y, 0.0f);
            for (int i = 1; i < vertices.Count; i++)
            {
                Vector3 pos = new Vector3(vertices[i].x, vertices[i].y, 0.0f);

                m_Lines.Add(new LineSegment2(prev, pos - prev));
                prev = pos;
            }
        }
        public List<LineSegment2> GetLines()
        {
            return m_Lines;
        }

        /// <summary>
        /// Must run after every AddVertices call, because the grid is built from the segments
        /// present at that moment; GetBounds reads the grid and needs it to exist.
        /// </summary>
        public void Finalize(int spatialGridCellsCount)
        {
            m_SpatialGrid = new SpatialGrid(spatialGridCellsCount, m_Lines);
        }

        public void GetBounds(out Vector2 min, out Vector2 max)
        {
            m_SpatialGrid.GetBounds(out min, out max);
        }

        /// <summary>
        /// worldDistance is only ever lowered, to the distance from 'from' to the nearest crossing
        /// found. The result is true when any crossing exists, even one farther than the incoming
        /// worldDistance. Passing the segment length in, as Raycast does, turns worldDistance into
        /// the nearest-hit distance.
        /// </summary>
        public bool CollideLine(Vector2 from, Vector2 to, ref float worldDistance)
        {
            bool retVal = false;
            if (m_SpatialGrid != null)
            {
                int linesCount;
                int[] linesIndexes = m_SpatialGrid.GetLinesIndexes(new LineSegment2(from, to - from), out linesCount);
                // Only a repeat of the index tested just before is skipped; a copy further along
                // the list is tested again, which cannot change the minimum or the result.
                int previousLine   = -1;
                
                for (int i = 0; i < linesCount; i ++)
                {
                    int lineIndex = linesIndexes[i];
                    
                    if (lineIndex != previousLine) // Need to do this because some edges may be part in two or more cells.
                    {
                        previousLine = lineIndex;
                        Vector2 collisionPoint;
                        MathUtils.E_LineLineIntersectResult intersectionRes =
                            MathUtils.LineLineIntersects(m_Lines[lineIndex].m_Pos, 
                                                    m_Lines[lineIndex].m_Pos + m_Lines[lineIndex].m_Dir,
                                                    from,
                                                    to,
                                                    out collisionPoint); 
                        if (intersectionRes == MathUtils.E_LineLineIntersectResult.Intersection)
                        {
                            float distance = (collisionPoint - from).magnitude;
                            if (distance < worldDistance)
                            {
                                worldDistance = distance;
                            }
                            retVal = true;
                        }
                    }
                }
            }
            else
            {
                // Without a grid every segment is tested; the goal, checkpoint, AI obstacle and
                // single obstacle lists are never finalized, so they always take this branch.
                foreach (LineSegment2 lineSegment in m_Lines)
                {
                    Vector2 collisionPoint;
                    MathUtils.E_LineLineIntersectResult intersectionRes =
                        MathUtils.LineLineIntersects(lineSegment.m_Pos, 
                                                lineSegment.m_Pos + lineSegment.m_Dir,
                                                from,
                                                to,
                                                out collisionPoint); 
                    if (intersectionRes == MathUtils.E_LineLineIntersectResult.Intersection)
                    {
                        float distance = (collisionPoint - from).magnitude;
                        if (distance < worldDistance)
                        {
                            worldDistance = distance;
                        }
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        public void Render(MeshRender.MeshInitData initData, Color color, float lineWidth)
        {
            foreach (LineSegment2 lineSegment in m_Lines)
            {
                initData.AddPrimitive(new MeshRender.LineDef(lineSegment.m_Pos, lineSegment.m_Pos + lineSegment.m_Dir, lineWidth, color));
            }
        }

        /// <summary>
        /// Linear scan that ignores the grid. On a tie the earlier segment is kept; an empty list
        /// returns a default segment with distanceSqr = float.MaxValue.
        /// </summary>
        public LineSegment2 GetClosestLine(Vector2 worldPos, out float distanceSqr)
        {
            LineSegment2 retLine;
            retLine   = new LineSegment2();
            
            float distSq = float.MaxValue;
            foreach (LineSegment2 lineSegment2 in m_Lines)
            {
                float t;
                float dSq = MathUtils.DistanceToSegmentSqr(worldPos, lineSegment2.m_Pos, lineSegment2.m_Dir, out t);
                if (dSq < distSq)
                {
                    distSq  = dSq;
                    retLine = lineSegment2;
                }
            }
            distanceSqr = distSq;
            
            return retLine;
        }

        private List<LineSegment2> m_Lines;
        SpatialGrid m_SpatialGrid;
    }

    // in top-view
    private const float c_RasterColideCellSize = 0.5f;
    private const byte c_RasterColliderIdDefault = 0;
    private const byte c_RasterColliderIdObstacle = 1;
    private const byte c_RasterColliderIdGoal = 2;
    /// <summary>
    /// Checkpoint ids come from a single digit after "check", so slots 0..9 cover every id.
    /// </summary>
    private const int c_MaxCheckPoints = 10; // Set this to some maximal possible count
    
    /// <summary>
    /// Order matters: AnalyzeSvg finalizes the border list, which creates the spatial grid that
    /// GetBounds reads for the camera limits. The extension's paths are merged before analysis, so
    /// they are sorted by the same id rules as the base.
    /// </summary>
    public TrackHolderVec(string trackId, bool initRenderMesh)
    {
		m_TrackInfo                = TracksManager.GetInstance().GetTrackInfo(trackId);
        m_Svg                      = new SvgContent("VectorTracks/" + m_TrackInfo.m_MapBase);
        if (m_TrackInfo.m_MapExtension != null)
        {
            SvgContent extension   = new SvgContent("VectorTracks/" + m_TrackInfo.m_MapExtension);
            m_Svg.Add(extension);
        }
        AnalyzeSvg();
        
        if (initRenderMesh)
        {
            InitRenderer();
        }
        
        Vector2 min, max;
        m_TrackLinesList.GetBounds(out min, out max);
        RtsCamera.SetLimits(min, max);
    }

    /// <summary>
    /// Nulling both meshes makes a repeated call do nothing; the geometry data stays usable.
    /// </summary>
    public void Destroy()
    {
        if (m_RenderMesh != null)
        {
            m_RenderMesh.Destroy();
            m_RenderMesh = null;
        }
        if (m_OptimalRacingLineMesh != null)
        {
            m_OptimalRacingLineMesh.Destroy();
            m_OptimalRacingLineMesh = null;
        }
    }
    
    public string GetTrackName()
    {
        return m_TrackInfo.m_Id;
    }
    
    /// <summary>
    /// The stored Vector2 widens to a Vector3 with z = 0.
    /// </summary>
    public Vector3 GetRandomStartPos()
    {
        int r = GlobalRandom.GetInstance().GetInt(m_StartPositions.Count);

        return m_StartPositions[r];
    }

    public int GetStartPosCount()
    {
        return m_StartPositions.Count;
    }
    public Vector2 GetStartPos(int index)
    {
        return m_StartPositions[index];
    }
    
    public List<SeparatorInfo> GetSeparators()
    {
        return m_Separators;
    }
    public List<SpecLine> GetSpecLines()
    {
        return m_SpecLines;
    }
    
    public LinesList GetGoalLinesList()
    {
        return m_GoalLinesList;
    }

    public List<LinesList> GetObstacles()
    {
        return m_Obstacles;
    }
    
    /// <summary>
    /// Ids at or above the counted checkpoints return false. The hit distance is discarded; only
    /// whether from→to crosses the checkpoint matters.
    /// </summary>
    public bool CheckpointCrossed(int checkpointId, Vector2 from, Vector2 to)
    {
        bool retVal = false;
        if (checkpointId < m_CheckPointsCount)
        {
            float dist = float.MaxValue;
            retVal   = m_Checkpoints[checkpointId].CollideLine(from, to, ref dist);
        }
        return retVal;
    }

    /// <summary>
    /// Each test shortens worldDistance to the nearest hit so far, and the next test uses that
    /// shorter segment, so a later list only counts when its hit is no farther than earlier hits.
    /// The goal is tested only when checkPointToReachId equals the checkpoint count, and then it
    /// overrides an obstacle at the same or a greater distance. Example: border at 8, goal at 5
    /// with the id equal to the count gives worldDistance 5 and GoalReached.
    /// </summary>
    public E_RaycastResult Raycast(Ray ray, ref float worldDistance, int checkPointToReachId, E_RaycastFilter filter)
    {
        E_RaycastResult retVal = E_RaycastResult.NoCollision;
        if (m_TrackLinesList.CollideLine(ray.origin, ray.origin + worldDistance * ray.direction, ref worldDistance))
        {
            retVal = E_RaycastResult.ObstacleCollision;
        }
        if (filter == E_RaycastFilter.includeAiObst)
        {
            if (m_AiObstaclesLinesList.CollideLine(ray.origin, ray.origin + worldDistance * ray.direction, ref worldDistance))
            {
                retVal = E_RaycastResult.ObstacleCollision;
            }
        }
        if (checkPointToReachId == m_CheckPointsCount && m_GoalLinesList.CollideLine(ray.origin, ray.origin + worldDistance * ray.direction, ref worldDistance))
        {
            retVal = E_RaycastResult.GoalReached;
        }

        return retVal;
    }
    
    public void DebugRender(RenderHelper renderHelper)
    {
        Color col = Color.white;
        for (int i = 1; i < m_TrajectoryHelpers.Count; i++)
        {
            renderHelper.AddLine(m_TrajectoryHelpers[i - 1].m_Pos, m_TrajectoryHelpers[i].m_Pos, col);
        }
    }
    
    /// <summary>
    /// Acts only on a state change: enabling with no mesh builds it, and disabling with a mesh
    /// destroys it. The other two cases return without effect, so colour and width take effect only
    /// when the mesh is first built.
    /// </summary>
    public void EnableOptimalRacingLineRender(bool enable, Color color, float width)
    {
        if (enable == (m_OptimalRacingLineMesh == null))
        {
            if (enable)
            {
                MeshRender.MeshInitData initData = new MeshRender.MeshInitData();
                // count is the number of segments between the count+1 helper points; the colour
                // list holds 2*count copies of one colour.
                int count  = m_TrajectoryHelpers.Count - 1;
                List<Vector3> posList = new List<Vector3>(count + 1);
                for (int i = 0; i <= count; ++i)
                {
                    posList.Add(m_TrajectoryHelpers[i].m_Pos);
                }
                List<Color> colorsList = new List<Color>(count * 2);
                for (int i = 0; i < 2 * count; i++)
                {
                    colorsList.Add(color);
                }
                initData.AddPrimitive(new MeshRender.LinesDef(posList, colorsList, width, false, MeshRender.LinesDef.E_LineType.beginEnd, 1.0f, false));
                m_OptimalRacingLineMesh = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.Lines, "optimalRacingLine", RenderOrderZCoords.c_OptimalRacingLine, MeshRender.E_Layers.Default, null);
            }
            else
            {
                m_OptimalRacingLineMesh.Destroy();
                m_OptimalRacingLineMesh = null;
            }
        }
    }

    public void EnableOptimalRacingLineRender(bool enable)
    {
        Color DefaultOptiLineColor = new Color(0.7f, 0.7f, 0.7f, 0.5f);
        float DefaultOptiLineWidth = 1.2f; 
        EnableOptimalRacingLineRender(enable, DefaultOptiLineColor, DefaultOptiLineWidth);
    }


    /// <summary>
    /// Returns the m_Dir of the nearest border segment, which is not normalized: its length equals
    /// the segment's length. With the AI filter, a strictly nearer AI obstacle segment replaces it.
    /// </summary>
    public Vector2 GetTrackBorderOrientation(Vector2 worldPos, E_RaycastFilter filter)
    {
        float distSq;
        LineSegment2 line = m_TrackLinesList.GetClosestLine(worldPos, out distSq);

        if (filter == E_RaycastFilter.includeAiObst)
        {
            float aiObstDistSq;
            LineSegment2 aiObstLine = m_AiObstaclesLinesList.GetClosestLine(worldPos, out aiObstDistSq);
            if (aiObstDistSq < distSq)
            {
                line = aiObstLine;
            }
        }
        return line.m_Dir;
    }

    /// <summary>
    /// Estimates how far worldPos is along the helper path, minus a penalty for its offset from it.
    /// It starts at the segment that begins at helperIndex and walks forward while each next
    /// segment is strictly nearer, stopping at the first that is not. It then writes back the start
    /// index of the nearest segment so the next call resumes there. helperIndex must be at least 0
    /// and below count-1. Only forward motion is found; UndoTrackAproxDistanceHelperIndex moves the
    /// index back.
    /// </summary>
    public float GetDistanceFromStart(ref int helperIndex, Vector3 worldPos)
    {
        int helpersCount = m_TrajectoryHelpers.Count;
        float shortestDistSq        = float.MaxValue;
        float shortestPointPosition = float.MaxValue;
        
        int i;
        for (i = helperIndex + 1; i < helpersCount; i++)
        {
            float pointOnSegmentPosition;
            float distSq = MathUtils.DistanceToSegmentSqr(worldPos, MathUtils.Vector2to3(m_TrajectoryHelpers[i-1].m_Pos), MathUtils.Vector2to3(m_TrajectoryHelpers[i].m_Pos - m_TrajectoryHelpers[i-1].m_Pos), out pointOnSegmentPosition);
            if (shortestDistSq > distSq)
            {
                shortestDistSq = distSq;
                shortestPointPosition = pointOnSegmentPosition;
            }
            else
            {
                break;
            }
        }
        
        helperIndex = i-2; // All helpers with index greater than 'i - 1' are more distant. All helpers with index less than 'i-2' are closer.
        // Example: helpers at distances 0, 10, 20 and helperIndex 0. The first segment gives
        // distSq 25, the second 1, and the loop ends with i = 3, so helperIndex = 1. At t = 0.5
        // this gives 10 + 0.5*10 = 15.
        float retVal = m_TrajectoryHelpers[helperIndex].m_DistanceFromStart + shortestPointPosition * (m_TrajectoryHelpers[helperIndex].m_Pos - m_TrajectoryHelpers[helperIndex + 1].m_Pos).magnitude;
        // Subtracting twice the offset (1 in the example, giving 13) ranks a position off the line
        // as less advanced than one on it.
        retVal -= 2.0f * Mathf.Sqrt(shortestDistSq);
        return retVal;
    }

    public List<Vector2> GetTrackHelper()
    {
        List<Vector2> retVal = new List<Vector2>(m_TrajectoryHelpers.Count);
        foreach (S_TrajectoryHelper h in m_TrajectoryHelpers)
        {
            retVal.Add(h.m_Pos);
        }
        return retVal;
    }
    
    public Vector2 DbgGetTrackHelper(int index)
    {
        return m_TrajectoryHelpers[index].m_Pos;
    }
    
    /// <summary>
    /// Backward counterpart of the forward walk: from the segment starting at helperIndex it steps
    /// toward the first segment while each earlier one is strictly nearer. It leaves helperIndex at
    /// the start of the nearest segment. Example: the segment 3→4 is nearer than 4→5, but 2→3 is
    /// farther, so the loop breaks at i = 3 and helperIndex becomes 3. If every step improves, the
    /// result is 0.
    /// </summary>
    public void UndoTrackAproxDistanceHelperIndex(ref int helperIndex, Vector3 worldPos)
    {
        float shortestDistSq = float.MaxValue;
        
        int i;
        for (i = helperIndex + 1; i > 0; i--)
        {
            float pointOnSegmentPosition;
            float distSq = MathUtils.DistanceToSegmentSqr(worldPos, MathUtils.Vector2to3(m_TrajectoryHelpers[i-1].m_Pos), MathUtils.Vector2to3(m_TrajectoryHelpers[i].m_Pos - m_TrajectoryHelpers[i-1].m_Pos), out pointOnSegmentPosition);
            if (shortestDistSq > distSq)
            {
                shortestDistSq = distSq;
            }
            else
            {
                break;
            }
        }
        helperIndex = i;
    }

    /// <summary>
    /// Needs at least two helpers; the result is a 0.001-long vector along the first helper
    /// segment.
    /// </summary>
    public Vector2 GetStartMoveVectorForCars()
    {
        float scale = 0.001f;
        return scale * (m_TrajectoryHelpers[1].m_Pos - m_TrajectoryHelpers[0].m_Pos).normalized;
    }
    
    /// <summary>
    /// A point on the helper path: the start helper index of a segment and the fraction along it, 0
    /// at its start and 1 at its end.
    /// </summary>
    public struct S_TrajHelpersPos
    {
        public int m_HelperIndex;
        public float m_LineCoef;
    }
    
    /// <summary>
    /// Same forward nearest-segment walk as GetDistanceFromStart, but it returns the segment and
    /// fraction and leaves startIndex unchanged. If no segment is tested, the result is index 0
    /// with coefficient float.MaxValue.
    /// </summary>
    public void GetTrajHelperPos(int startIndex, Vector3 worldPos, out S_TrajHelpersPos result)
    {
        int helpersCount = m_TrajectoryHelpers.Count;
        float shortestDistSq        = float.MaxValue;
        float shortestPointPosition = float.MaxValue;
        int resultIndex = 0;

        for (int i = startIndex + 1; i < helpersCount; i++)
        {
            float pointOnSegmentPosition;
            float distSq = MathUtils.DistanceToSegmentSqr(worldPos, MathUtils.Vector2to3(m_TrajectoryHelpers[i-1].m_Pos), MathUtils.Vector2to3(m_TrajectoryHelpers[i].m_Pos - m_TrajectoryHelpers[i-1].m_Pos), out pointOnSegmentPosition);
            if (shortestDistSq > distSq)
            {
                resultIndex = i-1;
                shortestDistSq = distSq;
                shortestPointPosition = pointOnSegmentPosition;
            }
            else
            {
                break;
            }
        }
        result.m_HelperIndex = resultIndex;
        result.m_LineCoef = shortestPointPosition;
    }
    
    // moves the pos along the helper line by step meters; false when the end of the line stops it
    public bool MoveTrajHelperPos(ref S_TrajHelpersPos pos, float step, out Vector2 worldPos)
    {
        bool moved = true;
        Vector2 segment;
        while (true)
        {
            segment = m_TrajectoryHelpers[pos.m_HelperIndex + 1].m_Pos - m_TrajectoryHelpers[pos.m_HelperIndex].m_Pos;
            float segmentLen = segment.magnitude;
            // rest is the distance left to the current segment's end. Example: segments of length
            // 4 and 6, coef 0.5 on the first, step 5. rest is 2, so 3 carries into the next
            // segment at coef 0, where 3 <= 6 gives coef 0.5.
            float rest = (1f - pos.m_LineCoef) * segmentLen;
            if (step <= rest)
            {
                // Avoids dividing by zero; only a non-positive step can fit inside a zero-length
                // segment.
                pos.m_LineCoef += (segmentLen > 0f) ? step / segmentLen : 0f;
                break;
            }
            // On the last segment the position clamps to its end and reports false, so the list is
            // never read past its end.
            if (pos.m_HelperIndex + 2 >= m_TrajectoryHelpers.Count)
            {
                pos.m_LineCoef = 1f;
                moved = false;
                break;
            }
            step -= rest;
            pos.m_HelperIndex++;
            pos.m_LineCoef = 0f;
        }
        // segment comes from the final loop pass, so it belongs to pos.m_HelperIndex.
        worldPos = m_TrajectoryHelpers[pos.m_HelperIndex].m_Pos + pos.m_LineCoef * segment;
        return moved;
    }

    public List<SurfaceDeterminator> GetSurfaceDeterminators()
    {
        return m_SurfaceDeterminators;
    }
    
    public List<MapObject> GetMapObjects()
    {
        return m_MapObjects;
    }
    
    /// <summary>
    /// Dispatches each path by id. Exact ids are checked first, then prefixes in the order written,
    /// so the first matching prefix wins. A repeated helper, start or goal id replaces the earlier
    /// data, while other kinds accumulate. Later methods read m_TrajectoryHelpers, m_StartPositions
    /// and m_GoalLinesList without null checks, so the SVG needs helper, start and goal paths.
    /// </summary>
    private void AnalyzeSvg()
	{
        m_TrackLinesList         = new LinesList();
        m_AiObstaclesLinesList   = new LinesList();

        int pathsCount    = m_Svg.GetPathsCount();
        for (int i = 0; i < pathsCount; i++)
        {
            SvgContent.Path path = m_Svg.GetPath(i);
            switch (path.GetId())
            {
                case "helper":
                    ConvertHelperPathToHelpers(path);
                    break;
                case "start":
                    ConvertStartPathToPositions(path);
                    break;
                case "goal" :
                    GenerateGoalLines(path);
                    break;
                default :
                    if (path.GetId().Length >= 5 &&
                        path.GetId().Substring(0, 5) == "track")
                    {
                        AddTrackLines(path);
                        AddSeparator(path, "a");
                    }
                    else if (path.GetId().Length >= 4 &&
                             path.GetId().Substring(0, 4) == "obst")
                    {
                        // Obstacles also go into the border list, so rays and border queries see
                        // them, and each is kept as its own list too.
                        AddTrackLines(path);
                        AddObstacleLines(path);
                    }
                    else if (path.GetId().Length >= 6 &&
                             path.GetId().Substring(0, 6) == "aiobst")
                    {
                        AddAiObstacleLines(path);
                    }
                    else if (path.GetId().Length >= 5 &&
                             path.GetId().Substring(0, 5) == "check")
                    {
                        AddCheckPoint(path);
                    }
                    else if (path.GetId().Length > 2 &&
                             path.GetId().Substring(0,2) == "o_")
                    {
                        // The name runs from index 2 up to the first '-' or the end: "o_tree-3"
                        // gives "tree".
                        int metadataindex = 2;
                        string idvalue = path.GetId();
                        for (; metadataindex < idvalue.Length; metadataindex++)
                        {
                            if (idvalue[metadataindex] == '-')
                            {
                                break;
                            }
                        }
                        string name = path.GetId().Substring(2, metadataindex - 2);
                        AddMapObject(name, path);
                    }
                    else if (path.GetId().Length > 2 &&
                             path.GetId().Substring(0,2) == "s_")
                    {
                        // The surface name is cut the same way, and the full id is kept as the
                        // original name.
                        int metadataindex = 2;
                        string idvalue = path.GetId();
                        for (; metadataindex < idvalue.Length; metadataindex++)
                        {
                            if (idvalue[metadataindex] == '-')
                            {
                                break;
                            }
                        }
                        string surfacename = path.GetId().Substring(2, metadataindex - 2);

                        AddSurface(surfacename, path, idvalue);
                    }
                    else if (path.GetId().Length > 9 &&
                             path.GetId().Substring(0,8) == "specline")
                    {
                        // The length check guarantees the 10 characters these tests read.
                        // "speclineL_boost-1" is left with type "boost". "specline_boost" takes
                        // its type from index 9 and is neither left nor right.
                        bool isLeft = path.GetId().Substring(0, 10) == "speclineL_";
                        bool isRight = path.GetId().Substring(0, 10) == "speclineR_";
                        bool isNoarrow = path.GetId().Substring(0, 9) == "specline_";

                        int metadataStartindex = isNoarrow ? 9 : 10;
                        int metadataindex = metadataStartindex;
                        string idvalue = path.GetId();
                        for (; metadataindex < idvalue.Length; metadataindex++)
                        {
                            if (idvalue[metadataindex] == '-')
                            {
                                break;
                            }
                        }
                        string type = path.GetId().Substring(metadataStartindex, metadataindex - metadataStartindex);

                        AddSpecLine(type, isLeft, path);
                    } else
                    {
                        // Any id matching no rule becomes a separator typed by its first
                        // character.
                        AddSeparator(path, path.GetId().Substring(0,1));
                    }
                    break;
            }
        }
        // Runs after every path is added, so the grid sees all border and obstacle segments.
        m_TrackLinesList.Finalize(400);
        FinalizeCheckPoints();
    }
    
    private void ConvertStartPathToPositions(SvgContent.Path path)
    {
        int vertNum = path.GetVerticesCount();
        m_StartPositions = new List<Vector2>(vertNum);
        for (int i = 0; i < vertNum; i++)
        {
            m_StartPositions.Add(path.GetVertex(i));
        }
    }

    /// <summary>
    /// Example: sampled points (0,0), (3,4), (3,10) get distances 0, 5 and 11. At least one sampled
    /// vertex is required.
    /// </summary>
    private void ConvertHelperPathToHelpers(SvgContent.Path path)
    {
        m_TrajectoryHelpers = new List<S_TrajectoryHelper>();
        var vertexList = path.GenerateVerticesList(10, 0.3f);
        int count = vertexList.Count;
        
        Vector2 pos = vertexList[0];
        m_TrajectoryHelpers.Add(new S_TrajectoryHelper(pos, 0.0f));
        
        float distanceFromStart = 0.0f;

        for (int i = 1; i < count; i++)
        {
            Vector2 prev = pos;
            pos  = vertexList[i];

            distanceFromStart += (prev - pos).magnitude;
            m_TrajectoryHelpers.Add(new S_TrajectoryHelper(MathUtils.Vector2to3(pos), distanceFromStart));
        }
    }
    
    private void AddTrackLines(SvgContent.Path path)
    {
        List<Vector2> vertexList = path.GenerateVerticesList(15, 0.15f);

        m_TrackLinesList.AddVertices(vertexList);
    }

    private void AddObstacleLines(SvgContent.Path path)
    {
        List<Vector2> vertexList = path.GenerateVerticesList(15, 0.15f);
        var obstacle = new LinesList();
        obstacle.AddVertices(vertexList);
        m_Obstacles.Add(obstacle);
    }

    private void AddAiObstacleLines(SvgContent.Path path)
    {
        List<Vector2> vertexList = path.GenerateVerticesList(15, 0.15f);

        m_AiObstaclesLinesList.AddVertices(vertexList);
    }

    private void GenerateGoalLines(SvgContent.Path path)
    {
        List<Vector2> vertexList = path.GenerateVerticesList(2, 0.3f);
        m_GoalLinesList = new LinesList();
        m_GoalLinesList.AddVertices(vertexList);
    }

    /// <summary>
    /// The character after "check" is read as a digit, so "check3" fills slot 3; only digits 0..9
    /// fit the array.
    /// </summary>
    private void AddCheckPoint(SvgContent.Path path)
    {
        int id                          = path.GetId()[5] - '0';
        List<Vector2> vertexList = path.GenerateVerticesList(2, 0.3f);
        m_Checkpoints[id] = new LinesList();
        m_Checkpoints[id].AddVertices(vertexList);
    }
    
    public class SeparatorInfo
    {
        public SvgContent.Path m_Path; 
        public string m_LineTypeName;

        /// <summary>
        /// Types "x" and "p" store a null name; any other string is kept as given.
        /// </summary>
        public SeparatorInfo(SvgContent.Path path, string lineType)
        {
            m_Path = path;
            if (lineType != "x" && lineType != "p")
            {
                m_LineTypeName = lineType;
            }
            else
            {
                m_LineTypeName = null;
            }
        }
    }
    
    public class SpecLine
    {
        public Vector2 m_Pos;
        public bool m_IsLeft;
        public string m_TypeName;

        public SpecLine(SvgContent.Path path, bool isLeft, string typeName)
        {
            m_Pos = path.GetVertex(0);
            m_IsLeft = isLeft;
            m_TypeName = typeName;
        }
    }

    private void AddSeparator(SvgContent.Path path, string lineType)
    {
        m_Separators.Add(new SeparatorInfo(path, lineType));
    }

    private void AddSpecLine(string typeName, bool isLeft, SvgContent.Path path)
    {
        m_SpecLines.Add(new SpecLine(path, isLeft, typeName));
    }
    
    /// <summary>
    /// Counts checkpoints from slot 0 up to the first empty slot. Example: check0, check1 and
    /// check3 give a count of 2, so check3 is never tested or rendered, and the goal opens at id 2.
    /// </summary>
    private void FinalizeCheckPoints()
    {
        m_CheckPointsCount = 0;
        while (m_CheckPointsCount < c_MaxCheckPoints && m_Checkpoints[m_CheckPointsCount] != null)
        {
            m_CheckPointsCount++;
        }
    }
    
    /// <summary>
    /// Puts start markers, border lines (obstacles included), AI obstacles, goal and the counted
    /// checkpoints into one line mesh.
    /// </summary>
    private void InitRenderer()
    {
        MeshRender.MeshInitData initData = new MeshRender.MeshInitData();
        RenderStartPositions(initData);
        
        // Track
        m_TrackLinesList.Render(initData, Color.grey, 1f);
        
        // AI obstacles
        m_AiObstaclesLinesList.Render(initData, Color.blue, 1f);
        
        // Goal 
        m_GoalLinesList.Render(initData, Color.green, 1f);
        
        // Checkpoints 
        for (int i = 0; i < m_CheckPointsCount; i++)
        {
            m_Checkpoints[i].Render(initData, Color.yellow, 1f);
        }
        
        m_RenderMesh = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.Lines, "vectorTrack", 0, MeshRender.E_Layers.Default, null);
    }
    
    private void RenderStartPositions(MeshRender.MeshInitData initData)
    {
        foreach (Vector2 pos in m_StartPositions)
        {
            // A line only 0.01 long but 0.5 wide marks each start position as a dot.
            initData.AddPrimitive(new MeshRender.LineDef(MathUtils.Vector2to3(pos), MathUtils.Vector2to3(pos) + new Vector3(0.01f, 0.0f, 0.0f), 0.5f, Color.green));
        }
    }
    
    /// <summary>
    /// Built from an "s_" path: its first vertex, the name cut from its id, and the full id.
    /// </summary>
    public class SurfaceDeterminator
    {
        public Vector2 m_WorldPos;
        public string m_SurfaceName; 
        public string m_OrigName;
        
        public SurfaceDeterminator(Vector2 worldPos, string surfaceName, string origName)
        {
            m_WorldPos     = worldPos;
            m_SurfaceName  = surfaceName;
            m_OrigName     = origName;
        }
    }

    public class MapObject
    {
        public Vector2 m_WorldPos;
        public string m_Name;
        
        public MapObject(Vector2 worldPos, string name)
        {
            m_WorldPos     = worldPos;
            m_Name         = name;
        }
    }

    private void AddSurface(string surfaceName, SvgContent.Path path, string objectName)
    {
        m_SurfaceDeterminators.Add(new SurfaceDeterminator(path.GetVertex(0), surfaceName,objectName));
    }

    private void AddMapObject(string name, SvgContent.Path path)
    {
        m_MapObjects.Add(new MapObject(path.GetVertex(0), name));
    }
    
    private TracksManager.TrackInfo     m_TrackInfo;
    private SvgContent                  m_Svg;
    private LinesList                   m_TrackLinesList;
    private List<LinesList>             m_Obstacles            = new List<LinesList>();
    /// <summary>
    /// Indexed by checkpoint digit; a slot stays null until a matching path fills it.
    /// </summary>
    private LinesList[]                 m_Checkpoints          = new LinesList[c_MaxCheckPoints];
    private LinesList                   m_GoalLinesList;
    private LinesList                   m_AiObstaclesLinesList;
    private int                         m_CheckPointsCount;
    private List<SeparatorInfo>         m_Separators           = new List<SeparatorInfo>(4); 
    private List<SpecLine>              m_SpecLines            = new List<SpecLine>(16);
    private List<SurfaceDeterminator>   m_SurfaceDeterminators = new List<SurfaceDeterminator>();
    private List<MapObject>             m_MapObjects           = new List<MapObject>();
    
    private MeshRender.Mesh             m_RenderMesh;
    private MeshRender.Mesh             m_OptimalRacingLineMesh;
    // some temporary data
    private List<Vector2>               m_StartPositions;
    private List<S_TrajectoryHelper>    m_TrajectoryHelpers;
}
