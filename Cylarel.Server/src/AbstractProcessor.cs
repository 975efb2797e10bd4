/*
 * Base for worker threads that pull messages from a QueueManager and hand each to Process. Each
 * instance registers itself under a unique name in the manager's shared processors list on
 * construction and removes itself when its loop ends. The manager reads IsProcessing to pick idle
 * workers to stop.
 */
namespace Cylarel.Server
{
using System;
using System.Collections;
using System.Threading;

  public abstract class AbstractProcessor
  {
    protected bool           runThread;
    protected Thread         thread;
    protected QueueManager   queueManager;
    protected int            threadId;
    protected string         name;
    protected bool           isProcessing = false;
    protected Hashtable      parameters = null;
    protected SortedList     processors = null;

    public AbstractProcessor(QueueManager queueManager, SortedList processors)
    {
      this.queueManager = queueManager;
      this.processors = processors;

      string baseName = GetType().Name;
      int i;

      // Takes the lowest free suffix. With Name_0 and Name_2 listed, the loop stops at i=1 and
      // this becomes Name_1; with Name_0 and Name_1 listed it runs out at i=2 and takes Name_2.
      lock(processors.SyncRoot)
      {
        for (i = 0; i < processors.Count; i++)
        {
          if (!processors.Contains(baseName+"_"+i))
          {
            break;
          }
        }
        name = baseName+"_"+i;
        processors[name] = this;
      }
    }
    public string Name
    {
      get
      {
        return name;
      }
    }
    public bool IsProcessing
    {
      get
      {
        return isProcessing;
      }
    }
    public Hashtable Parameters
    {
      set
      {
        parameters = value;
      }
    }
    public virtual void Start()
    {
      runThread = true;
      thread = new Thread(new ThreadStart(Run));
      thread.Name = name;
      // A background thread does not keep the process alive when it exits.
      thread.IsBackground = true;
      thread.Start();
    }
    public virtual void Stop()
    {
      // Only clears the flag, so a thread blocked in Dequeue exits after that call returns, which
      // the manager's PulseAll on stop brings about.
      runThread = false;
    }
    private void Run()
    {
      object message;

      while (runThread)
      {
        message = queueManager.Dequeue();

        isProcessing = true;
        // Dequeue returns null once the manager is stopped, and null is also enqueued as a marker,
        // so nulls are never passed to Process.
        if (message != null)
        {
          Process(message);
        }
        isProcessing = false;
      }

      lock(processors.SyncRoot)
      {
        processors.Remove(name);
      }
    }
    public abstract void Process(Object message);
  }
}
