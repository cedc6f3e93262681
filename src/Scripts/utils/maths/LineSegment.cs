/*
 * A 2D segment stored as a start point and a direction vector, with a readable ToString.
 */
using UnityEngine;

public struct LineSegment2
{
	public LineSegment2( Vector2 pos, Vector2 dir )
	{
		this.m_Pos = pos;
		this.m_Dir = dir;
	}
	
	public Vector2 m_Pos;
	public Vector2 m_Dir;
	
	public override string ToString ()
	{
		return "<pos:" + m_Pos + " dir:" + m_Dir + ">";
	}
}
