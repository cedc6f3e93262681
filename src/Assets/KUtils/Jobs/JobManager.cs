/*
 * Runs queued jobs on a fixed set of background threads behind one global instance. AddJob
 * enqueues a job under the queue's lock and wakes one waiting worker. Each worker takes jobs in
 * FIFO order and calls Execute repeatedly until it returns true, then marks the job finished for
 * IsFinished polling. DestroyInstance drops the jobs still pending and stops the workers; a job
 * cut off mid-run is never marked finished.
 */
using System.Collections.Generic;
using System.Threading;

/// Runs added jobs on worker threads until each of them is finished.
public class JobManager
{
    public abstract class Job
    {
        /// <summary>
        /// Volatile so that a worker's write becomes visible to threads polling IsFinished.
        /// </summary>
        internal volatile bool m_Finished;

        // returns true if finished
        public abstract bool Execute();

        public bool IsFinished()
        {
            return m_Finished;
        }
    }

    static private JobManager s_Instance;

    private Queue<Job> m_Jobs = new Queue<Job>();
    private List<Thread> m_Threads = new List<Thread>();
    private volatile bool m_Running = true;

    private JobManager(int threadsCount)
    {
        for (int i = 0; i < threadsCount; ++i)
        {
            Thread thread = new Thread(WorkerLoop);
            // Background threads do not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
            m_Threads.Add(thread);
        }
    }

    static public void CreateInstance(int threadsCount)
    {
        s_Instance = new JobManager(threadsCount);
    }

    static public void DestroyInstance()
    {
        if (s_Instance != null)
        {
            s_Instance.Stop();
            s_Instance = null;
        }
    }

    static public JobManager GetInstance()
    {
        return s_Instance;
    }

    public void AddJob(Job job)
    {
        lock (m_Jobs)
        {
            m_Jobs.Enqueue(job);
            Monitor.Pulse(m_Jobs);
        }
    }

    private void WorkerLoop()
    {
        while (m_Running)
        {
            Job job;
            lock (m_Jobs)
            {
                // Both conditions are rechecked after every wake, so the PulseAll from Stop ends
                // the worker instead of dequeuing from an empty queue.
                while (m_Running && m_Jobs.Count == 0)
                {
                    Monitor.Wait(m_Jobs);
                }
                if (!m_Running)
                {
                    return;
                }
                job = m_Jobs.Dequeue();
            }

            // Execute is called again and again on this thread until it returns true. Between
            // calls the loop also stops when Stop clears m_Running.
            while (m_Running && !job.Execute())
            {
            }
            if (m_Running)
            {
                job.m_Finished = true;
            }
        }
    }

    private void Stop()
    {
        lock (m_Jobs)
        {
            m_Running = false;
            // Pending jobs are dropped here, so they never run and never report finished.
            m_Jobs.Clear();
            Monitor.PulseAll(m_Jobs);
        }
        foreach (Thread thread in m_Threads)
        {
            // Blocks until each worker has returned from its current Execute call.
            thread.Join();
        }
    }
}
