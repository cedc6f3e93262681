/*
 * Keeps one shared registry of objects advanced once per frame. CreateInstance must run before
 * GetInstance returns anything; objects implementing the nested interface are then registered, and
 * the owner calls Update with elapsed seconds, which is forwarded to every registered object in
 * registration order.
 */
using System.Collections.Generic;

public class Updater
{
    public interface I_ToUpdate
    {
        void Update(float timeSec);
    }

    public static Updater s_Instance;
    
    private Updater()
    {
        m_ToUpdate = new List<I_ToUpdate>();
    }

    public static void CreateInstance()
    {
        s_Instance = new Updater();
    }
    
    public static void DestroyInstance()
    {
        s_Instance = null;
    }
    public static Updater GetInstance()
    {
        return s_Instance;
    }

    public void RegisterToUpdate(I_ToUpdate toUpdate)
    {
        m_ToUpdate.Add(toUpdate);
    }

    public void UnregisterToUpdate(I_ToUpdate toUpdate)
    {
        m_ToUpdate.Remove(toUpdate);
    }

    public void Update(float timeSec)
    {
        CpuProfiler.GetInstance().BeginBlock("Updater.Update");
        // Count is reread on each pass, so an object added during the loop is updated in the same
        // call, and removing one shifts later entries down.
        for (int i = 0; i < m_ToUpdate.Count; ++i)
        {
            CpuProfiler.GetInstance().BeginBlock("Updater.Update:" + m_ToUpdate[i].GetType().Name);
            m_ToUpdate[i].Update(timeSec);
        }
    }

    private List<I_ToUpdate> m_ToUpdate;
}
