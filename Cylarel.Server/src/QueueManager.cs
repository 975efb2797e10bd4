/*
 * Runs a producer-consumer queue served by a pool of worker threads of a given AbstractProcessor
 * type, created by reflection with the manager and its shared processors list as arguments.
 * Enqueue adds a message and wakes one waiting worker, and each worker's loop calls Dequeue, which
 * blocks while the queue is empty. Under the Balansing model Dequeue also resizes the pool,
 * stopping a worker after a long wait and adding one when the backlog grows. Workers exist only
 * after Start, and Stop ends them, leaving anything still queued untaken.
 */
namespace Cylarel.Server
{
using System;
using System.Collections;
using System.Resources;
using System.Threading;
using System.Xml;

  public class QueueManager
  {
    /// <summary>
    /// Only Balansing changes behavior in this class; every other value keeps the pool at its
    /// starting size.
    /// </summary>
    public enum ThreadingModel
    {
      Fixed,
      Balansing,
      Userbound,
      OnePerProcessor,
      Thread,
      Queued,
      Threading,
      ThreadPool
    }

    /// <summary>
    /// Shared with every processor, which adds itself under its name when built and removes itself
    /// when its thread ends.
    /// </summary>
    private SortedList            processors = new SortedList();

    private Queue                 queue;
    protected bool                isStopped;

    protected ThreadingModel      model;
    protected int                 threadNumber;
    /// <summary>
    /// A counter this class raises and lowers as it creates and stops workers, compared with
    /// threadNumber as the pool minimum.
    /// </summary>
    private   int                 processorsCount;
    protected System.Type         processorType;
    private   int                 maxIdleTime;
    private   int                 maxQueueDepth;
    private   Hashtable           processorParameters;

    protected QueueManager()
    {
      queue = new Queue();
      isStopped = true;
      model = ThreadingModel.Balansing;
      threadNumber = 1;
      maxIdleTime = 60000; //1 min
      maxQueueDepth = 100;
      processorsCount = 0;
      processorParameters = new Hashtable();
    }

    public QueueManager(System.Type processorType):
    this()
    {
      this.processorType = processorType;
    }
    public QueueManager(System.Type processorType, ThreadingModel model):this(processorType)
    {
      this.model = model;
    }
    /// <summary>
    /// Passing a thread count picks Fixed, so the pool size stays at that number.
    /// </summary>
    public QueueManager(System.Type processorType, int threadNumber):
    this(processorType, ThreadingModel.Fixed) 
    {
      this.threadNumber = threadNumber;
    }
    public QueueManager(System.Type processorType, ThreadingModel model, int threadNumber):
    this(processorType, model) 
    {
      this.threadNumber = threadNumber;
    }
    public int IdleTime
    {
      get 
      {
        return maxIdleTime;
      }
      set 
      {
        maxIdleTime = value;
      }
    }
    public int QueueDepth
    {
      get
      {
        return maxQueueDepth;
      }
      set
      {
        maxQueueDepth = value;
      }
    }
    public int ProcessorsCount
    {
      get 
      {
        return processorsCount;
      }
    }
    public object Dequeue()
    {
      object o=null;

      lock (queue.SyncRoot)
      {
        DateTime start;
        DateTime stop;
        TimeSpan timeDelta;

        start = DateTime.Now;
        // Waits until a message arrives or the manager stops, and Wait releases the lock so
        // Enqueue can add in the meantime.
        while (queue.Count == 0  && !isStopped) 
        {
          Monitor.Wait(queue.SyncRoot);
        }
        // Once stopped, null is returned even if messages remain, which ends the caller's loop.
        if (!isStopped)
        {
          stop = DateTime.Now;
          timeDelta = stop - start;
          // A wait longer than maxIdleTime, with more workers than the minimum, shrinks the pool
          // by one.
          if ( model == ThreadingModel.Balansing
              && timeDelta.TotalMilliseconds > maxIdleTime
              && processorsCount > threadNumber 
              && processorType != null)
          {
            lock(processors.SyncRoot)
            {
              AbstractProcessor processor = null;
              
              foreach (DictionaryEntry entry in processors)
              {
                processor = (AbstractProcessor) entry.Value;
                // Picks the first worker in name order that is not processing. The one stopped may
                // be the caller itself, which still handles this message before its loop exits.
                if (!(processor.IsProcessing))
                {
                  break;
                }
              }
              if (processor != null)
              {
                processorsCount--;
                processor.Stop();
              }
            }
          }
          o = queue.Dequeue();
          if (queue.Count != 0)
          { 
            // With the default depth of 100, taking one of 102 messages leaves 101, which is more
            // than 100, so a new worker starts.
            if ( model == ThreadingModel.Balansing
              && maxQueueDepth < queue.Count 
              && processorType != null)
            {
              lock(processors.SyncRoot)
              {
                AbstractProcessor processor;

                processorsCount++;
                processor = (AbstractProcessor) (Activator.CreateInstance(processorType, new object[] {this, processors}));
                processor.Start();
              }
            }
            // Enqueue pulses only one waiter, so while messages remain each taker wakes the next
            // one.
            Monitor.Pulse(queue.SyncRoot);
          }
        }
      }
      return o;
    }
    public void Enqueue(object obj)
    {
      lock(queue.SyncRoot)
      {
        // Null is accepted and serves as a wake-up or end marker, and workers skip it.
        queue.Enqueue(obj);
        Monitor.Pulse(queue.SyncRoot);
      }
    }
    public virtual void Start()
    {
      // Calling Start on a running manager does nothing, and each new worker shares the same
      // parameter table.
      if (isStopped)
      {
        isStopped = false;
        for (int i=0; i < threadNumber; i++)
        {
          AbstractProcessor processor;
          processorsCount++;
          processor = (AbstractProcessor) (Activator.CreateInstance(processorType, new object[] {this, processors}));
          processor.Parameters = processorParameters;
          processor.Start();
        }
      }
    }
    public virtual void Stop()
    {
      int i;
      AbstractProcessor processor;

      // Each worker's flag is cleared first; then isStopped and PulseAll release those blocked in
      // Dequeue, so they return null and end.
      for (i=0; i < processors.Count; i++)
      {
        processorsCount--;
        processor = (AbstractProcessor) processors.GetByIndex(i);
        processor.Stop();
      }

      isStopped = true;

      lock(queue.SyncRoot)
      {
        Monitor.PulseAll(queue.SyncRoot);
      }
    }
    public virtual XmlDocument GetStat()
    {
      XmlDocument logDocument = new XmlDocument();
      XmlElement processorList = (XmlElement) logDocument.AppendChild(logDocument.CreateElement("QueueManager"));

      lock(queue.SyncRoot)
      {
        // Taken under the queue lock so QueueDepth and the other values form one snapshot; Logger
        // polls QueueDepth to know when its queue has drained.
        processorList.SetAttribute("ProcessorType",processorType.ToString());
        processorList.SetAttribute("Stopped",isStopped.ToString());
        processorList.SetAttribute("ThreadingModel",Enum.GetName(model.GetType(),model));
        processorList.SetAttribute("MinProcessors",threadNumber.ToString());
        processorList.SetAttribute("ProcessorsCount",processorsCount.ToString());
        processorList.SetAttribute("MaxIdleTime",maxIdleTime.ToString());
        processorList.SetAttribute("MaxQueueDepth",maxQueueDepth.ToString());
        processorList.SetAttribute("QueueDepth",queue.Count.ToString());
      }
      return logDocument;
    }
    /// <summary>
    /// Parameters are shared by reference with workers started by Start, and a missing key reads as
    /// null.
    /// </summary>
    public object this[string parameter] 
    {
      get 
      {
        return processorParameters[parameter];
      } 
      set 
      {
        processorParameters[parameter] = value;
      }
    }
  }
}
