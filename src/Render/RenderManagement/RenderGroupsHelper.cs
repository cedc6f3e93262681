/*
 * Keeps named groups of 3D text objects created through RenderHelper. Calls go StartGroup, then
 * AddText3D any number of times, then EndGroup. Reopening a group by name destroys its earlier
 * objects, so its content is replaced, not appended. Clear destroys every object and forgets all
 * groups.
 */
using System;
using System.Collections.Generic;

public class RenderGroupsHelper
{
    public RenderGroupsHelper(RenderHelper renderHelper)
    {
        m_RenderHelper = renderHelper;
        m_Groups = new List<C_Group>();
        m_OpenGroup = -1;
    }

    ~RenderGroupsHelper()
    {

    }

    public void Clear()
    {
        foreach(var group in m_Groups)
        {
            group.ClearObjects();
        }
        m_Groups.Clear();
    }

    public void StartGroup(string groupName)
    {
        // FindIndex returns -1 for an unknown name, which selects the branch that appends a new
        // group.
        m_OpenGroup = FindGroup(groupName);
        if(m_OpenGroup == -1)
        {
            m_Groups.Add(new C_Group(groupName));
            m_OpenGroup = m_Groups.Count - 1;
        }
        else
        {
            m_Groups[m_OpenGroup].ClearObjects();
        }
    }
    
    public void EndGroup()
    {
        m_OpenGroup = -1;
    }    

    /// <summary>
    /// Must be called between StartGroup and EndGroup, because m_OpenGroup is used directly as the
    /// list index and is -1 otherwise.
    /// </summary>
    public void AddText3D(UnityEngine.Vector3 worldPos, String text)
    {
        RenderHelper.I_RenderObject ren = m_RenderHelper.CreateText3D(worldPos, text);
        m_Groups[m_OpenGroup].AddObject(ren);
    }
    

    private int FindGroup(string name)
    {
        int index = m_Groups.FindIndex(group => group.NameEquals(name));
        return index;        
    }

    private class C_Group
    {
        public C_Group(string name)
        {
            m_Name = name;
            m_Objects = new List<RenderHelper.I_RenderObject>();
        }

        public void AddObject(RenderHelper.I_RenderObject obj)
        {
            m_Objects.Add(obj);
        }

        public void ClearObjects()
        {
            for(int i = 0; i < m_Objects.Count; i++)
            {
                m_Objects[i].Destroy();
            }
            m_Objects.Clear();
        }       

        public bool NameEquals(string otherName)
        {
            // Names match by case-sensitive string equality.
            return m_Name.Equals(otherName);
        }

        private string m_Name;

        private List<RenderHelper.I_RenderObject> m_Objects;
    }    

    private RenderHelper m_RenderHelper;

    private List<C_Group> m_Groups;

    /// <summary>
    /// Index into m_Groups of the group that receives new objects, or -1 when none is open.
    /// </summary>
    private int m_OpenGroup;
}
