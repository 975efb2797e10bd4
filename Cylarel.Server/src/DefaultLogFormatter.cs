/*
 * Renders a log record as one line: date, time and level name separated by spaces, then either the
 * exception text or the formatted message. All lookups and localization come from the base
 * formatter, and the constructors only pass their arguments through.
 */
namespace Cylarel.Server
{
using System; 
using System.Globalization;

public class DefaultLogFormatter: AbstractLogFormatter
{
  public DefaultLogFormatter(): this(null, null)
  {
  }
  public DefaultLogFormatter(
        string baseResourceClassName, System.Reflection.Assembly assembly):
        this(baseResourceClassName, assembly, null)
  {
  }
  public DefaultLogFormatter(
        string baseResourceClassName, System.Reflection.Assembly assembly, CultureInfo cultureInfo):
        this(baseResourceClassName, assembly, cultureInfo, null, null)
  {
  }
  public DefaultLogFormatter(
        string baseResourceClassName, 
        System.Reflection.Assembly assembly, 
        CultureInfo cultureInfo, 
        string dateFormat):
        this(baseResourceClassName, assembly, cultureInfo, dateFormat, null)
  {
  }
  public DefaultLogFormatter(
        string baseResourceClassName, 
        System.Reflection.Assembly assembly, 
        CultureInfo cultureInfo, 
        string dateFormat, 
        string timeFormat):
        base(baseResourceClassName, assembly, cultureInfo, dateFormat, timeFormat)
  {
  }
  public override string Format(LogRecord record)
  {
    // With the default formats a line reads like "<short date> <long time> LogLevelERROR Disk
    // full", the date parts following the formatter's culture.
    string headStr = 
           record.Date.ToString(dateFormat, cultureInfo.DateTimeFormat) +" "+
           record.Date.ToString(timeFormat, cultureInfo.DateTimeFormat) +" "+
           GetLevelName(record) +" ";
    string messageStr;

    // An exception takes priority, so a record carrying one never shows its message.
    if (record.Exception != null)
    {
      messageStr = GetExceptionString(record);
    }
    else
    {
      messageStr = GetMessageString(record);
    }
    return headStr+messageStr;
  }
}
}
