/*
 * Holds the player's saved progress and settings: name and password hash, experience, money, owned
 * cars and the selected one, per-event best positions and ghost runs, joined challenges, units,
 * volume levels, and the counters for the rate and social prompts. The whole object is written to
 * one file with BinaryFormatter, each byte shifted by an amount based on its position. Load
 * reverses the shift, deserializes, and fills in volume values left unset. Most setters call
 * DoSave at once, so each change rewrites the whole file.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

[System.Serializable]
public class UserStatus
{
	/// <summary>
	/// Good races needed in a row, and the experience needed, before each prompt. The rate
	/// threshold grows by 50 each time it is put off.
	/// </summary>
	const int c_PleaseRateTheGame_GoodRacesRequired = 3;
	const int c_PleaseRateTheGame_ExpRequiredFirst = 95;
	const int c_PleaseRateTheGame_ExpRequiredRemindLaterIncrease = 50;
	const int c_VisitSocial_GoodRacesRequired = 2;
	const int c_VisitSocial_ExpRequired = 50;

    string m_Name;
    bool m_NameLocked;
    public UserStatus()
    {
        m_Name = string.Empty;
        Reset();
    }
    /// <summary>
    /// Clears progress and settings but not the name, name lock, password or unique id. It does not
    /// save by itself.
    /// </summary>
    public void Reset()
    {
        m_Exp = 0;
        m_Money = 2500;
        m_PleaseRateTheGame_GoodRaceCounter = 0;
        m_PleaseRateTheGame_ExpRequired = c_PleaseRateTheGame_ExpRequiredFirst;
        m_VisitSocial_GoodRaceCounter = 0;

        m_Cars = new List<CarPhysicsCreator.IniConfig>();
        m_SelectedCarIndex = 0;

        m_EventsStatus = new Dictionary<string, EventStatus>();

        m_IsMetricUnits = RegionSettings.IsDeviceInCountryWithMetricUnits();

        m_SoundsVolume = E_SoundsVolume.HIGH;
        m_MusicIngameVolume = E_SoundsVolume.HIGH;
        m_MusicMenuVolume   = E_SoundsVolume.HIGH;

        m_ParticipatedChallenges = new List<string>();

        // Sets the shared sound multiplier to 1.0 to match HIGH.
        UpdateSoundsVolumeMult();        
    }
    public void DoSave()
    {
        Save();
    }

    void Save()
    {
        // Serializes every field of this object, private ones included, into memory first, so the
        // bytes can be changed before they reach the file.
        Stream memStr = new MemoryStream();
        BinaryFormatter formatter = new BinaryFormatter();
	    formatter.Serialize( memStr, this );
        memStr.Seek(0, SeekOrigin.Begin );

	    int buffLen = (int)memStr.Length;
	    byte[] buffer = new byte[buffLen];
	    memStr.Read( buffer, 0, buffLen );
	    memStr.Close();

	    //make random and crypto (empirical)
        for (int i = 0; i < buffLen; i++)
        {
	        int v = buffer[i];
	        // Each byte is raised by 13 + i + i%23 and wrapped to 0..255. At i = 25 the shift is
	        // 13 + 25 + 2 = 40, so 250 becomes 290 % 256 = 34. Load subtracts the same amount.
	        v += 13+i+(i%23);
	        buffer[i] = (byte)(v%256);
	    }

        string fname = Application.persistentDataPath + AppSettings.c_SaveFileName;
        // FileMode.Create truncates any existing save, so the file holds only this write.
        Stream s = File.Open(fname, FileMode.Create);
	    try { s.Write( buffer, 0, buffLen ); } finally { s.Close(); }
    }

    public static UserStatus Load()
    {
        UserStatus ret = null;

        string filename = Application.persistentDataPath + AppSettings.c_SaveFileName;
        if ( File.Exists( filename ) )
        {
            Stream s = File.Open(filename, FileMode.Open);
	        int buffLen = (int)s.Length;
	        byte[] buffer = new byte[buffLen];
	        try { s.Read( buffer, 0, buffLen ); } finally { s.Close(); }

	        //make random and crypto (empirical)
            for (int i = 0; i < buffLen; i++)
            {
		        int v = buffer[i];
		        // Undoes Save's shift. Adding a multiple of 256 and the byte cast keep only the
		        // low 8 bits, so at i = 25, 34 - 40 = -6 comes back as 250.
		        v -= 13+i+(i%23);
		        v += (buffLen/256)*256*2;
		        buffer[i] = (byte)(v%256);
	        }

			Stream memStr = new MemoryStream();
			memStr.Write( buffer, 0, buffLen );
        	memStr.Seek(0, SeekOrigin.Begin );

	        BinaryFormatter bf = new BinaryFormatter();
	        // a save cut short or spoilt (a crash while it was written) starts a fresh status
	        try { ret = (UserStatus)bf.Deserialize(memStr); } catch (SerializationException) { return new UserStatus(); }
	        memStr.Close();
	        // BinaryFormatter runs no constructors or field initializers, so a field with no
	        // stored value stays at its default; for these enums that is NOINIT. Sounds then go to
	        // HIGH, and each music volume goes to OFF or MID according to its matching m_Is...Off
	        // flag.
	        if (ret.m_SoundsVolume == E_SoundsVolume.NOINIT)
	        {
				ret.m_SoundsVolume = E_SoundsVolume.HIGH;
	        }
	        if (ret.m_MusicIngameVolume == E_SoundsVolume.NOINIT)
	        {
	        	ret.m_MusicIngameVolume = ret.m_IsIngameMusicOff ? E_SoundsVolume.OFF : E_SoundsVolume.MID;
	        }
	        if (ret.m_MusicMenuVolume == E_SoundsVolume.NOINIT)
	        {
	        	ret.m_MusicMenuVolume = ret.m_IsMusicOff ? E_SoundsVolume.OFF : E_SoundsVolume.MID;
	        }
	        // The multiplier is static and not serialized, so it is set here from the loaded
	        // sounds level.
	        ret.UpdateSoundsVolumeMult();
        }
        
        // A missing file leads here to a fresh status, which is not written until some setter
        // calls DoSave.
        if ( ret == null )
        {
	        ret = new UserStatus();
        }

        return ret;
    }

	public static string GetMD5( string inString )
	{
		MD5 md5 = MD5.Create();
		// Characters outside ASCII become '?' before hashing. The 16-byte MD5 digest is encoded as
		// Ascii85 text with the marks setting turned off.
		byte[] result = md5.ComputeHash(Encoding.ASCII.GetBytes(inString));

		Ascii85 a = new Ascii85();
		a.EnforceMarks = false;
		string md5Str = a.Encode(result);

		return md5Str;
	}

	public void    SetUserNamePassword( bool validatedOnline, string userName, string passwordMD5 )
	{
		m_Name = userName;
		m_PasswordMD5 = passwordMD5;
		// Only an online-validated call locks the name. A later unvalidated call still changes
		// name and password but never unlocks it.
		if ( validatedOnline )
		{
			m_NameLocked = true;
		}
		DoSave();
	}
	public void    GetUserNamePassword( out string userName, out string passwordMD5, out bool nameLocked )
	{
        // These null checks matter for a loaded object, where initializers such as m_PasswordMD5's
        // did not run.
        userName = ((m_Name != null) ? m_Name : string.Empty);
        passwordMD5 = ((m_PasswordMD5 != null) ? m_PasswordMD5 : string.Empty);
        nameLocked = m_NameLocked;
	}

	public string GetName()
	{
		return m_Name;
	}
	public bool    IsNameLocked()
	{
		return m_NameLocked;
	}

	string        m_UniqueId;
	public string GetUniqueId()
	{
		if ( m_UniqueId == null )
		{
			// Made on the first request from the UTC time as month, day, hours, minutes, seconds
			// and hundredths, then saved so it stays the same afterwards.
			m_UniqueId = System.DateTime.UtcNow.ToString("MMddHHmmss.ff");
			DoSave();
		}
		return m_UniqueId;
	}

	int m_Exp;
    public int GetExp()
    {
        return m_Exp;
    }
    public string GetExpString()
    {
        return RegionSettings.GetInstance().ConvertToExpString(m_Exp);
    }
    public void ChangeExp(int value)
    {
        // The value is added as given, so a negative value subtracts. Each change is saved at
        // once.
        m_Exp += value;
        DoSave();
    }

	int m_Money;
    public int GetMoney()
    {
        return m_Money;
    }
    public string GetMoneyString()
    {
        return RegionSettings.GetInstance().ConvertToIngamePriceString(m_Money);
    }
    public void ChangeMoney(int value)
    {
        m_Money += value;
        DoSave();
    }
    string m_PasswordMD5 = string.Empty;

    bool   m_IsMetricUnits = true;

    /// <summary>
    /// These two flags are read only in Load, to choose a music level when one comes out as NOINIT.
    /// </summary>
    bool   m_IsMusicOff;
    bool   m_IsIngameMusicOff;

    public enum E_SoundsVolume
    {
        /// <summary>
        /// NOINIT is 0, the value an unset field holds. The switch methods step through OFF, LOW,
        /// MID and HIGH in this order.
        /// </summary>
        NOINIT, OFF, LOW, MID, HIGH
    };
    bool            m_IsMusicOn;
    E_SoundsVolume  m_SoundsVolume;
    E_SoundsVolume  m_MusicIngameVolume;
    E_SoundsVolume  m_MusicMenuVolume;

    bool          m_AlphaBuildPasswordOk;

    [System.Serializable]
    public class GhostRecord
    {
        [System.Serializable]
        public struct S_Record
        {
            public float m_X;
            public float m_Y;
            public NextMoveShape.S_Coefs m_Coefs;
            public S_Record(float x, float y, NextMoveShape.S_Coefs coefs)
            {
                m_X     = x;
                m_Y     = y;
                m_Coefs = coefs;
            }
            public Vector2 GetPos()
            {
                return new Vector2(m_X, m_Y);
            }
        }
        public CarPhysicsCreator.IniConfig  m_CarConfig;
        public float                        m_ResultTime;
        /// <summary>
        /// Holds one entry per AddRecord call, copying each move's position and coefficients.
        /// </summary>
        public List<S_Record>               m_Records = new List<S_Record>();
        public GhostRecord(CarPhysicsCreator.IniConfig carConfig, float resultTime)
        {
            m_CarConfig   = carConfig;
            m_ResultTime  = resultTime;
        }
        public void AddRecord(DbTrajectories.Trajectory.S_Move move)
        {
            m_Records.Add(new S_Record(move.m_Pos.x, move.m_Pos.y, move.m_Coefs));
        }
    }
    [System.Serializable]
    class EventStatus
    {
        /// <summary>
        /// RateTheGameUpdate assumes the same 99 when an event has no stored status.
        /// </summary>
        public int              m_BestPosition = 99;
        public GhostRecord      m_TimeTrialGhost;

        public EventStatus(int bestPosition, GhostRecord timeTrialGhost)
        {
            m_BestPosition    = bestPosition;
            m_TimeTrialGhost  = timeTrialGhost;
        }
        private EventStatus()
        {
        }
    }
    List<CarPhysicsCreator.IniConfig> m_Cars;
    int m_SelectedCarIndex;
    Dictionary<string, EventStatus> m_EventsStatus;

    List<string> m_ParticipatedChallenges;

    /// <summary>
    /// This field is static, so BinaryFormatter does not store it. Reset, Load and
    /// ToogleSoundsVolume recompute it from m_SoundsVolume.
    /// </summary>
    static float s_SoundsVolume01;

    // Please Rate The Game and Visit Social
    int m_PleaseRateTheGame_GoodRaceCounter;
    /// <summary>
    /// For a loaded object this initializer does not run, and the value comes from the file.
    /// </summary>
    int m_PleaseRateTheGame_ExpRequired = c_PleaseRateTheGame_ExpRequiredFirst;
    string m_PleaseRateTheGame_PrevRaceId;
    int m_VisitSocial_GoodRaceCounter;

    public void    AddNewCarAndSelectIt(string carFolder, Color carColor)
    {
        // The index is taken before Add, so it points at the new car, which starts with all three
        // upgrades at 0.
        m_SelectedCarIndex = m_Cars.Count;
        m_Cars.Add(new CarPhysicsCreator.IniConfig(carFolder, 0, 0, 0, carColor));
        DoSave();
    }
    public bool    HasCarOfCategory(string carCategories)
    {
		CarPhysicsCreator.IniConfig  foundCar;
		return HasCarOfCategory(carCategories, out foundCar);
    }
	public bool    HasCarOfCategory(string carCategories, out CarPhysicsCreator.IniConfig foundCar)
	{
		foreach (CarPhysicsCreator.IniConfig config in m_Cars)
		{
			// The first car that matches the categories wins, in the order cars were added.
			// foundCar is null when none match.
			if (config.IsInCategories(carCategories))
            {
				foundCar = config;
				return true;
			}
		}
		foundCar = null;
		return false;
	}

    public bool    HasCar(string carFolder)
    {
        foreach (CarPhysicsCreator.IniConfig config in m_Cars)
        {
            if (config.m_CarFolder.Equals(carFolder))
            {
                return true;
            }
        }
        return false;
    }

    public void    SwitchToBestCarToConfirmCategories(string carCategories)
    {
        int bestValue = 0;
        int bestIndex = 0;
        int i = 0;
		foreach (CarPhysicsCreator.IniConfig config in m_Cars)
		{
			if (config.IsInCategories(carCategories))
			{
                int value = (config.m_EngineUpgrade + config.m_TiresUpgrade + config.m_BodyUpgrade);
                // A car's score is the sum of its three upgrade levels plus ten times the
                // character code of the folder's first character, so the letter dominates. For
                // example, "B" (66) with no upgrades scores 660, beating "A" (65) with upgrades
                // 1+2+3 at 656. Ties keep the earlier car, no match leaves index 0, and the choice
                // is not saved.
                value += 10 * config.m_CarFolder[0];
                if (value > bestValue)
                {
                    bestValue = value;
                    bestIndex = i;
                }
			}
            i++;
		}
		m_SelectedCarIndex = bestIndex;
    }
    public CarPhysicsCreator.IniConfig GetSelectedCar()
    {
        // With no cars this returns null instead of indexing the list.
        if (m_Cars.Count > 0)
        {
            return m_Cars[m_SelectedCarIndex];
        }
        return null;
    }
    public string      GetSelectedCarName()
    {
        if (m_Cars.Count > 0)
        {
            CarPhysicsCreator.IniConfig config = m_Cars[m_SelectedCarIndex];
            CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(config.m_CarFolder);
            return carData.GetUserName();
        }
        return string.Empty;
    }
    public int     GetCarsCount()
    {
        return m_Cars.Count;
    }
    public void    SelectPrevCar()
    {
        // Adding Count keeps the sum non-negative before the modulo, so with 3 cars, index 0 steps
        // back to 2. Both selection methods need at least one car, since an empty list makes the
        // modulo divide by zero.
        m_SelectedCarIndex = (m_Cars.Count + m_SelectedCarIndex - 1) % m_Cars.Count;
        DoSave();
    }
    public void    SelectNextCar()
    {
        m_SelectedCarIndex = (m_SelectedCarIndex + 1) % m_Cars.Count;
        DoSave();
    }
    public bool GetEventStatus(
            string eventID, 
            out int bestPosition,
			out float bestTimeTrialTime
            )
    {
        EventStatus status;
        bool res = m_EventsStatus.TryGetValue( eventID, out status);
        if ( res )
        {
            bestPosition    = status.m_BestPosition;
			// A status without a ghost reports time 0. An unknown event reports position -1, time
			// 0 and false.
			bestTimeTrialTime = status.m_TimeTrialGhost != null ? status.m_TimeTrialGhost.m_ResultTime : 0f;
        }
        else
        {
            bestPosition        = -1;
			bestTimeTrialTime = 0f;
        }
        return res;
    }
    public GhostRecord GetEventGhostRecord(string eventId)
    {
        EventStatus status;
        bool res = m_EventsStatus.TryGetValue(eventId, out status);
        if (res)
        {
            return status.m_TimeTrialGhost;
        }
        return null;
    }
    public void UpdateEventStatus(
            string eventID,
            int bestPosition,
            GhostRecord timeTrialGhost
            )
    {
        EventStatus status;
        bool res = m_EventsStatus.TryGetValue(eventID, out status);
        if ( res )
        {
            // An existing entry takes MathUtils.MinValue of the stored and new positions. Its
            // ghost is replaced only by a non-null ghost with a smaller result time, or when none
            // is stored. A new entry stores both values as given, and the ghost may be null.
            status.m_BestPosition   = MathUtils.MinValue(status.m_BestPosition, bestPosition);
            if ((timeTrialGhost != null) && (status.m_TimeTrialGhost == null || timeTrialGhost.m_ResultTime < status.m_TimeTrialGhost.m_ResultTime))
            {
                status.m_TimeTrialGhost = timeTrialGhost;
            }
        }
        else
        {
            m_EventsStatus[eventID] = new EventStatus(bestPosition, timeTrialGhost);
        }
        DoSave();
    }
    public void SetParticipatedChallenge(string leaderboardName)
    {
        // A name already in the list is not added again and causes no save.
        if (m_ParticipatedChallenges == null)
            m_ParticipatedChallenges = new List<string>();

        if (!m_ParticipatedChallenges.Contains(leaderboardName))
        {
            m_ParticipatedChallenges.Add(leaderboardName);
            DoSave();
        }
    }
    public List<string> GetParticipatedChallenges()
    {
        return m_ParticipatedChallenges;
    }
    public void ClearParticipatedChallenge(string leaderboardName)
    {
        // Removing a name that is not in the list changes nothing, but the file is still saved.
        m_ParticipatedChallenges.Remove(leaderboardName);
        DoSave();
    }

    public void    SetAlphaBuildPasswordOk()
    {
        m_AlphaBuildPasswordOk = true;
        DoSave();
    }
    public bool    GetAlphaBuildPasswordOk()
    {
        return m_AlphaBuildPasswordOk;
    }

    public void    SwitchMetricImperialUnits()
    {
        m_IsMetricUnits = !m_IsMetricUnits;
        DoSave();
    }
    public bool    IsMetricUnits()
    {
        return m_IsMetricUnits;
    }

    public void    SwitchMenuMusicVolume()
    {
        // Cycles OFF, LOW, MID, HIGH, then back to OFF. A NOINIT value steps to OFF.
        m_MusicMenuVolume = m_MusicMenuVolume == E_SoundsVolume.HIGH ? E_SoundsVolume.OFF : (E_SoundsVolume)((int)m_MusicMenuVolume + 1);
        DoSave();
    }

    public void    SwitchIngameMusicVolume()
    {
        m_MusicIngameVolume = m_MusicIngameVolume == E_SoundsVolume.HIGH ? E_SoundsVolume.OFF : (E_SoundsVolume)((int)m_MusicIngameVolume + 1);
        DoSave();
    }
    public E_SoundsVolume GetMenuMusicVolume()
    {
        return m_MusicMenuVolume;
    }
    public E_SoundsVolume GetIngameMusicVolume()
    {
        return m_MusicIngameVolume;
    }
	public E_SoundsVolume GetSoundsVolume()
	{
		return m_SoundsVolume;
	}
    public static float GetSoundsVolumeMult()
    {
        return s_SoundsVolume01;
    }
    public void ToogleSoundsVolume()
    {
        m_SoundsVolume = m_SoundsVolume == E_SoundsVolume.HIGH ? E_SoundsVolume.OFF : (E_SoundsVolume)((int)m_SoundsVolume + 1);
		UpdateSoundsVolumeMult();
        DoSave();
    }
    private void UpdateSoundsVolumeMult()
    {
		// NOINIT matches no case, so the multiplier keeps its previous value.
		switch (m_SoundsVolume)
		{
        case E_SoundsVolume.OFF:
            s_SoundsVolume01 = 0.0f;
            break;
        case E_SoundsVolume.LOW:
            s_SoundsVolume01 = 0.2f;
            break;
        case E_SoundsVolume.MID:
            s_SoundsVolume01 = 0.5f;
            break;
        case E_SoundsVolume.HIGH:
            s_SoundsVolume01 = 1.0f;
            break;
		}
    }

    // Please Rate The Game and Visit Social
    public void RateTheGameUpdate(int raceFinalPosition, int restartsCount, GameEventDef eventDef)
    {
        // A counter of -1 means that prompt is finished. The update runs while either counter is
        // still 0 or more.
        if (m_PleaseRateTheGame_GoodRaceCounter >= 0 || m_VisitSocial_GoodRaceCounter >= 0)
        {
            bool grRate = false;
            // A race is good only with a final position below 2, fewer than 3 restarts, an event
            // id different from m_PleaseRateTheGame_PrevRaceId, and a position better than the
            // stored best (99 if none). The stored best must not yet include this race, so this
            // call has to come before UpdateEventStatus for it.
            if (raceFinalPosition < 2 && restartsCount < 3 && eventDef.m_Id != m_PleaseRateTheGame_PrevRaceId)
            {
                int raceBestPos;
                float raceBestResultTime;
                if (!GetEventStatus(eventDef.m_Id, out raceBestPos, out raceBestResultTime))
                {
                    raceBestPos = 99;
                }
                grRate = raceFinalPosition < raceBestPos;
            }
            if (m_PleaseRateTheGame_GoodRaceCounter >= 0)
            {
                // A good race adds one to each active counter, and any other race resets it to 0.
                // These changes are not saved here, only with the next save.
                if (grRate) m_PleaseRateTheGame_GoodRaceCounter++;
                else m_PleaseRateTheGame_GoodRaceCounter = 0;
            }
            if (m_VisitSocial_GoodRaceCounter >= 0)
            {
                if (grRate) m_VisitSocial_GoodRaceCounter++;
                else m_VisitSocial_GoodRaceCounter = 0;
            }
        }
    }
    public bool RateTheGameIsGoodTime()
    {
        // True after 3 good races in a row, with experience at least the current threshold (95 at
        // first).
        return (m_PleaseRateTheGame_GoodRaceCounter >= c_PleaseRateTheGame_GoodRacesRequired) && (m_Exp >= m_PleaseRateTheGame_ExpRequired);
    }
    public void RateTheGameDone()
    {
        // -1 stops all further counting for the rate prompt, so RateTheGameIsGoodTime stays false
        // until Reset.
        m_PleaseRateTheGame_GoodRaceCounter = -1;
    }
    public void RateTheGameLater()
    {
        m_PleaseRateTheGame_GoodRaceCounter = 0;
        // Putting it off restarts the count and raises the threshold by 50, so 95 becomes 145,
        // then 195.
        m_PleaseRateTheGame_ExpRequired += c_PleaseRateTheGame_ExpRequiredRemindLaterIncrease;
    }
    public bool VisitSocialIsGoodTime()
    {
        // A true result sets the counter to -1, so later calls return false until Reset sets it
        // back to 0.
        bool res = (m_VisitSocial_GoodRaceCounter >= c_VisitSocial_GoodRacesRequired) && (m_Exp >= c_VisitSocial_ExpRequired);
        if (res)
        {
            m_VisitSocial_GoodRaceCounter = -1;
        }
        return res;
    }

    int m_LastVisitedOfflineScreen;
    int m_LastVisitedOnlineScreen;
    public int GetLastVisitedRaceSelectionScreenScreen(bool offline)
    {
        return offline ? m_LastVisitedOfflineScreen : m_LastVisitedOnlineScreen;
    }
    /// <summary>
    /// The index is stored separately for offline and online, and written to the file only when
    /// saveIt is true.
    /// </summary>
    public void SetLastVisitedRaceSelectionScreenScreen(bool offline, int index, bool saveIt)
    {
        if (offline)
        {
            m_LastVisitedOfflineScreen = index;
        }
        else
        {
            m_LastVisitedOnlineScreen = index;
        }
        if (saveIt)
        {
            Save();
        }
    }

    bool          m_SwitchFromTutorialToBeginnersHappend;
    public bool   GetSwitchFromTutorialToBeginnersHappend()
    {
        return m_SwitchFromTutorialToBeginnersHappend;
    }
    public void   SetSwitchFromTutorialToBeginnersHappend()
    {
        // Nothing shown clears this flag, Reset included, and it is saved at once.
        m_SwitchFromTutorialToBeginnersHappend = true;
        Save();
    }
}
