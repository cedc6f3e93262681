/*
 * Describes an ellipse by its center, a normalized axis direction and two radii. Points are
 * computed in a local frame where that axis is X and then rotated back. GetPointOnEllipse maps an
 * angle to a point, and GetClosestPointOnEllipseXY pulls a position toward the center onto the
 * boundary in world XY.
 */
using UnityEngine;
using System;

public class Ellipse
{
	public readonly Vector3 m_Pos;
	public readonly Vector3 m_NormalizedDir;
	public readonly float m_Radius0;
	public readonly float m_Radius1;
	
	public Ellipse( Vector3 pos, Vector3 dir, float radius0, float radius1 )
	{
		m_Pos = pos;
		m_NormalizedDir = Vector3.Normalize( dir );
		m_Radius0 = radius0;
		m_Radius1 = radius1;
	}
	
	public Vector3 GetClosestPointOnEllipseXY( Vector3 worldPos )
	{
		Quaternion toXPlane = Quaternion.FromToRotation( m_NormalizedDir, new Vector3(1,0,0) );

		Vector3 offsetFromEllipse = worldPos - m_Pos;
		Vector3 localRelativeToEllipse = toXPlane * offsetFromEllipse;
		
		Vector2 localScaled = new Vector2( localRelativeToEllipse.x / this.m_Radius0, localRelativeToEllipse.y / this.m_Radius1 );
		Vector2 localScaledNormalized = localScaled.normalized;
		
		Vector2 unitDirection = new Vector2(offsetFromEllipse.x, offsetFromEllipse.y );
		float unitDirectionMagnitude = Mathf.Sqrt(Vector2.SqrMagnitude( unitDirection ));
		unitDirection = unitDirection.normalized;
		// Acos yields 0 to π, so the angle lands in the upper half. Only the length of the
		// resulting local point is used; the direction comes from the world XY offset.
		float dot = Vector2.Dot( new Vector2(1,0), localScaledNormalized );
		float direction = Mathf.Acos( dot );
		
		Vector3 pointOnEllipseInLocal = new Vector3( Mathf.Cos(direction) * m_Radius0, Mathf.Sin(direction) * m_Radius1, 0 );		
		
		float ellipsePointMagnitude = pointOnEllipseInLocal.magnitude;
		// Points inside keep their own distance. With axis X and radii 2 and 1, (4,0,0) gives
		// (2,0,0) while (1,0,0) stays (1,0,0). Input at the center yields m_Pos, and the result's
		// z is m_Pos.z.
		float resultMag = Mathf.Min( ellipsePointMagnitude, unitDirectionMagnitude ); 
		
		Vector3 worldResultPoint = new Vector3( resultMag * unitDirection.x, resultMag * unitDirection.y, 0 );
		worldResultPoint += m_Pos;
		return worldResultPoint;
	}
	
	public Vector3 GetPointOnEllipse( float angleZeroToTwoPi )
	{
		// Example: an angle of 0 gives m_Pos + m_NormalizedDir·m_Radius0.
		Quaternion toEllipseInXPlane = Quaternion.FromToRotation( new Vector3(1,0,0), m_NormalizedDir );
		
		Vector3 pointOnEllipseInLocal = new Vector3( Mathf.Cos(angleZeroToTwoPi) * m_Radius0, Mathf.Sin(angleZeroToTwoPi) * m_Radius1, 0 );	
		
		pointOnEllipseInLocal = toEllipseInXPlane * pointOnEllipseInLocal;
		pointOnEllipseInLocal += m_Pos;
		
		return pointOnEllipseInLocal;
	}
	
	public override string ToString()
	{
		return 
			"Ellipse( pos:" + this.m_Pos + " normDir:" + m_NormalizedDir
					+ " rad0:" + m_Radius0.ToString("0.00") 
					+ " rad1:" + m_Radius1.ToString("0.00");
	}
}
