/*
 * Holds every event definition in one flat list, with zones kept in a separate list. Each
 * definition carries its zone's index, so zone queries scan the whole list. Initialize builds both
 * lists from the first Zones element, where each child is a zone and each of its children is an
 * event. Global event indexes are positions in the flat list, so ClearZone and SetEventsForZone
 * shift them.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;


public class GameEventsDB
{
    private class ZoneDef
    {
        public readonly string m_Name;
        public int m_EventsCount;
        public readonly bool m_IsOnlineChallenges;
        public DateTime m_ToUpdateTime;
        /// <summary>
        /// A zero secondsToUpdate means 24 hours. The update time is fixed from the clock when the
        /// zone is constructed.
        /// </summary>
        public ZoneDef(string name, bool onlineChallenges, int eventsCount, int secondsToUpdate)
        {
            m_Name = name;
            m_IsOnlineChallenges = onlineChallenges;
            m_EventsCount = eventsCount;

            TimeSpan shift;
            if (0 == secondsToUpdate)
            {
                shift = new TimeSpan(24, 0, 0);
            }
            else
            {
                shift = TimeSpan.FromSeconds(secondsToUpdate);
            }
            m_ToUpdateTime = System.DateTime.Now + shift;
        }
    };

    private List<ZoneDef> m_Zones;
    private List<GameEventDef> m_EventsDefs;

    public GameEventsDB()
    {
    }

    public void InitializeFromXML(string xmlString)
    {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xmlString);
        Initialize(xmlDoc, "FromString");
    }

    public void InitializeFromFile(string iniFile)
    {
        XmlDocument xmlDoc = XmlHelper.ReadXML(iniFile);
        Initialize(xmlDoc, iniFile);
    }

    private void Initialize(XmlDocument xmlDoc, string dbgFileName)
    {
        XmlNodeList zonesList = xmlDoc.GetElementsByTagName("Zones");
        XmlNodeList zonesNodes = zonesList[0].ChildNodes;
        m_Zones = new List<ZoneDef>(zonesNodes.Count);

        m_EventsDefs = new List<GameEventDef>();
        Dictionary<string, GameEventDef> idsMap = new Dictionary<string, GameEventDef>();

        foreach (XmlNode z in zonesNodes)
        {
            XmlNodeList events = z.ChildNodes;
            int nameId;
            string zname;
            if (XmlHelper.GetValueOfAttribute(z, "nameId", out nameId, false))
            {
                // The name comes from the texts database when nameId is given; the name attribute
                // is read only when the nameId lookup reports failure.
                zname = TextsDB.Get(nameId);
            }
            else
            {
                XmlHelper.GetValueOfAttribute(z, "name", out zname, true);
            }

            int onlineChallenges;
            XmlHelper.GetValueOfAttribute(z, "onlineChallenges", out onlineChallenges, false);
            int updateTime;
            if (XmlHelper.GetValueOfAttribute(z, "secondsToUpdate", out updateTime, false))
            {
                // When the attribute is given, 300 to 599 extra seconds are added (the int
                // overload of Range excludes the maximum), so zones with the same value get
                // staggered times.
                updateTime += UnityEngine.Random.Range(300, 600);
            }

            // The zone index is the zone's position in m_Zones, taken before the zone is added.
            // Every event in the zone is tagged with it.
            int zoneIndex = m_Zones.Count;
            ZoneDef zoneDef = new ZoneDef(zname, (1 == onlineChallenges), events.Count, updateTime);
            m_Zones.Add(zoneDef);

            // read events
            foreach (XmlNode eventNode in events)
            {
                GameEventDef def = new GameEventDef(eventNode, zoneIndex);
                m_EventsDefs.Add(def);

                //check unique ids
                GameEventDef original;
                bool alreadyExisted = idsMap.TryGetValue(def.m_Id, out original);
                if (alreadyExisted)
                {
                }

                idsMap[def.m_Id] = def;
            }
        }
    }

    public int GetZonesCount()
    {
        return m_Zones.Count;
    }

    public String GetZoneName(int zoneId)
    {
        return m_Zones[zoneId].m_Name;
    }

    public bool IsZoneOnlineChallenges(int zoneId)
    {
        return m_Zones[zoneId].m_IsOnlineChallenges;
    }

    public DateTime GetZoneToUpdateTime(int zoneId)
    {
        return m_Zones[zoneId].m_ToUpdateTime;
    }

    /// <summary>
    /// Linear search that returns the first definition with an equal id, or null.
    /// </summary>
    public GameEventDef GetEventById(string id)
    {
        foreach (GameEventDef def in m_EventsDefs)
        {
            if (id == def.m_Id)
            {
                return def;
            }
        }
        return null;
    }

    public GameEventDef GetEventByLeaderboard(string leaderboardName)
    {
        foreach (GameEventDef def in m_EventsDefs)
        {
            string lb = def.GetOnlineLeaderboardName();
            if (null != lb && 0 == lb.CompareTo(leaderboardName))
            {
                return def;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first event in list order whose user categories string contains the given
    /// character. Events that force a specific car are skipped.
    /// </summary>
    public GameEventDef GetFirstEventByCarCategory(char category) 
    {
        foreach (GameEventDef def in m_EventsDefs)
        {
            if (null == def.m_CarToUseByUser)
            {
                string chars = def.m_CarCategoriesUser;
                for (int i = 0; i < chars.Length; ++i)
                {
                    if (chars[i] == category)
                    {
                        return def;
                    }
                }
            }
        }
        return null; 
    }

    /// <summary>
    /// Returns the zone's events in list order and appends each one's global index to eventIndexes.
    /// The caller's list is not cleared first.
    /// </summary>
    public List<GameEventDef> GetZoneEvents(int zoneId, List<int> eventIndexes)
    {
        List<GameEventDef> l = new List<GameEventDef>(m_Zones[zoneId].m_EventsCount);
        int eventIndex = 0;
        foreach (GameEventDef e in m_EventsDefs)
        {
            if (e.m_ZoneId == zoneId)
            {
                l.Add(e);
                eventIndexes.Add(eventIndex);
            }
            eventIndex++;
        }
        return l;
    }

    public int GetEventsCount()
    {
        return m_EventsDefs.Count;
    }

    public GameEventDef GetEventDef(int eventIndex)
    {
        return m_EventsDefs[eventIndex];
    }

    public void ClearZone(int zoneId)
    {
        ZoneDef zone = m_Zones[zoneId];
        for (int i = 0; i < m_EventsDefs.Count; ++i)
        {
            if (m_EventsDefs[i].m_ZoneId == zoneId)
            {
                m_EventsDefs.RemoveAt(i);
                zone.m_EventsCount--;
                // Stepping back makes the next pass revisit the same position after RemoveAt
                // shifts later items down, so adjacent events of the zone are all removed.
                --i;
            }
        }
    }

    /// <summary>
    /// Moves the same event objects from fromDB rather than copying them. The target zone is
    /// emptied, the source events are collected and the source zone's update time is taken. The
    /// source zone is then cleared, and the events are retagged with the target zone id and
    /// appended.
    /// </summary>
    public void SetEventsForZone(int toZoneId, GameEventsDB fromDB, int fromZoneId)
    {
        //remove existing
        ClearZone(toZoneId);

        //pick new evnts
        List<int> dummy = new List<int>();
        List<GameEventDef> eventsFromFirst = fromDB.GetZoneEvents(fromZoneId, dummy);
        ZoneDef toZone = m_Zones[toZoneId];
        toZone.m_EventsCount = eventsFromFirst.Count;
        toZone.m_ToUpdateTime = fromDB.GetZoneToUpdateTime(fromZoneId);
        fromDB.ClearZone(fromZoneId);

        //move them
        foreach (GameEventDef e in eventsFromFirst)
        {
            e.m_ZoneId = toZoneId;
            m_EventsDefs.Add(e);
        }
    }
};
