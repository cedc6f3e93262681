/*
 * Turns raw touches, or a simulated mouse touch off Android, into per-frame camera pan, pinch
 * zoom, target selection and presses on registered disabled screen areas. The single instance must
 * get Update once per frame before callers read its results through the Get methods. Update first
 * refreshes the simulated mouse touch, then classifies a single touch on its first frame and feeds
 * the MoveStatus, TargetSelectionStatus and ZoomStatus helpers, which read touches through the
 * static GetTouchesCount and GetTouch. SetUserCar supplies the car position and selection mode
 * that the hit tests use, and also places the ring mesh or the external cameras.
 */
using UnityEngine;
using System.Collections.Generic;

public class TouchManager
{
    /// <summary>
    /// Fraction of screen height used as the side of the square external control area; its width in
    /// viewport units is this divided by the aspect ratio, so the area stays square in pixels.
    /// </summary>
    private const float c_ExternalControlAreaHeight01 = 0.5f;   //on the right side (-landscape)
    /// <summary>
    /// Border thickness as a fraction of screen height; touches inside it cancel target selection,
    /// and the same margin separates the external area from the screen's right and bottom edges.
    /// </summary>
    private const float c_TargetSelectionCancelBorderSize = 0.045f; // = 40.5/900;
    /// <summary>
    /// A selection released within this many seconds of its start counts as a tap rather than a
    /// finished hold-and-move selection.
    /// </summary>
    private const float c_TapDetectionMaxTimeSec = 0.15f;

    /// <summary>
    /// Picks how IsInStartTargetSelectionArea decides that a touch starts target selection, and
    /// whether SetUserCar draws the ring or enables the external cameras.
    /// </summary>
    public enum E_TargetSelectionType {
        mainCamera, //car select in this case lives just around main character
        externalArea, //there is external render camera area on screen
        preciseExternal, //cursor is aligned to center of car, and no cancel area is on screen
    }

    public enum E_TargetSelection
    {
        E_NotStarted,
        E_InProgress,
        E_Finished //this is just one frame of life
    }

    public enum E_PressInDisabledAreasState
    {
        Inactive,
        Active, //means pressed
        Executed, //the frame after pressed
    }

    //mouse simulation is probably not giving very useful data because
    //there is missing deltaTime data for sorting movements correctly

    private static bool m_DoMouseSimulation;
    /// <summary>
    /// True while the simulated mouse touch exists; GetTouchesCount and GetTouch then report it as
    /// the only touch and ignore Input.touches.
    /// </summary>
    private static bool m_MouseTouchActive;
    private static MyTouch m_MouseTouchData;

    private static TouchManager s_Instance;
    public static void CreateInstance() {
        // Mouse simulation is decided once here: on every platform except Android, Update runs
        // UpdateMouseTouch.
        m_DoMouseSimulation = (Application.platform != RuntimePlatform.Android);
        s_Instance = new TouchManager();
    }
    public static void DestroyInstance() {
        s_Instance = null;
    }
    public static TouchManager GetInstance() {
        return s_Instance;
    }
    /// <summary>
    /// Only the instance is replaced; the static mouse fields keep their values, so an active mouse
    /// touch carries over.
    /// </summary>
    public static void Reset() { //for testing purpose, to clear input state
        DestroyInstance();
        CreateInstance();
    }

    /// <summary>
    /// Off by default, so no mouse touch is simulated until AllowMouseAsTouches(true) is called,
    /// and IsTouchControlActive stays false off Android.
    /// </summary>
    static private bool m_MouseAsTouchesAllowed = false;
    public static void AllowMouseAsTouches(bool allow)
    {
        m_MouseAsTouchesAllowed = allow;
    }

    //===========================================================================

    public static int GetTouchesCount()
    {
        // A simulated mouse touch hides any real touches and counts as exactly one.
        if (m_MouseTouchActive) {
            return 1;
        }
        return Input.touchCount;
    }

    /// <summary>
    /// Returns a square with a side of half the screen height, inset by the border from the right
    /// edge and from the maximum-y edge. Example for 1920x1080: side 540, border 48.6, so x =
    /// 1331.4 and y = 491.4.
    /// </summary>
    public static Rect GetTargetSelectionOnScreen() { //this is in coord system of inut, NOT GUIed
        float width = Screen.width;
        float height = Screen.height; //landscape

        float areaSize = height * c_ExternalControlAreaHeight01;
        float borderSize = height * c_TargetSelectionCancelBorderSize;
        return new Rect(width - areaSize - borderSize, height - areaSize - borderSize, areaSize, areaSize);
    }

    //===========================================================================

    public struct MyTouch {
        /// <summary>
        /// Copies the fields of a Unity Touch so real touches and the simulated mouse touch share
        /// one type.
        /// </summary>
        public MyTouch(Touch touch) {
            fingerId = touch.fingerId;
            phase = touch.phase;
            position = touch.position;
            deltaTime = touch.deltaTime;
        }

        public float deltaTime; //note that real device probably doesn't return correct deltatime (yet 0)
        public int fingerId;
        public TouchPhase phase;
        public Vector2 position;
    }

    /// <summary>
    /// While the mouse touch is active, index is ignored and every index returns the same simulated
    /// touch; otherwise index must be below Input.touchCount.
    /// </summary>
    public static MyTouch GetTouch(int index)
    {
        if (m_MouseTouchActive) {
            return m_MouseTouchData;
        }
        return new MyTouch(Input.touches[index]);
    }

    //===========================================================================

    public bool IsTouchControlActive() {
        if (Application.platform == RuntimePlatform.Android) {
            return true;
        }
        // Off Android, touch control counts as active only when mouse-as-touches is allowed.
        return m_MouseAsTouchesAllowed && m_DoMouseSimulation;
    }

    /// <summary>
    /// Moves the simulated touch one step per call through Began, Moved or Stationary, and Ended.
    /// Example: a press on frame 1 gives Began, holding still on frame 2 gives Stationary, a
    /// release on frame 3 gives Ended, and frame 4 deactivates the touch so the count drops to
    /// zero.
    /// </summary>
    static private void UpdateMouseTouch(float timeStep) {
        if (!m_MouseAsTouchesAllowed) {
            m_MouseTouchActive = false;
            return;
        }
        // An Ended touch from the previous call is retired here, so it lives exactly one call.
        if (m_MouseTouchData.phase == TouchPhase.Ended) { //this is mouseUp (exactly one frame after EndUp is zero touches)
            m_MouseTouchActive = false;
        }

        if (!m_MouseTouchActive) {
            if (Input.GetMouseButtonDown(0)) {
                m_MouseTouchActive = true;
                m_MouseTouchData.fingerId = 0;
                m_MouseTouchData.phase = TouchPhase.Began;
                m_MouseTouchData.position = Input.mousePosition;
                m_MouseTouchData.deltaTime = 0.0f;
                return;
            }
            // A release that arrives with no active touch, for example when the press happened
            // before mouse touches were allowed, still yields a one-call Ended touch.
            if (Input.GetMouseButtonUp(0)) {
                m_MouseTouchActive = true;
                m_MouseTouchData.fingerId = 0;
                m_MouseTouchData.phase = TouchPhase.Ended;
                m_MouseTouchData.position = Input.mousePosition;
                m_MouseTouchData.deltaTime = 0.0f;
                return;
            }
        } else if (Input.GetMouseButton(0)) {
            // deltaTime takes the caller's step because the mouse has no per-touch timing;
            // MoveStatus uses it to compute drag velocity.
            m_MouseTouchData.deltaTime = timeStep;
            if (m_MouseTouchData.position == (Vector2) Input.mousePosition) {
                m_MouseTouchData.phase = TouchPhase.Stationary;
            } else {
                m_MouseTouchData.position = Input.mousePosition;
                m_MouseTouchData.phase = TouchPhase.Moved;
            }
        } else  { //mouse button was up and this is the same frame or the next one
            m_MouseTouchData.phase = TouchPhase.Ended;
        }
    }

    //===========================================================================

    public void Update(float stepTimeSec)
    {
        // Refreshing the simulated touch first makes every helper below see this frame's mouse
        // state.
        if (m_DoMouseSimulation) {
            UpdateMouseTouch(stepTimeSec);
        }

        // The helpers add into this vector by reference, so it must start each frame at zero.
        m_ResultCameraChangeMovement = new Vector3();
        if (IsEnabled()) {
            // After ForceWaitForNoTouch, results stay neutral (no selection, scale 1, only
            // decaying pan inertia) until every finger is lifted.
            if (m_ForceWaitForNoTouch)
            {
                m_ResultTargetSelectionValid = false;
                m_ResultCameraChangeScale = 1.0f;
                //reset sub statuses
                m_MoveStatus.Update(false, stepTimeSec, ref m_ResultCameraChangeMovement);

                if (GetTouchesCount()==0) {
                    m_ForceWaitForNoTouch = false;
                }
            }
            else
            {
                // The state is chosen only on the first frame of a single touch and kept until the
                // count leaves one, so dragging across area borders does not switch modes.
                // Disabled areas win over the selection area, which wins over camera movement.
                if (GetTouchesCount() == 1) { //one active touch
                    if (m_OneTouchState == E_OneTouchState.Inactive) { //the first frame
                        if (IsInDisabledAreas(GetTouch(0).position, out m_PressInDisabledAreasID)) {
                            m_OneTouchState = E_OneTouchState.InDisabledArea;
                        } else if (IsInStartTargetSelectionArea(GetTouch(0).position)) {
                            m_OneTouchState = E_OneTouchState.TargetSelection;
                        } else { //not in disabled area and not active control area
                            m_OneTouchState = E_OneTouchState.CameraMovement;
                        }
                    }
                    //else remains in previous state
                } else { //0 or more than1 touches
                    // Inactive resets the choice, so the next single touch is classified anew; a
                    // second finger therefore ends panning and selection.
                    m_OneTouchState = E_OneTouchState.Inactive;
                }

                // Movement and selection run every frame, even when not chosen, so they can finish
                // their release handling: pan inertia, tap or finished selection.
                m_MoveStatus.Update(E_OneTouchState.CameraMovement == m_OneTouchState, stepTimeSec, ref m_ResultCameraChangeMovement);
                m_ResultTargetSelectionValid = m_TargetSelectionStatus.Update(stepTimeSec, E_OneTouchState.TargetSelection == m_OneTouchState, ref m_ResultTargetSelectionScreenPos, ref m_ResultTargetSelectionState, out m_ResultTargetSelectionWasJustATap);
                // Zoom ignores the one-touch state and reacts to any two live touches.
                m_ZoomStatus.Update(stepTimeSec, out m_ResultCameraChangeScale);
                if (m_OneTouchState == E_OneTouchState.InDisabledArea) {
                    // GetTouch(0) is valid here because InDisabledArea is only kept while exactly
                    // one touch exists.
                    UpdatePressInDisabledAreasState(GetTouch(0));
                } else {
                    m_PressInDisabledAreasState = E_PressInDisabledAreasState.Inactive;
                }
            }
        } else {
            // While disabled, selection is invalid and scale is 1, but pan inertia from an earlier
            // release keeps decaying.
            m_ResultTargetSelectionValid = false;
            m_MoveStatus.Update(false, stepTimeSec, ref m_ResultCameraChangeMovement);
            m_ResultCameraChangeScale = 1.0f;
        }
    }
    public void Enable(bool enable)
    {
        m_Enabled = enable;
    }
    /// <summary>
    /// Takes effect in the next Update, which then ignores input until no touch remains.
    /// </summary>
    public void ForceWaitForNoTouch() {
        m_ForceWaitForNoTouch = true;
    }
    /// <summary>
    /// Stores the car's screen position and selection mode for the next touch classification. The
    /// ring mesh is drawn only in mainCamera mode while touch control is active and the car is
    /// enabled, with the same screen radius the hit test uses. Both cameras are dereferenced on
    /// every call, so they must not be null even in mainCamera mode.
    /// </summary>
    public void SetUserCar(NextMoveShape moveShape, bool enabled, Vector2 screenPos, Vector3 worldPos, 
        float carScaleOnScreenPixelsPerMeter, E_TargetSelectionType targetSelectionType, Camera externalCameraRender, Camera externalCameraBackGround) {
        m_UserCarEnabled = enabled;
        m_UserCarScreenPos = screenPos;
        m_TargetSelectionType = targetSelectionType;
        UpdateCarControlRenderMesh(IsTouchControlActive() && enabled && (m_TargetSelectionType == E_TargetSelectionType.mainCamera),
            worldPos, carScaleOnScreenPixelsPerMeter, GetCarControlLimitScreenDistance());
        UpdateExternalControlCamera(moveShape, externalCameraRender, externalCameraBackGround);
    }

    //handle is internal value which should be initialized with 0 by user.
    public void UpdateDisabledArea(ref int disabledAreaHandle, Rect screenSpaceRect, string dbgName) {
        if (disabledAreaHandle == 0) { //add new
            for (int index = 0; index < m_DisabledAreas.Count; index++) {
                if (m_DisabledAreas[index].m_Rect.x < 0) {//invalid area can be reused
                    disabledAreaHandle = index;
                    break;
                }
            }
            // Still 0 means no removed slot was found, because slot 0 is never a match.
            if (disabledAreaHandle == 0 ) { //no invalid place found, add at the end
                disabledAreaHandle = m_DisabledAreas.Count;
                m_DisabledAreas.Add(new DisabledArea(dbgName, screenSpaceRect));
            } else {
                m_DisabledAreas[disabledAreaHandle].m_DbgName = dbgName;
            }
        }
        // Runs for both new and existing handles, so calling this each frame keeps the rect
        // current.
        m_DisabledAreas[disabledAreaHandle].m_Rect = screenSpaceRect;
    }

    /// <summary>
    /// Marks the slot removed by moving its rect to x -1 with zero size, so it can contain no point
    /// and UpdateDisabledArea can reuse it. It then clears the caller's handle to 0. A handle of 0
    /// is ignored.
    /// </summary>
    public void RemoveDisabledArea(ref int disabledAreaHandle) {
        if (disabledAreaHandle != 0) {
            m_DisabledAreas[disabledAreaHandle].m_Rect.Set(-1f, -1f, 0f, 0f);
            m_DisabledAreas[disabledAreaHandle].m_DbgName = "_invalid_";
            disabledAreaHandle = 0;
        }
    }

    public Vector3 GetCameraChangeMovement()
    {
        return m_ResultCameraChangeMovement;
    }
    public float GetCameraChangeScale()
    {
        return m_ResultCameraChangeScale;
    }
    public bool GetTargetSelection(out Vector2 screenPos)
    {
        screenPos = m_ResultTargetSelectionScreenPos;
        return m_ResultTargetSelectionValid;
    }
    /// <summary>
    /// E_Finished is returned to exactly one caller and then reset, so a finished selection is
    /// reported once. TargetSelectionStatus restarts its timer only from E_NotStarted, so this
    /// reset also lets the next selection time a fresh tap.
    /// </summary>
    public E_TargetSelection GetTargetSelectionState(out bool justATapWasExecuted)
    {
        E_TargetSelection retVal = m_ResultTargetSelectionState;
        if (m_ResultTargetSelectionState == E_TargetSelection.E_Finished) {
            m_ResultTargetSelectionState = E_TargetSelection.E_NotStarted; //only one frame false, then reset;
        }
        justATapWasExecuted = m_ResultTargetSelectionWasJustATap;
        return retVal;
    }

    private bool IsEnabled()
    {
        // Touch handling pauses while DebugControlModule reports active, regardless of Enable.
        return !DebugControlModule.GetInstance().IsActive() && m_Enabled;
    }
    /// <summary>
    /// Normalizes the touch to 0..1, with x from the left and y from the top, and tests it against
    /// a rectangle inset from the right and bottom by the cancel border.
    /// </summary>
    private bool IsInStartTargetSelectionArea(Vector2 screenPos) {
        if(m_UserCarEnabled) {
            switch (m_TargetSelectionType) {
            case E_TargetSelectionType.mainCamera:
            {
                float distance = (m_UserCarScreenPos - screenPos).magnitude;
                float enableDistance = GetCarControlLimitScreenDistance();
                return distance < enableDistance;
            }
            case E_TargetSelectionType.externalArea:
            case E_TargetSelectionType.preciseExternal:    
            {
                float heightInScreens;
                float widthInScreens;
                if (m_TargetSelectionType == E_TargetSelectionType.externalArea) {
                    // Example at aspect 16/9: width 0.28125, left bound 1 - 0.0253 - 0.28125 ≈
                    // 0.693, top bound 0.955 - 0.5 = 0.455. The area spans x 0.693..0.975 and y
                    // 0.455..0.955 from the top, matching the viewport rect
                    // UpdateExternalControlCamera gives the render camera.
                    widthInScreens = c_ExternalControlAreaHeight01 / Camera.main.aspect;
                    heightInScreens = c_ExternalControlAreaHeight01;
                } else {
                    // preciseExternal fills the height minus a border at top and bottom, 0.91 of
                    // the screen.
                    heightInScreens = 1.0f - 2.0f * c_TargetSelectionCancelBorderSize;
                    widthInScreens = heightInScreens / Camera.main.aspect;
                }
                float borderSize = c_TargetSelectionCancelBorderSize;
                float areaWidthBoud = 1.0f - borderSize / Camera.main.aspect - widthInScreens;
                float areaHeightBoud = (1 - borderSize) - heightInScreens;
                float screenW01 = screenPos.x / ScreenInfo.width;
                // Input y grows upward, so it is flipped to measure from the top like the bounds
                // above.
                float screenH01 = 1.0f - screenPos.y / ScreenInfo.height;
                return  screenW01 > areaWidthBoud && screenW01 < (areaWidthBoud+widthInScreens) &&
                    screenH01 > areaHeightBoud && screenH01 < (areaHeightBoud + heightInScreens);
            }
            default:
                return false;
            }
        } else {
            return false;
        }
    }
    /// <summary>
    /// Ring radius around the car in pixels, 15% of screen width; for example 240 px on a 1600 px
    /// wide screen. Both the hit test and the drawn ring use it.
    /// </summary>
    private float GetCarControlLimitScreenDistance() {
        return 0.15f * ScreenInfo.width;
    }

    // static helpers
    static public Vector3 GetTouchWorldPos(Vector2 screenPos, Camera camera) {
        Ray ray = camera.ScreenPointToRay(screenPos);
        Plane plane = new Plane(new Vector3(0, 0, 1), 0);
        float enter;
        plane.Raycast(ray, out enter);
        return new Vector3(ray.origin.x+enter*ray.direction.x, ray.origin.y + enter*ray.direction.y, 0.0f);
    }

    public bool IsInDisabledAreas(Vector2 screenPos) {
        int tmp;
        return IsInDisabledAreas(screenPos, out tmp);
    }
    /// <summary>
    /// areaID ends as the list index of the first matching area, the same value UpdateDisabledArea
    /// handed out as its handle; with no match it equals the list count. The input point goes
    /// through ScreenInfo.SwapInputAndGuiCoord before the rect tests.
    /// </summary>
    public bool IsInDisabledAreas(Vector2 screenPos, out int areaID) {
        screenPos = ScreenInfo.SwapInputAndGuiCoord(screenPos);
        areaID = 0;
        foreach(DisabledArea area in m_DisabledAreas) {
            if (area.m_Rect.Contains(screenPos)) {
                return true;
            }
            areaID++;
        }
        return false;
    }


    // CAR control SMOOTH MOVEMENT ==================================================
    private MeshRender.Mesh m_CarControlRenderMesh;
    private MeshRender.Mesh m_ExternalControlAreaRenderMesh;
    /// <summary>
    /// Builds a dashed ring of 60 short lines around the car; each line spans half of a 6° step,
    /// leaving equal gaps. Pixel sizes become world units by dividing by pixels per meter: a 240 px
    /// radius at 40 px/m gives 6 m, and the 0.002 line width on a 1600 px screen, 3.2 px, gives
    /// 0.08 m. The mesh is created once, updated in later calls and destroyed when disabled.
    /// </summary>
    private void UpdateCarControlRenderMesh(bool enabled, Vector3 worldPos, float carScaleOnScreenPixelsPerMeter, float screenRadius) {
        if (enabled) {
            int numSegments = 60;
            MeshRender.MeshInitData meshData = new MeshRender.MeshInitData();
            float lineWidthInProc = 0.002f;
            float lineWidthToConvert = ScreenInfo.width * lineWidthInProc * 1.0f / carScaleOnScreenPixelsPerMeter;
            Color color = Color.magenta;
            color.a = 0.2f;
            float radiusToConvert = screenRadius * 1.0f / carScaleOnScreenPixelsPerMeter;

            float angleStep = Mathf.PI * 2 / numSegments;
            float fromAngle = 0.0f;
            for(int index = 0; index < numSegments; index++) 
            {
                float toAngle = fromAngle + (angleStep * 0.5f);
                Vector3 from = worldPos + radiusToConvert * new Vector3(Mathf.Cos(fromAngle), Mathf.Sin(fromAngle), 0.0f);
                Vector3 to = worldPos + radiusToConvert * new Vector3(Mathf.Cos(toAngle), Mathf.Sin(toAngle), 0.0f);
                meshData.AddPrimitive(new MeshRender.LineDef(from, to, lineWidthToConvert, color));
                fromAngle += angleStep;
            }

            if (m_CarControlRenderMesh == null) {
                m_CarControlRenderMesh = new MeshRender.Mesh(meshData, MeshRender.Mesh.E_Material.Lines, "carControl", 0, MeshRender.E_Layers.Default, null);
            } else {
                m_CarControlRenderMesh.Update(meshData);
            }
        } else if (m_CarControlRenderMesh != null) {
            m_CarControlRenderMesh.Destroy();
            m_CarControlRenderMesh = null;
        }
    }


    /// <summary>
    /// Puts the render camera behind the car center by half its far clip plane along the main
    /// camera's forward, with the main camera's rotation, so the car sits mid-depth. Orthographic
    /// size is 3 or 1.5 times the move shape's circumscribed radius. The viewport rect matches the
    /// rectangle IsInStartTargetSelectionArea tests.
    /// </summary>
    private void UpdateExternalControlCamera(NextMoveShape moveShape, Camera cameraRender, Camera cameraBackGround) {
        bool enable = false;
        if (m_TargetSelectionType != E_TargetSelectionType.mainCamera && moveShape != null) {
            float radius = moveShape.GetRadiusOfCenterCircumscribedCircle();
            Camera mainCam = Camera.main;
            Vector3 carPos =  moveShape.GetCenterWorldCoors();
            carPos = carPos - 0.5f * cameraRender.farClipPlane * mainCam.transform.forward;
            cameraRender.transform.position = carPos;
            cameraRender.transform.rotation = mainCam.transform.rotation;
            float height01;
            float width01;
            if (m_TargetSelectionType == E_TargetSelectionType.externalArea) {
                cameraRender.orthographicSize = 3.0f * radius; //car has H = 6m, radius = 3
                width01 = c_ExternalControlAreaHeight01 / Camera.main.aspect;
                height01 = c_ExternalControlAreaHeight01;
            }
            else
            {
                cameraRender.orthographicSize = 1.5f * radius; //car has H = 6m, radius = 3
                height01 = 1.0f - 2 * c_TargetSelectionCancelBorderSize; //border from top and bottom
                width01 = height01 / mainCam.aspect;
            }
            cameraRender.rect = new Rect(1.0f - (c_TargetSelectionCancelBorderSize / mainCam.aspect + width01), 
                c_TargetSelectionCancelBorderSize, width01, height01);

            // The background camera gets the same view and a rect grown by 0.002 of the width on
            // each side. The height margin is scaled by width/height so the frame is equally thick
            // in pixels, for example 3.84 px each way on 1920x1080.
            float borderProc = 0.002f;
            float borderWidth01 = borderProc;
            float borderHeight01 = borderProc * ScreenInfo.width / ScreenInfo.height;
            cameraBackGround.orthographicSize = cameraRender.orthographicSize;
            cameraBackGround.rect = new Rect(cameraRender.rect.xMin - borderWidth01, cameraRender.rect.yMin - borderHeight01,
                cameraRender.rect.width + 2 * borderWidth01, cameraRender.rect.height + 2 * borderHeight01);
            enable = true;
        }
        // Both cameras are turned off in mainCamera mode or when there is no move shape.
        cameraRender.enabled = enable;
        cameraBackGround.enabled = enable;
    }

    //one touch movement
    private class MoveStatus
    {
        /// <summary>
        /// Length of the inertia glide after release; speed falls linearly to zero over this time.
        /// </summary>
        private const float c_SmoothTimeMax = 0.15f;
        private bool m_Active;
        private Vector3 m_PrevWorldTouch;
        /// <summary>
        /// Half of the last frame's pan per second, used as the starting velocity of the glide.
        /// </summary>
        private Vector3 m_LastMovementPerSecond;
        private float m_SmoothTime;

        public MoveStatus() {
        }

        /// <summary>
        /// While enabled with one touch, adds the frame's pan to retVal as the previous world touch
        /// minus the current one, so the camera moves against the finger and the grabbed world
        /// point follows it. The first frame only arms the state. After release it returns a
        /// decaying glide instead, assigned rather than added.
        /// </summary>
        public void Update(bool enabled, float stepTimeSec, ref Vector3 retVal) {
            if (enabled && TouchManager.GetTouchesCount() == 1) {
                MyTouch touch = TouchManager.GetTouch(0);
                Vector3 worldTouch = TouchManager.GetTouchWorldPos(touch.position, Camera.main);
                if (m_Active) { //ignore the first frame
                    if (touch.phase == TouchPhase.Moved) { //ignore movement without movement increment see android dextop dware
                        retVal += m_PrevWorldTouch - worldTouch;
                        // retVal holds only this frame's pan here because TouchManager.Update
                        // zeroes it first. Example: a 0.2 m pan over 0.02 s gives 0.5*0.2/0.02 = 5
                        // m/s. Device deltaTime is used when positive, otherwise the frame step.
                        m_LastMovementPerSecond = 0.5f * retVal / (touch.deltaTime > 0.0f ? touch.deltaTime : stepTimeSec);
                    }
                } else {
                    m_Active = true;
                    m_LastMovementPerSecond = new Vector3();
                }
                // A temporary copy of the main camera, moved by this frame's pan, gives the
                // touch's world position as it will be after the pan. Next frame's delta then
                // measures finger motion, not the camera's own move. The copy is destroyed right
                // after.
                GameObject camGObj = new GameObject("camera2");
                camGObj.AddComponent("Camera");
                camGObj.camera.CopyFrom(Camera.main);
                camGObj.transform.position += retVal;
                m_PrevWorldTouch = TouchManager.GetTouchWorldPos(touch.position, camGObj.camera);
                Object.Destroy(camGObj);
            } else {
                if (m_Active) { //the first frame of release
                    m_SmoothTime = c_SmoothTimeMax;
                    m_Active = false;
                }
                m_SmoothTime -= stepTimeSec;
                if (m_SmoothTime > 0) {
                    // Example with 5 m/s and 0.02 s steps: the first release frame leaves 0.13 s,
                    // giving 0.02*5*0.13/0.15 ≈ 0.087 m. The glide stops once the time is used up.
                    retVal = stepTimeSec * m_LastMovementPerSecond * (m_SmoothTime / c_SmoothTimeMax);
                }
            }
        }
    }

    private class TargetSelectionStatus
    {
        private float m_TimeFromSelectionBegin;

        public TargetSelectionStatus() {
        }

        /// <summary>
        /// Returns true only on frames where a Began or Moved touch lies outside the cancel border,
        /// passing its position out through retPos; moving into the border drops the state to
        /// E_NotStarted. On release from E_InProgress with no touches left, a selection longer than
        /// 0.15 s becomes E_Finished and a shorter one a tap. If any touch remains, the state just
        /// drops to E_NotStarted.
        /// </summary>
        public bool Update(float stepTimeSec, bool enabled, ref Vector2 retPos, ref E_TargetSelection selectionStatus, out bool wasJustATap) {
            //one touch selection. It can be made by single tap, or by hold and move changing target, than release must be done.

            //states from a to b, to c finished
            wasJustATap = false;
            bool retIsValid = false;
            if (enabled && TouchManager.GetTouchesCount() == 1) { //accept one touch only
                MyTouch touch = TouchManager.GetTouch(0);
                if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved) {
                    if (!IsInCancelBorder(ScreenInfo.SwapInputAndGuiCoord(touch.position))) {
                        if (selectionStatus == E_TargetSelection.E_NotStarted) {
                            m_TimeFromSelectionBegin = 0.0f;
                        }
                        selectionStatus = E_TargetSelection.E_InProgress;
                        retPos = touch.position;
                        retIsValid = true;
                    } else {
                        selectionStatus = E_TargetSelection.E_NotStarted;
                    }
                }
                // The timer runs on every single-touch frame, including Stationary and
                // cancel-border ones. Example at 0.02 s steps: 7 frames give 0.14 s and count as a
                // tap, 8 frames give 0.16 s and finish the selection.
                m_TimeFromSelectionBegin+=stepTimeSec;
            } else {
                if (selectionStatus == E_TargetSelection.E_InProgress) {
                    if (TouchManager.GetTouchesCount() == 0) {
                        if (m_TimeFromSelectionBegin > c_TapDetectionMaxTimeSec) { //it was tap, but too long ago to say see android
                            selectionStatus = E_TargetSelection.E_Finished;
                        } else {
                            selectionStatus = E_TargetSelection.E_NotStarted;
                            wasJustATap = true;
                        }
                    } else {
                        selectionStatus = E_TargetSelection.E_NotStarted; //break constraction
                    }
                }
            }
            return retIsValid;
        }

        /// <summary>
        /// The border has the same pixel width on all four edges, based on height: 48.6 px on a
        /// 1080 px tall screen. It expects a point already converted by
        /// ScreenInfo.SwapInputAndGuiCoord, as the caller does.
        /// </summary>
        private bool IsInCancelBorder(Vector2 screenPos) {
            float borderSize = ScreenInfo.height * c_TargetSelectionCancelBorderSize;
            bool isCancel = screenPos.x < borderSize || screenPos.x > ScreenInfo.width - borderSize ||
                    screenPos.y < borderSize || screenPos.y > ScreenInfo.height - borderSize;
            return isCancel;
        }
    }

    private class ZoomStatus
    {
        /// <summary>
        /// Finger ids of the tracked pair and their distance in pixels from the previous frame.
        /// </summary>
        private class TwoTouches {
            public float m_LastDistance;
            public int[] m_FingerId =  new int[2];
        }
        private bool m_Active;
        private TwoTouches m_TwoTouches = new TwoTouches();

        public ZoomStatus() {
        }

        /// <summary>
        /// Reports 1 when not zooming. While both tracked fingers stay live, it reports previous
        /// distance over current distance; fingers moving from 200 to 250 px apart give 0.8. If
        /// either finger ends or is canceled, a new pair is chosen and that frame reports 1. Zoom
        /// stops when fewer than two live touches remain.
        /// </summary>
        public void Update(float stepTimeSec, out float zoomChange) {
            zoomChange = 1.0f;
            if (m_Active) {
                List<MyTouch> myTouches = new List<MyTouch>(2);
                if (VerifyTouches(m_TwoTouches, myTouches)) {
                    //update distance and get result
                    float currDistance = (myTouches[0].position - myTouches[1].position).magnitude;
                    float factor = m_TwoTouches.m_LastDistance / currDistance; //inverted move, because moving up makes objects smaller
                    zoomChange = factor;
                    m_TwoTouches.m_LastDistance = currDistance;
                } else {
                    m_Active = ChooseTwoTouches(ref m_TwoTouches);
                }
            } else {
                if (ChooseTwoTouches(ref m_TwoTouches)) {
                    m_Active = true;
                }
            }
        }

        /// <summary>
        /// Takes the first two touches, in index order, that are not Ended or Canceled, and stores
        /// their ids and initial distance. With fewer than two, the ids may be partly overwritten,
        /// but the caller then leaves zoom inactive.
        /// </summary>
        private bool ChooseTwoTouches(ref TwoTouches twoTouches) {
            //fill touch id and init distance
            List<Vector2> positions = new List<Vector2>(2);
            int foundIndex = 0;
            for (int index = 0; index < TouchManager.GetTouchesCount(); index++) {
                MyTouch touch = TouchManager.GetTouch(index);
                if (touch.phase != TouchPhase.Canceled && touch.phase != TouchPhase.Ended) {
                    twoTouches.m_FingerId[foundIndex] = touch.fingerId;
                    positions.Add(touch.position);
                    foundIndex++;
                    if (foundIndex == 2) {
                        break;
                    }
                }
            }
            if (foundIndex == 2) {
                twoTouches.m_LastDistance = (positions[0] - positions[1]).magnitude;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up each stored finger id among the current touches and adds the live match to
        /// touches in pair order. When both are found, touches[0] and touches[1] line up with the
        /// stored ids.
        /// </summary>
        private bool VerifyTouches(TwoTouches twoTouches, List<MyTouch> touches) {
            //find corresponding touches
            int foundTouches = 0;
            for (int index = 0; index < 2; index++) {
                int fingerId = twoTouches.m_FingerId[index];
                for (int touchIndex = 0; touchIndex < TouchManager.GetTouchesCount(); touchIndex++) {
                    MyTouch touch = TouchManager.GetTouch(touchIndex);
                    if (touch.fingerId == fingerId && touch.phase != TouchPhase.Canceled && touch.phase != TouchPhase.Ended) {

                        touches.Add(touch);
                        foundTouches++;
                        break;
                    }
                }
            }

            return (foundTouches == 2);
        }
    }

    /// <summary>
    /// Screen rect in which a single touch is routed to press handling instead of selection or
    /// camera movement; the name only labels the slot.
    /// </summary>
    class DisabledArea {
        public DisabledArea(string dbgName, Rect rect) {
            m_Rect = rect;
            m_DbgName = dbgName;
        }
        public Rect m_Rect;
        public string m_DbgName;
    };
    /// <summary>
    /// The slot index is the handle; slot 0 is the constructor's placeholder.
    /// </summary>
    private List<DisabledArea> m_DisabledAreas = new List<DisabledArea> ();

    private enum E_OneTouchState {
        Inactive,
        TargetSelection,
        CameraMovement,
        InDisabledArea,
    }

    //states
    private TargetSelectionStatus m_TargetSelectionStatus = new TargetSelectionStatus();
    private MoveStatus m_MoveStatus = new MoveStatus();
    private ZoomStatus m_ZoomStatus = new ZoomStatus();

    //one touch selectior, tap or hold
    private Vector3 m_ResultCameraChangeMovement = new Vector3();
    /// <summary>
    /// Zoom multiplier for this frame; 1 means no change.
    /// </summary>
    private float m_ResultCameraChangeScale;
    private Vector2 m_ResultTargetSelectionScreenPos = new Vector3(); //screen position where user created tape
    private bool m_ResultTargetSelectionValid;
    /// <summary>
    /// Passed to TargetSelectionStatus by reference, so it persists across frames, and
    /// GetTargetSelectionState also resets it.
    /// </summary>
    private E_TargetSelection m_ResultTargetSelectionState;
    private bool m_ResultTargetSelectionWasJustATap;

    private TouchManager()
    {
        m_Enabled = true;
        // Placeholder at index 0 so handle 0 can mean no area. It lies far off screen with zero
        // size, so it never matches and is never reused.
        m_DisabledAreas.Add(new DisabledArea("firstInvalid", new Rect(99999, 99999, 0, 0)));
    }

    private bool m_Enabled;

    // the input state for the first frame of touch is inactive (whatever follows). 
    // it can transition from active to passive or passive to active. if touch has more than one finger, it is passive.
    private E_OneTouchState m_OneTouchState;
    /// <summary>
    /// Set by ForceWaitForNoTouch and cleared by Update once no touch remains.
    /// </summary>
    private bool m_ForceWaitForNoTouch;

    // CAR control ===========

    private Vector2 m_UserCarScreenPos;
    private bool m_UserCarEnabled;
    private E_TargetSelectionType m_TargetSelectionType;

    private E_PressInDisabledAreasState m_PressInDisabledAreasState;
    private Vector2 m_PressInDisabledAreasPos;
    /// <summary>
    /// List index of the area the current press started in, captured by Update on the touch's first
    /// frame.
    /// </summary>
    private int m_PressInDisabledAreasID;

    /// <summary>
    /// A press stays Active while the touch is inside the area it started in, becomes Executed on
    /// the Ended phase, and falls to Inactive when canceled or moved into another area or none.
    /// Update resets the state once the touch count leaves one, so Executed lasts only while the
    /// ended touch is still counted.
    /// </summary>
    private void UpdatePressInDisabledAreasState(MyTouch touch) {
        m_PressInDisabledAreasPos = touch.position;
        int areaID;
        if (IsInDisabledAreas(touch.position, out areaID) && areaID == m_PressInDisabledAreasID) {
            switch (touch.phase) {
            case TouchPhase.Canceled:
                m_PressInDisabledAreasState = E_PressInDisabledAreasState.Inactive;
                break;
            case TouchPhase.Ended:
                m_PressInDisabledAreasState = E_PressInDisabledAreasState.Executed;
                break;
            default:
                m_PressInDisabledAreasState = E_PressInDisabledAreasState.Active;
                break;
            }
        } else { //moved out of the pressed area
            m_PressInDisabledAreasState = E_PressInDisabledAreasState.Inactive;
        }
    }

    /// <summary>
    /// Returns the latest touch position with the state, so callers can tell where an Active or
    /// Executed press is.
    /// </summary>
    public E_PressInDisabledAreasState GetPressInDisableArea(out Vector2 pos) {
        pos = m_PressInDisabledAreasPos;
        return m_PressInDisabledAreasState;
    }
}
