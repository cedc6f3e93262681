/*
 * Collects debug drawing requests and draws them with Unity's immediate-mode GL API, and manages
 * 3D text labels that scale with camera distance. The AddLine variants write into fixed-size
 * buffers that Render drains. Plain and 2D lines are cleared after each Render, while timed lines
 * stay until the time summed by Update passes their deadline. Text labels are instantiated from a
 * loaded template under the scene's runtime root. They are kept in a list that Update rescales
 * each frame and prunes once a label's renderer has been disabled. A single instance is created
 * with CreateInstance and reached through GetInstance.
 */
#define ALLOW_RENDER_HELPER

using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class RenderHelper
{
	private static RenderHelper s_Instance = null;

	private GameObject m_DebugText3DTempate;

	public static void CreateInstance()
	{
		s_Instance = new RenderHelper();
	}

	public static void DestroyInstance()
	{
		s_Instance = null;
	}

	public static RenderHelper GetInstance()
	{
		return s_Instance;
	}

	public static Transform GetRuntimeRootTransform()
	{
		return m_RuntimeRootTransform;
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void Update(float timeSec, Vector3 cameraPos)
	{
		CpuProfiler.GetInstance().BeginBlock("RenderHelper.Update");
		// Timed lines compare their deadline against this running sum, so they only expire as
		// Update keeps being called.
		m_CurrentTime += timeSec;
		for (int i = 0; i < m_RenderObjects.Count; i++)
		{
			// A false result means the object's renderer was disabled through Destroy; the object
			// is erased and removed by moving the last element into its slot, which changes list
			// order.
			if (!m_RenderObjects[i].Update(cameraPos))
			{
				m_RenderObjects[i].Erase();
				m_RenderObjects[i] = m_RenderObjects[m_RenderObjects.Count - 1];
				m_RenderObjects.RemoveAt(m_RenderObjects.Count - 1);
				// Stepping back makes the moved element get checked in this pass, e.g. with three
				// objects failing at index 0, the former index 2 is examined next.
				--i;
			}
		}
	}

	// Call once a frame.
	[Conditional("ALLOW_RENDER_HELPER")]
	public void AddLine(Vector3 start, Vector3 goal, Color color)
	{
		// Lines beyond the 4096 capacity are dropped without notice; Render resets the count, so a
		// line that should stay visible must be added again every frame.
		if (m_LinesCount < m_LinesBuf.Length)
		{
			m_LinesBuf[m_LinesCount].Set(start, goal, color);
			++m_LinesCount;
		}
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void AddLine(Vector3 start, Vector3 goal, Color color, float lifeTime)
	{
		// The deadline is stored as absolute time, e.g. added at 3.0 with lifeTime 2 the line is
		// drawn while the summed time stays below 5.0; beyond 1024 pending lines new ones are
		// dropped.
		if (m_LinesLifeTimeCount < m_LinesLifeTimeBuf.Length)
		{
			m_LinesLifeTimeBuf[m_LinesLifeTimeCount].Set(start, goal, color, m_CurrentTime + lifeTime);
			++m_LinesLifeTimeCount;
		}
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void AddLine2D(Vector2Int start, Vector2Int goal, Color color)
	{
		// Coordinates are screen pixels with y counted from the top, converted in Render; at most
		// 2048 are kept per frame.
		if (m_Lines2DCount < m_Lines2DBuf.Length)
		{
			m_Lines2DBuf[m_Lines2DCount].Set(start, goal, color);
			++m_Lines2DCount;
		}
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void AddLineCross(Vector3 center, Vector3 oneHalfEdge, Color color)
	{
		AddLine(center - oneHalfEdge, center + oneHalfEdge, color);
		// Example: a half edge of (1,0,0) gives (0,1,0), so the two lines form a plus sign in the
		// XY plane.
		Vector3 otherSideEdge = new Vector3(-oneHalfEdge.y, oneHalfEdge.x, oneHalfEdge.z); // Rotated by 90 degrees.
		AddLine(center - otherSideEdge, center + otherSideEdge, color);
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void AddEllipseXY(Ellipse ellipse, Color color, int numSegments)
	{
		// Points lie on an axis-aligned ellipse in the local XY plane, starting at angle 0, and
		// are rotated so local x points along m_NormalizedDir. With numSegments 4 the goal points
		// sit at 90, 180, 270 and 360 degrees, the last one closing back onto the start.
		float radInc = 2.0f * Mathf.PI / numSegments;
		float angle = 0.0f;
		Quaternion rotation = Quaternion.FromToRotation(new Vector3(1.0f, 0.0f, 0.0f), ellipse.m_NormalizedDir);
		Vector3 lineStart = new Vector3(ellipse.m_Radius0, 0.0f, 0.0f);
		lineStart = rotation * lineStart;
		lineStart += ellipse.m_Pos;
		for (int i = 0; i < numSegments; ++i)
		{
			angle += radInc;
			Vector3 lineGoal = new Vector3(Mathf.Cos(angle) * ellipse.m_Radius0, Mathf.Sin(angle) * ellipse.m_Radius1, 0.0f);
			lineGoal = rotation * lineGoal;
			lineGoal += ellipse.m_Pos;
			AddLine(lineStart, lineGoal, color);
			lineStart = lineGoal;
		}
	}

	/// <summary>
	/// Handle given to callers; it only lets them ask for the object to go away.
	/// </summary>
	public interface I_RenderObject
	{
		void Destroy();
	}

	/// <summary>
	/// Adds the per-frame hooks used by RenderHelper.Update: Update reports whether the object is
	/// still alive, and Erase releases it.
	/// </summary>
	public interface C_RenderObject : I_RenderObject
	{
		bool Update(Vector3 cameraPos);
		void Erase();
	}

	public I_RenderObject CreateText3D(Vector3 worldPos, string text, float scale, float minSize, float maxSize)
	{
		C_RenderObject renderObject = new C_Text3D(worldPos, text, scale, minSize, maxSize,
													m_RuntimeRootTransform, m_DebugText3DTempate);
		// The object lives until Destroy is called on the returned handle and the next Update
		// removes it.
		m_RenderObjects.Add(renderObject);
		return renderObject;
	}

	public I_RenderObject CreateText3D(Vector3 worldPos, string text)
	{
		return CreateText3D(worldPos, text, 1.0f, 0.001f, 0.05f);
	}

	public class C_Text3D : I_RenderObject, C_RenderObject
	{
		private GameObject m_GameObject = null;
		private float m_MinSize;
		private float m_MaxSize;
		private float m_Scale;

		public C_Text3D(Vector3 worldPos, string text, float scale, float minSize, float maxSize,
							Transform root, GameObject template)
		{
			// The template must carry TextMesh and MeshRenderer components, which this class
			// reads.
			m_GameObject = GameObject.Instantiate(template, worldPos, template.transform.localRotation)
								as GameObject;
			m_GameObject.transform.parent = root;
			m_MinSize = minSize;
			m_MaxSize = maxSize;
			m_Scale = scale;

			TextMesh textMesh = m_GameObject.GetComponent<TextMesh>();
			textMesh.text = text;
			textMesh.anchor = TextAnchor.MiddleCenter;
		}

		public bool Update(Vector3 cameraPos)
		{
			bool ret = true;
			if (m_GameObject.GetComponent<MeshRenderer>().enabled)
			{
				float distance = Vector3.Distance(m_GameObject.transform.position, cameraPos);
				// Size grows linearly with camera distance, e.g. scale 1 at distance 10 gives
				// 0.12, which is clamped to 0.05 with the default limits. The negated x scale
				// mirrors the mesh horizontally.
				float newSize = m_Scale * 0.012f * distance;
				newSize = MathUtils.Clamp(newSize, m_MinSize, m_MaxSize);
				m_GameObject.transform.localScale = new Vector3(-newSize, newSize, newSize);
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		// RenderHelper-internal only!
		public void Erase()
		{
			GameObject.Destroy(m_GameObject);
			m_GameObject = null;
		}

		// Doesn't destroy immediately - just disables renderer.
		public void Destroy()
		{
			// The disabled renderer makes the next Update return false, so RenderHelper then
			// erases the object.
			m_GameObject.GetComponent<MeshRenderer>().enabled = false;
		}
	}

	private struct S_Line
	{
		public Vector3 m_Start;
		public Vector3 m_Goal;
		public Color m_Color;

		public void Set(Vector3 start, Vector3 goal, Color color)
		{
			m_Start = start;
			m_Goal = goal;
			m_Color = color;
		}
	}

	private struct S_Line2D
	{
		public Vector2Int m_Start;
		public Vector2Int m_Goal;
		public Color m_Color;

		public void Set(Vector2Int start, Vector2Int goal, Color color)
		{
			m_Start = start;
			m_Goal = goal;
			m_Color = color;
		}
	}

	private struct S_LineLifeTime
	{
		public float m_TimeToDie;
		public S_Line m_Line;

		public void Set(Vector3 start, Vector3 goal, Color color, float timeToDie)
		{
			m_Line.Set(start, goal, color);
			m_TimeToDie = timeToDie;
		}
	}

	private Material m_VertexColorMaterial;
	private float m_CurrentTime;
	private S_Line[] m_LinesBuf;
	private int m_LinesCount;
	private S_LineLifeTime[] m_LinesLifeTimeBuf;
	private int m_LinesLifeTimeCount;
	private S_Line2D[] m_Lines2DBuf;
	private int m_Lines2DCount;
	private List<C_RenderObject> m_RenderObjects;
	/// <summary>
	/// Static so GetRuntimeRootTransform works without the instance; it is null until the
	/// constructor has run.
	/// </summary>
	private static Transform m_RuntimeRootTransform = null;

	private RenderHelper()
	{
		// Requires a scene object named _RuntimeRoot and the Objects/Dbg3DText resource to exist.
		GameObject runtimeRoot = GameObject.Find("_RuntimeRoot");
		m_RuntimeRootTransform = runtimeRoot.transform;

		m_DebugText3DTempate = Resources.Load("Objects/Dbg3DText") as GameObject; 

		// Built from shader source: alpha blending, no depth writes, no culling, with per-vertex
		// colour taken from GL.Color.
		m_VertexColorMaterial = new Material("Shader \"Lines/Colored Blended\" " +
			"{SubShader { Pass { " +
			"    Blend SrcAlpha OneMinusSrcAlpha " +
			"    ZWrite Off Cull Off Fog { Mode Off } " +
			"    BindChannels { " +
			"     Bind \"vertex\", vertex Bind \"color\", color }} } }");
		m_VertexColorMaterial.hideFlags = HideFlags.HideAndDontSave;
		m_VertexColorMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
		m_LinesBuf = new S_Line[4096];
		m_LinesCount = 0;
		m_LinesLifeTimeBuf = new S_LineLifeTime[1024];
		m_LinesLifeTimeCount = 0;
		m_Lines2DBuf = new S_Line2D[2048];
		m_Lines2DCount = 0;
		m_CurrentTime = 0.0f;
		m_RenderObjects = new List<C_RenderObject>(8);
	}

	[Conditional("ALLOW_RENDER_HELPER")]
	public void Render()
	{
		// Plain and timed lines share one GL.LINES batch in world space.
		m_VertexColorMaterial.SetPass(0);
		GL.Begin(GL.LINES);
		for (int i = 0; i < m_LinesCount; ++i)
		{
			GL.Color(m_LinesBuf[i].m_Color);
			GL.Vertex(m_LinesBuf[i].m_Start);
			GL.Vertex(m_LinesBuf[i].m_Goal);
		}
		m_LinesCount = 0;
		for (int i = 0; i < m_LinesLifeTimeCount; ++i)
		{
			if(m_LinesLifeTimeBuf[i].m_TimeToDie > m_CurrentTime)
			{
				GL.Color(m_LinesLifeTimeBuf[i].m_Line.m_Color);
				GL.Vertex(m_LinesLifeTimeBuf[i].m_Line.m_Start);
				GL.Vertex(m_LinesLifeTimeBuf[i].m_Line.m_Goal);
			}
			else
			{
				// Expired lines are removed by moving the last live entry into this slot and
				// revisiting the same index.
				--m_LinesLifeTimeCount;
				m_LinesLifeTimeBuf[i] = m_LinesLifeTimeBuf[m_LinesLifeTimeCount];
				--i;
			}
		}
		GL.End();

		GL.PushMatrix();
		GL.LoadOrtho();
		GL.Begin(GL.LINES);
		// LoadOrtho maps 0..1 to the screen with y up, so pixels are divided by the screen size
		// and y is flipped, e.g. on 800x600 the pixel (400,150) becomes (0.5, 0.75).
		float invW = 1.0f / ScreenInfo.width;
		float invH = 1.0f / ScreenInfo.height;
		Vector3 start3D = new Vector3();
		for (int i = 0; i < m_Lines2DCount; ++i)
		{
			GL.Color(m_Lines2DBuf[i].m_Color);
			start3D.Set(invW * m_Lines2DBuf[i].m_Start.x, 1.0f - invH * m_Lines2DBuf[i].m_Start.y, 0.0f);
			GL.Vertex(start3D);
			start3D.Set(invW * m_Lines2DBuf[i].m_Goal.x, 1.0f - invH * m_Lines2DBuf[i].m_Goal.y, 0.0f);
			GL.Vertex(start3D);
		}
		m_Lines2DCount = 0;
		GL.End();
		GL.PopMatrix();
	}
}
