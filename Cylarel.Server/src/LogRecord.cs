/*
 * Holds one log event: a level plus either a message with optional format parameters or an
 * exception, stamped with the local time of creation. Nothing can change it after construction.
 */
namespace Cylarel.Server
{
using System;
  public class LogRecord
  {
    private LogLevel   level;
    private string     message;
    private DateTime   date;
    private object[]   parameters = null;
    private Exception  exception = null;

    protected LogRecord(LogLevel level)
    {
      this.level = level;
    }

    /// <summary>
    /// Null parameters make the formatter print the message without string.Format.
    /// </summary>
    public LogRecord(LogLevel level, string message, object []parameters): this(level)
    {
      this.message = message;
      this.parameters = parameters;
      // The time is taken when the record is built, on the caller's thread, so queued records keep
      // the time they were written rather than the time they are published.
      date = DateTime.Now;
    }
    public LogRecord(LogLevel level, string message): this(level, message, null)
    {
    }
    public LogRecord(LogLevel level, Exception exception): this(level)
    {
      this.exception = exception;
      date = DateTime.Now;
    }

    public LogLevel Level
    {
      get
      {
        return level;
      }
    }
    public string Message
    {
      get
      {
        return message;
      }
    }
    public object [] Parameters
    {
      get
      {
        return parameters;
      }
    }
    public DateTime Date
    {
      get
      {
        return date;
      }
    }
    public Exception Exception
    {
      get
      {
        return exception;
      }
    }
  }
}
