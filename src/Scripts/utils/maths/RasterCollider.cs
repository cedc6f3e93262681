using System;
using System.Collections.Generic;
using UnityEngine;
#if ALLOW_RENDER_HELPER
public class RasterCollider
{
    readonly Vector2 m_WorldMin;
    readonly Vector2 m_WorldSize;
    readonly byte m_DefaultId;
    private readonly float m_CellSize;
    private readonly Vector2Int m_RasterSize;
    private byte[,] m_Cells;
    public RasterCollider(Vector2 worldMin, Vector2 worldMax, float cellSize, byte defaultId)
    {
        m_WorldMin = worldMin;
        m_CellSize = cellSize;
        m_WorldSize = worldMax - worldMin;
        m_RasterSize = new Vector2Int(1 + (int)(m_WorldSize.x / m_CellSize), 1 + (int)(m_WorldSize.y / m_CellSize));
        m_Cells = new byte[m_RasterSize.x, m_RasterSize.y];
        m_DefaultId = defaultId;
        for (int j = 0; j < m_RasterSize.y; j++)
        {
            for (int i = 0; i < m_RasterSize.x; i++)
                m_Cells[i, j] = defaultId;
        }
    }

    public void AddLines(List<LineSegment2> lines, byte id)
    {
        foreach (LineSegment2 line in lines)
            WriteLine(line, id);
    }

    public byte TestLine(LineSegment2 line, out float distToCollision)
    {
        Vector2 sourceCell = GetCellCoordFloat(line.m_Pos);
        Vector2 targetCell = GetCellCoordFloat(line.m_Pos + line.m_Dir);

        Vector2Int currentCell = new Vector2Int((int)sourceCell.x, (int)sourceCell.y);
        float deltaX = sourceCell.x - (float)Math.Floor(sourceCell.x);
        float deltaY = sourceCell.y - (float)Math.Floor(sourceCell.y);

        Vector2 dir = targetCell - sourceCell;
        float fullDist = dir.magnitude;
        dir /= fullDist;

        float stepX = 1 / dir.x;
        float stepY = 1 / dir.y;
        int signStepX = (stepX < 0f) ? -1 : 1;
        int signStepY = (stepY < 0f) ? -1 : 1;
        stepX = Math.Abs(stepX);
        stepY = Math.Abs(stepY);

        float currentDist = 0f;
        bool finished = false;
        if (m_Cells[currentCell.x, currentCell.y] != m_DefaultId)
        {
            distToCollision = 0f;
            return m_Cells[currentCell.x, currentCell.y];
        }

        do
        {
            float outDistX = (signStepX < 0) ? deltaX * stepX : (1f - deltaX) * stepX;
            float outDistY = (signStepY < 0) ? deltaY * stepY : (1f - deltaY) * stepY;
            float outDist = Math.Min(outDistX, outDistY);
            currentDist += outDist;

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
                if ((currentCell.x >= 0) && (currentCell.x < m_RasterSize.x) && (currentCell.y >= 0) && (currentCell.y < m_RasterSize.y) && (m_Cells[currentCell.x, currentCell.y] != m_DefaultId))
                {
                    distToCollision = currentDist * m_CellSize;
                    return m_Cells[currentCell.x, currentCell.y];
                }
            }
            else
                finished = true;
        } while (!finished);

        distToCollision = fullDist * m_CellSize;
        return m_DefaultId;
    }
    private Vector2Int GetCellCoordInt(Vector2 worldCoord)
    {
        Vector2 normalized = worldCoord - m_WorldMin;
        return new Vector2Int((int)(normalized.x / m_CellSize), (int)(normalized.y / m_CellSize));
    }
    private Vector2 GetCellCoordFloat(Vector2 worldCoord)
    {
        Vector2 normalized = worldCoord - m_WorldMin;
        return new Vector2(normalized.x / m_CellSize, normalized.y / m_CellSize);
    }

    private void WriteLine(LineSegment2 line, byte id)
    {
        Vector2 source = GetCellCoordFloat(line.m_Pos);
        Vector2 target = GetCellCoordFloat(line.m_Pos + line.m_Dir);

        Vector2Int currentCell = new Vector2Int((int)source.x, (int)source.y);
        float deltaX = source.x - (float)Math.Floor(source.x);
        float deltaY = source.y - (float)Math.Floor(source.y);
        Vector2 dir = target - source;
        float fullDist = dir.magnitude;
        dir /= fullDist;

        float stepX = 1 / dir.x;
        float stepY = 1 / dir.y;
        int signStepX = (stepX < 0f) ? -1 : 1;
        int signStepY = (stepY < 0f) ? -1 : 1;
        stepX = Math.Abs(stepX);
        stepY = Math.Abs(stepY);

        float currentDist = 0f;
        bool finished = false;

        m_Cells[currentCell.x, currentCell.y] = id;
        do
        {
            float outDistX = (signStepX < 0) ? deltaX * stepX : (1f - deltaX) * stepX;
            float outDistY = (signStepY < 0) ? deltaY * stepY : (1f - deltaY) * stepY;
            float outDist = Math.Min(outDistX, outDistY);
            currentDist += outDist;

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
                if ((currentCell.x >= 0) && (currentCell.x < m_RasterSize.x) && (currentCell.y >= 0) && ((currentCell.y < m_RasterSize.y)))
                    m_Cells[currentCell.x, currentCell.y] = id;
            }
            else
                finished = true;
        } while (!finished);
    }
}
#endif
