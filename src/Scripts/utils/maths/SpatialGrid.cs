/*
 * Buckets line segments into a uniform grid, so that a query only looks at segments sharing cells
 * with it. The constructor sizes square cells from the padded bounding box of the segments and a
 * target cell count. It then walks each segment through the cells it crosses with GetLineCoords
 * and appends the segment's index to that cell's linked list. GetLinesIndexes walks a query
 * segment the same way and gathers the stored indexes. The segment list is not kept, so the
 * indexes refer to the caller's list as it was at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpatialGrid
{
    /// <summary>
    /// A node of a per-cell singly linked list. The grid holds the head node, or null for an empty
    /// cell.
    /// </summary>
    class CellInfo
    {
        public int m_LineIndex;
        public CellInfo m_NextCellInfo;

        public CellInfo(int lineIndex)
        {
            m_LineIndex = lineIndex;
            m_NextCellInfo = null;
        }

        public int GetLinesCount()
        {
            // Starts at 1 for this head node, so it is only meaningful on a non-null cell.
            int count = 1;
            CellInfo nextInfo = this;
            while (nextInfo.m_NextCellInfo != null)
            {
                nextInfo = nextInfo.m_NextCellInfo;
                count++;
            }
            return count;
        }

        public void GetLinesIndexes(HashSet<int> hashset)
        {
            hashset.Add(m_LineIndex);
            CellInfo nextInfo = this;
            while (nextInfo.m_NextCellInfo != null)
            {
                nextInfo = nextInfo.m_NextCellInfo;
                hashset.Add(nextInfo.m_LineIndex);
            }
        }

        /// <summary>
        /// Copies indexes into a fixed buffer and returns false as soon as the buffer is full. It
        /// leaves resultsCount equal to maxCount and a partial result, which the caller treats as
        /// the signal to grow the buffer and start again.
        /// </summary>
        public bool GetLinesIndexes(int[] result, ref int resultsCount, int maxCount)
        {
            if (resultsCount == maxCount)
                return false;
            result[resultsCount++] = m_LineIndex;
            CellInfo nextInfo = this;
            while (nextInfo.m_NextCellInfo != null)
            {
                nextInfo = nextInfo.m_NextCellInfo;
                if (resultsCount == maxCount)
                    return false;
                result[resultsCount++] = nextInfo.m_LineIndex;
            }
            return true;
        }
    }

    Vector2 m_WorldMin;
    Vector2 m_WorldMax;
    Vector2 m_WorldSize;
    /// <summary>
    /// The side length of a cell, the same on both axes.
    /// </summary>
    float m_WorldCellSize;
    Vector2Int m_GridDimensions;
    CellInfo[,] m_Cells;

    public SpatialGrid(int cellsCount, List<LineSegment2> lines)
    {
        CalcLinesAABB(lines, out m_WorldMin, out m_WorldMax);
        // Padding keeps endpoints off the box edges and gives a flat, axis-aligned set of lines a
        // non-zero width and height for the aspect ratio.
        m_WorldMin -= new Vector2(0.1f, 0.1f);
        m_WorldMax += new Vector2(0.1f, 0.1f);
        m_WorldSize = m_WorldMax - m_WorldMin;

        // Splits cellsCount by aspect ratio: for 100 cells over a 20x5 world, the aspect is 4, the
        // height is sqrt(25) = 5 and the width is 20.
        float worldAspect = m_WorldSize.x / m_WorldSize.y;
        float cellsCountF = cellsCount;
        float gridHeightF = Mathf.Sqrt(cellsCountF / worldAspect);
        float gridWidthF = cellsCountF / gridHeightF;
        m_GridDimensions.x = (int)(gridWidthF + 0.5f);
        m_GridDimensions.y = (int)(gridHeightF + 0.5f);
        // Taking the larger ratio keeps the cells square and makes the rounded dimensions still
        // span both axes of the world.
        m_WorldCellSize = MathUtils.MaxValue(m_WorldSize.x / m_GridDimensions.x, m_WorldSize.y / m_GridDimensions.y);

        m_Cells = new CellInfo[m_GridDimensions.x, m_GridDimensions.y];

        List<Vector2Int> results = new List<Vector2Int>();
        for (int iLine = 0; iLine < lines.Count; iLine++)
        {
            GetLineCoords(lines[iLine], results);

            foreach (Vector2Int cell in results)
            {
                if (m_Cells[cell.x, cell.y] == null)
                    m_Cells[cell.x, cell.y] = new CellInfo(iLine);
                else
                {
                    // Appends at the tail, so each list stays in increasing line-index order.
                    CellInfo nextInfo = m_Cells[cell.x, cell.y];
                    while (nextInfo.m_NextCellInfo != null)
                        nextInfo = nextInfo.m_NextCellInfo;
                    nextInfo.m_NextCellInfo = new CellInfo(iLine);
                }
            }
            // The buffer is reused for the next line.
            results.Clear();
        }
    }

    static void CalcLinesAABB(List<LineSegment2> lines, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        foreach (LineSegment2 line in lines)
        {
            Vector2 end = line.m_Pos + line.m_Dir;
            min = new Vector2(MathUtils.MinValue(min.x, MathUtils.MinValue(line.m_Pos.x, end.x)), MathUtils.MinValue(min.y, MathUtils.MinValue(line.m_Pos.y, end.y)));
            max = new Vector2(MathUtils.MaxValue(max.x, MathUtils.MaxValue(line.m_Pos.x, end.x)), MathUtils.MaxValue(max.y, MathUtils.MaxValue(line.m_Pos.y, end.y)));
        }
    }

    public void GetBounds(out Vector2 min, out Vector2 max)
    {
        min = m_WorldMin;
        max = m_WorldMax;
    }

    public int[] GetLinesIndexes(LineSegment2 line, out int resultsCount)
    {
        List<Vector2Int> coords = new List<Vector2Int>(8);
        GetLineCoords(line, coords);

        // On overflow the capacity doubles and the whole gather restarts from the first cell.
        int maxLinesCount = 128;
        bool retry = false;
        int[] results;
        do {
            retry = false;
            results = new int[maxLinesCount];
            resultsCount = 0;
            foreach (Vector2Int coord in coords)
            {
                if ((m_Cells[coord.x, coord.y] != null) && !(m_Cells[coord.x, coord.y].GetLinesIndexes(results, ref resultsCount, maxLinesCount)))
                {
                    maxLinesCount *= 2;
                    retry = true;
                    break;
                }
            }
        } while (retry);

        // Only the first resultsCount entries are meaningful. A line that shares several cells
        // with the query appears more than once, and sorting puts those repeats next to each
        // other.
        Array.Sort(results, 0, resultsCount);
        return results;
    }

    private Vector2Int GetCellCoordInt(Vector2 worldCoord)
    {
        Vector2 normalized = worldCoord - m_WorldMin;
        return new Vector2Int((int)(normalized.x / m_WorldCellSize), (int)(normalized.y / m_WorldCellSize));
    }
    private Vector2 GetCellCoordFloat(Vector2 worldCoord)
    {
        Vector2 normalized = worldCoord - m_WorldMin;
        return new Vector2(normalized.x / m_WorldCellSize, normalized.y / m_WorldCellSize);
    }

    /// <summary>
    /// A grid walk along the segment in cell units. deltaX and deltaY hold the position inside the
    /// current cell, and stepX and stepY hold the distance along the segment needed to cross one
    /// whole cell on each axis. For dir (0.6, 0.8), these are 1.67 and 1.25.
    /// </summary>
    private void GetLineCoords(LineSegment2 line, List<Vector2Int> result)
    {
        Vector2 source = GetCellCoordFloat(line.m_Pos);
        Vector2 target = GetCellCoordFloat(line.m_Pos + line.m_Dir);

        Vector2Int currentCell = new Vector2Int((int)source.x, (int)source.y);
        float deltaX = source.x - (float)Math.Floor(source.x);
        float deltaY = source.y - (float)Math.Floor(source.y);
        Vector2 dir = target - source;
        float fullDist = dir.magnitude;
        dir /= fullDist;

        // A zero component gives an infinite step, so that axis is never the nearer crossing.
        float stepX = 1 / dir.x;
        float stepY = 1 / dir.y;
        int signStepX = (stepX < 0f) ? -1 : 1;
        int signStepY = (stepY < 0f) ? -1 : 1;
        stepX = Math.Abs(stepX);
        stepY = Math.Abs(stepY);

        float currentDist = 0f;
        bool finished = false;

        // The start cell is added without a bounds check, so it relies on the start point lying
        // inside the padded bounds.
        result.Add(currentCell);
        do
        {
            // The distance to the next x boundary and to the next y boundary. The nearer of the
            // two decides which neighbouring cell comes next.
            float outDistX = (signStepX < 0) ? deltaX * stepX : (1f - deltaX) * stepX;
            float outDistY = (signStepY < 0) ? deltaY * stepY : (1f - deltaY) * stepY;
            float outDist = Math.Min(outDistX, outDistY);
            currentDist += outDist;

            // The walk stops once the next crossing lies beyond the segment's end.
            if (currentDist < fullDist)
            {
                if (outDistX < outDistY)
                {
                    currentCell.x += signStepX;
                    deltaX = (signStepX > 0) ? 0f : 1f;
                    deltaY += outDistX * dir.y;
                }
                else
                {
                    currentCell.y += signStepY;
                    deltaY = (signStepY > 0) ? 0f : 1f;
                    deltaX += outDistY * dir.x;
                }
                // Cells outside the grid are skipped, but the walk goes on, so a segment can
                // re-enter the grid.
                if ((currentCell.x >= 0) && (currentCell.x < m_GridDimensions.x) && (currentCell.y >= 0) && (currentCell.y < m_GridDimensions.y))
                    result.Add(currentCell);
            }
            else
                finished = true;
        } while (!finished);
    }

    public string DbgOutputTxt()
    {
        string str = string.Empty;
        for (int y = 0; y < m_GridDimensions.y; y++)
        {
            for (int x = 0; x < m_GridDimensions.x; x++)
            {
                int count = (m_Cells[x, y] != null) ? m_Cells[x, y].GetLinesCount() : 0;
                // Shows the line count per cell as a letter: 1 is 'A', 2 is 'B', and an empty cell
                // is a space.
                str += (char)((count != 0) ? (count + 64) : ' ');
            }
            str += '\n';
        }
        return str;
    }

    private string DbgCoordsToString(List<Vector2Int> coords)
    {
        string str = string.Empty;
        foreach (Vector2Int coord in coords)
            str += coord + " ";
        return str;
    }
}
