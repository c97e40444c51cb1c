/*
 * Base for every log destination. Subclasses implement Write, while the base holds the destination
 * type, caching settings, a flag for encoding entries and a list of background tasks. Dispose
 * blocks until every task in that list has finished, so work added there completes before a
 * subclass's Dispose releases its resources.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AutoMate.Logging.Entry;

namespace AutoMate.Logging.Targets
{
    public abstract class LoggingTarget
    {
        public abstract void Write(EventEntry theEntry);

        public LogTargetType LogType
        {
            get;
            set;
        }

        public CacheMetricType CacheMetric
        {
            get { return m_CacheMetric; }
            set
            {
                // A time-based cache with threshold 0 is raised to 1. For example, setting
                // TimePeriodInSeconds on a new target gives a one-second period, while a threshold
                // set earlier is kept.
                if ((value == CacheMetricType.TimePeriodInSeconds) && (CacheThreshold == 0))
                {
                    CacheThreshold = 1;
                }

                m_CacheMetric = value;
            }
        }

        public int CacheThreshold
        {
            get;
            set;
        }

        public bool ObfuscateEntries
        {
            get;
            set;
        }

        protected CacheMetricType m_CacheMetric = CacheMetricType.Undefined;

        protected List<Task> TaskOperations = new List<Task>();

        public LoggingTarget()
        {
            LogType = LogTargetType.Undefined;
            CacheMetric = CacheMetricType.None;
            ObfuscateEntries = false;
        }

        public virtual void Dispose()
        {
            Task.WaitAll(TaskOperations.ToArray());
        }

        protected string Obfuscate(string Input)
        {
            string Obfuscated = Input;
            if (ObfuscateEntries)
            {
                // With the flag on, the input is encoded as UTF-16 bytes and then Base64; for
                // example, "A" becomes QQA=. With the flag off, the input is returned unchanged.
                var theBytes = Encoding.Unicode.GetBytes(Input);
                Obfuscated = Convert.ToBase64String(theBytes);
            }
            return Obfuscated;
        }

        public virtual void WriteBuffer(List<EventEntry> entries)
        {
            // Locking the list holds off other code that locks the same list while its entries are
            // written one by one.
            lock (entries)                      
            {              
                foreach (EventEntry theEntry in entries)
                {
                    Write(theEntry);
                }
            }
        }
    }
}
