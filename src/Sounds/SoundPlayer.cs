/*
 * Creates a standalone GameObject carrying an AudioSource and exposes that source and the object's
 * transform. Destroy releases the object through PtUtils.
 */
using UnityEngine;

public class SoundPlayer
{
    private GameObject m_GameObject;

    public SoundPlayer()
    {
        m_GameObject = new GameObject("SoundPlayer");
        m_GameObject.AddComponent("AudioSource");
    }

    public void Destroy()
    {
        PtUtils.DestroyGameObject(ref m_GameObject);
    }

    public AudioSource GetAudioSource()
    {
        return m_GameObject.audio;
    }

    public Transform GetTransform()
    {
        return m_GameObject.transform;
    }
}
