using System;
using UnityEngine;

public static class MathUtils
{
	/// <summary>
	/// Checks min before max; min &gt; max is not detected.
	/// </summary>
	public static T Clamp<T>( this T val, T min, T max) where T : IComparable<T>
	{
		if(val.CompareTo(min) < 0) return min;
		else if(val.CompareTo(max) > 0) return max;
		else return val;
	}
	
	public static T ClampToMax<T>( this T val, T max) where T : IComparable<T>
	{
		if(val.CompareTo(max) > 0) return max;
		else return val;
	}

	public static T ClampToMin<T>( this T val, T min) where T : IComparable<T>
	{
		if(val.CompareTo(min) < 0) return min;
		else return val;
	}
	
	public static T MinValue<T>( T valA, T valB ) where T : IComparable<T>
	{
		// On ties, both MinValue and MaxValue return valB.
		return valA.CompareTo( valB ) < 0 ? valA : valB;
	}
	
	public static T MaxValue<T>( T valA, T valB ) where T : IComparable<T>
	{
		return valA.CompareTo( valB ) > 0 ? valA : valB;
	}
	
	/// <summary>
	/// segmentDir is the start-to-end offset, and onSegmentPos is its fraction in 0..1. Squared
	/// length under 0.001 (length ≈ 0.0316) counts as a point.
	/// </summary>
	public static float DistanceToSegmentSqr( Vector3 point, Vector3 segmentStart, Vector3 segmentDir, out float onSegmentPos ) 
	{
		Vector3 diff = point - segmentStart;
		float dirSqrMag = segmentDir.sqrMagnitude;
		
		if( dirSqrMag < 0.001f ) 
		{
			onSegmentPos = 0f;
			return diff.sqrMagnitude; // a point-like segment: the squared distance to its start
		}
	
		float projectedLength = Vector3.Dot( segmentDir, diff ) / dirSqrMag; // Magnitude(Dir) projected on Diff, divided by Magnitude(Dir)^2
		// Clamping gives the closest point on the segment, not the line. Example: start (0,0), dir
		// (2,0), point (3,1) gives 1.5 → 1 and a result of 2.
		projectedLength = projectedLength.Clamp( 0, 1 );
		onSegmentPos = projectedLength;
		
		return (diff - segmentDir*projectedLength).sqrMagnitude;
	}
	
	public static float DistanceToSegmentSqr( Vector2 point, Vector2 segmentStart, Vector2 segmentDir, out float onSegmentPos )
	{
		Vector2 diff = point - segmentStart;
		float dirSqrMag = segmentDir.sqrMagnitude;
		
		if( dirSqrMag < 0.001f )
		{
			onSegmentPos = 0f;
			return diff.sqrMagnitude; // a point-like segment: the squared distance to its start
		}
		
		
		float projectedLength = Vector2.Dot( segmentDir, diff ) / dirSqrMag; // Magnitude(Dir) projected on Diff, divided by Magnitude(Dir)^2
		projectedLength = projectedLength.Clamp( 0, 1 );
		onSegmentPos = projectedLength;
		
		return (diff - segmentDir*projectedLength).sqrMagnitude;
	}

//	d = (B2.y-B1.y) * (A2.x-A1.x) - (B2.x-B1.x) * (A2.y-A1.y)
//	if d == 0 then parallel or collinear
//	u_a = ((B2.x-B1.x) *(A1.y-B1.y) - (B2.y-B1.y) * (A1.x-B1.x))/ d
//	u_b = ((A2.x-A1.x) *(A1.y-B1.y) - (A2.y-A1.y) * (A1.x-B1.x))/ d
//  0<u_a<1 and 0<u_b<1 then they intersect at:
//  intersection.x = A1.x + u_a*(A2.x-A1.x) 
//  intersection.y = A1.y + u_a*(A2.y-A1.y) 
	public enum E_LineLineIntersectResult { Parallel, NotIntersection, Intersection, }
	/// <summary>
	/// Inclusive at the ends, so segments touching at an endpoint intersect. Collinear overlaps
	/// report Parallel.
	/// </summary>
	public static E_LineLineIntersectResult LineLineIntersects( Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 outResPoint )
	{
		outResPoint = new Vector2();
		
		float d = (b2.y-b1.y) * (a2.x-a1.x) - (b2.x-b1.x) * (a2.y-a1.y);
		
		float x = a1.x-b1.x;
		float y = a1.y-b1.y;
		float n_a = (b2.x-b1.x) * (y) - (b2.y-b1.y) * (x);
		float n_b = (a2.x-a1.x) * (y) - (a2.y-a1.y) * (x);
		
		if( d == 0.0f ) // parallel or collinear
		{
			
			return E_LineLineIntersectResult.Parallel;
		}
		// takes five muls and three(or four) divides to compute;
		// uses no trig and sqrts
		
		float denum = 1f / d;
		float progress0 = n_a * denum;
		float progress1 = n_b * denum;
		
		if( (progress0 >= 0.0f) && (progress0 <= 1.0f) && (progress1 >= 0.0f) && (progress1 <= 1.0f) )
		{
             outResPoint = a1 + progress0 * (a2-a1);
		     return E_LineLineIntersectResult.Intersection;
		}
		else
		{
			return E_LineLineIntersectResult.NotIntersection;
		}
	}
	
	/// <summary>
	/// z is 0.
	/// </summary>
	public static Vector3 Vector2to3( Vector2 vec )  
	{
		return new Vector3( vec.x, vec.y );
	}
	 
	public static Vector3 Vector2to3( Vector2 vec, float z ) 
	{
		return new Vector3( vec.x, vec.y, z );
	}
	
	[System.Serializable]
	public class SerializableVector2
	{
		public float x;
		public float y;
		
		public SerializableVector2() {}
		public SerializableVector2( Vector2 v ) { x = v.x; y = v.y; }
		
		public Vector2 Get() { return new Vector2(x,y); }
	}
	
	
	/// <summary>
	/// True only for a positive cross of ab and bc, which excludes collinear points. Example:
	/// (0,0),(1,0),(1,1) gives 1 → true.
	/// </summary>
	public static bool IsTriangleCw( Vector2 a, Vector2 b, Vector2 c )
	{
		Vector2 dir_ab = b - a;
		Vector2 dir_bc = c - b;
		
		float crossProduct = dir_ab.x * dir_bc.y - dir_ab.y * dir_bc.x;
		
		return crossProduct > 0;
	}
	
	/// <summary>
	/// triangleisCW should come from IsTriangleCw on the same a, b, c. A point exactly on an edge
	/// gives a zero dot, which reads as not CW.
	/// </summary>
	public static bool IsPointInsideTriangle( Vector2 point, Vector2 a, Vector2 b, Vector2 c, bool triangleisCW )
	{
		bool pointAcw = Vector2.Dot( new Vector2(point.x-a.x, point.y-a.y), new Vector2(a.y-b.y, b.x-a.x) ) > 0;
		if( pointAcw != triangleisCW ) // CORRECT
			return false;
		
		bool pointBcw = Vector2.Dot( new Vector2(point.x-b.x, point.y-b.y), new Vector2(b.y-c.y, c.x-b.x) ) > 0;
		if( pointBcw != triangleisCW ) // CORRECT
			return false;
		
		bool pointCcw = Vector2.Dot( new Vector2(point.x-c.x, point.y-c.y), new Vector2(c.y-a.y, a.x-c.x) ) > 0;
		if( pointCcw != triangleisCW ) // CORRECT
			return false;
		
		return true;
	}
}
