/*
 * Drives one car's positional sounds: two looping engine layers, looping tire layers for braking,
 * cornering and wheelspin, and an optional one-shot engine start. The constructor reads an XML
 * config of clip names, pitch references, volume graphs and fade times. It then loads each clip
 * from Resources or, when AudioFromDisk is enabled, from .wav files under that folder. Tick runs
 * each frame with the car's position and a C_MovementProperties snapshot: it asks CarPhysics for
 * gear and revs at the current speed, turns revs into pitch, blends pitch after gear changes and
 * sets every layer's volume. Destroy stops playback and releases the players.
 */
using UnityEngine;
using System;
using System.Xml;

public class CarAudio
{
	/// <summary>
	/// Time over which engine pitch glides from the revs captured at a gear change to the live
	/// revs.
	/// </summary>
	private const float c_GearBoxTransitionLengthSec = 0.3f;
	
	private CarPhysics m_CarPhysics;
	private Config m_Config;
	private SoundPlayer m_PlayerEngine1;
	private SoundPlayer m_PlayerEngine2;	
	private SoundPlayer m_PlayerBraking;
	private SoundPlayer m_PlayerSteering;
	private SoundPlayer m_PlayerBurn;	
	private SoundPlayer m_PlayerStartEngine;
	private int m_CurrentGear;
	/// <summary>
	/// 0 right after a gear change and rising past 1; values below 1 mean a pitch blend is in
	/// progress.
	/// </summary>
	private float m_GearTransitionPhase;
	private float m_GearTransitionOrigEngineRevs;
	/// <summary>
	/// Volume factor from 0 to 1 shared by all layers, ramped up while the car moves and down while
	/// it is inactive.
	/// </summary>
	private float m_CurrentFadeState;
	/// <summary>
	/// Keeps counting so the low-revs idle wobble stays continuous.
	/// </summary>
	private float m_LowRevsVariationTimer;
	
    public CarAudio(CarPhysics carPhysics, string soundIniXmlFullPath)
    {
		m_CarPhysics = carPhysics;
		
		// reading
		m_Config = new Config(soundIniXmlFullPath);	
		
		AudioClip clipEngine1, clipEngine2, clipTiresBraking, clipTiresSteering, clipTiresBurn, clipEngineStart;
		
		if (!AudioFromDisk.GetInstance().IsEnabled())
		{		
			clipEngine1 = Resources.Load("Sounds/" + m_Config.m_Engine1.m_Name) as AudioClip;
			clipEngine2 = Resources.Load("Sounds/" + m_Config.m_Engine2.m_Name) as AudioClip;
			clipTiresBraking = Resources.Load("Sounds/" + m_Config.m_TiresBraking.m_Name) as AudioClip;
			clipTiresSteering = Resources.Load("Sounds/" + m_Config.m_TiresSteering.m_Name) as AudioClip;
			clipTiresBurn = Resources.Load("Sounds/" + m_Config.m_TiresBurn.m_Name) as AudioClip;
			clipEngineStart = Resources.Load("Sounds/" + m_Config.m_EngineStart.m_Name) as AudioClip;
		}
		else
		{
			// Disk mode builds paths under the disk folder's Resources/Sounds/, and ReadFromDrive
			// appends ".wav" to each.
			string fullPathPrefix = AudioFromDisk.GetInstance().GetDiskFolder() + "Resources/Sounds/";
			clipEngine1 = ReadFromDrive(fullPathPrefix + m_Config.m_Engine1.m_Name);
			clipEngine2 = ReadFromDrive(fullPathPrefix + m_Config.m_Engine2.m_Name);
			clipTiresBraking = ReadFromDrive(fullPathPrefix + m_Config.m_TiresBraking.m_Name);
			clipTiresSteering = ReadFromDrive(fullPathPrefix + m_Config.m_TiresSteering.m_Name);
			clipTiresBurn = ReadFromDrive(fullPathPrefix + m_Config.m_TiresBurn.m_Name);
			clipEngineStart = ReadFromDrive(fullPathPrefix + m_Config.m_EngineStart.m_Name);			
		}
				
		// create sounds
		m_PlayerEngine1 = new SoundPlayer();
		m_PlayerEngine1.GetAudioSource().clip = clipEngine1;
		m_PlayerEngine1.GetAudioSource().loop = true;
		
		m_PlayerEngine2 = new SoundPlayer();
		m_PlayerEngine2.GetAudioSource().clip = clipEngine2;
		m_PlayerEngine2.GetAudioSource().loop = true;
		
		m_PlayerBraking = new SoundPlayer();
		m_PlayerBraking.GetAudioSource().clip = clipTiresBraking;
		m_PlayerBraking.GetAudioSource().loop = true;
		// Each tire layer gets its own random pitch factor between 0.95 and 1.05, so instances
		// don't play in exact unison.
		m_PlayerBraking.GetAudioSource().pitch = GetRandomPitchMult() * m_PlayerBraking.GetAudioSource().pitch;
		
		m_PlayerSteering = new SoundPlayer();
		m_PlayerSteering.GetAudioSource().clip = clipTiresSteering;
		m_PlayerSteering.GetAudioSource().loop = true;
		m_PlayerSteering.GetAudioSource().pitch = GetRandomPitchMult() * m_PlayerSteering.GetAudioSource().pitch;
						
		m_PlayerBurn = new SoundPlayer();
		m_PlayerBurn.GetAudioSource().clip = clipTiresBurn;
		m_PlayerBurn.GetAudioSource().loop = true;
		m_PlayerBurn.GetAudioSource().pitch = GetRandomPitchMult() * m_PlayerBurn.GetAudioSource().pitch;
		
		// The start-engine sound is optional: its player exists only when the clip loaded, and
		// every start-engine method checks for it.
		if (null != clipEngineStart) {
			m_PlayerStartEngine = new SoundPlayer();
			m_PlayerStartEngine.GetAudioSource().clip = clipEngineStart;
			m_PlayerStartEngine.GetAudioSource().loop = false;
		}

		m_CurrentGear = 1;
		// A finished transition at start means the first Tick blends pitch only if the gear it
		// finds differs from 1.
		m_GearTransitionPhase = 1f;
	}
	
	public void Destroy()
	{
		// StopAllSounds runs first, then each player is destroyed, the start-engine player only if
		// it exists.
		StopAllSounds();
		
		m_PlayerEngine1.Destroy();
		m_PlayerEngine2.Destroy();
		m_PlayerBraking.Destroy();
		m_PlayerSteering.Destroy();
		m_PlayerBurn.Destroy();
		if (m_PlayerStartEngine != null)
			m_PlayerStartEngine.Destroy();
	}
	
	public void PlayStartEngineSound()
	{	
		if (m_PlayerStartEngine != null)
			m_PlayerStartEngine.GetAudioSource().Play();
	}
	
	public void StopStartEngineSound()
	{	
		if (m_PlayerStartEngine != null)
			m_PlayerStartEngine.GetAudioSource().Stop();
	}
	
	public void SetStartEngineVolume(float volume)
	{
		if (m_PlayerStartEngine != null)
			m_PlayerStartEngine.GetAudioSource().volume = UserStatus.GetSoundsVolumeMult() * volume;
	}
    
	public void Tick(float timeStepSec, Vector3 carPos, C_MovementProperties props)
	{
		#region handle moving car
		float targetBrakingVolume = 0f;
		float targetSteeringVolume = 0f;
		float targetBurnVolume = 0f;
		if (props.m_ActiveMovement)
		{
			// Fades in by timeStep/fadeInTime per call, bounded by 1; e.g. a 0.5 s fade-in with
			// 0.02 s frames takes 25 frames.
			m_CurrentFadeState = MathUtils.MinValue(m_CurrentFadeState + (timeStepSec / m_Config.m_VolumeFadeInTimeSec), 1f);
			
			// get correct gear
			int currentGear;
			float currentRevs;
			// When not accelerating, gears are chosen against 80% of the red line, so lower revs
			// and earlier upshifts are heard off throttle.
			float wantedEnginePowerRedLineCoef = (props.m_Acceleration > 0f) ? 1f : 0.8f;
			// On failure gear and revs come back as -1; revs of -1 fall under the sound minimum
			// below and are replaced by the idle wobble.
			bool rv = m_CarPhysics.GetGearAndRevsAtSpeed(props.m_CurrentSpeed, out currentGear, out currentRevs, wantedEnginePowerRedLineCoef);
			
			// variation of rpms
			m_LowRevsVariationTimer += timeStepSec;
			float minSoundRevs = m_CarPhysics.GetEngineSoundMinRevs();
			if (currentRevs < minSoundRevs)
			{
				// Below the minimum, revs wobble around it by ±1/7 following sin(3t), a period of
				// about 2.1 s; with a 1000 minimum they range from about 857 to 1143.
				currentRevs = minSoundRevs + (minSoundRevs / 7f) * Mathf.Sin(3f * m_LowRevsVariationTimer);
			}
			
			// engine pitch
			float pitch1 = currentRevs / m_Config.m_Engine1.m_PitchReference;
			float pitch2 = currentRevs / m_Config.m_Engine2.m_PitchReference;
			
			if (currentGear != m_CurrentGear)
			{
				m_CurrentGear = currentGear;
				m_GearTransitionPhase = 0f;
				// Keeps the revs from the frame the gear changed, and pitch then blends from these
				// toward the live value.
				m_GearTransitionOrigEngineRevs = currentRevs;
			}
			
			// The phase advances before the check, so the first blended frame already weights the
			// live revs by timeStep/0.3.
			m_GearTransitionPhase += (timeStepSec / c_GearBoxTransitionLengthSec);
			if (m_GearTransitionPhase < 1f)
			{
				// Linear blend of phase × live pitch + (1 − phase) × pitch at the change, with
				// each layer using its own reference.
				pitch1 = pitch1 * m_GearTransitionPhase + 
						m_GearTransitionOrigEngineRevs / m_Config.m_Engine1.m_PitchReference * (1f - m_GearTransitionPhase);
						
				pitch2 = pitch2 * m_GearTransitionPhase + 
						m_GearTransitionOrigEngineRevs / m_Config.m_Engine2.m_PitchReference * (1f - m_GearTransitionPhase);
			}			
			
			m_PlayerEngine1.GetAudioSource().pitch = pitch1;
			m_PlayerEngine2.GetAudioSource().pitch = pitch2;
						
			if (!m_PlayerEngine1.GetAudioSource().isPlaying)
				m_PlayerEngine1.GetAudioSource().Play();
			
			if (!m_PlayerEngine2.GetAudioSource().isPlaying)
				m_PlayerEngine2.GetAudioSource().Play();
			
			// braking sound volume
			float decelerationCoef = 1f - (props.m_Acceleration * 2f);
			targetBrakingVolume = m_Config.m_TiresBraking.m_VolumeGraph.GetValue(decelerationCoef);
			// Tire layers start when their target exceeds zero but aren't stopped here; afterwards
			// they keep looping with their volume set to the target, down to zero.
			if ((targetBrakingVolume > 0f) && !m_PlayerBraking.GetAudioSource().isPlaying)
				m_PlayerBraking.GetAudioSource().Play();
			
			// steering sound volume
			targetSteeringVolume = m_Config.m_TiresSteering.m_VolumeGraph.GetValue(props.m_SideAcceleration);
			if ((targetSteeringVolume > 0f) && !m_PlayerSteering.GetAudioSource().isPlaying)
				m_PlayerSteering.GetAudioSource().Play();

			// burn sound volume
			targetBurnVolume = m_Config.m_TiresBurn.m_VolumeGraph.GetValue(props.m_TiresBurnCoef);
			if ((targetBurnVolume > 0f) && !m_PlayerBurn.GetAudioSource().isPlaying)
				m_PlayerBurn.GetAudioSource().Play();
		}
		else
		{
			// While inactive, fade falls by timeStep/fadeOutTime toward 0; tire targets stay 0, so
			// those layers go silent at once while the engines fade out.
			m_CurrentFadeState = MathUtils.MaxValue(m_CurrentFadeState - timeStepSec / m_Config.m_VolumeFadeOutTimeSec, 0f);
		}
		#endregion
		
		// apply to all sound settings
		float globalVolumeMult = UserStatus.GetSoundsVolumeMult();
		
		m_PlayerEngine1.GetTransform().position = carPos;		
		// Each layer's volume is user volume × fade × per-car volume × its own factor; engine
		// layers read their graph at the current acceleration, even while inactive.
		m_PlayerEngine1.GetAudioSource().volume = globalVolumeMult * m_CurrentFadeState * props.m_GlobalSoundVolume01 * 
			m_Config.m_Engine1.m_VolumeGraph.GetValue(props.m_Acceleration);
		
		m_PlayerEngine2.GetTransform().position = carPos;		
		m_PlayerEngine2.GetAudioSource().volume = globalVolumeMult * m_CurrentFadeState * props.m_GlobalSoundVolume01 * 
			m_Config.m_Engine2.m_VolumeGraph.GetValue(props.m_Acceleration);
			
		m_PlayerBraking.GetTransform().position = carPos;		
		m_PlayerBraking.GetAudioSource().volume = globalVolumeMult * m_CurrentFadeState * props.m_GlobalSoundVolume01 * targetBrakingVolume;
			
		m_PlayerSteering.GetTransform().position = carPos;		
		m_PlayerSteering.GetAudioSource().volume = globalVolumeMult * m_CurrentFadeState * props.m_GlobalSoundVolume01 * targetSteeringVolume;
		
		m_PlayerBurn.GetTransform().position = carPos;		
		m_PlayerBurn.GetAudioSource().volume = globalVolumeMult * m_CurrentFadeState * props.m_GlobalSoundVolume01 * targetBurnVolume;
	}
	
	//=====================================================================================================
    
    public class C_MovementProperties
	{
		/// <summary>
		/// Defaults are inactive, acceleration 1 and per-car volume 0, so a fresh instance stays
		/// silent until m_GlobalSoundVolume01 is set.
		/// </summary>
		public bool m_ActiveMovement;
		public float m_Acceleration;		// for determining engine revs
		public float m_CurrentSpeed;		// for determining engine revs
		public float m_SideAcceleration;	// for steering sound
		public float m_TiresBurnCoef;
		public float m_GlobalSoundVolume01; 	// for killzone car, for example

		public C_MovementProperties()
		{
			m_ActiveMovement = false;
			m_Acceleration = 1f;
			m_CurrentSpeed = 0f;
			m_SideAcceleration = 0f;
			m_TiresBurnCoef = 0f;
			m_GlobalSoundVolume01 = 0f;
		}

		public override string ToString ()
		{
			return 	"(Act:" + m_ActiveMovement + " acc:" + m_Acceleration.ToString("0.00") + " spd:" + m_CurrentSpeed.ToString("0.00")
				+ " sideAcc:" + m_SideAcceleration.ToString("0.00") + ") tiresBurn:" + m_TiresBurnCoef.ToString("0.00");
		}		
	}
	
	//=============================================================
	// CONFIG
	[Serializable]
    private class Config
	{
		public SoundInfo m_Engine1 = new SoundInfo ();
		public SoundInfo m_Engine2 = new SoundInfo ();
		public SoundInfo m_TiresBraking = new SoundInfo ();
		public SoundInfo m_TiresSteering = new SoundInfo ();
		public SoundInfo m_TiresBurn = new SoundInfo ();
		public SoundInfo m_EngineStart = new SoundInfo();
		
		public float m_VolumeFadeInTimeSec;
		public float m_VolumeFadeOutTimeSec;
		
		public Config(string xmlFullPath)
		{
			InitFromXml (xmlFullPath);
		}

		private void InitFromXml(string xmlFullPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			
			if (!AudioFromDisk.GetInstance().IsEnabled())
			{
				doc = XmlHelper.ReadXML(xmlFullPath);
			}
			else
			{
				string diskFolder = AudioFromDisk.GetInstance().GetDiskFolder();		
				string fullPath = "file://" + diskFolder + "Resources/" + xmlFullPath + ".xml";
				WWW wwwFile = new WWW(fullPath);
				while (!wwwFile.isDone)
				{}
				doc.LoadXml(wwwFile.text);
			}
			
			XmlNodeList nodeListResult = doc.GetElementsByTagName("CarSounds");
			// Only children of the first CarSounds element are read; each sound has a basics
			// element (name, pitchRef) and a separate ...Volume element holding its graph.
			XmlNodeList childNodes = nodeListResult[0].ChildNodes;
			
			foreach(XmlNode node in childNodes)
			{
				switch(node.Name)
				{
					case "Engine1":
					{						
						m_Engine1.ReadBasics (node);					
						break;
					}
					case "Engine1Volume":
					{						
						m_Engine1.ReadVolumeGraph (node);					
						break;
					}
					
					case "Engine2":
					{						
						m_Engine2.ReadBasics (node);					
						break;
					}
					case "Engine2Volume":
					{						
						m_Engine2.ReadVolumeGraph (node);					
						break;
					}
					
					case "TiresBraking":
					{						
						m_TiresBraking.ReadBasics (node);					
						break;
					}
					case "TiresBrakingVolume":
					{						
						m_TiresBraking.ReadVolumeGraph (node);					
						break;
					}
					
					case "TiresSteering":
					{						
						m_TiresSteering.ReadBasics (node);					
						break;
					}
					case "TiresSteeringVolume":
					{						
						m_TiresSteering.ReadVolumeGraph (node);					
						break;
					}
					
					case "TiresBurn":
					{						
						m_TiresBurn.ReadBasics (node);					
						break;
					}
					case "TiresBurnVolume":
					{						
						m_TiresBurn.ReadVolumeGraph (node);					
						break;
					}
					case "VolumeFading":
					{
						XmlHelper.GetValueOfAttribute(node, "in", out m_VolumeFadeInTimeSec, true);
						XmlHelper.GetValueOfAttribute(node, "out", out m_VolumeFadeOutTimeSec, true);
						break;
					}
					case "StartEngine":
					{						
						m_EngineStart.ReadBasics (node);					
						break;
					}
					case "#comment":
					case "#text":
					// Comments, text nodes and unknown names are skipped, so a missing element
					// leaves its field at the default.
					default:
					{
						break;	
					}
				}
			}			
		}
				
		//=========================================
		public override string ToString()
		{
			return "(Engine1:" + m_Engine1.ToString() + "Engine2:" + m_Engine2.ToString() +
				"TiresBraking" + m_TiresBraking.ToString() + "TiresSteering" + m_TiresSteering.ToString() +
				"TiresBurn" + m_TiresBurn.ToString() + ")";
		}
		
		//=========================================
		public class SoundInfo
		{
			public string m_Name;
			public float m_PitchReference;
			public LinearGraph m_VolumeGraph;
				
			public SoundInfo()
			{}
			
			public void ReadBasics(XmlNode node)
			{
				XmlHelper.GetValueOfAttribute(node, "name", out m_Name, true);
				// Tick divides revs by this value for both engine layers.
				XmlHelper.GetValueOfAttribute(node, "pitchRef", out m_PitchReference, false);
			}
			
			public void ReadVolumeGraph(XmlNode node)
			{
				XmlHelper.GetLinearGraph(node,out m_VolumeGraph);
			}			
			
			public override string ToString()
			{
				return "(name:" + m_Name + " m_PitchReference:" + m_PitchReference + " volumeGraph size:" + m_VolumeGraph.DbgGetValuesCount() + ")";
			}				
		};
	}
	
	//=====================================================================================================
		
	private void StopAllSounds()
	{
		// Engine 2 is stopped along with engine 1, and only when engine 1 is playing; the braking
		// layer is checked separately.
		if (m_PlayerEngine1.GetAudioSource().isPlaying)
		{
			m_PlayerEngine1.GetAudioSource().Stop();
			m_PlayerEngine2.GetAudioSource().Stop();
		}
		
		if (m_PlayerBraking.GetAudioSource().isPlaying)
			m_PlayerBraking.GetAudioSource().Stop();
	}

	private AudioClip ReadFromDrive(string fullPath)
	{
		// Builds a file URL with ".wav" appended and blocks the calling thread until WWW has
		// loaded it.
		string aUrl = "file://" + fullPath + ".wav";
		
    	WWW www = new WWW(aUrl);
	    while (!www.isDone) {}
	    AudioClip clip = www.GetAudioClip(false); 
		return clip;
	}
	
	private float GetRandomPitchMult()
	{
		float rnd = GlobalRandom.GetInstance().GetFloat01();
		float PitchRndRange01 = 0.05f;
		// Maps rnd from 0-1 linearly onto 1.05 down to 0.95; e.g. 0.8 gives 1 − 0.05·0.6 = 0.97.
		return (1f - PitchRndRange01 * (2 * (rnd - 0.5f)));
	}
};
