/*
 * An interactive viewer for recorded trajectory databases stored as Resources text assets, one per
 * track. The constructor collects a track name from every asset, and ChangeTrack loads the chosen
 * track's database, builds its TrackHolderVec and resets the selection array. Each GUI pass draws
 * the lists, the selected list (which also sets the slider's upper bound) and the time slider.
 * Tick then renders every selected trajectory at the slider time in its selection color.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// State for showing recorded driving of AI from DbTrajectories for all tracks
/// </summary>
public class GameStateViewerDbTraj : GameStates.State
{
    private const int c_ForcedZeroTrack = 0; //testing only

    public GameStateViewerDbTraj(bool renderUsingAreaRenderJustWhiteTrack = false)
    {
        m_RenderUsingAreaRenderJustWhiteTrack = renderUsingAreaRenderJustWhiteTrack;

        //load track names
        Object[] textAssets = Resources.LoadAll("Trajectories", typeof(TextAsset));
        m_TrackNames = new List<string>(textAssets.Length);
        // Every asset is parsed in full only to read its first track name, so m_TrackNames follows
        // Resources load order, and ChangeTrack's index refers to this list.
        foreach (Object textAssetObject in textAssets)
        {
            m_Db = new DbTrajectories(textAssetObject as TextAsset);
            m_TrackNames.Add(m_Db.GetTrack(0));
        }

        // set current track
        m_Db = new DbTrajectories(textAssets[c_ForcedZeroTrack] as TextAsset); //load first by default
        ChangeTrack(c_ForcedZeroTrack);

        // The key TrackTrajHelpers must match the GetState check in Tick and the UnregisterAction
        // in Deactivate.
        DebugControlModule.GetInstance().RegisterAction("Show Track trajectory helpers", "TrackTrajHelpers", DebugControlModule.E_ActionType.Switch);
    }

    //===================================================================
    static Color[] s_SelColors = {Color.black, Color.cyan, Color.red, Color.yellow, Color.green, Color.magenta};

    public override void Tick(float stepTimeSec)
    {
        if (DebugControlModule.GetInstance().GetState("TrackTrajHelpers"))
        {
            m_Track.DebugRender(RenderHelper.GetInstance());
        }

        RenderSelectedTrajectories(RenderHelper.GetInstance(), m_TimeSliderValue);
    }

    //===================================================================
    public override void OnMyGUI()
    {
        if (!DebugControlModule.GetInstance().IsActive())
        {
            OnGUITopControls();

            if (m_ShowSelectionLists)
            {
                OnGUITracksList();

                OnGUITrajectoriesList();
            }
        }

        // OnGUISelectedTrajectories runs on every pass whatever the debug module state, and it
        // must precede OnGUITimeSlider because it recomputes m_MaxResultTimeOfSelected; with
        // nothing selected the lists are forced visible so a selection can be made.
        if (!OnGUISelectedTrajectories())
        {
            m_ShowSelectionLists = true; //force it on when there is nothing selected
        }

        OnGUITimeSlider();

        OnGUITestButton();
    }

    //===================================================================
    void DestroyTrackAndRender()
    {
        // Both objects are destroyed and then nulled, so a second call, from ChangeTrack or
        // Deactivate, does nothing more.
        if (m_AreaRender != null)
        {
            m_AreaRender.Destroy();
            m_AreaRender = null;
        }

        if (m_Track != null)
        {
            m_Track.Destroy();
            m_Track = null;
        }
    }

    //===================================================================
    public override void Deactivate()
    {
        DebugControlModule.GetInstance().UnregisterAction("TrackTrajHelpers");

        DestroyTrackAndRender();
    }

    //===================================================================
    // create track holder and all the data for currnt track index
    void ChangeTrack(int index)
    {
        // The old track objects are destroyed before the new database is loaded from a path built
        // from the track name, so each file must be named DbTrajectory_ followed by that name
        // under Trajectories.
        m_SelectedTrack = index;

        // dealloc old track stuff

        DestroyTrackAndRender();

        //create track and db
        m_Db = new DbTrajectories("Trajectories/DbTrajectory_" + m_TrackNames[index]);

        // In area-render mode the track holder gets false as its second argument, and the track is
        // drawn by AreasRender on a black background instead.
        m_Track = new TrackHolderVec(m_Db.GetTrack(0), !m_RenderUsingAreaRenderJustWhiteTrack);
        if (m_RenderUsingAreaRenderJustWhiteTrack)
        {
            m_AreaRender = new AreasRender(m_Track, true);
            Camera.main.backgroundColor = Color.black;
        }

        // set camera
        RtsCamera.SetCamera(m_Track.GetStartPos(0), 600.0f); //start position of car tells us how to position camera

        // create selection array
        int carCount = GetTrajectoriesCountForTrack(0);
        // The selection array is sized by the count of trajectories with track id 0 and starts all
        // zero, so switching tracks clears every selection.
        m_SelectedTrajectories = new int[carCount];
    }

    //===================================================================
    int GetTrajectoriesCountForTrack(int trackIndex) //db specific
    {
        // Counts the trajectories whose track id equals trackIndex; every caller passes 0.
        int trajectoriesCount = m_Db.GetTrajectoriesCount();
        int filtered = 0;
        for (int i = 0; i < trajectoriesCount; i++)
        {
            if (m_Db.GetTrajectory(i).GetTrackId() == trackIndex)
            {
                filtered ++;
            }
        }
        return filtered;
    }

    //===================================================================
    void OnGUITopControls()
    {
        float iTextHeight = 20.0f;
        Rect cfgLayout = new Rect(20,20, 200, iTextHeight);

        // main header
        GUI.Label(cfgLayout, "DbTrajectories Viewer");

        // show selection toggle
        cfgLayout.x += 220.0f;
        m_ShowSelectionLists = GUI.Toggle(cfgLayout, m_ShowSelectionLists, "Show Lists");
    }

    //===================================================================
    void OnGUITracksList()
    {
        int trackCount = m_TrackNames.Count;

        float iTextHeight = 20.0f;
        Rect cfgLayout = new Rect(20,50, 200, iTextHeight);

        GUIStyle trackButtonStyle = new GUIStyle(GUI.skin.button);
        GUIStyle trackButtonActiveStyle = new GUIStyle(GUI.skin.button);
        trackButtonActiveStyle.normal.textColor = Color.red;
        trackButtonActiveStyle.active.textColor = Color.red;
        trackButtonActiveStyle.focused.textColor = Color.red;
        trackButtonActiveStyle.hover.textColor = Color.red;

        for (int i = 0; i < trackCount; i++)
        {
            if (GUI.Button(cfgLayout, m_TrackNames[i], (m_SelectedTrack == i) ? trackButtonActiveStyle : trackButtonStyle))
            {
                ChangeTrack(i);
            }
            cfgLayout.y += iTextHeight;
        }
    }

    //===================================================================
    void OnGUITrajectoriesList()
    {
        float iTextHeight = 20.0f;
        Rect cfgLayout;

        GUIStyle trajectoryButtonStyle = new GUIStyle(GUI.skin.button);
        trajectoryButtonStyle.alignment = TextAnchor.MiddleLeft;
        GUIStyle trajectoryButtonActiveStyle = new GUIStyle(GUI.skin.button);
        trajectoryButtonActiveStyle.alignment = TextAnchor.MiddleLeft;

        int count = GetTrajectoriesCountForTrack(0);
        cfgLayout = new Rect(0,0, 200, iTextHeight);
        // The scroll content is one 20-pixel row per trajectory; for example, 30 trajectories make
        // 600 pixels inside the 400-pixel-high view.
        m_TrajectroriesScrollPos = GUI.BeginScrollView(new Rect(240, 50, 220, 400), m_TrajectroriesScrollPos, new Rect(0, 0, 200, count*iTextHeight));

        int trajectoriesCount = m_Db.GetTrajectoriesCount();
        int iFiltered = 0;
        for (int i = 0; i < trajectoriesCount; i++)
        {
            if (m_Db.GetTrajectory(i).GetTrackId() == 0)
            {
                DbTrajectories.Trajectory o = m_Db.GetTrajectory(i);

                GUIStyle style = trajectoryButtonStyle;
                // iFiltered is this trajectory's position among the track id 0 entries and indexes
                // m_SelectedTrajectories; the shared active style is recolored for each selected
                // row before it is drawn.
                if (m_SelectedTrajectories[iFiltered] != 0)
                {
                    Color textColor = s_SelColors[m_SelectedTrajectories[iFiltered]];
                    trajectoryButtonActiveStyle.normal.textColor = textColor;
                    trajectoryButtonActiveStyle.active.textColor = textColor;
                    trajectoryButtonActiveStyle.focused.textColor = textColor;
                    trajectoryButtonActiveStyle.hover.textColor = textColor;
                    style = trajectoryButtonActiveStyle;
                }

                // The label shows result time, start position and car description; the format
                // #000.00 pads to three integer digits, so 83.456 becomes 083.46.
                if (GUI.Button(cfgLayout, o.GetResultTime().ToString("#000.00") + " #" + o.GetStartPosIndex() + " " + o.GetCarSpecification().GetDescription(), style))
                {
                    // toggle selection
                    if (m_SelectedTrajectories[iFiltered] != 0)
                    {
                        m_SelectedTrajectories[iFiltered] = 0; // deselect
                    }
                    else
                    {
                        // Selecting takes the first free color; if all five colors are in use the
                        // value is 0 and the row stays unselected.
                        m_SelectedTrajectories[iFiltered] = GetFreeSelectionColorIndex();
                    }
                }

                cfgLayout.y += iTextHeight;
                iFiltered ++;
            }
        }

        GUI.EndScrollView();
    }

    //===================================================================
    bool OnGUISelectedTrajectories()
    {
        bool hasSelectedTrajectories = false;

        float iTextHeight = 20.0f;
        float buttonWidth = 300.0f;
        Rect selectionLayout = new Rect(ScreenInfo.width - buttonWidth - 20, 50, buttonWidth, iTextHeight);

        // Reset to 1 second on every pass, so with nothing selected the slider spans 0 to 1;
        // otherwise it becomes the larger of 1 and the longest selected result time.
        m_MaxResultTimeOfSelected = 1.0f;

        int trajectoriesCount = m_Db.GetTrajectoriesCount();
        int iFiltered = 0;
        for (int i = 0; i < trajectoriesCount; i++)
        {
            if (m_Db.GetTrajectory(i).GetTrackId() == 0)
            {
                if (m_SelectedTrajectories[iFiltered] != 0)
                {
                    hasSelectedTrajectories = true;
                    DbTrajectories.Trajectory o = m_Db.GetTrajectory(i);

                    m_MaxResultTimeOfSelected = MathUtils.MaxValue(m_MaxResultTimeOfSelected, o.GetResultTime());

                    GUIStyle buttonStyle = new GUIStyle(GUI.skin.button);
                    Color textColor = s_SelColors[m_SelectedTrajectories[iFiltered]];
                    buttonStyle.normal.textColor = textColor;
                    buttonStyle.active.textColor = textColor;
                    buttonStyle.focused.textColor = textColor;
                    buttonStyle.hover.textColor = textColor;

                    // The speed at the slider time is scaled by 3.6 for the km/h label, e.g. 25
                    // becomes 90.0km/h.
                    float speed = 3.6f * o.GetSpeedAtTime(m_TimeSliderValue);

                    if (GUI.Button(selectionLayout, o.GetResultTime().ToString("#000.00") + " #" + o.GetStartPosIndex() + " " + o.GetCarSpecification().GetDescription() + " " + speed.ToString("#0.0") + "km/h", buttonStyle))
                    {
                        // deselect
                        m_SelectedTrajectories[iFiltered] = 0;
                    }

                    selectionLayout.y += iTextHeight;
                }
                // iFiltered advances for every track id 0 entry, selected or not, so it stays
                // aligned with the list, render and test loops.
                iFiltered ++;
            }
        }

        return hasSelectedTrajectories;
    }

    //===================================================================
    void OnGUITimeSlider()
    {
        Rect sliderLayout = new Rect( ScreenInfo.width / 4, ScreenInfo.height - 40, ScreenInfo.width/2, 20);

        // clamp time to results of selected trajectories
        m_TimeSliderValue = MathUtils.MinValue(m_TimeSliderValue, m_MaxResultTimeOfSelected);

        // The clamp just above keeps the value inside the new range when a longer selection is
        // removed, e.g. 120 drops to 95 when 95 is the new maximum.
        m_TimeSliderValue = GUI.HorizontalSlider(sliderLayout, m_TimeSliderValue, 0, m_MaxResultTimeOfSelected);
        sliderLayout.y -= 20;
        GUI.Label(sliderLayout, "Time: " + m_TimeSliderValue.ToString("#0.00") + "sec");
    }

    //===================================================================
    void OnGUITestButton()
    {
        float iTextHeight = 20.0f;
        float buttonWidth = 200.0f;
        Rect selectionLayout = new Rect(ScreenInfo.width - buttonWidth - 20, ScreenInfo.height - 20 - iTextHeight, buttonWidth, iTextHeight);

        if (GUI.Button(selectionLayout, "Run trajectories test"))
        {
            ExecuteTrajectoriesTest();
        }
    }

    //===================================================================
    // Get index of first unused color in selection (it is 0, if all are used)
    int GetFreeSelectionColorIndex()
    {
        // Marks which color indexes are taken and returns the lowest unused one from 1 upward;
        // selections {1, 3} give 2, and index 0 is returned only when none is free.
        bool[] isUsed = new bool[s_SelColors.Length];
        for (int i = 0; i < m_SelectedTrajectories.Length; i++)
        {
            if (m_SelectedTrajectories[i] != 0)
            {
                isUsed[m_SelectedTrajectories[i]] = true;
            }
        }
        
        int freeColorIndex = 0;
        for (int i = 1; i < s_SelColors.Length; i++)
        {
            if (!isUsed[i])
            {
                freeColorIndex = i;
                break;
            }
        }

        return freeColorIndex;
    }

    //===================================================================
    void RenderSelectedTrajectories(RenderHelper renderHelper, float timeInRace)
    {
        int trajectoriesCount = m_Db.GetTrajectoriesCount();
        int iFiltered = 0;
        for (int i = 0; i < trajectoriesCount; i++)
        {
            if (m_Db.GetTrajectory(i).GetTrackId() == 0)
            {
                if (m_SelectedTrajectories[iFiltered] != 0)
                {
                    // Each selected trajectory is drawn in its selection color at timeInRace,
                    // which is the slider value passed in by Tick.
                    m_Db.GetTrajectory(i).Render(renderHelper, s_SelColors[m_SelectedTrajectories[iFiltered]], timeInRace);
                }
                iFiltered ++;
            }
        }
    }

    //===================================================================
    void ExecuteTrajectoriesTest()
    {
        // A fresh zeroed array clears all selections before the test, so afterwards only failing
        // trajectories are selected, each in the next free color; beyond five failures the rest
        // stay unselected.
        m_SelectedTrajectories = new int[GetTrajectoriesCountForTrack (0)]; // deselect all

        int trajectoriesCount = m_Db.GetTrajectoriesCount();
        int iFiltered = 0;
        for (int i = 0; i < trajectoriesCount; i++)
        {
            if (m_Db.GetTrajectory(i).GetTrackId() == 0)
            {
                DbTrajectories.Trajectory traj = m_Db.GetTrajectory(i);
                string errMsg;
                bool passed = traj.DbgExecuteTest(out errMsg);
                if (!passed)
                {
                    m_SelectedTrajectories[iFiltered] = GetFreeSelectionColorIndex(); // select as failed
                }
                iFiltered ++;
            }
        }
    }

    //===================================================================
    private readonly bool m_RenderUsingAreaRenderJustWhiteTrack;

    List<string> m_TrackNames;
    DbTrajectories m_Db;
    TrackHolderVec m_Track;

    int m_SelectedTrack;
    /// <summary>
    /// One entry per track id 0 trajectory, in database order. Each value is an index into
    /// s_SelColors, and 0 means not selected, so only the other five colors mark selections and at
    /// most five trajectories are selected at once.
    /// </summary>
    int[] m_SelectedTrajectories;
    float m_TimeSliderValue;
    /// <summary>
    /// Upper bound of the time slider, recomputed by OnGUISelectedTrajectories on every GUI pass.
    /// </summary>
    float m_MaxResultTimeOfSelected = 1.0f;

    bool m_ShowSelectionLists = true;
    Vector2 m_TrajectroriesScrollPos = new Vector2(0,0);

    AreasRender m_AreaRender;
}
