#define ALLOW_RENDER_HELPER

using UnityEngine;
using System.Collections.Generic;

//-----------------------------------------------------------------
public class AutoCameraScroll
{
    public AutoCameraScroll(Rect screenSpacePixels, TrackHolderVec track)
    {
        m_ScreenSpacePixels = screenSpacePixels;
        m_Track = track;
        m_OnScreenSizeMax = new Vector2(m_ScreenSpacePixels.xMax - m_ScreenSpacePixels.xMin, m_ScreenSpacePixels.yMax - m_ScreenSpacePixels.yMin);
        m_DoDbgRender = false;
    }

#if ALLOW_RENDER_HELPER
    //-----------------------------------------------------------------
    public void Render()
    {
        if (m_DoDbgRender)
        {
            Vector2Int spaceMin2 = new Vector2Int((int)(m_ScreenSpacePixels.xMin), (int)(m_ScreenSpacePixels.yMin));
            Vector2Int spaceMax2 = new Vector2Int((int)(m_ScreenSpacePixels.xMax), (int)(m_ScreenSpacePixels.yMax));

            RenderHelper.GetInstance().AddLine2D(spaceMin2, new Vector2Int(spaceMin2.x, spaceMax2.y), Color.red);
            RenderHelper.GetInstance().AddLine2D(spaceMax2, new Vector2Int(spaceMin2.x, spaceMax2.y), Color.red);
            RenderHelper.GetInstance().AddLine2D(spaceMin2, new Vector2Int(spaceMax2.x, spaceMin2.y), Color.red);
            RenderHelper.GetInstance().AddLine2D(spaceMax2, new Vector2Int(spaceMax2.x, spaceMin2.y), Color.red);

            if (m_DbgRenderTrajectory.Count > 1)
            {
                Vector2 prev = m_DbgRenderTrajectory[0];
                for (int i = 1; i < m_DbgRenderTrajectory.Count; i++)
                {
                    Vector2 next = m_DbgRenderTrajectory[i];
                    RenderHelper.GetInstance().AddLine(prev, next, Color.green);
                    Vector2 tang = new Vector2(prev.y - next.y, next.x - prev.x);
                    tang.Normalize();
                    RenderHelper.GetInstance().AddLine(next + tang, next - tang, Color.green);
                    prev = next;
                }
            }
        }
    }
#endif

    //-----------------------------------------------------------------
    public Vector2 Execute(Camera camera, Car car)
    {
        NextMoveShape shape = car.GetNextMoveShape();
        
        Vector2 posTarget, posCurrent;
        if (shape != null)
        {
            posTarget  = shape.GetCenterWorldCoors();
            posCurrent = shape.GetCarStartPos();
        }
        else
        {
            posTarget  = car.GetRenderPos();
            posCurrent = car.GetRenderPos();
        }

        Vector2 screenSpaceTarget  = camera.WorldToScreenPoint(posTarget);
        Vector2 screenSpaceCurrent = camera.WorldToScreenPoint(posCurrent);

        TrackHolderVec.S_TrajHelpersPos checkTrajPoint;
        m_Track.GetTrajHelperPos(car.GetTrackTrajhelperIndex(), posTarget, out checkTrajPoint);

        Vector2 bounds_ScreenSpaceMin, bounds_ScreenSpaceMax;
        {
            bounds_ScreenSpaceMin = new Vector2(
                MathUtils.MinValue(screenSpaceTarget.x, screenSpaceCurrent.x),
                MathUtils.MinValue(screenSpaceTarget.y, screenSpaceCurrent.y));

            bounds_ScreenSpaceMax = new Vector2(
                MathUtils.MaxValue(screenSpaceTarget.x, screenSpaceCurrent.x),
                MathUtils.MaxValue(screenSpaceTarget.y, screenSpaceCurrent.y));
        }

        float moveStep = 10.0f;
        bool stopTest = true;
        
        if (m_DoDbgRender)
        {
            m_DbgRenderTrajectory.Clear();
            m_DbgRenderTrajectory.Add(posTarget);
        }

        do
        {
            float moveStepReduce = moveStep;

            Vector2 outPos;
            bool doReduce = true;
            while (doReduce)
            {
                TrackHolderVec.S_TrajHelpersPos movedTrajPoint = checkTrajPoint;
                stopTest = m_Track.MoveTrajHelperPos(ref movedTrajPoint, moveStepReduce, out outPos);

                Vector2 screenSpaceCandidate = camera.WorldToScreenPoint(outPos);
                Vector2 boundsDiv_ScreenSpaceMin = new Vector2(
                    MathUtils.MinValue(bounds_ScreenSpaceMin.x, screenSpaceCandidate.x),
                    MathUtils.MinValue(bounds_ScreenSpaceMin.y, screenSpaceCandidate.y));

                Vector2 boundsDiv_ScreenSpaceMax = new Vector2(
                    MathUtils.MaxValue(bounds_ScreenSpaceMax.x, screenSpaceCandidate.x),
                    MathUtils.MaxValue(bounds_ScreenSpaceMax.y, screenSpaceCandidate.y));

                Vector2 newBounds = boundsDiv_ScreenSpaceMax - boundsDiv_ScreenSpaceMin;
                if ((newBounds.x < m_OnScreenSizeMax.x) && (newBounds.y < m_OnScreenSizeMax.y))
                {
                    bounds_ScreenSpaceMin = boundsDiv_ScreenSpaceMin;
                    bounds_ScreenSpaceMax = boundsDiv_ScreenSpaceMax;
                    checkTrajPoint = movedTrajPoint;
                    doReduce = false;

                    if (m_DoDbgRender)
                    {
                        m_DbgRenderTrajectory.Add(outPos);
                    }
                }
                else
                {
                    moveStepReduce *= 0.5f;
                    if (moveStepReduce < 0.5f)
                    {
                        doReduce = false;
                        stopTest = false;
                    }
                }
            }
        }
        while (stopTest);

        Vector2 screenSpaceCentralPoint = new Vector2(
            m_ScreenSpacePixels.xMin + 0.5f * m_ScreenSpacePixels.width, 
            m_ScreenSpacePixels.yMin + 0.5f * m_ScreenSpacePixels.height);

        screenSpaceCentralPoint.y = ScreenInfo.height - screenSpaceCentralPoint.y;
        Vector3 posViewCenter = ConvertScreenSpaceToWorld(camera, screenSpaceCentralPoint);

        Vector2 newBoundsCentral = 0.5f * (bounds_ScreenSpaceMax + bounds_ScreenSpaceMin);
        Vector3 posCarBoundsCentral = ConvertScreenSpaceToWorld(camera, newBoundsCentral);

        Vector3 deltaPosition = (posCarBoundsCentral - posViewCenter);
        return deltaPosition;
    }
    //-----------------------------------------------------------------
    private Vector3 ConvertScreenSpaceToWorld(Camera camera, Vector2 screenPos)
    {
        Ray rayOut = camera.ScreenPointToRay(screenPos);
        Plane z_Crossection = new Plane(new Vector3(0.0f, 0.0f, 1.0f), 0.0f);
        float zCoof;
        if (z_Crossection.Raycast(rayOut, out zCoof))
        {
            Vector3 outBoundsCentralWorld = rayOut.origin + zCoof * rayOut.direction;
            return outBoundsCentralWorld;
        }
        return new Vector3(0.0f, 0.0f, 0.0f);
    }

    //-----------------------------------------------------------------
    Rect m_ScreenSpacePixels;
    TrackHolderVec m_Track;
    Vector2 m_OnScreenSizeMax;
    
#if ALLOW_RENDER_HELPER
    //-----------------------------------------------------------------
    bool m_DoDbgRender;
    List<Vector2> m_DbgRenderTrajectory = new List<Vector2>();
#endif
}
//-----------------------------------------------------------------
