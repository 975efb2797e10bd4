/*
 * Defines the fixed set of log levels as shared instances ordered by severity, where a smaller
 * number is more severe. Comparison operators are reversed on the numbers so that a more severe
 * level compares greater. GetLevel maps a number back to its instance.
 */
namespace Cylarel.Server
{
using System;
using System.Collections;

  public class LogLevel
  {
    /// <summary>
    /// Static fields initialize before the static constructor runs, so the list built there can
    /// read their values.
    /// </summary>
    public static LogLevel OFF = new LogLevel(0,"LogLevelOFF");
    public static LogLevel SEVERE = new LogLevel(1,"LogLevelSEVERE");
    public static LogLevel ERROR = new LogLevel(2,"LogLevelERROR");
    public static LogLevel WARNING = new LogLevel(3,"LogLevelWARNING");
    public static LogLevel INFORMATION = new LogLevel(4,"LogLevelINFORMATION");
    public static LogLevel TRACE = new LogLevel(5,"LogLevelTRACE");
    public static LogLevel DETAILED_TRACE = new LogLevel(6,"LogLevelDETAILED_TRACE");
    public static LogLevel HIGH_TRACE = new LogLevel(7,"LogLevelHIGH_TRACE");
    /// <summary>
    /// Int32.MaxValue makes ALL compare lower than every other level, so a minimum of ALL lets any
    /// record through.
    /// </summary>
    public static LogLevel ALL = new LogLevel(Int32.MaxValue,"LogLevelALL");
    private int level;
    private string name;
    private static ArrayList levels;

    static LogLevel()
    {
      levels = new ArrayList();
      levels.Insert(OFF.Value,OFF);
      levels.Insert(SEVERE.Value,SEVERE);
      levels.Insert(ERROR.Value,ERROR);
      levels.Insert(WARNING.Value,WARNING);
      levels.Insert(INFORMATION.Value,INFORMATION);
      levels.Insert(TRACE.Value,TRACE);
      levels.Insert(DETAILED_TRACE.Value,DETAILED_TRACE);
      levels.Insert(HIGH_TRACE.Value,HIGH_TRACE);
      // ALL goes at index 8, not at its value, so GetLevel(8) returns ALL and larger numbers make
      // the ArrayList indexer throw.
      levels.Insert(HIGH_TRACE.Value+1 ,ALL);
    }

    public LogLevel(int level, string name)
    {
      this.level = level;
      this.name = name;
    }

    public int Value
    {
      get
      {
        return level;
      }
    }

    public string Name
    {
      get
      {
        return name;
      }
    }
    /// <summary>
    /// Levels are equal when their numbers match, even if they are different instances; the Value
    /// is also the key used by listener level sets.
    /// </summary>
    public static bool operator ==(LogLevel x, LogLevel y)
    {
      return (x.level == y.level); 
    }

    public static bool operator !=(LogLevel x, LogLevel y)
    {
      return !(x == y); 
    }

    public static bool operator <=(LogLevel x, LogLevel y)
    {
      return (x.level >= y.level); 
    }

    /// <summary>
    /// ERROR (2) &gt;= WARNING (3) holds because 2 &lt;= 3, while HIGH_TRACE &gt;= INFORMATION does
    /// not.
    /// </summary>
    public static bool operator >=(LogLevel x, LogLevel y)
    {
      return (x.level <= y.level); 
    }

    public static bool operator <(LogLevel x, LogLevel y)
    {
      return (x.level > y.level); 
    }

    public static bool operator >(LogLevel x, LogLevel y)
    {
      return (x.level < y.level); 
    }

    public static LogLevel GetLevel(int levelId)
    {
      return (LogLevel)levels[levelId];
    }
  }
}
