/*
 * Drives a Unity camera from player axes, touch gestures, a followed car and requests posted
 * through static methods. The static setters only store state, and Update applies it on the next
 * frame. A pending set request replaces the input and follow step for that frame. Queued Move
 * offsets are added and cleared every frame. Because requests, limits and the follower are static,
 * every instance shares them.
 */
using UnityEngine;

public class RtsCamera : MonoBehaviour
{
    private Vector3 m_CameraSpeed;
    /// <summary>
    /// SetLimits replaces only x and y, so the z range always comes from Start; Start also
    /// overwrites all limits, so SetLimits must run after it.
    /// </summary>
    private static Vector3 m_CameraMin;
    private static Vector3 m_CameraMax;
  
    enum E_SetStyle
    {
        Invalid,
        Full,
        JustDistance
    }
    /// <summary>
    /// Invalid means nothing is pending; Update applies a request once and resets this, so only the
    /// last request before a frame counts.
    /// </summary>
    private static E_SetStyle m_SetRequestActive = E_SetStyle.Invalid;
    private static Vector3 m_SetRequestPos;
    private static float m_SetRequestDistance;

    /// <summary>
    /// Example: a target at (10, 20, 0) with distance 300 places the camera at (10, 20, 300) on the
    /// next frame.
    /// </summary>
    public static void SetCamera( Vector3 targetPos, float targetDistance )
    {
        m_SetRequestPos = targetPos;
        m_SetRequestDistance = targetDistance;

        m_SetRequestActive = E_SetStyle.Full;
    }

    public static void ChangeDistance(float targetDistance)
    {
        m_SetRequestDistance = targetDistance;
        m_SetRequestActive = E_SetStyle.JustDistance;
    }
    
    /// <summary>
    /// When false, x and y are still clamped, but z keeps its unclamped value.
    /// </summary>
    static bool m_ZcoordLimitsActive = true;
    public static void SetZcoordLimitsActive(bool active)
    {
        m_ZcoordLimitsActive = active;
    }

    public static float GetRequestedDistance()
    {
        return m_SetRequestDistance;
    }

    private static Car m_UserCarToFollow;
    private class CarFollower : Car.I_OnMoveNotification
    {
        const float c_FollowDelay = 0.3f;

        /// <summary>
        /// Each move restarts the follow animation at minus the delay, so the camera waits 0.3 s
        /// and then eases across the from-to offset.
        /// </summary>
        public void OnMove(Vector2 from, Vector2 to)
        {
            m_Transition = to - from;
            m_CurrentTime = -c_FollowDelay;
        }

        public Vector3 Update(float timeStepSec)
        {
            float before = m_CurrentTime;
            m_CurrentTime += timeStepSec;
            Vector3 changeSec = new Vector3();
            if (m_CurrentTime > 0.0f && m_CurrentTime < 1.0f)
            {
                // Clamping the previous time to 0 makes the first frame after the delay start at
                // progress 0, e.g. before -0.05 and now 0.05 gives 0.019 - 0 of the offset.
                float changeFrom = GetMovePerTime(MathUtils.ClampToMin(before, 0.0f));
                float changeTo   = GetMovePerTime(m_CurrentTime);
                changeSec = m_Transition *(changeTo - changeFrom);
            }

            return changeSec;
        }

        float GetMovePerTime(float time)
        {
            // Eased progress t - 0.1 sin(2πt) is 0 at t=0 and 1 at t=1, slow near both ends and
            // fastest mid-way; t=0.25 gives 0.15.
            return MathUtils.Clamp(time - 0.1f * Mathf.Sin(time * 2.0f * Mathf.PI), 0.0f, 1.0f);
        }

        Vector2 m_Transition;
        /// <summary>
        /// Starting at 1 keeps the follower still until the first OnMove.
        /// </summary>
        float m_CurrentTime = 1.0f;
    }
    static CarFollower m_CarFollower = new CarFollower();

    /// <summary>
    /// Unregistering first ensures the shared follower hears only the current car; null stops new
    /// notifications.
    /// </summary>
    public static void SetUserCarToFollow(Car car)
    {
        if (m_UserCarToFollow != null)
        {
            m_UserCarToFollow.UnregisterOnMoveNotification(m_CarFollower);
        }

        m_UserCarToFollow = car;
        if (m_UserCarToFollow != null)
        {
            m_UserCarToFollow.RegisterOnMoveNotification(m_CarFollower);
        }
    }

    public static void SetLimits( Vector2 min, Vector2 max )
    {
        m_CameraMin = new Vector3(min.x, min.y, m_CameraMin.z);
        m_CameraMax = new Vector3(max.x, max.y, m_CameraMax.z);
    }

    static Vector3 m_MoveRequest;
    public static void Move(Vector3 move)
    {
        m_MoveRequest += move;
    }

    void Start()
    {
        //---------------------------
        transform.position = new Vector3(142.0f, 420.0f, 200.0f);
        transform.rotation = Quaternion.Euler(0.1f, 180.0f, 180.0f);
        //---------------------------
        m_CameraSpeed   = new Vector3(1.0f, 1.0f, 4.0f);
        m_CameraMin     = new Vector3(-1000.0f, -1000.0f, 32.0f);
        m_CameraMax     = new Vector3(1000.0f, 1000.0f, 530.0f);
    }

    void Update()
    {
        CpuProfiler.GetInstance().BeginBlock("RtsCamera.Update");
        
        if (m_SetRequestActive != E_SetStyle.Invalid)
        {
            SetCameraFromRequest();
            m_SetRequestActive = E_SetStyle.Invalid;
        }
        else
        {
            UpdateCameraPositionAndRotation(Time.deltaTime);
            
            // The follow offset is added after clamping, so it is not bounded by the limits.
            transform.position += m_CarFollower.Update(Time.deltaTime);
        }
        
        // Queued moves are applied on every path, after clamping, and then cleared.
        transform.position += m_MoveRequest;
        m_MoveRequest = new Vector3();
    }

    void OnPostRender()
    {
        CpuProfiler.GetInstance().BeginBlock("RtsCamera.OnPostRender");
        RenderHelper.GetInstance().Render();
    }

    private void UpdateCameraPositionAndRotation( float stepTimeSec )
    {
        Vector3 change = new Vector3(0.0f, 0.0f, 0.0f);
        // Pan speed grows with height: at z = 100 one axis unit moves 2 units.
        float mul = 0.02f * transform.position.z;
        change.x += (mul * Input.GetAxis("CameraX"));
        change.y += (mul * Input.GetAxis("CameraY"));

        // Converts the pan into world space so it follows the camera's rotation; z is then
        // replaced by the zoom input.
        change = transform.TransformDirection(change);

        change.z = Input.GetAxis("CameraZoom");
        float cameraZoomMouse = Input.GetAxis("CameraZoomMouse");
        change.z += cameraZoomMouse;
        change.Scale(m_CameraSpeed);

        float zoomChangeByTouches;
        change += GetCameraMoveByTouches(stepTimeSec, out zoomChangeByTouches);

        Vector3 newPos = transform.position + change;
        // The touch scale multiplies z after the additive changes, so a scale of 1 leaves the
        // height as it is.
        newPos.z *= zoomChangeByTouches;
        // Saved before clamping so z can be restored when the z limits are turned off.
        float newZ = newPos.z;

        newPos = Vector3.Max(Vector3.Min(newPos, m_CameraMax), m_CameraMin);
        if (!m_ZcoordLimitsActive)
        {
            newPos.z = newZ;
        }
        transform.position = newPos;

        //---------------------------
        float cameraRotate = Input.GetAxis("CameraRotate");
        // Spins the camera about the world z axis through its own position by the axis value in
        // degrees.
        transform.RotateAround(newPos, new Vector3(0.0f, 0.0f, 1.0f), cameraRotate);
    }
     
    //---------------------------

    void SetCameraFromRequest()
    {
        switch (m_SetRequestActive)
        {
            case E_SetStyle.Full:
                transform.position = new Vector3(m_SetRequestPos.x, m_SetRequestPos.y, m_SetRequestPos.z + m_SetRequestDistance);
                break;
            case E_SetStyle.JustDistance:
                transform.position = new Vector3(transform.position.x, transform.position.y, m_SetRequestDistance);
                break;
            default:
                break;
        }
    }

    private Vector3 GetCameraMoveByTouches(float stepTimeSec, out float zoomChange)
    {
        Vector3 change = TouchManager.GetInstance().GetCameraChangeMovement();
        zoomChange = TouchManager.GetInstance().GetCameraChangeScale();

        return change;
    }
}
