/*
 * Collects vertices, per-vertex colors, UVs and triangle indices in fixed arrays sized at
 * construction, then copies the used part into a Unity Mesh. Vertices are added first and return
 * their index, and triangles then refer to those indices. The rectangle and box helpers do both
 * steps for four-corner faces. Counts never reset, so later additions extend what SetToMesh
 * writes.
 */
using System;
using UnityEngine;

internal class C_MeshHolder
{
	private readonly uint m_VertsCountMax;
	/// <summary>
	/// Capacity is counted in indices, not triangles: each triangle takes three slots, so a value
	/// of 30 holds ten triangles.
	/// </summary>
	private readonly uint m_TrisCountMax;
	private Vector3[] m_Verts;
	private int[] m_Tris;
	private UnityEngine.Color[] m_Colors;
	private Vector2[] m_UVs;
	/// <summary>
	/// These are the next free slots. Nothing checks them against the maxima, so adding past
	/// capacity throws IndexOutOfRangeException.
	/// </summary>
	private int m_VertsCount = 0;
	private int m_TrisCount = 0;
	
	public C_MeshHolder( uint maxVerts, uint maxTris )
	{
		m_VertsCountMax = maxVerts;
		m_TrisCountMax = maxTris;
		
		m_Verts = new Vector3[ m_VertsCountMax ];
		m_Colors = new UnityEngine.Color[ m_VertsCountMax ];
		m_UVs = new Vector2[ m_VertsCountMax ];
		m_Tris = new int[ m_TrisCountMax ];
		
		m_VertsCount = 0;
		m_TrisCount = 0;
	}
	
	public int AddVertex( Vector3 coord ) { return AddVertex(coord, new Color(1,1,1,1), new Vector2(0,0)); }
	public int AddVertex( Vector3 coord, Color color ) { return AddVertex(coord, color, new Vector2(0,0)); }
	public int AddVertex( Vector3 coord, Color color, Vector2 uv ) 
	{
		m_Verts[ m_VertsCount ] = coord;
		m_Colors[ m_VertsCount ] = color;
		m_UVs[ m_VertsCount ] = uv;
		
		// Returns the slot just written, then advances, so the first vertex is index 0.
		return m_VertsCount++;
	}
	
	public void AddTriangle( int vert0, int vert1, int vert2 ) 
	{
		m_Tris[ m_TrisCount ] = vert0;
		m_TrisCount++;
		m_Tris[ m_TrisCount ] = vert1;
		m_TrisCount++;
		m_Tris[ m_TrisCount ] = vert2;
		m_TrisCount++;
	}
	
	public void AddTriangle( int baseVertex, int offset0, int offset1, int offset2 ) 
	{
		m_Tris[ m_TrisCount ] = baseVertex + offset0;
		m_TrisCount++;
		m_Tris[ m_TrisCount ] = baseVertex + offset1;
		m_TrisCount++;
		m_Tris[ m_TrisCount ] = baseVertex + offset2;
		m_TrisCount++;
	}
	
	public void SetToMesh( Mesh mesh )
	{
		Vector3[] outVertices = new Vector3[ m_VertsCount ];
		UnityEngine.Color[] outColors = new UnityEngine.Color[ m_VertsCount ];
		Vector2[] outUVs = new Vector2[ m_VertsCount ];
		int[] outTriangles = new int[ m_TrisCount ];
		
		Array.Copy(m_Verts, outVertices, m_VertsCount );
		Array.Copy(m_Colors, outColors, m_VertsCount );
		Array.Copy(m_UVs, outUVs, m_VertsCount );
		Array.Copy(m_Tris, outTriangles, m_TrisCount );
		
		// Clearing first removes the old triangles, so a smaller vertex array is not checked
		// against stale indices. Triangles are set last for the same reason.
		mesh.Clear();
        mesh.vertices = outVertices;
        mesh.colors = outColors;
        mesh.uv = outUVs;
        mesh.triangles = outTriangles;
	}
	
	/// <summary>
	/// Emits five faces only: the four sides and the dz-offset face in colorTop. The face at min's
	/// own level is not emitted. One box adds 20 vertices and 10 triangles.
	/// </summary>
	public void AddBox( Vector3 min, Vector3 dx, Vector3 dy, Vector3 dz, Color colorSides, Color colorTop )
	{
		Vector3 v000 = min;
		Vector3 v100 = min + dx;
		Vector3 v010 = min + dy;
		Vector3 v110 = min + dx + dy;

		Vector3 v001 = min + dz;
		Vector3 v101 = min + dx + dz;
		Vector3 v011 = min + dy + dz;
		Vector3 v111 = min + dx + dy + dz;

		AddRectange( v000, v100, v001, v101, colorSides );
		AddRectange( v110, v010, v111, v011, colorSides );
		AddRectange( v010, v000, v011, v001, colorSides );
		AddRectange( v100, v110, v101, v111, colorSides );
		AddRectange( v001, v101, v011, v111, colorTop );
	}
	
	/// <summary>
	/// Triangles (0,1,2) and (1,3,2) split the quad along the v01-v10 diagonal, so with vFirst 4
	/// the stored indices are 4,5,6,5,7,6. Each face gets its own four vertices, so faces keep
	/// separate colors.
	/// </summary>
	public void AddRectange( Vector3 v00, Vector3 v01, Vector3 v10, Vector3 v11, Color color )
	{
		int vFirst = AddVertex( v00, color );
		AddVertex( v01, color );
		AddVertex( v10, color );
		AddVertex( v11, color );

		AddTriangle( vFirst, 0, 1, 2 );
		AddTriangle( vFirst, 1, 3, 2 );	
	}
	
	public void AddRectange( Vector3 v00, Vector2 uv00,
							Vector3 v01, Vector2 uv01, 
							Vector3 v10, Vector2 uv10, 
							Vector3 v11, Vector2 uv11, 
							Color color )
	{
		int vFirst = AddVertex( v00, color, uv00 );
		AddVertex( v01, color, uv01 );
		AddVertex( v10, color, uv10 );
		AddVertex( v11, color, uv11 );

		AddTriangle( vFirst, 0, 1, 2 );
		AddTriangle( vFirst, 1, 3, 2 );		
	}
	
	public void AddMappedRectange( Vector3 v00, Vector2 uv00,
							Vector3 v01, Vector2 uv01, 
							Vector3 v10, Vector2 uv10, 
							Vector3 v11, Vector2 uv11, 
							Color color )
	{
		int vFirst = AddVertex( v00, color, uv00 );
		AddVertex( v01, color, uv01 );
		AddVertex( v10, color, uv10 );
		AddVertex( v11, color, uv11 );

		AddTriangle( vFirst, 0, 1, 2 );
		AddTriangle( vFirst, 1, 3, 2 );		
	}
}
