/*
 * Stores a polygon of sampled positions, where each border or inside sample carries a movement
 * direction and accel/steer coefficients, plus a center, car start position and start direction
 * set by Finalize. AddBorder and AddInside append samples, and the order of the border samples
 * defines the polygon edges, closing from the last sample back to the first. GetNextMove either
 * maps a world position into the shape and returns the nearest sample's direction and
 * coefficients, or finds the sample whose coefficients best match given ones. A blending
 * constructor morphs between two shapes, and the render methods draw the border loop, a triangle
 * fan around the center, or the raw samples.
 */
#define ALLOW_RENDER_HELPER

using UnityEngine;
using System.Collections.Generic;

public class NextMoveShape
{
	/// <summary>
	/// Acceleration and steering pair stored with each sample and compared with DifferenceSqr.
	/// </summary>
	[System.Serializable]
	public struct S_Coefs
	{
		public float m_Accel;
		public float m_Steer;

		public S_Coefs(float accel, float steer)
		{
			m_Accel = accel;
			m_Steer = steer;
		}

		public override string ToString()
		{
			return "(acc:" + m_Accel + " steer:" + m_Steer + ")"; 
		}

		/// <summary>
		/// Squared Euclidean distance in (accel, steer) space, e.g. (1,0) against (0,2) gives 1 + 4
		/// = 5; the square root is skipped because the shown caller only compares values.
		/// </summary>
		public float DifferenceSqr(S_Coefs other)
		{
			float t1 = m_Accel - other.m_Accel;
			float t2 = m_Steer - other.m_Steer;
			return t1 * t1 + t2 * t2;
		}
	}


	/// <summary>
	/// Slot for the nearest-sample search; the default constructor starts at float.MaxValue so any
	/// smaller distance replaces it.
	/// </summary>
	class SortRecord
	{
		public float m_DistSqr;
		public S_Record m_Rec;

		public SortRecord()
		{
			m_DistSqr = float.MaxValue;
		}

		public SortRecord(float distSqr, S_Record rec)
		{
			m_DistSqr = distSqr;
			m_Rec = rec;
		}
	}

	struct S_Record
	{
		public readonly Vector2 m_WorldPos;
		public readonly Vector2 m_MovementDir;//normalized
		public readonly S_Coefs m_Coefs;
		//specific case: we know the next pos as circle intersection so we can reuse precalculated data
		public readonly int m_MorphHelpId;

		public S_Record(Vector2 pos, Vector2 newMovementDir, S_Coefs coefs, int morphHelpId)
		{
			m_WorldPos = pos;
			m_MovementDir = newMovementDir;
			m_Coefs = coefs;
			m_MorphHelpId = morphHelpId;
		}

		public void RenderMovementDir(RenderHelper renderHelper, Color color)
		{
			Vector2 end = m_WorldPos + m_MovementDir;
			renderHelper.AddLine(m_WorldPos, end, color);
		}

		public void Render(RenderHelper renderHelper, Color color)
		{
			renderHelper.AddLineCross(new Vector3(m_WorldPos.x, m_WorldPos.y, 0), new Vector3(0.05f, 0, 0), color);
		}
	}

	/// <summary>
	/// Index step used when rendering: 1 draws every border record, 2 draws every second one.
	/// </summary>
	private const int c_RenderShapeDetails_Full = 1;
	private const int c_RenderShapeDetails_Low = 2;

	//internal data
	Vector2 m_Center;
	Vector2 m_CarStartPos;
	Vector2 m_CarStartMoveDir;

	/// <summary>
	/// Consecutive records, wrapping from last to first, form the polygon edges used by rendering
	/// and ValidePositionIntoShape.
	/// </summary>
	List<S_Record> m_Border = new List<S_Record>(32);
	List<S_Record> m_Inside = new List<S_Record>(128);

	public NextMoveShape()
	{
	}

	// shape blended between two shapes (animation), border records paired by their morph helper id
	public NextMoveShape(NextMoveShape from, NextMoveShape to, float blend01)
	{
		// blend01 of 0 reproduces from and 1 reproduces to, e.g. 0.25 gives 0.75 * from + 0.25 *
		// to.
		float fromPower01 = 1f - blend01;
		m_Center = fromPower01 * from.m_Center + blend01 * to.m_Center;
		m_CarStartPos = fromPower01 * from.m_CarStartPos + blend01 * to.m_CarStartPos;
		m_CarStartMoveDir = fromPower01 * from.m_CarStartMoveDir + blend01 * to.m_CarStartMoveDir;

		// The result follows to's border order and count; a position is lerped from the from
		// record with the same morph id, or stays at to's position if no id matches, while
		// direction and coefs come from to.
		foreach (S_Record rec in to.m_Border)
		{
			Vector2 fromPos = rec.m_WorldPos;
			foreach (S_Record fromRec in from.m_Border)
			{
				if (fromRec.m_MorphHelpId == rec.m_MorphHelpId)
				{
					fromPos = fromRec.m_WorldPos;
					break;
				}
			}
			m_Border.Add(new S_Record(fromPower01 * fromPos + blend01 * rec.m_WorldPos, rec.m_MovementDir, rec.m_Coefs, rec.m_MorphHelpId));
		}
		// Inside samples are copied from to without blending.
		m_Inside.AddRange(to.m_Inside);
	}

	//methods
	public Vector2 GetCenterWorldCoors()
	{
		return m_Center;
	}

	public Vector2 GetCarStartPos()
	{
		return m_CarStartPos;
	}

	public Vector2 GetCarStartMoveDir()
	{
		return m_CarStartMoveDir;
	}

	/// <summary>
	/// Sets the center that fan rendering, the radius and the containment test measure from; in a
	/// default-constructed shape it stays zero until this is called.
	/// </summary>
	public void Finalize(Vector2 worldCenter, Vector2 carStartPos, Vector2 carStartMoveDir)
	{
		m_Center = worldCenter;
		m_CarStartPos = carStartPos;
		m_CarStartMoveDir = carStartMoveDir;
	}

	public void AddBorder(Vector2 pos, Vector2 newMovementDir, S_Coefs coefs, int morphHelpId)
	{
		m_Border.Add(new S_Record(pos, newMovementDir, coefs, morphHelpId));
	}

	public void AddInside(Vector2 pos, Vector2 newMovementDir, S_Coefs coefs)
	{
		m_Inside.Add(new S_Record(pos, newMovementDir, coefs, -1));
	}

	public void RenderBorder(MeshRender.MeshInitData initData, Color color, float lineWidth, bool lowerDetails)
	{
		int renderShapeDetails = lowerDetails ? c_RenderShapeDetails_Low : c_RenderShapeDetails_Full;
		// Low detail takes every second record, e.g. 7 records give count 3 (indices 0, 2, 4)
		// before the closing vertex.
		int count = m_Border.Count / renderShapeDetails;
		// Needs at least one border record, because the closing vertex reads m_Border[0].
		List<Vector3> verts = new List<Vector3>(count + 1);

		int idx = 0;
		for (int i = 0; i < count; i++)
		{
			verts.Add(m_Border[idx].m_WorldPos);
			idx += renderShapeDetails;
		}

		//wrap to the start pos
        verts.Add(m_Border[0].m_WorldPos);

		int collsSize = 2 * count;
		List<Color> cols = new List<Color>(collsSize);
		for (int i = 0; i < collsSize; i++)
		{
			cols.Add(color);
		}
		initData.AddPrimitive(new MeshRender.LinesDef(verts, cols, lineWidth, true, MeshRender.LinesDef.E_LineType.beginEnd));
	}

	public void RenderInside(MeshRender.MeshInitData initData, Color color, bool lowerDetails)
	{
		float zCoor = 0;
		int renderShapeDetails = lowerDetails ? c_RenderShapeDetails_Low : c_RenderShapeDetails_Full;
		// Starts prev at the last index the loop will visit so the first triangle closes the fan,
		// e.g. 7 records at step 2 give 2 * (6 / 2) = 6, and the loop visits 0, 2, 4, 6.
		int idx = renderShapeDetails * ((m_Border.Count - 1) / renderShapeDetails);

		Vector3 prev = new Vector3(m_Border[idx].m_WorldPos.x, m_Border[idx].m_WorldPos.y, zCoor);
		Vector3 center = new Vector3(m_Center.x, m_Center.y, zCoor);
		for (int i = 0; i < m_Border.Count; i += renderShapeDetails)
		{
			Vector3 curr = new Vector3(m_Border[i].m_WorldPos.x, m_Border[i].m_WorldPos.y, zCoor);
			initData.AddPrimitive(new MeshRender.TriangleDef(prev, curr, center, color, color, color));
			prev = curr;
		}
	}

	public void RenderInternalRecords(RenderHelper renderHelper, Color color)
	{
		foreach (S_Record rec in m_Border)
		{
			rec.Render(renderHelper, color);
		}

		foreach (S_Record rec in m_Inside)
		{
			rec.Render(renderHelper, color);
		}
	}

	public void RenderNextMoves(RenderHelper renderHelper, Color color)
	{
		foreach (S_Record rec in m_Border)
		{
			rec.RenderMovementDir(renderHelper, color);
		}

		foreach (S_Record rec in m_Inside)
		{
			rec.RenderMovementDir(renderHelper, color);
		}
	}

	public void GetNextMove(Vector2 worldPosInput, out Vector2 outPosInside, out Vector2 outNextMovementDir, out S_Coefs coefs)
	{
		bool posIsInShape = ValidePositionIntoShape(worldPosInput, out outPosInside, out outNextMovementDir, out coefs);
		// Outside the shape, the clamped point and its edge-interpolated direction and coefs are
		// returned unchanged; inside, direction and coefs are replaced by those of the nearest
		// sample.
		if (posIsInShape)
		{
			// With one slot TestInsert reduces to a minimum search; a larger maxElements keeps the
			// nearest ones sorted, but only slot 0 is read.
			int maxElements = 1;
			SortRecord[] closestRecs = new SortRecord[maxElements];
			for (int i=0; i<maxElements; ++i)
			{
				closestRecs[i] = new SortRecord();
			}

			foreach (S_Record rec in m_Border)
			{
				float distSqr = (rec.m_WorldPos - outPosInside).sqrMagnitude;
				TestInsert(distSqr, rec, closestRecs);
			}
			
			foreach (S_Record rec in m_Inside)
			{
				float distSqr = (rec.m_WorldPos - outPosInside).sqrMagnitude;
				TestInsert(distSqr, rec, closestRecs);
			}

			// If both lists are empty, slot 0 still holds a default record, so direction and coefs
			// come out zero.
			outNextMovementDir = closestRecs[0].m_Rec.m_MovementDir;
			coefs = closestRecs[0].m_Rec.m_Coefs;
		}
	}

	/// <summary>
	/// Keeps the array sorted by ascending distance: the first slot with a larger distance takes
	/// the record, later entries shift down one, and the last entry drops out.
	/// </summary>
	private void TestInsert(float distSqr, S_Record rec, SortRecord[] closestsRecs)
	{
		for (int i = 0; i < closestsRecs.Length; ++i)
		{
			if (closestsRecs[i].m_DistSqr > distSqr)
			{
				for (int j = closestsRecs.Length - 1; j > i; --j)
				{
					closestsRecs[j] = closestsRecs[j - 1];
				}

				closestsRecs[i] = new SortRecord(distSqr, rec);
				break;
			}
		}
	}

	/// <summary>
	/// Border samples are checked before inside ones, and the strict comparison keeps the first of
	/// equal matches; with no samples the zeroed default record is returned.
	/// </summary>
	public void GetNextMove(S_Coefs inCoefs, out Vector2 outPosInside, out Vector2 outNextMovementDir)
	{
		float minDist = float.MaxValue;
		S_Record closestPoint = new S_Record();

		foreach (S_Record rec in m_Border)
		{
			float dist = rec.m_Coefs.DifferenceSqr(inCoefs);
			if (dist < minDist)
			{
				minDist = dist;
				closestPoint = rec;
			}
		}

		foreach (S_Record rec in m_Inside)
		{
			float dist = rec.m_Coefs.DifferenceSqr(inCoefs);
			if (dist < minDist)
			{
				minDist = dist;
				closestPoint = rec;
			}
		}

		outNextMovementDir = closestPoint.m_MovementDir;
		outPosInside = closestPoint.m_WorldPos;
	}

	/// <summary>
	/// Compares squared distances and takes one root at the end; an empty border gives 0.
	/// </summary>
	public float GetRadiusOfCenterCircumscribedCircle()
	{
		float farestDistSqr = 0;
		foreach (S_Record rec in m_Border)
		{
			float distSqr = (rec.m_WorldPos - m_Center).sqrMagnitude;
			if (distSqr > farestDistSqr)
			{
				farestDistSqr = distSqr;
			}
		}
		return Mathf.Sqrt(farestDistSqr);
	}

	/// <summary>
	/// Counts the border edges that MathUtils.LineLineIntersects reports as crossing the line from
	/// the input to m_Center; an even count returns the input with true, an odd count returns the
	/// crossing nearest the input with false.
	/// </summary>
	private bool ValidePositionIntoShape(Vector2 worldPosInput, out Vector2 outPosInside, out Vector2 outNextMovementDir, out S_Coefs outCoefs)
	{
		// i0 trails i1 and starts at the last record, so the first edge tested is the closing edge
		// from last to first.
		int i0 = m_Border.Count - 1;
		int closestsIntersecCount = 0;
		float distanceMinSqr = float.MaxValue;
		Vector2 closestPoint = m_Center;
		outCoefs = new S_Coefs();
		outNextMovementDir = new Vector2();

		for (int i1 = 0; i1 < m_Border.Count; ++i1)
		{
			Vector2 intersecPoint;
			MathUtils.E_LineLineIntersectResult lineLineRes = MathUtils.LineLineIntersects(worldPosInput, m_Center, m_Border[i0].m_WorldPos, m_Border[i1].m_WorldPos, out intersecPoint);
			if (lineLineRes == MathUtils.E_LineLineIntersectResult.Intersection)
			{
				++closestsIntersecCount;
				float distSqr = (intersecPoint - worldPosInput).sqrMagnitude;

				if (distSqr < distanceMinSqr)
				{
					distanceMinSqr = distSqr;
					closestPoint = intersecPoint;
					// Each endpoint is weighted by the distance to the other endpoint, e.g. on an
					// edge of length 4 hit 1 from i0, i0 gets 3/4 and i1 gets 1/4.
					float w1 = (intersecPoint - m_Border[i0].m_WorldPos).magnitude;
					float w2 = (intersecPoint - m_Border[i1].m_WorldPos).magnitude;
					float sum = w1 + w2;
					w1 = w2 / sum;
					w2 = 1.0f - w1;
					outCoefs.m_Accel = w1 * m_Border[i0].m_Coefs.m_Accel + w2 * m_Border[i1].m_Coefs.m_Accel;
					outCoefs.m_Steer = w1 * m_Border[i0].m_Coefs.m_Steer + w2 * m_Border[i1].m_Coefs.m_Steer;
					outNextMovementDir = w1 * m_Border[i0].m_MovementDir + w2 * m_Border[i1].m_MovementDir;
				}
			}

			i0 = i1;
		}

		bool ret = false;
		if (closestsIntersecCount % 2 == 0)
		{
			outPosInside = worldPosInput;
			ret = true;
		} else
		{
			outPosInside = closestPoint;
		}

		return ret;
	}
}
