/*
 * Plays menu and in-game music on one SoundPlayer, driven by the Updater it registers with on
 * creation. PlayMusic and StopMusic only queue commands. Each Update handles at most the front
 * command, then moves the fade level m_MusicVolume toward 1 or 0. The source volume is that fade
 * level times a per-type level taken from the user's setting. DestroyInstance unregisters from the
 * Updater and drops the current song.
 */
using System.Collections.Generic;
using UnityEngine;

// Singleton.
public class MusicController : Updater.I_ToUpdate
{
    const float c_FadeInTime = 0.8f;
    const float c_FadeOutTime = 0.8f;
    const float c_DelayBeforeRandomMusic = 4.8f;
    const float c_IngameVolume = 0.84f;
    const float c_MenuVolume = 0.84f;

    public enum E_MusicType
    {
        Menus,
        Ingame,
        /// <summary>
        /// _last sizes the per-type arrays, and in m_MusicPlayingType it means no type is playing.
        /// </summary>
        _last
    }
    
    private class ExeCommand
    {

    }

    private class ExeCommandPlay : ExeCommand
    {
        public ExeCommandPlay(E_MusicType type, bool fadeIn, string forceSong = null)
        {
            m_Type = type;
            m_FadeIn = fadeIn;
            m_ForceSong = forceSong;
        }

        public E_MusicType m_Type;
        public bool m_FadeIn;
        public string m_ForceSong;
        
    }

    private class ExeCommandStop : ExeCommand
    {
        public ExeCommandStop(bool fadeOut)
        {
            m_FadeOut = fadeOut;
        }

        public bool m_FadeOut;
    }

    private static MusicController s_Instance;
    
    private bool[] m_MusicEnabled = new bool[(int)E_MusicType._last];
    private float[] m_MusicTypeVolume = new float[(int)E_MusicType._last];
    private float m_MusicGlobalVolume = 0.8f;
    
    private SoundPlayer m_SoundPlayer;

    private float m_MusicVolume;
    private E_MusicType m_MusicPlayingType = E_MusicType._last;
    private bool m_MusicShouldPlay;
    /// <summary>
    /// Seconds to wait after a forced song stops before a random song of the same type starts; 0
    /// disables this.
    /// </summary>
    private float m_StartRandomMusicWhenNotPlaying;

    private List<ExeCommand> m_ExeCommands = new List<ExeCommand>();

    private MusicController(UserStatus.E_SoundsVolume menuMusicVolume, UserStatus.E_SoundsVolume ingameMusicVolume)
    {
        m_MusicEnabled[(int)E_MusicType.Menus] = UserStatus.E_SoundsVolume.OFF != menuMusicVolume;
        m_MusicEnabled[(int)E_MusicType.Ingame] = UserStatus.E_SoundsVolume.OFF != ingameMusicVolume;

        m_MusicTypeVolume[(int)E_MusicType.Menus] = GetMusicVolume01(menuMusicVolume);
        m_MusicTypeVolume[(int)E_MusicType.Ingame] = GetMusicVolume01(ingameMusicVolume);


        Updater.GetInstance().RegisterToUpdate(this);
    }

    void Updater.I_ToUpdate.Update(float timeSec)
    {
        ProcessCommands(); 
        // Runs only while a type is playing and that type is enabled, so a switched-off type
        // leaves the player untouched.
        if (m_MusicPlayingType != E_MusicType._last && m_MusicEnabled[(int)m_MusicPlayingType])
        {
            if (m_MusicShouldPlay)
            {
                if (m_MusicVolume < 1)
                {
                    // Each second adds 1/0.8, so a fade from 0 takes 0.8 s. At 0.2 s per frame the
                    // level rises by 0.25.
                    m_MusicVolume += timeSec / c_FadeInTime;
                    if (m_MusicVolume > 1)
                    {
                        m_MusicVolume = 1;
                    }
                    SetMusicAudioSourceVolume(m_MusicPlayingType);
                    if (!m_SoundPlayer.GetAudioSource().isPlaying)
                    {
                        // Starts the source again if it stopped while fading in.
                        m_SoundPlayer.GetAudioSource().Play();
                    }
                }
                else if(m_StartRandomMusicWhenNotPlaying > 0 && !m_SoundPlayer.GetAudioSource().isPlaying)
                {
                    // The countdown only advances at full level while the source is stopped, such
                    // as after a non-looping song ends.
                    m_StartRandomMusicWhenNotPlaying -= timeSec;
                    if(m_StartRandomMusicWhenNotPlaying <= 0)
                    {
                        // Replaces the ended song with a random one of the same type, restarting
                        // at 0.01 so that it fades in.
                        DestroySong();
                        m_MusicVolume = 0.01f;
                        InitSong(m_MusicPlayingType);
                    }
                }
            }
            else if (m_MusicVolume > 0)
            {
                // Fades out at the same rate. Once the level drops below 0, the source is stopped
                // rather than just silenced.
                m_MusicVolume -= timeSec / c_FadeOutTime;
                if (m_MusicVolume < 0)
                {
                    m_SoundPlayer.GetAudioSource().Stop();
                    m_MusicVolume = 0;
                }
                else
                {
                    SetMusicAudioSourceVolume(m_MusicPlayingType);
                }
            }
        }
    }

	public static void CreateInstance(UserStatus.E_SoundsVolume menuMusicVolume, UserStatus.E_SoundsVolume ingameMusicVolume)
    {
        s_Instance = new MusicController(menuMusicVolume, ingameMusicVolume);
    }

    public static void DestroyInstance()
    {
        s_Instance.Destroy();
        s_Instance = null;
    }

    public static MusicController GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Maps the user's setting to a 0..1 factor; unlisted values count as full volume.
    /// </summary>
    private float GetMusicVolume01(UserStatus.E_SoundsVolume volume)
    {
        switch (volume)
        {
            case UserStatus.E_SoundsVolume.OFF:
                return 0;
            case UserStatus.E_SoundsVolume.LOW:
                return 0.2f;
            case UserStatus.E_SoundsVolume.MID:
                return 0.5f;
            case UserStatus.E_SoundsVolume.HIGH:
                return 1;
            default:
                return 1;
        }
    }

    public void SetMusicVolume(E_MusicType type, UserStatus.E_SoundsVolume volume)
    {
        m_MusicTypeVolume[(int)type] = GetMusicVolume01(volume);

        bool enabled = UserStatus.E_SoundsVolume.OFF != volume;

        if (enabled != m_MusicEnabled[(int)type])
        {
            m_MusicEnabled[(int)type] = enabled;
            // Menu music reacts at once: enabling starts a new menu song that fades in from 0.01,
            // and disabling destroys the player. In-game music is stopped here only when it is the
            // current type, and enabling it waits for a PlayMusic call.
            if (type == E_MusicType.Menus)
            {
                if (enabled)
                {
                    m_MusicShouldPlay = true;
                    m_MusicVolume = 0.01f;
                    InitSong(type);
                }
                else
                {
                    DestroySong();
                }
            }
            else if (!enabled && type == m_MusicPlayingType)
            {
                DestroySong();
                // Resetting to _last keeps Update from using the destroyed player.
                m_MusicPlayingType = E_MusicType._last;
            }
        }
        else if (type == m_MusicPlayingType && m_SoundPlayer != null) // no player once the type's music was switched off
        {
            SetMusicAudioSourceVolume(type);
        }
    }

    public void PlayMusic(E_MusicType type, bool fadeIn = true, string forceSong = null)
    {
        // Requests for a disabled type are dropped rather than queued.
        if (m_MusicEnabled[(int)type])
        {
            m_ExeCommands.Add(new ExeCommandPlay(type, fadeIn, forceSong));
        }
    }

    public void StopMusic(bool fadeOut)
    {
        m_ExeCommands.Add(new ExeCommandStop(fadeOut));
    }

    private void ProcessCommands()
    {
        if (m_ExeCommands.Count > 0)
        {
            ExeCommand curCommand = m_ExeCommands[0];

            if (curCommand is ExeCommandPlay)
            {
                // A play command waits while the current source is still playing. If music should
                // keep playing, the request is dropped because music is already on. If the music
                // is fading out, the command stays queued until the fade-out stops the source.
                if (m_SoundPlayer == null || !m_SoundPlayer.GetAudioSource().isPlaying)
                {
                    ExeCommandPlay cmd = curCommand as ExeCommandPlay;
                    m_ExeCommands.RemoveAt(0);
                    DestroySong();

                    if (!cmd.m_FadeIn)
                    {
                        // Without fade-in the level starts at 0.99, so the next Update clamps it
                        // to 1. With fade-in it continues from the current level, which is 0 after
                        // a finished fade-out.
                        m_MusicVolume = 0.99f;
                    }
                    m_MusicShouldPlay = true;
                    m_StartRandomMusicWhenNotPlaying = cmd.m_ForceSong != null ? c_DelayBeforeRandomMusic : 0;
                    InitSong(cmd.m_Type, cmd.m_ForceSong);
                }
                else if(m_MusicShouldPlay)
                {
                    m_ExeCommands.RemoveAt(0);
                }
            }
            else if (curCommand is ExeCommandStop)
            {
                ExeCommandStop cmd = curCommand as ExeCommandStop;
                m_ExeCommands.RemoveAt(0);
                if (!cmd.m_FadeOut)
                {
                    // Without fade-out the level drops to 0.01, so the next Update usually takes
                    // it below 0 and stops the source.
                    m_MusicVolume = 0.01f;
                }
                m_MusicShouldPlay = false;
            }
        }
    }

    private void Destroy()
    {
        Updater.GetInstance().UnregisterToUpdate(this);
        DestroySong();
    }

    private void InitSong(E_MusicType type, string forceSong = null)
    {
        string songName = null;
        if (forceSong == null)
        {
            switch (type)
            {
                case E_MusicType.Menus:                    
                    // Menu music picks one of two tracks with equal chance.
                    songName = (GlobalRandom.GetInstance().GetFloat01() < 0.5f) ? "TBRmenu1" : "TBRmenu2";                       
                    break;
                case E_MusicType.Ingame:
                    songName = "TBRingame";
                    break;
            }            
        }
        else
        {
            songName = forceSong;
        }
        AudioClip clip = Resources.Load("Sounds/Music/" + songName) as AudioClip;

        m_SoundPlayer = new SoundPlayer();
        m_SoundPlayer.GetAudioSource().clip = clip;
        m_SoundPlayer.GetAudioSource().loop = false;

        float playFrom = 0;
        bool loopMusic = false;
        switch (type)
        {
            case E_MusicType.Menus:
                m_MusicGlobalVolume = c_MenuVolume;
                break;
            case E_MusicType.Ingame:
                // In-game music starts at a random point within the first 80% of the clip and
                // loops. Menu songs play once from the start.
                playFrom = GlobalRandom.GetInstance().GetFloat(0, 0.8f * clip.length);
                loopMusic = true;
                m_MusicGlobalVolume = c_IngameVolume;
                break;
        }

        SetMusicAudioSourceVolume(type);
        m_SoundPlayer.GetAudioSource().time = playFrom;
        m_SoundPlayer.GetAudioSource().loop = loopMusic;
        m_SoundPlayer.GetAudioSource().Play();
        m_MusicPlayingType = type;
    }

    private void SetMusicAudioSourceVolume(E_MusicType type)
    {
        switch (type)
        {
            case E_MusicType.Menus:
                m_MusicGlobalVolume = c_MenuVolume;
                break;
            case E_MusicType.Ingame:
                m_MusicGlobalVolume = c_IngameVolume;
                break;
        }        
        // m_MusicGlobalVolume is reset to the type's base level before scaling, so repeated calls
        // do not compound. For example, in-game music at MID gives 0.84 × 0.5 = 0.42, and at fade
        // level 0.5 the source volume is 0.21.
        m_MusicGlobalVolume *= m_MusicTypeVolume[(int)type];
        m_SoundPlayer.GetAudioSource().volume = m_MusicVolume * m_MusicGlobalVolume;
    }

    private void DestroySong()
    {
        if (m_SoundPlayer != null)
        {
            m_SoundPlayer.GetAudioSource().Stop();
            m_SoundPlayer.GetAudioSource().clip = null;
            m_SoundPlayer.Destroy();
            m_SoundPlayer = null;
        }
    }

   
}
