using System.Collections.Generic;
using UnityEngine;

public static class Bezier
{
    // cubic segment from -> to with the absolute control points of svg 'C'; count = segments,
    // a point is dropped when the direction turns by less than optimDelta (radians) at it
    public static List<Vector2> Generate(Vector2 from, Vector2 to, Vector2 fromDir, Vector2 toDir, int count, float optimDelta)
    {
        List<Vector2> points = new List<Vector2>(count + 1);
        points.Add(from);
        // count must be at least 1. With 1, only from and to are returned.
        Vector2 cur = GetPoint(from, to, fromDir, toDir, 1f / count);
        for (int i = 1; i < count; i++)
        {
            Vector2 next = GetPoint(from, to, fromDir, toDir, (i + 1) / (float)count);
            Vector2 d1 = cur - points[points.Count - 1];
            Vector2 d2 = next - cur;
            // d1 runs from the last kept point, so skipped small turns add up until one is kept.
            float cos = Vector2.Dot(d1.normalized, d2.normalized);
            // Clamping stops rounding past ±1 from making Acos return NaN.
            if (Mathf.Acos(MathUtils.Clamp(cos, -1f, 1f)) >= optimDelta)
                points.Add(cur);
            cur = next;
        }
        points.Add(to);
        return points;
    }

    private static Vector2 GetPoint(Vector2 p0, Vector2 p3, Vector2 p1, Vector2 p2, float t)
    {
        float u = 1f - t;
        return (u * u * u) * p0 + (3f * u * u * t) * p1 + (3f * u * t * t) * p2 + (t * t * t) * p3;
    }
}
