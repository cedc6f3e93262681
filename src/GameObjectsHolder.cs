/*
 * Collects GameObjects, either one at a time or both members of a GameObjectCouple, so they can be
 * destroyed together later.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameObjectsHolder
{
    private List<GameObject> m_List;

    public GameObjectsHolder(int prealocObjs = 16)
    {
        m_List = new List<GameObject>(prealocObjs);
    }

    public void Add(GameObject obj)
    {
        m_List.Add(obj);
    }

    public void Add(GameObjectCouple couple)
    {
        m_List.Add(couple.m_ObjA);
        m_List.Add(couple.m_ObjB);
    }

    /// <summary>
    /// Takes the holder by ref so it can null the caller's variable after destroying the objects; a
    /// second call then does nothing.
    /// </summary>
    public static void Destroy(ref GameObjectsHolder holder)
    {
        if (holder != null)
        {
            holder.DestroInternal();
            holder = null;
        }
    }

    private void DestroInternal()
    {
        foreach (GameObject go in m_List)
        {
            GameObject.Destroy(go);
        }

        m_List = null;
    }

}
