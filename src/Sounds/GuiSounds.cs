/*
 * A singleton that maps each E_Sound to a clip and volume and plays sounds through a fixed pool of
 * eight SoundPlayers. Play uses the first idle player, and if all eight are busy the sound is
 * dropped. CreateInstance must run before GetInstance returns anything other than null. Update has
 * an empty body.
 */
using UnityEngine;
using System.Collections.Generic;

public class GuiSounds : Updater.I_ToUpdate
{
    /// <summary>
    /// _Count sizes the clip table. A new sound needs an entry before _Count and an assignment in
    /// the constructor, otherwise its slot stays null.
    /// </summary>
    public enum E_Sound
    {
        guiClick,
        guiBuy,
        ingameCrash,
        ingameTutorialOk,
        guiChangeSoundVolume,
        _Count,
    };

    private class SoundInfo
    {
        public readonly AudioClip m_Clip;
        public readonly float m_Volume;

        public SoundInfo(AudioClip clip, float volume)
        {
            m_Clip = clip;
            m_Volume = volume;
        }
    }

    private GuiSounds()
    {
        // The list is filled with nulls first because its indexer can only replace existing slots,
        // not add new ones.
        m_Clips = new List<SoundInfo>(((int)(E_Sound._Count)));
        for (int i = 0; i < (int)(E_Sound._Count); i++)
        { m_Clips.Add(null); }


        m_Clips[(int)(E_Sound.guiClick)] = new SoundInfo(Resources.Load("Sounds/menus/gui_select") as AudioClip, 1.0f);
        m_Clips[(int)(E_Sound.guiBuy)] = new SoundInfo(Resources.Load("Sounds/menus/gui_buy") as AudioClip, 1.0f);
        m_Clips[(int)(E_Sound.ingameCrash)] = new SoundInfo(Resources.Load("Sounds/ingame/crash1x") as AudioClip, 1.0f);

        m_Clips[(int)(E_Sound.guiChangeSoundVolume)] = new SoundInfo(Resources.Load("Sounds/engine_start/C3") as AudioClip, 1.0f);

       m_Clips[(int)(E_Sound.ingameTutorialOk)] = new SoundInfo(Resources.Load("Sounds/ingame/tutorial_ok") as AudioClip, 1.0f);
     



       


        m_Players = new List<SoundPlayer>(c_PlayersCount);

        for (int i = 0; i < c_PlayersCount; i++)
        {
            m_Players.Add(new SoundPlayer());
        }
    }

    public void Update(float timeSec)
    {
    }

    private static GuiSounds s_Instance;

    /// <summary>
    /// Replaces any existing instance without calling its Destroy.
    /// </summary>
    public static void CreateInstance()
    {
        s_Instance = new GuiSounds();
    }

    public static void DestroyInstance()
    {
        if (s_Instance != null)
        {
            s_Instance.Destroy();
            s_Instance = null;
        }
    }

    private void Destroy()
    {
    }

    public static GuiSounds GetInstance()
    {
        return s_Instance;
    }

    public void Play(E_Sound snd)
    {
        foreach (SoundPlayer player in m_Players)
        {
            if (!player.GetAudioSource().isPlaying)
            {
                player.GetAudioSource().clip = m_Clips[(int)snd].m_Clip;

                // Volume is the user's sound multiplier times the per-sound volume; for example,
                // 0.5 × 1.0 gives 0.5.
                player.GetAudioSource().volume = UserStatus.GetSoundsVolumeMult() * m_Clips[(int)snd].m_Volume;

                player.GetAudioSource().Play();
                break;
            }
        }
    }

    private const int c_PlayersCount = 8;
    private List<SoundInfo> m_Clips;
    private List<SoundPlayer> m_Players;

}
