/*
 * A piecewise-linear function through (x,y) vertices added in ascending x order. GetValue
 * interpolates between neighbouring vertices and holds the end values outside the range.
 */
using System.Collections.Generic;
using UnityEngine;

public class LinearGraph
{
	private List<Vector2> m_Values = null;
	
	public LinearGraph() 
	{ 
		m_Values = new List<Vector2>(2);
	} 
	
	public LinearGraph(LinearGraph otherGraph) 
	{ 
		m_Values = new List<Vector2>(otherGraph.m_Values.Count);
		m_Values.AddRange( otherGraph.m_Values );
	} 
	
	public LinearGraph(int expectedValuesCount) 
	{ 
		m_Values = new List<Vector2>( expectedValuesCount );
	} 
	
	/// <summary>
	/// Blends each vertex in place by index, so the target needs at least as many vertices. With
	/// power 0.25, (0,0) moving toward (4,8) becomes (1,2).
	/// </summary>
	public void InterpolateTo( LinearGraph target, float targetPower01 )
	{
		float sourcePower01 = 1f - targetPower01;
		
		for( int index = 0; index < m_Values.Count; index++ )
		{
			Vector2 value = m_Values[index];
			Vector2 targetValue = target.m_Values[index];
			
			value.x = sourcePower01 * value.x + targetPower01 * targetValue.x;
			value.y = sourcePower01 * value.y + targetPower01 * targetValue.y;
			m_Values[index] = value;
		}
	}
	
	public void AddGraphVertex( float x, float y )
	{
		m_Values.Add( new Vector2(x,y) );
	}
	
	public float GetValue( float x )
	{
		if( x <= m_Values[0].x )
		{
			return m_Values[0].y;
		}
		else
		{
			// Stops at the first vertex whose x is not below the query, and the previous vertex
			// lies below it, so with sorted x the interval length is never zero. Example: vertices
			// (0,0),(2,10) and x 1.5 give 0.75 along the interval, so 7.5. An empty graph throws
			// at m_Values[0].
			int afterIndex = 1;
			while( afterIndex < m_Values.Count && x > m_Values[afterIndex].x ) 
				afterIndex++;
	
			if( afterIndex == m_Values.Count )
			{
				return m_Values[m_Values.Count - 1].y;
			}
			else
			{
				float intervalLength = m_Values[afterIndex].x - m_Values[afterIndex-1].x;
				float intervalPos01 = (x - m_Values[afterIndex-1].x) / intervalLength;
				return  (1.0f-intervalPos01) * m_Values[afterIndex-1].y + intervalPos01 * m_Values[afterIndex].y;
				
			}
		}
	}
	
	public int DbgGetValuesCount() 
	{
		return m_Values != null ? m_Values.Count : 0; 
	}
	
	public void Multiply( float multX, float multY )
	{
		for( int i = 0; i < m_Values.Count; i++ )
		{
			m_Values[i] = new Vector2( m_Values[i].x * multX, m_Values[i].y * multY );
		}
	}
}
