/*
 * Decides, per listener, whether a log record passes before it is published. The test is by
 * minimum severity, by one exact level, or by an explicit set of levels, chosen through
 * CheckLevelMode, and subclasses call CheckLevel inside Publish.
 */
namespace Cylarel.Server
{
using System.Collections;
  public abstract class AbstractLogListener: ILogListener
  {
    /// <summary>
    /// These are the modes CheckLevel understands; any other value makes every record fail.
    /// </summary>
    public const int HIGHER = 1;
    public const int ONLY = 2;
    public const int LIST = 3;
    protected LogLevel level;
    protected ILogFormatter formatter;
    protected int checkLevelMode = HIGHER;
    protected SortedList levels = null;

    public AbstractLogListener(): this(new DefaultLogFormatter())
    {
    }
    public AbstractLogListener(ILogFormatter formatter): this(formatter, LogLevel.INFORMATION)
    {
    }
    public AbstractLogListener(ILogFormatter formatter, LogLevel level)
    {
      this.formatter = formatter;
      this.level = level;
    }
    public ILogFormatter Formatter
    {
      set 
      {
        formatter = value;
      }
      get 
      {
        return formatter;
      }
    }
    public int CheckLevelMode
    {
      // Switching to LIST starts an empty set, even if LIST was already on, and any other mode
      // drops the set; so call AddLevel only after choosing LIST.
      set 
      {
        checkLevelMode = value;
        if (checkLevelMode == LIST)
        {
          levels = new SortedList();
        }
        else 
          levels = null;
      }
      get 
      {
        return checkLevelMode;
      }
    }
    public LogLevel Level
    {
      set 
      {
        level = value;
      }
      get 
      {
        return level;
      }
    }
    public void AddLevel(LogLevel level)
    {
      if (levels != null)
      {
        // The set is keyed by the numeric value, and adding the same level twice makes SortedList
        // throw.
        levels.Add(level.Value, level);
      }
    }
    public void RemoveLevel(LogLevel level)
    {
      if (levels != null)
      {
        levels.Remove(level.Value);
      }
    }
    public bool CheckLevel(LogRecord record)
    {
      bool result=false;

      switch(checkLevelMode)
      {
        case HIGHER:
          // LogLevel's >= is reversed on the numbers, so this passes records whose value is at or
          // below the listener's. With INFORMATION (4), ERROR (2) passes and TRACE (5) does not.
          result = (level == LogLevel.ALL || record.Level >= level);
          break;
        case ONLY:
          result = (level == LogLevel.ALL || record.Level == level);
          break;
        case LIST:
          if (levels != null)
          {
            result = levels.ContainsKey(record.Level.Value);
          }
          break;
      }
      return result;
    }

    public abstract void Publish(LogRecord record);
  }
}
