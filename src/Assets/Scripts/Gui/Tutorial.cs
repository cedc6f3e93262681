/*
 * Records a player's tutorial controls as a time-ordered list of records and replays them as an
 * on-screen finger overlay. The record types are target selections stored as fractions of the
 * on-screen selection area, invalid-target marks, undo uses and turn executions. Records are saved
 * and loaded with `BinaryFormatter`. A state field selects the mode. In Recording, `Tick` only
 * advances the clock that the record-adding methods stamp. In Playback, `Tick` consumes records
 * whose time has passed and sets a pending action. In ControlledGameplay, the caller steps records
 * with `TickToNextTurnExecution` and `ControlledGameplayUndoPressed`. The caller reads the pending
 * action with `GetPlaybackCurrentAction` and consumes it through the matching `GetPlaybackAction`
 * method. `Tick` fills the finger render fields through `InitRenderData`, and `OnMyGUI` draws
 * them, using textures loaded by `ActivatePlayback`.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using static Pathfinding;

public class ControlsRecording
{
    private E_State m_State;
    private float m_RecordTime;
    private Rect m_SelectionAreaOnScreen;
    private ControlsRecord m_Record;
    /// <summary>
    /// Seconds the finger-release animation lasts after a turn execution; it is also the release
    /// phase of the undo animation.
    /// </summary>
    const float c_FingerReleaseTimer = 0.2f; 
    /// <summary>
    /// Extra seconds the finger is shown pressed on the undo button, so the whole undo animation
    /// lasts 0.25 s.
    /// </summary>
    const float c_UndoHoldTime = 0.05f;
    /// <summary>
    /// Index of the last consumed record; `ActivatePlayback` sets it to -1 so record 0 is
    /// considered first.
    /// </summary>
    private int m_PlaybackIndexCurrent;
    /// <summary>
    /// The selection area is captured once here, and both recording and playback map coefficients
    /// against this rectangle.
    /// </summary>
    public ControlsRecording()
    {
        m_RecordTime = 0.0f;
        m_SelectionAreaOnScreen = TouchManager.GetTargetSelectionOnScreen();
        m_Record = new ControlsRecording.ControlsRecord();
    }
    /// <summary>
    /// Releases the GUI enable handle obtained in `ActivatePlayback` and clears the caller's
    /// reference.
    /// </summary>
    static public void Destroy(ref ControlsRecording val)
    {
        GuiScript.ReturnEnableHandle(ref val.m_GuiScriptEnableHandle);
        val = null;
    }
    public void SwitchToControlledGameplay()
    {
        m_State = E_State.ControlledGameplay;
    }
    public float GetTime()
    {
        return m_RecordTime;
    }
    public bool IsRecordingActive()
    {
        return (E_State.Recording == m_State);
    }
    public bool IsPlaybackActive()
    {
        return (E_State.Playback == m_State);
    }
    public bool IsControlledGameplayActive()
    {
        return (E_State.ControlledGameplay == m_State);
    }
    /// <summary>
    /// Maps the pending record's runtime type to the enum. Callers use the result to choose which
    /// `GetPlaybackAction` method consumes it.
    /// </summary>
    public E_PlaybackAction GetPlaybackCurrentAction()
    {
        if (m_PlaybackCurrentAction == null)
        {
            return E_PlaybackAction.Nothing;
        }
        if (m_PlaybackCurrentAction is TargetSelection) 
        {
            return E_PlaybackAction.TargetSelection;
        }
        else if (m_PlaybackCurrentAction is TargetInvalid)
        {
            return E_PlaybackAction.TargetInvalid;
        }
        else if (m_PlaybackCurrentAction is TurnExecution)
        {
            return E_PlaybackAction.TurnExecution;
        }
        else if (m_PlaybackCurrentAction is UndoUsed)
        {
            return E_PlaybackAction.UndoExecuted;
        }
        return E_PlaybackAction.Nothing;
    }
    /// <summary>
    /// Only valid when the pending action is a TargetSelection. It inverts
    /// `TargetSelectionUpdated`: for a rect with xMin 100, width 400 and coef.x 0.25, x is 100 +
    /// 400·0.25 = 200. Clearing the action makes it reported once.
    /// </summary>
    public Vector2 GetPlaybackActionTargetSelection()
    {
        TargetSelection targetSelectionRecord = (m_PlaybackCurrentAction as TargetSelection);
        Vector2 targetSelectionCoef = targetSelectionRecord.GetCoef();
        Vector2 targetSelectionOnScreen = new Vector2(m_SelectionAreaOnScreen.xMin + m_SelectionAreaOnScreen.width * targetSelectionCoef.x,
                                        m_SelectionAreaOnScreen.yMin + m_SelectionAreaOnScreen.height * targetSelectionCoef.y);
        m_PlaybackCurrentAction = null;

        return ScreenInfo.SwapInputAndGuiCoord(targetSelectionOnScreen);
    }
    /// <summary>
    /// Consumes a pending TargetInvalid by clearing it.
    /// </summary>
    public void GetPlaybackActionTargetInvalid()
    {
        m_PlaybackCurrentAction = null;
    }
    /// <summary>
    /// Consumes a pending UndoUsed by clearing it.
    /// </summary>
    public void GetPlaybackActionUndoExecuted()
    {
        m_PlaybackCurrentAction = null;
    }
    /// <summary>
    /// Only valid when the pending action is a TurnExecution. It unwraps the stored vectors into
    /// the out parameters and then clears the action.
    /// </summary>
    public void GetPlaybackActionTurnExecution(out Vector2 targetPosSelected, 
        out Vector2 targetPosReached,
        out Vector2 targetMovementAtSelected,
        out E_ResultState targetState,
        out float targetStepTime,
        out NextMoveShape.S_Coefs targetCoef,
        out Vector2 dirAtCollision
        )
    {
        TurnExecution record = (m_PlaybackCurrentAction as TurnExecution);
        targetPosSelected = record.m_TargetPosSelected.Get();
        targetPosReached = record.m_TargetPosReached.Get();
        targetMovementAtSelected = record.m_TargetMovementAtSelected.Get();
        targetState = record.m_TargetState;
        targetStepTime = record.m_TargetStepTime;
        targetCoef = record.m_TargetCoef;
        dirAtCollision = record.m_DirAtCollision.Get();

        m_PlaybackCurrentAction = null;
    }

    /// <summary>
    /// Reads the coefficients of a pending TurnExecution without consuming it.
    /// </summary>
    public NextMoveShape.S_Coefs GetPlaybackActionTurnCoefs()
    {
        TurnExecution record = (m_PlaybackCurrentAction as TurnExecution);
        return record.m_TargetCoef;
    }


    /// <summary>
    /// Last reported target state; it drives the overlay colour and guide lines in
    /// ControlledGameplay.
    /// </summary>
    private E_ControlledGameplayTarget m_ControlledGameplayTargetOk;
    
    public enum E_ControlledGameplayTarget
    {
        notSet,
        invalid,
        ok,
    }
    public void SetControlledGameplayTargetOk(E_ControlledGameplayTarget state)
    {
        // Acting only on a change keeps the sound from replaying each call while the state stays
        // ok.
        if (state != m_ControlledGameplayTargetOk)
        {
            switch (state)
            {
                case E_ControlledGameplayTarget.ok:
                    {
                        GuiSounds.GetInstance().Play(GuiSounds.E_Sound.ingameTutorialOk);
                    }
                    break;
                default:
                    break;
            }
            m_ControlledGameplayTargetOk = state;
        }
    }
    /// <summary>
    /// Steps back to the previous TurnExecution and makes it pending. Example: with records [Sel,
    /// Turn, Sel, Turn] and index 3, the index becomes 1, Turn@1 becomes pending and the finger is
    /// placed from Sel@0. If no earlier turn exists, the index stops at 0 and the pending action is
    /// left as it was.
    /// </summary>
    public void ControlledGameplayUndoPressed()
    {
        while (m_PlaybackIndexCurrent > 0)
        {
            m_PlaybackIndexCurrent--;
            RecordBase record = m_Record.m_Records[m_PlaybackIndexCurrent];
            if (record is TurnExecution)
            {
                m_PlaybackCurrentAction = record;
                break;
            }
        }
        // A separate index searches further back, so the playback position set above is not moved.
        int doNotChange = m_PlaybackIndexCurrent;
        while (doNotChange > 0)
        {
            doNotChange--;
            RecordBase record = m_Record.m_Records[doNotChange];
            if (record is TargetSelection)
            {
                m_FingerLastCoef = (record as TargetSelection).GetCoef();
                break;
            }
        }
    }

    private float m_ControlledGameplaySelectionFailedTimer;
    /// <summary>
    /// Starts a one-second timer that `InitRenderData` turns into an enlarged finger: the scale is
    /// 1.5 + 2·timer, so it goes from 3.5 back to 1.5.
    /// </summary>
    public void ControlledGameplaySelectionFailed()
    {
        m_ControlledGameplaySelectionFailedTimer = 1.0f;
    }

    /// <summary>
    /// Ignores record times. It clears the pending action, then skips forward to the next
    /// TurnExecution, updating the finger position from the selections passed on the way. It
    /// returns false with no pending action when the list runs out.
    /// </summary>
    public bool TickToNextTurnExecution()
    {
        bool ret = false;
        m_PlaybackCurrentAction = null;
        while (m_PlaybackIndexCurrent + 1 < m_Record.m_Records.Count)
        {
            m_PlaybackIndexCurrent++;
            RecordBase record = m_Record.m_Records[m_PlaybackIndexCurrent];
            if (record is TargetSelection)
            {
                m_FingerLastCoef = (record as TargetSelection).GetCoef();
            }
            else if (record is TurnExecution)
            {
                m_PlaybackCurrentAction = record;
                ret = true;
                break;
            }
        }
        return ret;
    }

    public void Tick(float timeStepSec)
    {
        switch (m_State)
        {
            case E_State.Recording:
                {
                    // Recording only advances the clock; the record-adding methods stamp entries
                    // with it.
                    m_RecordTime += timeStepSec;
                }
                break;
            case E_State.Playback:
                {
                    m_RecordTime += timeStepSec;


                    // Armed when the last record is consumed; after 0.5 s playback goes Inactive.
                    if (m_PlayBackStopTimer > 0.0f)
                    {
                        m_PlayBackStopTimer -= timeStepSec;
                        if (m_PlayBackStopTimer <= 0.0f)
                        {
                            m_State = E_State.Inactive;
                        }
                    }

                    // Consumes every record whose time has passed, so a long timestep can process
                    // several records in one tick.
                    while ((m_PlaybackIndexCurrent + 1 < m_Record.m_Records.Count) && (m_Record.m_Records[m_PlaybackIndexCurrent+1].m_Time < m_RecordTime))
                    {
                        m_PlaybackIndexCurrent++;
                        RecordBase record = m_Record.m_Records[m_PlaybackIndexCurrent];
                        if (record is TargetSelection)
                        {
                            m_FingerLastCoef = (record as TargetSelection).GetCoef();
                            
                            // A selection replaces only another selection, so a pending invalid,
                            // turn or undo action is not lost before the caller consumes it.
                            if (m_PlaybackCurrentAction == null || m_PlaybackCurrentAction is TargetSelection)
                            {
                                m_PlaybackCurrentAction = record;
                            }
                        }
                        else if (record is TargetInvalid)
                        {
                            m_PlaybackCurrentAction = record;
                        }
                        else if (record is TurnExecution)
                        {
                            
                            m_FingerReleaseTimer = c_FingerReleaseTimer;
                            m_PlaybackCurrentAction = record;
                        }
                        if (record is UndoUsed)
                        {
                            // 0.25 s in total: the first 0.05 s shows the finger pressed on the
                            // undo button, and the remaining 0.2 s plays the release.
                            m_UndoExecutedTimer = c_FingerReleaseTimer+c_UndoHoldTime;
                            m_PlaybackCurrentAction = record;
                        }

                        // Reaching the final record arms the stop timer.
                        if (m_PlaybackIndexCurrent == m_Record.m_Records.Count - 1)
                        {
                            m_PlayBackStopTimer = PLAYBACK_STOP_TIME;
                        }
                    }
                    // The undo animation takes over the overlay at a fixed button position of 7%
                    // of screen width and 12% of screen height.
                    if (m_UndoExecutedTimer > 0.0f)
                    {
                        m_UndoExecutedTimer -= timeStepSec;
                        Vector2 undoButtonPos = new Vector2(0.07f * Screen.width, 0.12f * Screen.height);
                        
                        if (m_UndoExecutedTimer > c_FingerReleaseTimer)
                        {
                            InitRenderData(true, false, undoButtonPos);
                        }
                        else if (m_UndoExecutedTimer > 0.0f)
                        {
                            // The remaining time is fed into the release timer, so the release
                            // animation in `InitRenderData` shrinks and fades in step with the
                            // undo timer.
                            m_FingerReleaseTimer = m_UndoExecutedTimer;
                            InitRenderData(false, true, undoButtonPos);
                        }
                        else
                        {
                            m_DoRenderFinger = false;
                        }

                    }
                    else if ((m_PlaybackIndexCurrent >= 0) && (m_PlaybackIndexCurrent < m_Record.m_Records.Count-1))
                    {
                        RecordBase record = m_Record.m_Records[m_PlaybackIndexCurrent];
                        bool touchActive = false;
                        bool touchExecuted = false;
                        if (record is TargetSelection)
                        {
                            touchActive = true;
                        }
                        else if(record is TurnExecution && m_FingerReleaseTimer > 0.0f)
                        {
                            touchExecuted = true;
                            m_FingerReleaseTimer -= timeStepSec;
                        }

                        Vector2 targetSelectionOnScreen = new Vector2(m_SelectionAreaOnScreen.xMin + m_FingerLastCoef.x * m_SelectionAreaOnScreen.width,
                                                        m_SelectionAreaOnScreen.yMin + m_FingerLastCoef.y * m_SelectionAreaOnScreen.height);
                        InitRenderData(touchActive, touchExecuted, targetSelectionOnScreen);
                    }
                    else
                    {
                        m_DoRenderFinger = false;
                    }
                }
                break;
            // No clock advance here; records are stepped by the caller. Whenever an action is
            // pending, the finger is shown pressed at the last selection position.
            case E_State.ControlledGameplay:
                {
                    if (m_PlayBackStopTimer > 0.0f)
                    {
                        m_PlayBackStopTimer -= timeStepSec;
                        if (m_PlayBackStopTimer <= 0.0f)
                        {
                            m_State = E_State.Inactive;
                        }
                    }
                    if (m_ControlledGameplaySelectionFailedTimer > 0.0f)
                    {
                        m_ControlledGameplaySelectionFailedTimer -= timeStepSec;
                    }

                    if (m_PlaybackCurrentAction != null)
                    {
                        bool touchActive = true;
                        bool touchExecuted = false;

                        Vector2 targetSelectionOnScreen = new Vector2(m_SelectionAreaOnScreen.xMin + m_FingerLastCoef.x * m_SelectionAreaOnScreen.width,
                                                        m_SelectionAreaOnScreen.yMin + m_FingerLastCoef.y * m_SelectionAreaOnScreen.height);
                        InitRenderData(touchActive, touchExecuted, targetSelectionOnScreen);
                    }
                    else
                    {
                        m_DoRenderFinger = false;
                    }
                }
                break;
        }
    }
    /// <summary>
    /// The render fields below are set by `InitRenderData` during `Tick` and read by `OnMyGUI`.
    /// </summary>
    bool m_DoRenderFinger;
    bool m_DoRenderLines;
    Rect m_FingerRect;
    const float SIZE_WIDTH_MULT = 0.05f;
    const float SIZE_HEIGHT_MULT = 0.05f;
    const float SIZE_RELEASED_HEIGHT_MULT = 0.13f;
    Color m_FingerColor;
    const float PLAYBACK_STOP_TIME = 0.5f;
    /// <summary>
    /// Last selection as fractions of the selection area, kept so the finger stays where the most
    /// recent selection was.
    /// </summary>
    Vector2 m_FingerLastCoef;
    
    bool m_FingerRenderFullCircle;
    float m_FingerReleaseTimer;
    /// <summary>
    /// Computes the finger colour, size and rectangle. The colour is red by default; in
    /// ControlledGameplay it is green for an ok target. Guide lines are drawn for both ok and
    /// invalid targets. Alpha is set per touch mode below.
    /// </summary>
    void InitRenderData(bool touchActive , bool touchExecuted , Vector2 screenPos )
    {
        float fingerRadius = 0.0f;

        Color controlledGameplayTargetOk = new Color(1.0f, 0.0f, 0.0f, 0.0f);
        m_DoRenderLines = false;
        float controlledGameplayScaleMult = 1.5f;
        if (m_State == E_State.ControlledGameplay)
        {
            switch (m_ControlledGameplayTargetOk)
            {
                case E_ControlledGameplayTarget.ok:
                    controlledGameplayTargetOk = new Color(0.0f, 1.0f, 0.0f, 0.0f);
                    m_DoRenderLines = true;
                break;
                case E_ControlledGameplayTarget.invalid:
                    m_DoRenderLines = true;
                    break;
                default:
                    break;
            }
            if (m_ControlledGameplaySelectionFailedTimer > 0.0f)
            {
                controlledGameplayScaleMult += 2.0f*m_ControlledGameplaySelectionFailedTimer;
            }
        }
        else
        {
            controlledGameplayTargetOk = new Color(1.0f, 0.0f, 0.0f, 0.0f);
        }
        if (touchActive)
        {
            // Pressed radius: with Screen.height 1080 and a scale of 1.5, the radius is
            // 1.5·0.05·1080 = 81 px.
            fingerRadius = controlledGameplayScaleMult * SIZE_WIDTH_MULT * Screen.height;
            m_FingerRenderFullCircle = true;
            m_FingerColor = new Color(controlledGameplayTargetOk.r, controlledGameplayTargetOk.g, controlledGameplayTargetOk.b, 0.7f);
            m_DoRenderFinger = true;
        }
        else if(touchExecuted)
        {
            if (m_FingerReleaseTimer > 0.0f)
            {
                m_DoRenderFinger = true;
                
                // `relativeTime` runs from 1 down to 0. The size blends from 0.015 to 0.13 of
                // screen height (times the scale), and alpha is relativeTime². Example: 0.5 gives
                // 1.5·(0.0075+0.065) = 0.10875 of the height and an alpha of 0.25.
                float relativeTime = m_FingerReleaseTimer / c_FingerReleaseTimer;
                
                float fingerSizeMult = controlledGameplayScaleMult*(0.3f * relativeTime * SIZE_HEIGHT_MULT + (1.0f - relativeTime) * SIZE_RELEASED_HEIGHT_MULT);
                fingerRadius = fingerSizeMult * Screen.height;
                m_FingerRenderFullCircle = false;
                m_FingerColor = new Color(controlledGameplayTargetOk.r, controlledGameplayTargetOk.g, controlledGameplayTargetOk.b, (relativeTime*relativeTime));
            }
            else
            {
                m_DoRenderFinger = false;
            }
        }
        else
        {
            m_DoRenderFinger = false;
        }
        if (m_DoRenderFinger)
        {
            // A square centred on the target point, with side equal to twice the radius.
            m_FingerRect = new Rect(screenPos.x - fingerRadius, screenPos.y - fingerRadius, 2.0f * fingerRadius, 2.0f * fingerRadius);
        }
    }
    /// <summary>
    /// Serializes the whole record list to memory and then writes it to the file, replacing any
    /// existing file.
    /// </summary>
    public void Save(string filename)
    {
        Stream stream = new MemoryStream();

        BinaryFormatter formatter = new BinaryFormatter();
        formatter.Serialize(stream, m_Record);
        
        stream.Seek(0, SeekOrigin.Begin);
        int dataSize = (int)stream.Length;
        byte[] data = new byte[dataSize];
        stream.Read(data, 0, dataSize);
        stream.Close();

        Stream fileStream = File.Open(filename, FileMode.Create);
        fileStream.Write(data, 0, dataSize);
        fileStream.Close();
    }
    /// <summary>
    /// Reads the binary record data stored as a TextAsset under Resources; a missing asset makes
    /// `asset` null and the access throws.
    /// </summary>
    public void LoadFromResources(string filename)
    {
        TextAsset asset = (TextAsset)Resources.Load(filename, typeof(TextAsset));

        Stream stream = new MemoryStream(asset.bytes);
        BinaryFormatter formatter = new BinaryFormatter();
        m_Record = (ControlsRecord)(formatter.Deserialize(stream));
        stream.Close();
    }
    public void Load(string filename)
    {
        // When the file is missing, the current record list is kept unchanged.
        if (File.Exists(filename))
        {
            Stream fileStream = File.Open(filename, FileMode.Open);
            int dataSize = (int)fileStream.Length;
            byte[] data = new byte[dataSize];
            fileStream.Read(data, 0, dataSize);
            fileStream.Close();

            Stream stream = new MemoryStream();
            stream.Write(data, 0, dataSize);
            stream.Seek(0, SeekOrigin.Begin);


            BinaryFormatter formatter = new BinaryFormatter();
            m_Record = (ControlsRecord)(formatter.Deserialize(stream));
            stream.Close();


        }
    }
    /// <summary>
    /// Resets only the clock; existing records are kept and new ones are appended after them.
    /// </summary>
    public void ActivateRecording()
    {
        m_RecordTime = 0.0f;
        m_State = E_State.Recording;
    }
    /// <summary>
    /// Restarts playback from the first record, loads the textures `OnMyGUI` draws, and takes a GUI
    /// enable handle that `Destroy` releases.
    /// </summary>
    public void ActivatePlayback()
    {
        m_RecordTime = 0.0f;
        m_PlaybackIndexCurrent = -1;
        m_State = E_State.Playback;

        m_DoRenderFinger = false;
        m_DoRenderLines = false;

        m_FingerTexture = Resources.Load("Textures/Gui/tutorial_finger") as Texture2D;
        m_FingerReleaseTexture = Resources.Load("Textures/Gui/tutorial_finger_release") as Texture2D;
        m_FingerPictureTexture = Resources.Load("Textures/Gui/finger") as Texture2D;
        
        m_GuiScriptEnableHandle = GuiScript.ObtainEnableHandle();
        GuiScript.EnableGUI(m_GuiScriptEnableHandle, true);
    }

    public void TargetSelectionUpdated(Vector2 screenPos)
    {
        // The position is swapped into GUI coordinates first, then stored as a fraction of the
        // selection area. Example: x 200 in a rect with xMin 100 and width 400 is stored as 0.25.
        screenPos = ScreenInfo.SwapInputAndGuiCoord(screenPos);

        m_Record.m_Records.Add(new TargetSelection(m_RecordTime,
            new Vector2(  (screenPos.x - m_SelectionAreaOnScreen.xMin)/ m_SelectionAreaOnScreen.width,
                          (screenPos.y - m_SelectionAreaOnScreen.yMin)/ m_SelectionAreaOnScreen.height) ));
    }
    public void TargetSelectionInvalid()
    {
        // An invalid mark is added only directly after a selection, so repeated calls add no
        // duplicates.
        if (m_Record.m_Records.Count > 0)
        {
            if (m_Record.m_Records[m_Record.m_Records.Count - 1] is TargetSelection)
            {
                m_Record.m_Records.Add(new TargetInvalid(m_RecordTime));
            }
        }
    }
    public void UndoHasBeenUsed()
    {
        m_Record.m_Records.Add(new UndoUsed(m_RecordTime));
    }
    public void TargetSelectionExecuted(Vector2 targetPosSelected, 
        Vector2 targetPosReached,
        Vector2 targetMovementAtSelected,
        E_ResultState targetState,
        float targetStepTime,
        NextMoveShape.S_Coefs targetCoef,
        Vector2 dirAtCollision)
    {
        m_Record.m_Records.Add(new TurnExecution(m_RecordTime,targetPosSelected,targetPosReached,targetMovementAtSelected,targetState,targetStepTime,targetCoef,dirAtCollision));
    }
    /// <summary>
    /// Draws the overlay only in Playback and ControlledGameplay. GUI.color and GUI.matrix are
    /// saved and restored so other GUI drawing is not affected.
    /// </summary>
    public void OnMyGUI()
    {
        switch (m_State)
        {
            case E_State.Playback:
            case E_State.ControlledGameplay:
                {
                    if (m_DoRenderFinger)
                    {

                        Color oldColor = GUI.color;

                        GUI.color = m_FingerColor;
                        GUI.DrawTexture(m_FingerRect, (m_FingerRenderFullCircle?m_FingerTexture:m_FingerReleaseTexture));
                        if (m_DoRenderLines)
                        {
                            // Guide lines are a horizontal and a vertical strip through the finger
                            // centre, 40% of the finger height thick. Each extends half a screen
                            // width beyond both sides of the finger.
                            float lineWidth = 0.4f*m_FingerRect.height;
                            Rect lineRect = new Rect(m_FingerRect.xMin - Screen.width/2, m_FingerRect.center.y - lineWidth/2.0f, m_FingerRect.width+Screen.width, lineWidth);
                            GUI.color = new Color(m_FingerColor.r, m_FingerColor.g, m_FingerColor.b, 0.3f);
                            GUI.DrawTexture(lineRect, m_FingerTexture);

                            lineRect = new Rect(m_FingerRect.center.x - lineWidth / 2.0f, m_FingerRect.yMin-Screen.width/2, lineWidth, m_FingerRect.height + Screen.width);
                            GUI.DrawTexture(lineRect, m_FingerTexture);
                        }
                        // The hand picture's alpha is 0.3 + 0.7·finger alpha, so it stays partly
                        // visible while the circle fades.
                        GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.3f + m_FingerColor.a * 0.7f);
                        Vector2 fingerCenter = m_FingerRect.center;
                        // The pivot point inside the picture, given as fractions of its size. The
                        // picture is 30% of screen width wide, keeps its aspect ratio, and is
                        // placed so this point sits on the finger centre before rotating 32°
                        // around it.
                        Vector2 fingerCenterInImage = new Vector2(0.0703125f, 0.5f);
                        float fingerImageRelativeSize = 0.3f;
                        float sizeX = fingerImageRelativeSize * Screen.width;
                        float sizeY = m_FingerPictureTexture.height*sizeX / m_FingerPictureTexture.width ;
                        Vector2 fingerImageCenterOffset = new Vector2(sizeX * fingerCenterInImage.x , sizeY * fingerCenterInImage.y);
                        Rect FingerPictureRect = new Rect(fingerCenter.x - fingerImageCenterOffset.x, fingerCenter.y - fingerImageCenterOffset.y, sizeX, sizeY);

                        Matrix4x4 matrix = GUI.matrix;
                        float angle = 32.0f;
                        GUIUtility.RotateAroundPivot(angle, fingerCenter);
                        GUI.DrawTexture(FingerPictureRect, m_FingerPictureTexture);
                        GUI.matrix = matrix;

                        GUI.color = oldColor;
                    }
                }
                break;

        }
    }
    Texture2D m_FingerTexture;
    Texture2D m_FingerReleaseTexture;
    Texture2D m_FingerPictureTexture;
    float m_PlayBackStopTimer;
    float m_UndoExecutedTimer;
    int m_GuiScriptEnableHandle;

    public enum E_PlaybackAction
    {
        Nothing,
        TargetSelection, TargetInvalid, TurnExecution, UndoExecuted
    }

    enum E_State
    {
        Inactive, Recording, Playback, ControlledGameplay
    }
    /// <summary>
    /// Base of all records; `m_Time` is seconds since recording started, and the parameterless
    /// constructor marks it -1.
    /// </summary>
    [System.Serializable]
    class RecordBase
    {
        public readonly float m_Time;
        public RecordBase()
        {
            m_Time = -1.0f;
        }
        public RecordBase(float time)
        {
            m_Time = time;
        }
    }
    [System.Serializable]
    class TargetSelection : RecordBase
    {
        /// <summary>
        /// Selection position as fractions of the selection area, so playback maps it back to the
        /// same relative spot.
        /// </summary>
        public readonly float m_CoefX ;
        public readonly float m_CoefY;
        public TargetSelection(float time, Vector2 coef)
            : base(time)
        {
            m_CoefX = coef.x;
            m_CoefY = coef.y;
        }
        public Vector2 GetCoef()
        {
            return new Vector2(m_CoefX, m_CoefY);
        }
    }
    [System.Serializable]
    class TargetInvalid : RecordBase
    {
        public TargetInvalid(float time)
            : base(time)
        {
        }
    }
    [System.Serializable]
    class UndoUsed : RecordBase
    {
        public UndoUsed(float time)
            : base(time)
        {
        }
    }
    [System.Serializable]
    class TurnExecution : RecordBase
    {
        /// <summary>
        /// Turn outcome fields stored for replay; vectors are kept in
        /// `MathUtils.SerializableVector2` and unwrapped with `Get`.
        /// </summary>
        public readonly MathUtils.SerializableVector2 m_TargetPosSelected;
        public readonly MathUtils.SerializableVector2 m_TargetPosReached;
        public readonly MathUtils.SerializableVector2 m_TargetMovementAtSelected;
        public readonly E_ResultState m_TargetState;
        public readonly float m_TargetStepTime;
        public readonly NextMoveShape.S_Coefs m_TargetCoef;

        public readonly MathUtils.SerializableVector2 m_DirAtCollision;

        public TurnExecution(float time, Vector2 targetPosSelected, 
            Vector2 targetPosReached,
            Vector2 targetMovementAtSelected,
            E_ResultState targetState,
            float targetStepTime,
            NextMoveShape.S_Coefs targetCoef,
            Vector2 dirAtCollision)
            : base(time)
        {
            m_TargetPosSelected = new MathUtils.SerializableVector2(targetPosSelected);
            m_TargetPosReached = new MathUtils.SerializableVector2(targetPosReached);
            m_TargetMovementAtSelected = new MathUtils.SerializableVector2(targetMovementAtSelected);
            m_TargetState = targetState;
            m_TargetStepTime = targetStepTime;
            m_TargetCoef = targetCoef;
            m_DirAtCollision = new MathUtils.SerializableVector2(dirAtCollision);
        }
    }
    [System.Serializable]
    class ControlsRecord
    {
        /// <summary>
        /// Records in the order they were added. Playback in `Tick` stops at the first record whose
        /// time has not yet passed, so times are expected to be nondecreasing.
        /// </summary>
        public List<RecordBase> m_Records = new List<RecordBase>();
    }

    /// <summary>
    /// Pending action for the caller, or null when there is none; the `GetPlaybackAction` methods
    /// clear it.
    /// </summary>
    RecordBase m_PlaybackCurrentAction;
}
