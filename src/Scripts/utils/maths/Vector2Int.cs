/*
 * An integer 2D vector with component-wise min, max, arithmetic and value equality.
 */
using UnityEngine;

public struct Vector2Int
{
	public Vector2Int( int inX, int inY ) { x = inX; y = inY; }
	public Vector2Int( Vector2Int other ) { x = other.x; y = other.y; }
	
	public int x;
	public int y;
	
	public static Vector2Int s_Zero = new Vector2Int(0,0);
	public static Vector2Int s_One = new Vector2Int(1,1);

	
	public override string ToString ()
	{
		return "(" + x + "," + y + ")";
	}
	
	public override bool Equals(object o)
	{
		try
		{
			// Unboxing throws for null or any other type, and the catch turns that into false.
			return this == (Vector2Int)o;
		}
		catch
		{
			return false;
		}
	}
	
	public override int GetHashCode ()
	{
		// Equal vectors have equal sums, so this stays consistent with ==; (1,2) and (2,1) share a
		// hash.
		return x + y;
	}
	
	public static Vector2Int MinValue( Vector2Int a, Vector2Int b )
	{
		// Each component is picked separately, so (1,5) and (3,2) give (1,2) here and (3,5) from
		// MaxValue.
		return new Vector2Int( (a.x < b.x) ? a.x : b.x, (a.y < b.y) ? a.y : b.y );
	}
	
	public static Vector2Int MaxValue( Vector2Int a, Vector2Int b )
	{
		return new Vector2Int( (a.x > b.x) ? a.x : b.x, (a.y > b.y) ? a.y : b.y );
	}
	
	public static bool operator ==( Vector2Int a, Vector2Int b ) { return a.x == b.x && a.y == b.y; }
	public static bool operator !=( Vector2Int a, Vector2Int b ) { return a.x != b.x || !(a.y == b.y); }
	public static Vector2Int operator +( Vector2Int a, Vector2Int b ) { return new Vector2Int(a.x+b.x, a.y+b.y); }
	public static Vector2Int operator -( Vector2Int a, Vector2Int b ) { return new Vector2Int(a.x-b.x, a.y-b.y); }
}
