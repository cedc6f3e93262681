using UnityEngine;
using System.Collections.Generic;

public class Pathfinding
{
	private class S_TrajectoryPos
	{
		public readonly Car m_Car;
		public readonly Vector2 m_PosSelected;//this is result of a variants
		public Vector2 m_MovementAtSelectedPos;
		public NextMoveShape.S_Coefs m_Coefs;
		public int m_VariantIdToNext;
		
		public readonly int m_VariantsCount;

		public S_TrajectoryPos(Car car, Vector2 posSelected, Vector2 movementAtPosSelected, NextMoveShape.S_Coefs coefs, PossibleMoves.E_PointsDensity density)
		{
			m_Car = car;
			m_PosSelected = posSelected;
			m_MovementAtSelectedPos = movementAtPosSelected;
			m_VariantIdToNext = 0;
			m_Coefs = coefs;
			m_VariantsCount = PossibleMoves.GetVariantsCount(density);
		}

		public bool IncreaseVariant()
		{
			++m_VariantIdToNext;
			return m_VariantIdToNext < m_VariantsCount;
		}
	}

	private class C_BestResultPos
	{
		public readonly Vector2 m_PosReached;//this can be actual pos what car had reach, often it use with raycast hit pos it cause some some small visual issue
		public readonly Vector2 m_PosSelected;//this can be some "variant" position
		public readonly Vector2 m_MovementAtSelectedPos;
		public readonly float m_DistanceFromStart;
		public readonly E_ResultState m_State;
		public readonly NextMoveShape.S_Coefs m_Coefs;

		public C_BestResultPos(Vector2 posSelected, Vector2 posReached, Vector2 movementAtSelectedPos, float distFromStart, E_ResultState state, NextMoveShape.S_Coefs coefs)
		{
			m_PosSelected = posSelected;
			m_PosReached = posReached;
			m_MovementAtSelectedPos = movementAtSelectedPos;
			m_DistanceFromStart = distFromStart;
			m_State = state;
			m_Coefs = coefs;
		}
	}

	public enum E_DoStepResult
	{
		E_ResultNotReady,//now processing
		E_ResultReady,
		E_Failed,
	}

	public enum E_ResultState
	{
		InvalidValue,
		NoCollision,
		Collision,
		Goal,
	}

	const float c_GoalScoreBonus = 100000;
	const float c_CrashScoreBonus = -100000;

	readonly TrackHolderVec m_Track;
	readonly Car m_OrigCar;
	readonly AiPathfindSettings m_AiSettings;
	readonly int m_StepsToTest;//it is safe to store it this way because AI is stateless class

	Pathfinding.E_DoStepResult m_SearchResult;
	List<S_TrajectoryPos> m_Trajectory;
	List<C_BestResultPos> m_BestTrajectoryFound;
	float m_BestTrajectoryGoalReachedAtStepTime;
	
	InvalidMoves m_InvalidMoves;

	//debug
	int m_DbgIterationsCount;

	float m_BestTrajectoryDistance;
	PossibleMoves m_PossibleMoves;
	//constructor
	public Pathfinding(TrackHolderVec track, Car car, float stepInSeconds, AiPathfindSettings aiSettings)
	{
		m_Track = track;
		m_OrigCar = car;
		m_StepsToTest = aiSettings.m_StepsAhead;
		m_AiSettings = aiSettings;
        m_InvalidMoves = new InvalidMoves(aiSettings.m_SimilarPosLimit, aiSettings.m_SimilarAngleCosLimit, aiSettings.m_SimilarSpeedPercLimit);

		m_Trajectory = new List<S_TrajectoryPos>(aiSettings.m_StepsAhead);
		if (m_OrigCar.GetMoveDir().magnitude < 0.0001f)
		{
#if UNITY_EDITOR
			Debug.LogError("hi there! empty vector");
#endif
		}
		m_Trajectory.Add(new S_TrajectoryPos(new Car(m_OrigCar), new Vector2(), new Vector2(), new NextMoveShape.S_Coefs(), aiSettings.m_PossibleMovesDensity));

		m_BestTrajectoryFound = new List<C_BestResultPos>(aiSettings.m_StepsAhead);
		InitilizeBestTrajectoryWithZeros();

		m_DbgIterationsCount = 0;

		m_BestTrajectoryDistance = float.MinValue;
		m_SearchResult = E_DoStepResult.E_ResultNotReady;

		Car carPosibleMoves = new Car(m_OrigCar);
		carPosibleMoves.SetMovementProps(new Car.S_MovementProps(4.0f, 4.0f));
		m_PossibleMoves = new PossibleMoves();
		m_PossibleMoves.Init(stepInSeconds, carPosibleMoves, aiSettings.m_PossibleMovesDensity);
	}

	public int GetResultsCount()
	{
		return m_BestTrajectoryFound.Count == 0 ? 0 : m_BestTrajectoryFound.Count - 1;
	}

	public E_ResultState GetLastResultState()
	{
		return m_BestTrajectoryFound[m_BestTrajectoryFound.Count - 1].m_State;
	}

	public Vector2 GetResult(int stepIndex)
	{
		return m_BestTrajectoryFound[stepIndex + 1].m_PosReached;
	}

	public Vector2 GetResult(int stepIndex, out Vector2 posSelected, out E_ResultState state, out Vector2 movementAtSelectedPos, out float goalReachedStepTime, out NextMoveShape.S_Coefs coefs)
	{
		posSelected = m_BestTrajectoryFound[stepIndex + 1].m_PosSelected;
		state = m_BestTrajectoryFound[stepIndex + 1].m_State;
		movementAtSelectedPos = m_BestTrajectoryFound[stepIndex + 1].m_MovementAtSelectedPos;
		goalReachedStepTime = m_BestTrajectoryGoalReachedAtStepTime;
		coefs = m_BestTrajectoryFound[stepIndex + 1].m_Coefs;

		return m_BestTrajectoryFound[stepIndex + 1].m_PosReached;
	}

	public E_DoStepResult DoStep(BudgetHolder timeBudget, float dbgRenderTime = 0f)
	{
		if (dbgRenderTime > 0)
		{
			RenderBestTrajectoryFound(RenderHelper.GetInstance(), 0);
		}

		if (m_SearchResult == E_DoStepResult.E_ResultNotReady)
		{
			bool dbgRenderVariantsInThisRun = dbgRenderTime > 0;
			while (!timeBudget.Expired() && m_Trajectory.Count > 0)
			{
				//try to choose move
				Vector2 posSelected;
				Vector2 posReached;
				float collisionStepTime;
				Vector2 movementAtSelectedPos;
				E_RaycastResult raycastResult;
				NextMoveShape.S_Coefs coefs;
				bool validMove = TestMovement(m_Trajectory.Count - 1, out posSelected, out posReached, out collisionStepTime, out movementAtSelectedPos, out raycastResult, out coefs);
				if (validMove)
				{
					switch (raycastResult)
					{
						case E_RaycastResult.NoCollision:
						case E_RaycastResult.ObstacleCollision:
							{
								if (dbgRenderVariantsInThisRun)
								{
									RenderHelper.GetInstance().AddLine(m_Trajectory[m_Trajectory.Count - 1].m_Car.GetPos(), posReached, Color.green, dbgRenderTime);
									dbgRenderVariantsInThisRun = false;
								}
								Car prevCar = m_Trajectory[m_Trajectory.Count - 1].m_Car;
								Car newCar = new Car(prevCar);
								if (raycastResult == E_RaycastResult.NoCollision)
								{
									newCar.DoStep(posReached, movementAtSelectedPos, coefs);
								}
								else
								{
									//crash malus is set for this car
									newCar.DoStepWithCollision(posReached, movementAtSelectedPos, movementAtSelectedPos, true, coefs, true);
									//just apply crash malus to the state. Do not disable it latter!
									newCar.ApplyCrashMalusToAproxTrackDistanceFromStart();
								}

								//move to the next position only if we are getting closer to the goal
								if (newCar.GetAproxTrackDistanceFromStart() >= prevCar.GetAproxTrackDistanceFromStart())
								{
									if (m_StepsToTest == m_Trajectory.Count)
									{
										if (newCar.GetAproxTrackDistanceFromStart() > m_BestTrajectoryDistance)
										{
											m_BestTrajectoryDistance = newCar.GetAproxTrackDistanceFromStart();
											CopyCurrentTrajectoryToBestOne(posSelected, posReached, newCar.GetMoveDir(), m_BestTrajectoryDistance, raycastResult == E_RaycastResult.NoCollision ? E_ResultState.NoCollision : E_ResultState.Collision, float.MaxValue, coefs);
										}
										
										IncreaseVariant();
									}
									else if (IsIntermediateResultOk(m_Trajectory.Count + 1, newCar.GetAproxTrackDistanceFromStart()))
									{
										if (!m_InvalidMoves.FindSimilar(newCar.GetPos(), newCar.GetMoveDir()))
										{
											m_Trajectory.Add(new S_TrajectoryPos(newCar, posSelected, movementAtSelectedPos, coefs, m_AiSettings.m_PossibleMovesDensity));											
										} else
										{
											//invalid move found, try another one, there is no more to iterate
											IncreaseVariant();
										}
									}
									else
									{
										//invalid move found, try another one, there is no more to iterate
										IncreaseVariant();
									}
								}
								else
								{
									//we are getting back to start, try another variant
									IncreaseVariant();
								}
							}
							break;
						case E_RaycastResult.GoalReached:
							{
								float goalReachedStepTime = collisionStepTime + m_Trajectory.Count;
								float penalty = goalReachedStepTime;
								float goalScore = c_GoalScoreBonus - penalty;
								if (goalScore > m_BestTrajectoryDistance)
								{
									m_BestTrajectoryDistance = goalScore;
									CopyCurrentTrajectoryToBestOne(posSelected, posReached, movementAtSelectedPos, m_BestTrajectoryDistance, E_ResultState.Goal, collisionStepTime, coefs);
								}
								IncreaseVariant();
							}
							break;
					}
				} else
				{
					//all variants tried, trow it away and continue
					IncreaseVariant();
				}

				m_DbgIterationsCount++;
			}

			if (m_Trajectory.Count == 0)
			{
				if (GetResultsCount() <= 1 || m_BestTrajectoryFound[1].m_PosReached.x <= 1)
				{
					m_SearchResult = E_DoStepResult.E_Failed;
				}
				else
				{
					m_SearchResult = E_DoStepResult.E_ResultReady;
				}
			}
		}

		return m_SearchResult;
	}

	private void IncreaseVariant()
	{
		bool searchInvalidMoves;
		do
		{
			if (!m_Trajectory[m_Trajectory.Count - 1].IncreaseVariant())
			{
				//all variants tried, trow it away and continue
				Car car = m_Trajectory[m_Trajectory.Count - 1].m_Car;
				m_InvalidMoves.Add(car.GetPos(), car.GetMoveDir());
				m_Trajectory.RemoveAt(m_Trajectory.Count - 1);
				searchInvalidMoves = m_Trajectory.Count > 0;
			}
			else
			{
				searchInvalidMoves = false;
			}
		}
		while (searchInvalidMoves);
	}

	//methods
	private bool TestMovement(int posIndex, out Vector2 targetPosSelected, out Vector2 targetPosReached, out float collisionTime, out Vector2 movementAtSelectedPos, out E_RaycastResult raycastResult, out NextMoveShape.S_Coefs coefs)
	{
		bool validMove = true;
		Vector2 newMovementDir;
		Vector2 nextSelectPos;
		bool haveValidMove = m_PossibleMoves.GetPossibleMove(m_Trajectory[posIndex].m_Car.GetMoveDir(), m_Trajectory[posIndex].m_Car.GetPos(), m_Trajectory[posIndex].m_VariantIdToNext, out nextSelectPos, out newMovementDir, out coefs);
		if (haveValidMove)
		{
			targetPosSelected = nextSelectPos;
			movementAtSelectedPos = newMovementDir;

			Vector2 dir = targetPosSelected - m_Trajectory[posIndex].m_Car.GetPos();
			Ray ray = new Ray(m_Trajectory[posIndex].m_Car.GetPos(), dir);
			float dist = dir.magnitude;
			float fullDist = dist;

			raycastResult = m_Track.Raycast(ray, ref dist, m_Trajectory[posIndex].m_Car.GetCheckpointToReachId(), E_RaycastFilter.includeAiObst);
			collisionTime = dist / fullDist;

			if (raycastResult == E_RaycastResult.NoCollision)
			{
				targetPosReached = targetPosSelected;
			}
			else
			{
				targetPosReached = m_Trajectory[posIndex].m_Car.GetPos() + dir * collisionTime;
			}
		}
		else
		{
			//something is wrong?, we are a the end mostly
			raycastResult = E_RaycastResult._InvalidValue;
			targetPosSelected = new Vector2();
			targetPosReached = new Vector2();
			movementAtSelectedPos = new Vector2();
			coefs = new NextMoveShape.S_Coefs();
			collisionTime = 0;
			validMove = false;
		}

		return validMove;
	}

	private void CopyCurrentTrajectoryToBestOne(Vector2 lastPosSelected, Vector2 lastPosReached, Vector2 lastMovementAtSelected, float lastAproxTrackDistanceFromStart
		, E_ResultState lastState, float goalReachedAtStepTime, NextMoveShape.S_Coefs coef)
	{
		m_BestTrajectoryFound.Clear();
		m_BestTrajectoryGoalReachedAtStepTime = goalReachedAtStepTime;
		for (int i = 0; i < m_Trajectory.Count; ++i)
		{
			m_BestTrajectoryFound.Add(new C_BestResultPos(m_Trajectory[i].m_PosSelected, m_Trajectory[i].m_Car.GetPos(), m_Trajectory[i].m_MovementAtSelectedPos
				, m_Trajectory[i].m_Car.GetAproxTrackDistanceFromStart(), E_ResultState.NoCollision, m_Trajectory[i].m_Coefs));
		}
		m_BestTrajectoryFound.Add(new C_BestResultPos(lastPosSelected, lastPosReached, lastMovementAtSelected, lastAproxTrackDistanceFromStart, lastState, coef));
	}

	private float GetRealTrajectoryDistance(Vector2 lastPos)
	{
		float ret = 0;
		for (int i = 1; i < m_Trajectory.Count; ++i)
		{
			ret += (m_Trajectory[i].m_Car.GetPos() - m_Trajectory[i - 1].m_Car.GetPos()).magnitude;
		}
		ret += (m_Trajectory[m_Trajectory.Count - 1].m_Car.GetPos() - lastPos).magnitude;
		return ret;
	}

	private void InitilizeBestTrajectoryWithZeros()
	{
		m_BestTrajectoryFound.Clear();
		for (int i = 0; i < m_StepsToTest; ++i)
		{
			m_BestTrajectoryFound.Add(new C_BestResultPos(new Vector2(), new Vector2(), new Vector2(), 0, E_ResultState.InvalidValue, new NextMoveShape.S_Coefs()));
		}
	}

	public void RenderBestTrajectoryFound(RenderHelper renderHelper, float lifeTime)
	{
		Color color = Color.cyan;
		for (int i = 1; i < m_BestTrajectoryFound.Count; ++i)
		{
			Vector2 dir = m_BestTrajectoryFound[i - 1].m_PosReached - m_BestTrajectoryFound[i].m_PosReached;
			Vector2 normLeft = new Vector2(dir.y, -dir.x);
			normLeft.Normalize();
			if (lifeTime > 0)
			{
				renderHelper.AddLine(m_BestTrajectoryFound[i - 1].m_PosReached, m_BestTrajectoryFound[i].m_PosReached, color, lifeTime);
				renderHelper.AddLine(m_BestTrajectoryFound[i].m_PosReached + normLeft, m_BestTrajectoryFound[i].m_PosReached - normLeft, color, lifeTime);
			}
			else
			{
				renderHelper.AddLine(m_BestTrajectoryFound[i - 1].m_PosReached, m_BestTrajectoryFound[i].m_PosReached, color);
				renderHelper.AddLine(m_BestTrajectoryFound[i].m_PosReached + normLeft, m_BestTrajectoryFound[i].m_PosReached - normLeft, color);
			}
		}
	}

	private bool IsIntermediateResultOk(int currentStep, float distanceFromStart)
	{
		bool isOk = true;
		if (m_BestTrajectoryFound[m_BestTrajectoryFound.Count - 1].m_State != E_ResultState.Collision)
		{
			const int nextStepsCountToValideChoice = 2;
			if (currentStep >= nextStepsCountToValideChoice)
			{
				isOk = m_BestTrajectoryFound[currentStep - nextStepsCountToValideChoice].m_DistanceFromStart <= distanceFromStart;
			}
		}
		return isOk;
	}
}
