using UnityEngine;

// variants of the next move tried by the AI search: a grid of (accel, steer) coefs simulated by the car's physics
public class PossibleMoves
{
	public enum E_PointsDensity
	{
		Low,
		Medium,
		High,
	}

	Car m_Car;
	float m_StepSec;
	int m_AccelCount;
	int m_SteerCount;

	public void Init(float stepSec, Car car, E_PointsDensity density)
	{
		m_StepSec = stepSec;
		m_Car = car;
		GetGrid(density, out m_AccelCount, out m_SteerCount);
	}

	public static int GetVariantsCount(E_PointsDensity density)
	{
		int accelCount, steerCount;
		GetGrid(density, out accelCount, out steerCount);
		return accelCount * steerCount;
	}

	static void GetGrid(E_PointsDensity density, out int accelCount, out int steerCount)
	{
		switch (density)
		{
			case E_PointsDensity.Low: accelCount = 3; steerCount = 3; break;
			case E_PointsDensity.Medium: accelCount = 3; steerCount = 5; break;
			default: accelCount = 5; steerCount = 7; break;
		}
	}

	// variant 0 = full throttle straight; then steering 0, +, -, ++, -- ... for each accel from 1 down to -1
	public bool GetPossibleMove(Vector2 moveDir, Vector2 pos, int variant, out Vector2 selPos, out Vector2 newDir, out NextMoveShape.S_Coefs coefs)
	{
		int steerIndex = variant % m_SteerCount;
		// The row, variant / steerCount, maps accel linearly from 1 down to -1, e.g. 3 rows give
		// 1, 0, -1.
		float accel = 1f - 2f * (variant / m_SteerCount) / (m_AccelCount - 1);
		// Odd indices steer positive and even ones negative, e.g. 5 columns give 0, +0.5, -0.5,
		// +1, -1.
		float steer = ((steerIndex % 2 == 1) ? 1f : -1f) * ((steerIndex + 1) / 2) / (m_SteerCount / 2);
		coefs = new NextMoveShape.S_Coefs(accel, steer);

		selPos = pos;
		newDir = moveDir;
		Vector2 relPos, relMove;
		// Coefs are set before the range check so the out value is always filled; variants past
		// the grid return false.
		if (variant >= m_AccelCount * m_SteerCount || !m_Car.GetPossibleNextMoveRelative(moveDir.magnitude, m_StepSec, coefs, out relPos, out relMove))
		{
			return false;
		}

		// relative moves are made heading (0,1), x to the right
		Vector2 forw = moveDir.normalized;
		// Clockwise perpendicular, so forw (0,1) maps to right (1,0).
		Vector2 right = new Vector2(forw.y, -forw.x);
		selPos = pos + relPos.y * forw + relPos.x * right;
		newDir = relMove.y * forw + relMove.x * right;
		return true;
	}
}
