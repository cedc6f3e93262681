using UnityEngine;

// arc driven in one step: starts at pos heading moveDir and ends at target
public class CircleMove
{
    private Vector2 m_Center;
    private float m_Radius;
    private float m_StartAngle;
    private float m_SweepAngle;

    // false when the move is (almost) straight (radius over maxRadius) or the arc does not end heading like targetMove
    public bool Init(Vector2 pos, Vector2 moveDir, Vector2 target, Vector2 targetMove, float maxRadius = 1000.0f)
    {
        Vector2 d = target - pos;
        Vector2 f = moveDir.normalized;
        float side = f.x * d.y - f.y * d.x; // > 0: target on the left
        if (Mathf.Abs(side) < 0.0001f)
        {
            return false;
        }

        float sign = side > 0 ? 1f : -1f;
        m_Radius = d.sqrMagnitude / (2f * Mathf.Abs(side));
        if (m_Radius > maxRadius)
        {
            return false;
        }

        m_Center = pos + sign * m_Radius * new Vector2(-f.y, f.x);
        Vector2 fromC = pos - m_Center;
        Vector2 toC = target - m_Center;
        m_StartAngle = Mathf.Atan2(fromC.y, fromC.x);
        float sweep = sign * (Mathf.Atan2(toC.y, toC.x) - m_StartAngle);
        while (sweep < 0f) sweep += 2f * Mathf.PI;
        while (sweep >= 2f * Mathf.PI) sweep -= 2f * Mathf.PI;
        m_SweepAngle = sign * sweep;

        Vector2 endTangent = sign * new Vector2(-toC.y, toC.x);
        return Vector2.Dot(endTangent, targetMove) > 0f;
    }

    public void Get(float t01, out Vector2 pos)
    {
        float angle = m_StartAngle + t01 * m_SweepAngle;
        pos = m_Center + m_Radius * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
    }
}
