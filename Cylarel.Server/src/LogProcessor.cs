/*
 * The one worker kind a Logger runs: it takes each queued record and passes it to every registered
 * listener in list order.
 */
namespace Cylarel.Server
{
using System.Collections;
  public class LogProcessor: AbstractProcessor
  {
    public LogProcessor(QueueManager queueManager, SortedList processors): base(queueManager, processors)
    {
    }
    public override void Process(object message)
    {
      LogRecord     record=null;
      // The list is the one Logger stored under "Listeners". Holding its lock during publishing
      // makes adding or removing a listener wait until this record is out.
      ArrayList     listeners = (ArrayList) queueManager["Listeners"];

      if (message != null)
      {
        record = (LogRecord) message;
        lock(listeners.SyncRoot)
        { 
          foreach (ILogListener listener in listeners)
          {
            listener.Publish(record);
          }
        }
      }
    }
  }
}
