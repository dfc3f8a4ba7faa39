/*
 * Buffers log, exception and ASP.NET trace entities in three bounded in-memory queues, and
 * background threads send them in batches to a remoting service. Producers call the Enqueue
 * overloads. Start first reloads entries saved on disk, then launches WorkThreadCount workers per
 * queue, and each worker loops until End clears the enabled flag. A failed send puts the batch
 * back in its queue and slows that worker's polling. When configured, End waits for the workers
 * and writes every remaining entry to its own file, which the next Start reads back and deletes.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Threading;
using System.Runtime.Remoting;
using System.IO;

using AppInfoCenter.Common.Entity;
using AppInfoCenter.Common.Interface;
using AppInfoCenter.Common;
using System.Runtime.CompilerServices;
using System.Web;
using System.Runtime.Serialization.Formatters.Binary;

namespace AppInfoCenter.Collector
{
    public class MemoryQueue
    {
        #region Fields

        /// <summary>
        /// Holds every worker that Start launches, so End can wait for each one.
        /// </summary>
        private static List<Thread> workThreadList = new List<Thread>();

        /// <summary>
        /// Read by the Enqueue overloads and by the worker loops. End sets it to false, which
        /// blocks new entries and makes each worker leave its loop after its current sleep.
        /// </summary>
        private static bool enabled = true;

        private static Queue<LogInfo> logQueue = new Queue<LogInfo>();
        private static Queue<ExceptionInfo> exceptionQueue = new Queue<ExceptionInfo>();
        private static Queue<AspNetTraceInfo> aspNetTraceQueue = new Queue<AspNetTraceInfo>();

        /// <summary>
        /// Each queue has its own lock, so producers and workers of one kind never wait on another
        /// kind.
        /// </summary>
        private static object logQueueLocker = new object();
        private static object exceptionQueueLocker = new object();
        private static object aspNetTraceQueueLocker = new object();

        #endregion

        #region Enqueue Methods

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the entry is dropped when info is null, or when
        /// enabled is false and this is not a requeue. A worker's requeue is still accepted after
        /// End. When the queue is full, the oldest entry is dropped first: with a limit of 1000 and
        /// 1000 queued, one is dequeued and the new one added, keeping the count at 1000.
        /// </summary>
        internal static void Enqueue(LogInfo info, bool requeue = false)
        {
            if (info == null || !enabled && !requeue) return;
            lock (logQueueLocker)
            {
                if (logQueue.Count >= ConfigProvider.LogModule.MemoryQueueMaxCount)
                    logQueue.Dequeue();
                logQueue.Enqueue(info);
            }
        }

        /// <summary>
        /// Same rules as the LogInfo overload, bounded by the exception module's
        /// MemoryQueueMaxCount.
        /// </summary>
        internal static void Enqueue(ExceptionInfo info, bool requeue = false)
        {
            if (info == null || !enabled && !requeue) return;
            lock (exceptionQueueLocker)
            {
                if (exceptionQueue.Count >= ConfigProvider.ExceptionModule.MemoryQueueMaxCount)
                    exceptionQueue.Dequeue();
                exceptionQueue.Enqueue(info);
            }
        }

        /// <summary>
        /// Same rules again, bounded by the AspNetTraceLog MemoryQueueMaxCount.
        /// </summary>
        internal static void Enqueue(AspNetTraceInfo info, bool requeue = false)
        {
            if (info == null || !enabled && !requeue) return;
            lock (aspNetTraceQueueLocker)
            {
                if (aspNetTraceQueue.Count >= ConfigProvider.PerformanceModule.AspNetTraceLog.MemoryQueueMaxCount)
                    aspNetTraceQueue.Dequeue();
                aspNetTraceQueue.Enqueue(info);
            }
        }

        /// <summary>
        /// Each item is offered to all three overloads. The as casts yield null for the two types
        /// that do not match, and Enqueue ignores null, so an item lands only in the queue of its
        /// own type.
        /// </summary>
        private static void BatchEnqueue(List<AbstractInfo> infoList)
        {
            if (infoList == null) return;
            foreach (AbstractInfo info in infoList)
            {
                Enqueue(info as LogInfo);
                Enqueue(info as ExceptionInfo);
                Enqueue(info as AspNetTraceInfo);
            }
        }

        #endregion

        #region Dequeue Methods

        /// <summary>
        /// Returns null when the queue is empty instead of throwing. End and the workers use that
        /// null as their stop signal.
        /// </summary>
        private static LogInfo DequeueLog()
        {
            lock (logQueueLocker)
            {
                if (logQueue.Count > 0)
                    return logQueue.Dequeue();
                return null;
            }
        }

        private static ExceptionInfo DequeueException()
        {
            lock (exceptionQueueLocker)
            {
                if (exceptionQueue.Count > 0)
                    return exceptionQueue.Dequeue();
                return null;
            }
        }

        private static AspNetTraceInfo DequeueAspNetTrace()
        {
            lock (aspNetTraceQueueLocker)
            {
                if (aspNetTraceQueue.Count > 0)
                    return aspNetTraceQueue.Dequeue();
                return null;
            }
        }

        #endregion

        #region Queue Length Methods

        /// <summary>
        /// The count is taken under the lock but can change as soon as the lock is released.
        /// </summary>
        internal static int GetLogQueueLength()
        {
            lock (logQueueLocker)
            {
                return logQueue.Count;
            }
        }

        internal static int GetExceptionQueueLength()
        {
            lock (exceptionQueueLocker)
            {
                return exceptionQueue.Count;
            }
        }

        internal static int GetAspNetTraceQueueLength()
        {
            lock (aspNetTraceQueueLocker)
            {
                return aspNetTraceQueue.Count;
            }
        }

        #endregion
        
        #region Start&End Methods

        /// <summary>
        /// Synchronized on a static method locks the type, so Start, End and WriteToLocalLog never
        /// run at the same time. Nothing starts when ConfigProvider.Enabled is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Start()
        {
            if (!ConfigProvider.Enabled) return;

            ConfigProvider.Init();

            // Entries saved on disk go back into the queues before any worker starts.
            CheckLocalLog();

            // With a WorkThreadCount of 2, this loop and the next two start six threads, two per
            // queue. Background threads do not keep the process alive.
            for (int i = 1; i <= ConfigProvider.Common.WorkThreadCount; i++)
            {
                Thread logThread = new Thread(new ThreadStart(LogQueueWorker));
                logThread.IsBackground = true;
                logThread.Name = "AppInfoCenter.Collector.LogQueueWorker " + i;
                logThread.Start();
                workThreadList.Add(logThread);
            }

            for (int i = 1; i <= ConfigProvider.Common.WorkThreadCount; i++)
            {
                Thread exceptionThread = new Thread(new ThreadStart(ExceptionQueueWorker));
                exceptionThread.IsBackground = true;
                exceptionThread.Name = "AppInfoCenter.Collector.ExceptionQueueWorker " + i;
                exceptionThread.Start();
                workThreadList.Add(exceptionThread);
            }

            for (int i = 1; i <= ConfigProvider.Common.WorkThreadCount; i++)
            {
                Thread aspNetTraceThread = new Thread(new ThreadStart(AspNetTraceQueueWorker));
                aspNetTraceThread.IsBackground = true;
                aspNetTraceThread.Name = "AppInfoCenter.Collector.AspNetTraceQueueWorker " + i;
                aspNetTraceThread.Start();
                workThreadList.Add(aspNetTraceThread);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void End()
        {
            // The order matters. Clearing the flag first lets Join return once each worker
            // finishes its sleep and any last send. Only then are the queues drained, so no worker
            // dequeues at the same time.
            enabled = false;
            foreach (Thread thread in workThreadList)
                thread.Join();

            // Without this setting, anything still queued after the workers stop is not written
            // anywhere here.
            if (ConfigProvider.Common.SaveToLocalWhenServiceUnavailable)
            {
                if (!Directory.Exists(ConfigProvider.Common.LocalMemoryQueuePath))
                    Directory.CreateDirectory(ConfigProvider.Common.LocalMemoryQueuePath);

                AbstractInfo info;
                // Each loop runs until Dequeue returns null, which means that queue is empty.
                for (info = DequeueLog(); info != null; info = DequeueLog())
                    WriteToLocalLog(info);

                for (info = DequeueException(); info != null; info = DequeueException())
                    WriteToLocalLog(info);

                for (info = DequeueAspNetTrace(); info != null; info = DequeueAspNetTrace())
                    WriteToLocalLog(info);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void WriteToLocalLog(AbstractInfo info)
        {
            // The file is named after the entity's ID, so FileMode.Create replaces any earlier
            // file with the same ID. The entity must be serializable by BinaryFormatter.
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            string fileName = Path.Combine(ConfigProvider.Common.LocalMemoryQueuePath, info.ID + ".log");
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                binaryFormatter.Serialize(fileStream, info);
            }
        }

        #endregion

        #region Work Methods

        /// <summary>
        /// A batch is sent only when more than half a batch is waiting. With a batch size of 100,
        /// 51 entries give 102 &gt; 100 and a send, while 50 give 100 and none. Up to one batch is
        /// dequeued; null results from an emptied queue are skipped.
        /// </summary>
        private static void LogQueueWorker()
        {
            while (enabled)
            {
                int interval = ConfigProvider.Common.MemoryQueueCheckInterval;
                if (GetLogQueueLength() * 2 > ConfigProvider.LogModule.SubmitToServerBatchSize)
                {
                    List<LogInfo> infoList = new List<LogInfo>();
                    for (int i = 0; i < ConfigProvider.LogModule.SubmitToServerBatchSize; i++)
                    {
                        LogInfo info = DequeueLog();
                        if (info != null)
                            infoList.Add(info);
                    }
                    // On failure the entries go to the back of the queue with requeue true, so
                    // they are kept even after End. The longer wait applies only to this pass,
                    // because the interval is reset at the top of each loop.
                    if (!SubmitToServer(infoList))
                    {
                        interval = ConfigProvider.Common.MemoryQueueCheckIntervalWhenServiceUnavailable;
                        foreach (LogInfo info in infoList)
                            MemoryQueue.Enqueue(info, true);
                    }
                }
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Same loop as LogQueueWorker, using the exception module's batch size.
        /// </summary>
        private static void ExceptionQueueWorker()
        {
            while (enabled)
            {
                int interval = ConfigProvider.Common.MemoryQueueCheckInterval;
                if (GetExceptionQueueLength() * 2 > ConfigProvider.ExceptionModule.SubmitToServerBatchSize)
                {
                    List<ExceptionInfo> infoList = new List<ExceptionInfo>();
                    for (int i = 0; i < ConfigProvider.ExceptionModule.SubmitToServerBatchSize; i++)
                    {
                        ExceptionInfo info = DequeueException();
                        if (info != null)
                            infoList.Add(info);
                    }
                    if (!SubmitToServer(infoList))
                    {
                        interval = ConfigProvider.Common.MemoryQueueCheckIntervalWhenServiceUnavailable;
                        foreach (ExceptionInfo info in infoList)
                            MemoryQueue.Enqueue(info, true);
                    }
                }
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Same loop again, using the AspNetTraceLog batch size.
        /// </summary>
        private static void AspNetTraceQueueWorker()
        {
            while (enabled)
            {
                int interval = ConfigProvider.Common.MemoryQueueCheckInterval;
                if (GetAspNetTraceQueueLength() * 2 > ConfigProvider.PerformanceModule.AspNetTraceLog.SubmitToServerBatchSize)
                {
                    List<AspNetTraceInfo> infoList = new List<AspNetTraceInfo>();
                    for (int i = 0; i < ConfigProvider.PerformanceModule.AspNetTraceLog.SubmitToServerBatchSize; i++)
                    {
                        AspNetTraceInfo info = DequeueAspNetTrace();
                        if (info != null)
                            infoList.Add(info);
                    }
                    if (!SubmitToServer(infoList))
                    {
                        interval = ConfigProvider.Common.MemoryQueueCheckIntervalWhenServiceUnavailable;
                        foreach (AspNetTraceInfo info in infoList)
                            MemoryQueue.Enqueue(info, true);
                    }
                }
                Thread.Sleep(interval);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// A null or empty list returns true without contacting the service. Every entity kind is
        /// sent through ProcessException as a list of AbstractInfo. Any exception, including
        /// failure to get the remoting client, turns into false.
        /// </summary>
        private static bool SubmitToServer<T>(List<T> infoList)
        {
            try
            {
                if (infoList != null && infoList.Count > 0)
                {
                    IRemoteService service = Helper.GetRemotingClientObject<IRemoteService>();
                    service.ProcessException(infoList.ConvertAll<AbstractInfo>(info => info as AbstractInfo));
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Treats every file in the folder as one serialized entity. Each file is deleted in the
        /// finally block, so a file that fails to deserialize is dropped, and no file is read
        /// twice. Entries that load are re-queued through BatchEnqueue, subject to each queue's
        /// limit.
        /// </summary>
        private static void CheckLocalLog()
        {
            if (ConfigProvider.Common.SaveToLocalWhenServiceUnavailable
                && Directory.Exists(ConfigProvider.Common.LocalMemoryQueuePath))
            {
                List<AbstractInfo> infoList = new List<AbstractInfo>();
                FileInfo[] files = new DirectoryInfo(ConfigProvider.Common.LocalMemoryQueuePath).GetFiles();
                foreach (FileInfo file in files)
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    AbstractInfo info = null;
                    using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.Position = 0;
                        try
                        {
                            info = binaryFormatter.Deserialize(fileStream) as AbstractInfo;
                            infoList.Add(info);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            fileStream.Close();
                            file.Delete();
                        }
                    }
                }
                BatchEnqueue(infoList);
            }
        }

        #endregion
    }
}
