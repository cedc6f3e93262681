/*
 * Plays the title splash. A logo waits off screen while the splash sound starts, slides in along a
 * fixed diagonal, rests, then fades out through ScreenFading before the main menu takes over. Tick
 * advances the phase machine with m_Timer and recomputes m_CarRect. OnMyGUI only draws that rect,
 * lowering its alpha during FadeOut.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateMenu2Splash : GameStates.State
{
	/// <summary>
	/// Phases run in declared order. Each of the first three ends when m_Timer exceeds its
	/// duration, and m_Timer then restarts at 0.
	/// </summary>
	enum E_Phase {
		Starting,
		Arrival,
		Stopped,
		FadeOut,
	}

	/// <summary>
	/// Durations in seconds. FadeOut uses the fader's own fade-out time instead.
	/// </summary>
	const float c_StartingTime = 1.8f;
	const float c_ArrivingTime = 0.8f;
	const float c_StoppedTime = 1.3f;

	MenuBase m_MenuBase;

	// Rendering
	//
	Texture2D m_CarTexture;
	Rect m_CarRect;

	// Sound
	//
	bool m_StartSound;
	SoundPlayer m_SoundPlayer;

	// States
	//
	E_Phase m_Phase;
	float m_Timer;
	float m_FadeOutTime;

	float m_CarOnScreenSizeXPixels;
	float m_CarOnScreenSizeYPixels;
	Vector2 m_CarCenter;

	// Stuff
	//
	int m_ScreenFadingId;

	public
	GameStateMenu2Splash()
	{
	}

	override public
	void Tick(float stepTimeSec)
	{
		switch (m_Phase) {
		case E_Phase.Starting: {
			// The sound starts on the first Tick after Activate. Activate's priming Tick runs
			// before m_StartSound is set.
			if (m_StartSound) {
				m_StartSound = false;
				m_SoundPlayer.GetAudioSource().Play();
			}
			m_Timer += stepTimeSec;
			if (m_Timer > c_StartingTime) {
				m_Phase = E_Phase.Arrival;
				m_Timer = 0;
			}
			// Parks the logo three screens right and down so nothing is visible.
			m_CarCenter = new Vector2(3 * Screen.width, 3 * Screen.height);
			break;
		}
		case E_Phase.Arrival: {
			m_Timer += stepTimeSec;
			if (m_Timer > c_ArrivingTime) {
				m_Phase = E_Phase.Stopped;
				m_Timer = 0;
			} else {
				Vector2 vec = new Vector2(380, -122);
				// Scales the direction so that x equals 1, giving (1, -122/380).
				vec /= vec.x;

				float dist = c_ArrivingTime * Screen.width;
				float x = (c_ArrivingTime - m_Timer);
				float x3 = x * x * x;
				// 0.512 equals 0.8 cubed, so mult eases from 1 at the start of Arrival to 0 at its
				// end. At m_Timer 0.4, x is 0.4 and mult is 0.125, putting the centre 0.1 screen
				// widths left of the middle.
				float div = 0.512f;
				float mult = x3 / div;
				m_CarCenter = new Vector2(Screen.width / 2, Screen.height / 2);
				m_CarCenter -= vec * mult * dist;
			}
			break;
		}
		case E_Phase.Stopped: {
			m_Timer += stepTimeSec;
			if (m_Timer > c_StoppedTime) {
				// Begins the fade to covered. FadeOut then waits the fader's fade-out time.
				ScreenFading.GetInstance().SetFader(m_ScreenFadingId, true);
				m_Phase = E_Phase.FadeOut;
				m_Timer = 0;
				m_FadeOutTime = ScreenFading.GetInstance().GetFadeOutTime();
			}
			break;
		}
		case E_Phase.FadeOut: {
			m_Timer += stepTimeSec;
			if (m_Timer > m_FadeOutTime) {
				GameStates.GetInstance().SwitchTo(new GameStateMenu2Main(OnlineUserStatusHolder.GetInstance().GetUserStatus()));
			}
			break;
		}
		}

		// The rect is centred on m_CarCenter in GUI pixels, so every phase only needs to move the
		// centre.
		m_CarRect = new Rect(m_CarCenter.x - 0.5f * m_CarOnScreenSizeXPixels, m_CarCenter.y - 0.5f * m_CarOnScreenSizeYPixels, m_CarOnScreenSizeXPixels, m_CarOnScreenSizeYPixels);
	}

	override public
	void OnMyGUI()
	{
		Color origColor = GUI.color;

		if (m_Phase == E_Phase.FadeOut) {
			// Alpha falls linearly from 1 to 0 over the fade-out.
			float alpha = 1 - m_Timer / m_FadeOutTime;
			GUI.color = alpha * Color.white;
		} else {
			GUI.color = Color.white;
		}

		GUI.DrawTexture(m_CarRect, m_CarTexture);

		// Restores GUI.color so later GUI drawing is not tinted.
		GUI.color = origColor;
	}

	override public
	void Activate()
	{
		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);

		m_CarTexture = Resources.Load("Textures/Menus/logo_title") as Texture2D;
		// The logo is 60% of the screen width and half as tall as it is wide.
		m_CarOnScreenSizeXPixels = 0.6f * ScreenInfo.width;
		m_CarOnScreenSizeYPixels = 0.5f * m_CarOnScreenSizeXPixels;

		m_Phase = E_Phase.Starting;
		m_Timer = 0;
		// Priming Tick sets the off-screen rect before the first draw.
		Tick(0.01f);

		m_ScreenFadingId = ScreenFading.GetInstance().ObtainFaderId("splash");
		ScreenFading.GetInstance().SetFader(m_ScreenFadingId, true, true);
		ScreenFading.GetInstance().SetFader(m_ScreenFadingId, false);

		AudioClip startSound = Resources.Load("Sounds/menus/splash_screen") as AudioClip;
		m_SoundPlayer = new SoundPlayer();
		m_SoundPlayer.GetAudioSource().volume = UserStatus.GetSoundsVolumeMult();
		m_SoundPlayer.GetAudioSource().clip = startSound;
		m_SoundPlayer.GetAudioSource().loop = false;
		m_StartSound = true;
	}

	override public
	void Deactivate()
	{
		// Hands the fader id back, which ObtainFaderId got in Activate.
		ScreenFading.GetInstance().ReturnFaderId(ref m_ScreenFadingId);

		m_MenuBase.Destroy();
		m_MenuBase = null;
	}
}
