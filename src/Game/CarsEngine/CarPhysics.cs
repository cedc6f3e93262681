/*
 * Models a car's straight-line and cornering performance from four shared parts: engine power by
 * revs, gear ratios, wheel and tire limits, and body mass and aerodynamics. Speed is turned into
 * wheel rpm, then into a gear and engine revs, then into power and drive acceleration. Air drag is
 * subtracted from that drive acceleration, while braking adds drag to the tires' deceleration.
 * Small fixed-step integrators turn these accelerations into the distance and final speed reached
 * over a time span. The constructor runs them once per whole m/s up to the gearing's top speed,
 * filling a lookup table that GetAccInfo reads by truncated speed.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarPhysics
{
	#region read only, avoid using them from outside - clone instead
	// all this are components which may be shared between several instances
	private readonly Engine m_Engine;
	private readonly GearBox m_GearBox;
	private readonly WheelsTires m_WheelsTires;
	private readonly CarBody m_CarBody;
	#endregion
	
	#region for calcs
	/// <summary>
	/// One entry per whole m/s from 0 upward, each describing what one time step of full throttle
	/// or full braking does from that speed.
	/// </summary>
	private List<S_AtSpeedAccInfo> m_PrecalPhysics;
	private float m_PrecalPhysicsStepSec;
	private const float c_AirDensity = 1.29f;
	#endregion
	
	//======================================================
	
	public CarPhysics(Engine engine, GearBox gearBox, WheelsTires wheelsTires, CarBody carBody)
	{
		// All four parts must be assigned before the table is built, because precalculation calls
		// into each of them.
		m_Engine 	= engine;
		m_GearBox 	= gearBox;
		m_WheelsTires 		= wheelsTires;
		m_CarBody 	= carBody;
		
		// dynamic data
		PrecalculateTable(1f);
	}

	//======================================================
	
	public void GetAccInfo(float carSpeed, float timeStep, out S_AtSpeedAccInfo info)
	{
		// Truncates speed to a table index and clamps it to the last entry, so speeds above the
		// table reuse the top row; e.g. 12.9 m/s reads row 12.
		int indexToTable = MathUtils.ClampToMax((int)carSpeed, m_PrecalPhysics.Count-1);
		
		info = (m_PrecalPhysics[indexToTable]);
	}
    
	public float GetPossibleAcceleration(float carSpeed)
	{
		// Net forward acceleration in m/s²: what the engine and tires allow, minus air drag; it
		// reaches zero or below near top speed.
		float forwardAcceletartion = GetByEngineAcceleration(carSpeed);
		float brakingDeceleration = GetDragDeceleration(carSpeed);
		
		return forwardAcceletartion - brakingDeceleration;
	}
	
	/// value with application of drag, so it's positive
	public float GetPossibleDeceleration(float carSpeed)
	{
		// Brakes and drag both slow the car, so here they add rather than cancel.
		return m_WheelsTires.m_BreakingMaxDeceleration + GetDragDeceleration(carSpeed);
	}
	
	public float GetEngineSoundMinRevs()
	{
		return m_Engine.GetRevsSoundMin();
	}
	
	/// takes highest gear ratio and calculats in reverse how slow it is, conclusion: top speed
	public float GetEngineGearBoxTopSpeed()
	{	
		int lastGearIndex = m_GearBox.GetLastGearIndex();
		
		float engineRevs = m_Engine.GetRedLineRevs();
		// Dividing by 60 turns wheel rpm into revolutions per second, and multiplying by the
		// circumference gives m/s. Example: a 6000 redline over a ratio of 4 is 1500 rpm, or 25
		// rev/s, which with a 0.3 m radius is about 47.1 m/s.
		float wheelRpm = engineRevs / m_GearBox.GetGearRatioInclFinal(lastGearIndex) / 60f;
		float wheelSpeed = wheelRpm * 2f * Mathf.PI * m_WheelsTires.m_WheelRadius;
		
		return wheelSpeed;
	}
	
	//======================================================
	#region calc methods
	
	// returns if max speed was reached
	public bool CalculateAcceleration(float targetSpeed, float targetDistance, out float outDrivenDistance, out float outFinalSpeed, out float outTime)
	{
		bool rv = true;
		
		// Integrates in 0.1 s chunks, so time and distance come out in whole chunks and can pass
		// the targets by up to one chunk.
		float stepSec = 0.1f;
		float currentSpeed = 0f;
		outDrivenDistance = 0f;
		float currentTime = 0f;
		
		while(currentSpeed < targetSpeed && outDrivenDistance < targetDistance && rv)
		{
			float finalSpeed;
			float drivenDistanceInc = GetDistanceWhenAccelerating(currentSpeed, stepSec, out finalSpeed);
			outDrivenDistance += drivenDistanceInc;
			
			currentTime += stepSec;
			
			// If a chunk doesn't raise speed, drag has caught up with drive force and the target
			// would never be reached, so the loop stops and false is returned; otherwise the
			// result is true.
			if (currentSpeed < finalSpeed)				
			{
				currentSpeed = finalSpeed;
			}
			else	// not continueing, 0 acceleration - infinite time!
			{
				rv = false;
			}
		}
		
		outFinalSpeed = currentSpeed;
		outTime = currentTime;
		
		return rv;
	}
	
	public void CalculateDeceleration(float startSpeed, out float outDrivenDistance, out float outTime)
	{
		// Uses a finer step than acceleration; the loop ends once a chunk takes speed to zero or
		// below, so the last chunk may overshoot and time counts whole 0.015 s chunks.
		float stepSec = 0.015f;
		float currentSpeed = startSpeed;
		outDrivenDistance = 0f;
		float currentTime = 0f;
		
		while(currentSpeed > 0f)
		{
			float finalSpeed;
			float drivenDistanceInc = GetDistanceWhenBreaking(currentSpeed, stepSec, out finalSpeed);
			outDrivenDistance += drivenDistanceInc;
			
			currentTime += stepSec;
			
			currentSpeed = finalSpeed;
		}
		
		outTime = currentTime;
	}
	
	/// value in m/s2
	public float CalculateLateralAcc(float speed)
	{
		// Base tire grip plus a speed-dependent extra read from a graph.
		return m_WheelsTires.m_TireMaxSideAcceleration + m_WheelsTires.m_AddSideAccSpeedBased.GetValue(speed);
	}
	
	/// for rendering car's steering radius arc and other tasks
	public float GetMinTurnRadiusForSpeed(float carSpeed)
	{
		// From a = v²/r, so r = v²/a; e.g. 20 m/s with 8 m/s² allowed sideways gives a 50 m
		// radius, and zero speed gives zero radius.
		float minTurnRadius = carSpeed * carSpeed / m_WheelsTires.GetMaxSideAcceleration(carSpeed);
		return minTurnRadius;
	}
	
	public float GetTurnAbilityInMeterToSide(float carSpeed, float centerDriveDistance)
	{
		// Gives how far sideways the car can move while covering centerDriveDistance forward on
		// its tightest arc, never tighter than m_TurnRadiusMin.
		float minTurnRadius = GetMinTurnRadiusForSpeed(carSpeed);
		
		minTurnRadius = MathUtils.ClampToMin(minTurnRadius, m_WheelsTires.m_TurnRadiusMin);	// hack, probably turn smaller		
		
		float retAbility = 0f;
		if (minTurnRadius <= centerDriveDistance)			// so it's possible to make whole turn even from the inner position
		{
			retAbility = minTurnRadius;
		}
		else
		{			
			// On a circle of radius r, moving d forward shifts the car r·(1 − sqrt(1 − (d/r)²))
			// sideways. Example: r = 50 and d = 30 give d/r = 0.6, sine 0.8, ratio 0.2, so 10 m to
			// the side.
			float pos01 = centerDriveDistance / minTurnRadius;
			float widthRatio = (1f - Mathf.Sin(Mathf.Acos(pos01)));
			retAbility = minTurnRadius * widthRatio;
			retAbility = MathUtils.ClampToMin(retAbility, m_WheelsTires.m_TurnAbilityMinValue);	// hack, probably turn smaller
		}

		return retAbility;
	}
	#endregion
	//======================================================
	#region work methods
	
	private float GetWheelRevsPerMinute(float carSpeed)
	{
		// Speed over circumference, times 60; e.g. 10 m/s on a 0.3 m radius wheel is about 318
		// rpm.
		return 60f * (carSpeed / (2f * Mathf.PI * m_WheelsTires.m_WheelRadius));	
	}
	
	private float GetEngineRevs(float carSpeed, int gear)
	{
		float wheelRevsPerMinute = GetWheelRevsPerMinute(carSpeed);
		float retRevs = m_GearBox.GetEngineRevs(wheelRevsPerMinute, gear);
		return retRevs;
	}
	
	/// returns if found; when not found, outGear and outRevs are -1
	public bool GetGearAndRevsAtSpeed(float carSpeed, out int outGear, out float outRevs, float redLineCoef = 1f)
	{
		bool rv = true;
		
		// Gears are numbered from 1 up to the last index inclusive.
		int lastGearIndex = m_GearBox.GetLastGearIndex();		
		
		// first search gear
		int gearIndex = 1;
		float wheelRevsPerMinute = GetWheelRevsPerMinute(carSpeed);

		float currentRevs = 0f;
		
		float lookFor = m_Engine.GetRedLineRevs() * redLineCoef;
		// Picks the lowest gear whose revs at this speed stay below the red line scaled by
		// redLineCoef; if even the top gear is over it, the loop runs past the last index.
		for (; gearIndex <= lastGearIndex; gearIndex++)
		{
			currentRevs = m_GearBox.GetEngineRevs(wheelRevsPerMinute, gearIndex);
			if (currentRevs < lookFor)
				break;
		}

		if (gearIndex <= lastGearIndex)
		{
			float currentTorque = m_Engine.GetPowerAtRevs(currentRevs);
			
			// After the lowest usable gear is found, one gear higher is taken when the engine
			// gives more power at that gear's lower revs; only one step up is tried.
			if (gearIndex < lastGearIndex)
			{
				float nextGearRevs = m_GearBox.GetEngineRevs(wheelRevsPerMinute, gearIndex + 1);
				float nextGearTorque = m_Engine.GetPowerAtRevs(nextGearRevs);
				
				if (nextGearTorque > currentTorque)		// still progressive, better pick higher gear huh?
				{					
					gearIndex++;
					currentRevs = nextGearRevs;
				}
			}
			
			outGear = gearIndex;
			outRevs = currentRevs;
		}
		else	// failed to find appropriate gear, out of bounds, too high speed for example
		{
			rv = false;
			// Both outs are -1 on failure, so callers must check the return value before using
			// them.
			outGear = -1;
			outRevs = -1;
		}

		return rv;
	}
	
	public float GetEnginePowerAtSpeed(float carSpeed)
	{
		int gear;
		float engineRevs;
		if (GetGearAndRevsAtSpeed(carSpeed, out gear, out engineRevs))
		{
			float engineP = m_Engine.GetPowerAtRevs(engineRevs);
			return engineP;
		}
		
		// With no usable gear there is no drive power, so drive acceleration at that speed becomes
		// zero.
		return 0f;
	}
	
	public float GetByEngineAcceleration(float carSpeed)
	{
		float watts = 1000f * GetEnginePowerAtSpeed(carSpeed);
		// Power = force × speed, so a = P / (v·m), with power scaled by 1000 first. The quotient
		// grows as speed falls toward zero, and ClampToMax caps it at the tire's forward limit.
		float acc = watts / (carSpeed * m_CarBody.m_CarWeight);

		return MathUtils.ClampToMax(acc, m_WheelsTires.m_TireMaxForwAcceleration);
	}
	
	/// returns coefficient of tires acc to theoretical acc (0-1)
	public float GetAccelerationLimitedByTires(float carSpeed, float throttlePower01)
	{
		float watts = throttlePower01 * 1000f * GetEnginePowerAtSpeed(carSpeed);
		float acc = watts / (carSpeed * m_CarBody.m_CarWeight);

		// The ratio isn't clamped: a value above 1 means the engine could push harder at this
		// throttle than the tires allow.
		return (acc / m_WheelsTires.m_TireMaxForwAcceleration);
	}
	
    public string GetBodyName()
    {
        return m_CarBody.m_CarName;
    }
    
    public string GetBodyNameShort()
    {
        return m_CarBody.m_CarNameShort;
    }

	public string GetBodyTextureName()
	{
        // A null texture name is replaced with "default".
        return (m_CarBody.m_TextureName != null) ? m_CarBody.m_TextureName : "default"; 
	}
	
	public float GetBodyTextureLengthInMeters()
	{
		return m_CarBody.m_TextureSizeInMeters;
	}
	
    public int GetBodyColoringTheme()
    {
        return m_CarBody.m_ColoringTheme;
    }
	
	public List<Vector2> GetBodyBrakeLights(out int textureId, out bool renderUnderCar)
	{
		textureId = m_CarBody.m_BrakeLightsTextureId;
		renderUnderCar = m_CarBody.m_BrakeLightsRenderUnderCar;
		return m_CarBody.m_BrakeLightsTexCoord;
	}
	
	public List<Color> GetBodyPossibleColors()
	{
		return m_CarBody.m_PossibleColors;
	}
	
	private float GetDragDeceleration(float carSpeed)
	{
		// Drag force is ½·Cd·ρ·v²·A, and dividing by mass gives deceleration. Example: Cd 0.3, a 2
		// m² front area and 30 m/s give about 348 N, which is 0.35 m/s² for a 1000 kg body.
		float drag = 0.5f * m_CarBody.m_CarDragCoeficient * c_AirDensity * (carSpeed * carSpeed) * m_CarBody.m_CarFrontArea;	//http://www.engineeringtoolbox.com/drag-coefficient-d_627.html
		return drag / m_CarBody.m_CarWeight;
	}
	
	// returns distance driven
    private float GetDistanceWhenAccelerating(float initialSpeed, float time, out float finalSpeed)
	{
		// Splits the span into 10 substeps and reads acceleration again in each, so drag and gear
		// changes within the span are followed.
		float stepsCount = 10f;
		
		float addedDistance = 0f;
		
		float realStep = time / stepsCount;
		
		float currentTime = 0f;
		float currentSpeed = initialSpeed;
		while(currentTime < time)
		{
			// The last substep is trimmed so accumulated time lands exactly on the requested span
			// despite float rounding.
			if(time - currentTime < realStep)
			{
				realStep = time - currentTime;
				currentTime = time;
			}
			else
				currentTime += realStep;
			
			// acceleration
			float acceleration = GetPossibleAcceleration(currentSpeed);
			
			// add distance
			float addedDistanceCurrent = (0.5f * acceleration * (realStep*realStep));
			// Each substep adds v·dt + ½·a·dt² using the speed at its start; speed is advanced
			// only afterwards.
			addedDistanceCurrent += currentSpeed * realStep;
			addedDistance += addedDistanceCurrent;
			
			// increment
			currentSpeed += acceleration * realStep;
		}
		
		finalSpeed = currentSpeed;
		
		return addedDistance;
	}
    
	private float GetDistanceWhenBreaking_NoReverseTest(float initialSpeed, float time, out float finalSpeed)
	{
		float stepsCount = 10f;
		
		float addedDistance = 0f;
		
		float realStep = time / stepsCount;
		
		float currentTime = 0f;
		float currentSpeed = initialSpeed;
		// Stops as soon as speed reaches zero and clamps a negative result to 0, so the distance
		// never includes backward travel.
		while(currentTime < time && currentSpeed > 0f)
		{
			// acceleration
			float acceleration = (currentSpeed >= 0f) ? GetPossibleDeceleration(currentSpeed) : GetPossibleAcceleration(-currentSpeed);
			
			// add distance
			float addedDistanceCurrent = -(0.5f * acceleration * (realStep*realStep));
			addedDistanceCurrent += currentSpeed * realStep;
			addedDistance += addedDistanceCurrent;
			
			// increment
			currentSpeed -= acceleration * realStep;
			currentTime += realStep;
		}
		if (currentSpeed < 0f)
			currentSpeed = 0f;
		
		finalSpeed = currentSpeed;
		return addedDistance;
	}
	
	//signed
    private float GetDistanceWhenBreaking(float initialSpeed, float time, out float finalSpeed)
	{
		float stepsCount = 10f;
		
		float addedDistance = 0f;
		
		float realStep = time / stepsCount;
		
		float currentTime = 0f;
		float currentSpeed = initialSpeed;
		// Runs every substep even after speed crosses zero, so from then on speed and distance can
		// go negative.
		while(currentTime < time)
		{
			// acceleration
			float acceleration = (currentSpeed >= 0f) ? GetPossibleDeceleration(currentSpeed) : GetPossibleAcceleration(-currentSpeed);
			
			// add distance
			float addedDistanceCurrent = -(0.5f * acceleration * (realStep*realStep));
			addedDistanceCurrent += currentSpeed * realStep;
			addedDistance += addedDistanceCurrent;
			
			// increment
			currentSpeed -= acceleration * realStep;
			currentTime += realStep;
		}
		
		finalSpeed = currentSpeed;
		return addedDistance;
	}
    
	/// based on macrotime platform
	private void PrecalculateTable(float timeStepSec)
	{
		float engineTopSpeed = GetEngineGearBoxTopSpeed();
		
		const float c_StepMeters = 1f;
		
		// The row count is the gearing's top speed in whole m/s, truncated; speeds at or above it
		// read the last row through GetAccInfo.
		int lastIndex = (int)(engineTopSpeed / c_StepMeters);
		
		m_PrecalPhysics = new List<S_AtSpeedAccInfo>(lastIndex);
		
		m_PrecalPhysicsStepSec = timeStepSec;
		
		float currentSpeed = 0f;
		for(int iSpeed = 0; iSpeed < lastIndex; iSpeed++)
		{
			// acc
			float finalSpeed;
			float drivenDistance = GetDistanceWhenAccelerating(currentSpeed, timeStepSec, out finalSpeed);
			// Subtracts what coasting at constant speed would cover, leaving only the extra metres
			// that acceleration adds over the step.
			float distanceAffectedByAcc = drivenDistance - currentSpeed * timeStepSec;
		    
			// dec
			float finalSpeedDecel;
			float DecelDistance = GetDistanceWhenBreaking(currentSpeed, timeStepSec, out finalSpeedDecel);
			// The same for braking: the difference is negative and is stored negated, so the
			// deceleration field holds metres lost as a positive number.
			float distanceAffectedByDec = DecelDistance - currentSpeed * timeStepSec;
			
			// finalize
			m_PrecalPhysics.Add( new S_AtSpeedAccInfo(distanceAffectedByAcc, -distanceAffectedByDec,
                						finalSpeed, finalSpeedDecel, drivenDistance, DecelDistance) );
			currentSpeed += c_StepMeters;
		}
	}
    
    public void ApplyGearboxSettingsTo(ref GearBox toBeModified)
    {
       // Replaces the caller's reference with a new GearBox built from this car's gearbox, so the
       // caller doesn't hold the shared instance.
       toBeModified = new GearBox(m_GearBox); 
    }
	#endregion
	//======================================================
	
    public struct S_AtSpeedAccInfo
	{	
		/// <summary>
		/// Extra metres gained over one step by accelerating compared with coasting; m_Deceleration
		/// holds the metres lost by braking.
		/// </summary>
		public readonly float m_Acceleration;
		public readonly float m_Deceleration;
		/// <summary>
		/// Speeds after one step of full throttle and of full braking.
		/// </summary>
		public readonly float m_SpeedMax;
		public readonly float m_SpeedMin;
		/// <summary>
		/// Total metres covered in the step when accelerating and when braking; the braking one is
		/// signed.
		/// </summary>
		public readonly float m_DistanceMax;
		public readonly float m_DistanceMin;
		
		public S_AtSpeedAccInfo(float acc, float dec, float speedMax, float speedMin, float drivenDistanceMax, float drivenDistanceMin)
		{
			m_Acceleration = acc;
			m_Deceleration = dec;
			m_SpeedMax = speedMax;
			m_SpeedMin = speedMin;
			m_DistanceMax = drivenDistanceMax;
			m_DistanceMin = drivenDistanceMin;
		}
	}
	
	//======================================================
};
