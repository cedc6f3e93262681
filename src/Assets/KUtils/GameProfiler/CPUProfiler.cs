/*
 * Measures CPU time per frame with a high-resolution timer and reports each frame's timings to
 * PerformanceStats. A single shared instance is created, fetched and dropped through the static
 * methods, and `GetInstance` returns null until `CreateInstance` runs. `EndFrame` closes one frame
 * and starts the next, while `EndBlock` closes the most recently opened block. `EndBlock` and
 * `ProfilingOutput` are compiled in only when `CPU_PROFILER_ACTIVE` is defined. Blocks are kept as
 * name, nesting depth and start and end times, and `DumpStoredBlocks` turns them into indented
 * text lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using LogType = UnityEngine.LogType;

/// Very simple CPU profiler.
public class CpuProfiler
{
    static private CpuProfiler s_Instance;

    private HighResolutionTimer m_Timer = new HighResolutionTimer();

    private double m_FrameStartTime;
    private int m_StepsCounter;
    List<StoredBlock> m_OpenBlocks = new List<StoredBlock>();
    List<StoredBlock> m_StoredBlocks = new List<StoredBlock>();
    
    /// <summary>
    /// One timed section, with times in timer seconds and its depth used for indentation.
    /// </summary>
    private class StoredBlock
    {
        public StoredBlock(string name, double startTime, int nestedLevel)
        {
            m_Name = name;
            m_StartTime = startTime;
            m_NestedLevel = nestedLevel;
        }

        public void Finalize(double endTime)
        {
            m_EndTime = endTime;
        }

        /// <summary>
        /// Formats as "duration name [start - end]", all in milliseconds, with start and end
        /// relative to the frame start. Example: level 2, start 0.0105, end 0.0120, frame start
        /// 0.010 gives "    1.500 name [0.500 - 2.000]".
        /// </summary>
        public String Dump(double frameStartTime)
        {
            string indent = string.Empty;
            for (int i = 0; i < m_NestedLevel; ++i)
            {
                indent += "  ";
            }

            string line = indent + (1000.0 * (m_EndTime - m_StartTime)).ToString("0.000") + " " + m_Name + " [" + (1000.0 * (m_StartTime - frameStartTime)).ToString("0.000") + " - " + (1000.0 * (m_EndTime - frameStartTime)).ToString("0.000") + "]";

            return line;
        }

        public string m_Name;
        public int m_NestedLevel;
        public double m_StartTime;
        public double m_EndTime;
    }

    private CpuProfiler()
    { }

    static public void CreateInstance()
    {
        s_Instance = new CpuProfiler();
    }

    static public void DestroyInstance()
    {
        s_Instance = null;
    }

    static public CpuProfiler GetInstance()
    {       
        return s_Instance;
    }

    public void BeginBlock(string name)
    {
    }

    [Conditional("CPU_PROFILER_ACTIVE")]
    public void EndBlock()
    {
        // The last open block is the innermost one, so blocks must close in reverse order of
        // opening. With no open block the index is -1 and the list access throws.
        int index = m_OpenBlocks.Count - 1;
        StoredBlock block = m_OpenBlocks[index];
        m_OpenBlocks.RemoveAt(index);

        block.Finalize(m_Timer.GetTimeSecondsDouble());
    }

    /// <summary>
    /// `stepTime` is the time since the previous frame start. The timer is read a second time for
    /// the new frame start, so the second value passed on spans consecutive frame starts.
    /// </summary>
    public void EndFrame()
    {
        double time = m_Timer.GetTimeSecondsDouble();
        float stepTime = (float)(time - m_FrameStartTime);

        m_StoredBlocks.Clear();
        double previousFrameStartTime = m_FrameStartTime;
        m_FrameStartTime = m_Timer.GetTimeSecondsDouble();

        PerformanceStats.GetInstance().FrameEnd(stepTime, (float)(m_FrameStartTime - previousFrameStartTime));
        ++m_StepsCounter;
    }

    [Conditional("CPU_PROFILER_ACTIVE")]
    private void ProfilingOutput(float stepTime)
    {
        string log = (1000.0f*stepTime).ToString("0.00")+ " step " + m_StepsCounter + "\n";
        log += DumpStoredBlocks();
    }

    public string DumpStoredBlocks()
    {
        string log = string.Empty;
        foreach (StoredBlock block in m_StoredBlocks)
        {
            log += block.Dump(m_FrameStartTime) + "\n";
        }
        return log;
    }

}
