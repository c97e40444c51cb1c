/*
 * Moves log entries to a LoggingTarget, either at once or through an in-memory queue drained by a
 * background thread. The target's CacheMetric, read once in the constructor, picks the mode: None
 * writes on the caller's thread, while a time period or entry count queues entries and lets the
 * thread write them as batches. Flush and the thread share m_FlushLock, so batches reach the
 * target in queue order. Shutdown stops the thread and writes what is left unless told not to,
 * then disposes the target.
 */
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AutoMate.Logging
{
    public class LoggingEngine
    {
        /// <summary>
        /// Zero when the engine is unbuffered.
        /// </summary>
        public int BufferCount
        {
            get
            {
                if (m_Buffer != null) return m_Buffer.Count;
                else return 0;
            }
        }

        public LogTargetType LogTargetType
        {
            get
            {
                return m_LogTarget.LogType;
            }
        }

        /// <summary>
        /// This is set true and never changed here, so write failures in the background thread are
        /// swallowed and the thread keeps running.
        /// </summary>
        private bool m_IgnoreWriteExceptions = true;
        private bool m_Stopping = false;
        private Thread m_LoggingThreadTask = null;
        private object m_FlushLock = new object();
        /// <summary>
        /// Set by Shutdown(true). Queued entries are then dropped instead of written.
        /// </summary>
        private bool m_ImmediateAbort = false;

        private LoggingTarget m_LogTarget = null;
        private Queue<EventEntry> m_Buffer = null;
            
        public LoggingEngine(LoggingTarget theTarget)
        {
            m_LogTarget = theTarget;
            // Only buffered targets get a queue and a thread. Otherwise m_Buffer stays null, and
            // Write and Flush use that to choose the direct path.
            if(theTarget.CacheMetric != CacheMetricType.None)
            {
                m_Buffer = new Queue<EventEntry>();
                m_LoggingThreadTask = new Thread(ThreadToWriteBuffer);
                m_LoggingThreadTask.Start();
            }
        }

        public void Shutdown()
        {
            Shutdown(false);
        }

        public void Shutdown(bool NoFlush)
        {
            // Only the first call does anything, so the finalizer's call after an explicit
            // Shutdown is a no-op.
            if (!m_Stopping)
            {
                m_ImmediateAbort = NoFlush;
                m_Stopping = true;
                // Join waits for the thread to finish its final flush before the target is
                // disposed.
                if (m_LoggingThreadTask != null) m_LoggingThreadTask.Join();
                m_LogTarget.Dispose();
                m_LogTarget = null;
            }
        }

        ~LoggingEngine()
        {
            Shutdown();
        }

        public void Write(string Message)
        {
            Write(new EventEntry(Message));
        }

        public void Write(EventEntry theEntry)
        {
            if (m_Buffer != null)
            {
                lock (m_Buffer)
                {
                    m_Buffer.Enqueue(theEntry);
                }
            }
            else
            {
                m_LogTarget.Write(theEntry);
            }
        }

        /// <summary>
        /// Writes all items in the buffer
        /// </summary>
        public void Flush()
        {
            if (m_Buffer != null)
            {
                // Holding m_FlushLock stops this drain from interleaving with the thread's, so two
                // batches cannot reach the target out of order.
                lock (m_FlushLock)
                {
                    Queue<EventEntry> LocalBuffer = null;
                    lock (m_Buffer)
                    {
                        // The copy and clear happen under the queue lock only, so writers are
                        // blocked just for the copy and not for the slower target write.
                        LocalBuffer = new Queue<EventEntry>(m_Buffer);
                        m_Buffer.Clear();
                    }
                    if (LocalBuffer != null && !m_ImmediateAbort)
                    {
                        m_LogTarget.WriteBuffer(LocalBuffer.ToList());
                        LocalBuffer.Clear();
                    }
                }
            }
        }

        private void ThreadToWriteBuffer()
        {
            Thread.CurrentThread.Name = "Logging Engine Write Thread";

            // Determine if we are using Time Period
            if (m_LogTarget.CacheMetric == CacheMetricType.TimePeriodInSeconds)
            {
                // Example: CacheThreshold 1 gives a 1000 ms cycle. A write taking 300 ms is
                // followed by a 700 ms sleep, and a write taking 1000 ms or more is followed by
                // none.
                var TimeToSleepMSeconds = m_LogTarget.CacheThreshold * 1000;
                while (!m_Stopping)
                {
                    var StartTime = DateTime.Now;
                    lock (m_FlushLock)
                    {
                        Queue<EventEntry> LocalBuffer = null;
                        lock (m_Buffer)
                        {
                            // Once stopping, the loop leaves the queue alone, and the Flush after
                            // the loop writes the remainder.
                            if (!m_Stopping)
                            {
                                LocalBuffer = new Queue<EventEntry>(m_Buffer);
                                m_Buffer.Clear();
                            }
                        }
                        if (LocalBuffer != null)
                        {
                            try
                            {
                                m_LogTarget.WriteBuffer(LocalBuffer.ToList());
                                LocalBuffer.Clear();
                            }
                            catch (Exception e)
                            {
                                if (!m_IgnoreWriteExceptions) throw e;
                            }
                        }
                    }
                    var TimeToSkip = (int) (DateTime.Now - StartTime).TotalMilliseconds;
                    if (TimeToSkip < TimeToSleepMSeconds && !m_Stopping)
                    {
                        Thread.Sleep(TimeToSleepMSeconds - TimeToSkip);
                    }
                }
                // Write remainder of buffer
                if (!m_ImmediateAbort)
                {
                    try
                    {
                        Flush();
                    }
                    catch (Exception)
                    {
                        if (!m_IgnoreWriteExceptions) throw;
                    }
                }
            }
            // Determine if we are using a certain number of caches
            if (m_LogTarget.CacheMetric == CacheMetricType.NumberOfEntries)
            {
                while (!m_Stopping)
                {
                    lock (m_FlushLock)
                    {
                        Queue<EventEntry> LocalBuffer = null;
                        lock (m_Buffer)
                        {
                            // A batch is written only when the count exceeds the threshold. With
                            // CacheThreshold 50 it waits for 51 entries, checking every 100 ms.
                            if (m_Buffer.Count > m_LogTarget.CacheThreshold)
                            {
                                LocalBuffer = new Queue<EventEntry>(m_Buffer);
                                m_Buffer.Clear();
                            }
                        }
                        if (LocalBuffer != null && !m_ImmediateAbort)
                        {
                            try
                            {
                                m_LogTarget.WriteBuffer(LocalBuffer.ToList());
                                LocalBuffer.Clear();
                            }
                            catch (Exception)
                            {
                                if (!m_IgnoreWriteExceptions) throw;
                            }
                        }
                    }
                    Thread.Sleep(100);
                }
                // Write remainder of buffer
                try
                {
                    // Flush checks m_ImmediateAbort itself, so Shutdown(true) still drops the
                    // remainder here.
                    Flush();
                }
                catch (Exception)
                {
                    if (!m_IgnoreWriteExceptions) throw;
                }
            }
        }
    }
}
