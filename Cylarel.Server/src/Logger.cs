/*
 * Logs asynchronously: Write wraps text into a LogRecord and queues it, and one LogProcessor
 * thread hands each record to the registered listeners, so writers never wait for file output. A
 * static common logger gives the whole program one shared instance through StartCommonLogger,
 * CommonWrite and StopCommonLogger.
 */
namespace Cylarel.Server
{
using System;
using System.Collections;
  public class Logger: QueueManager
  {
    private ArrayList listeners;

    /// <summary>
    /// A thread count of 1 selects the Fixed model, so exactly one processor publishes records, one
    /// at a time and in queue order. The listener list is stored as a queue parameter, which is
    /// where LogProcessor reads it from.
    /// </summary>
    public Logger():base(System.Type.GetType("Cylarel.Server.LogProcessor"), 1)
    {
      listeners = new ArrayList();
      this["Listeners"] = listeners;
    }
    public void AddListener(ILogListener listener)
    {
      lock(listeners.SyncRoot)
      {
        listeners.Add(listener);
      }
    }
    public void AddListeners(ArrayList list)
    {
      lock(listeners.SyncRoot)
      {
        listeners.AddRange(list);
      }
    }
    public void RemoveListener(ILogListener listener)
    {
      lock(listeners.SyncRoot)
      {
        listeners.Remove(listener);
      }
    }

    ~Logger()
    {
      // A started logger is finalized only when its process or domain ends, when its
      // processor no longer runs: what is still queued is not waited for.
      base.Stop();
    }

    // Every record written before Stop is published first: an empty message, which the one
    // processor skips, goes last into the queue, and the processor stops once it has taken it.
    public override void Stop()
    {
      if (!isStopped)
      {
        Enqueue(null);
        // Polls every 10 ms, blocking the caller until the queue is empty.
        while (GetStat().DocumentElement.GetAttribute("QueueDepth") != "0")
        {
          System.Threading.Thread.Sleep(10);
        }
      }
      base.Stop();
    }

    // Common logger section

    private static Logger commonLogger;

    /// <summary>
    /// A previous common logger is drained and stopped first, then replaced, so only the listeners
    /// in list receive later records.
    /// </summary>
    public static void StartCommonLogger(ArrayList list)
    {
      if (commonLogger != null)
      {
        commonLogger.Stop();
      }
      commonLogger = new Logger();
      commonLogger.AddListeners(list);    
      commonLogger.Start();
    }
    public static void StopCommonLogger()
    {
      // The stopped instance stays in place, and CommonWrite keeps queuing records to it.
      if (commonLogger != null)
      {
        commonLogger.Stop();
      }
    }
    public void Write(LogLevel level, string message)
    {
      LogRecord record;

      record = new LogRecord(level, message);
      Enqueue(record);
    }
    public void Write(LogLevel level, string message, object [] parameters)
    {
      LogRecord record;

      record = new LogRecord(level, message, parameters);
      Enqueue(record);
    }
    public void Write(LogLevel level, string message, object parameter)
    {
      LogRecord record;

      // A single parameter becomes a one-element array for the formatter's string.Format.
      record = new LogRecord(level, message, new Object [] {parameter});
      Enqueue(record);
    }
    /// <summary>
    /// Writes nothing when no common logger was ever started.
    /// </summary>
    public static void CommonWrite(LogLevel level, string message)
    {
      if (commonLogger != null)
      {
        commonLogger.Write(level, message);
      }
    }
    public static void CommonWrite(LogLevel level, string message, params object [] parameters)
    {
      if (commonLogger != null)
      {
        commonLogger.Write(level, message, parameters);
      }
    }
    public static void CommonWrite(LogLevel level, string message, object parameter)
    {
      if (commonLogger != null)
      {
        commonLogger.Write(level, message, parameter);
      }
    }
  }
}
