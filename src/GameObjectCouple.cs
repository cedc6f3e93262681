/*
 * Pairs two GameObjects so they are destroyed together. A null couple is ignored, and the ref
 * overload also nulls the caller's variable, so a second call does nothing.
 */
using UnityEngine;

// A text and its shadow (Menu2Helper.CreateText).
public class GameObjectCouple
{
    public GameObject m_ObjA;
    public GameObject m_ObjB;

    public GameObjectCouple(GameObject objA, GameObject objB)
    {
        m_ObjA = objA;
        m_ObjB = objB;
    }

    public static void Destroy(GameObjectCouple couple)
    {
        if (couple != null)
        {
            GameObject.Destroy(couple.m_ObjA);
            GameObject.Destroy(couple.m_ObjB);
        }
    }

    public static void Destroy(ref GameObjectCouple couple)
    {
        Destroy(couple);
        couple = null;
    }
}
