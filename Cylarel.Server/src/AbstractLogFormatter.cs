/*
 * Turns a log record's level, message and exception into display text. Each piece is looked up in
 * an optional resource set under the formatter's culture, and the record's own text is used when
 * no resource matches. Subclasses supply Format and build their line from these three helpers plus
 * the date and time format strings kept here.
 */
namespace Cylarel.Server
{
using System;
using System.Globalization;
using System.Resources;
  public abstract class AbstractLogFormatter: ILogFormatter
  {
    /// <summary>
    /// Null unless a resource base name was given; every lookup below then goes straight to the
    /// record's raw text.
    /// </summary>
    protected ResourceManager resources = null;
    protected CultureInfo     cultureInfo = null;
    /// <summary>
    /// These are standard .NET date and time format strings, and "d" and "T" stay in force whenever
    /// the constructor gets null for them.
    /// </summary>
    protected string          dateFormat = "d";
    protected string          timeFormat = "T";

    public AbstractLogFormatter(): this(null, null)
    {
    }
    public AbstractLogFormatter(
        string baseResourceClassName, System.Reflection.Assembly assembly):
        this(baseResourceClassName, assembly, null)
    {
    }
    public AbstractLogFormatter(
        string baseResourceClassName, System.Reflection.Assembly assembly, CultureInfo cultureInfo):
        this(baseResourceClassName, assembly, cultureInfo, null, null)
    {
    }
    public AbstractLogFormatter(
        string baseResourceClassName, 
        System.Reflection.Assembly assembly, 
        CultureInfo cultureInfo, 
        string dateFormat):
        this(baseResourceClassName, assembly, cultureInfo, dateFormat, null)
    {
    }
    /// <summary>
    /// Every shorter constructor funnels here with nulls. A null culture means the current culture
    /// at construction time, and it is kept even if the thread's culture changes later.
    /// </summary>
    public AbstractLogFormatter(
        string baseResourceClassName, 
        System.Reflection.Assembly assembly, 
        CultureInfo cultureInfo, 
        string dateFormat, 
        string timeFormat)
    {
      if (baseResourceClassName != null)
      {
        resources = new ResourceManager(baseResourceClassName, assembly);
      }
      if (cultureInfo == null)
      {
        this.cultureInfo = CultureInfo.CurrentCulture;
      }
      else
      {
        this.cultureInfo = cultureInfo;
      }
      if (dateFormat != null)
      {
        this.dateFormat = dateFormat;
      }
      if (timeFormat != null)
      {
        this.timeFormat = timeFormat;
      }
    }
    public string GetLevelName(LogRecord record)
    {
      string str = null;

      if (resources != null)
      {
        // The level's Name, such as LogLevelERROR, is the resource key; a missing key yields null
        // and so the raw name.
        str = resources.GetString(record.Level.Name, cultureInfo);
      }
      if (str == null)
      {
        str = record.Level.Name;
      }
      return str;
    }
    public string GetExceptionString(LogRecord record)
    {
      string str=null;

      // Only the "Exception" label is localized, and the type name and message are always appended
      // as they are. The record must carry an exception, since its type and message are read
      // without a check.
      if (resources != null && resources.GetString("Exception", cultureInfo) != null)
      {
        str = resources.GetString("Exception", cultureInfo)+": "+record.Exception.GetType().FullName+" "+record.Exception.Message;
      }
      if (str == null)
      {
        str = "Exception: "+record.Exception.GetType().FullName+" "+record.Exception.Message;
      }
      return str;
    }
    public string GetMessageString(LogRecord record)
    {
      string str = null;

      if (resources != null)
      {
        // The message text itself is the resource key, so a localized template can replace it.
        str = resources.GetString(record.Message, cultureInfo);
      }
      if (str == null)
      {
        str = record.Message;
      }
      // Formatting happens only with parameters, so without them braces stay literal. With
      // parameter 5, "Got {0}" becomes "Got 5", and braces that do not match the parameters make
      // string.Format throw.
      if (record.Parameters != null)
      {
        str = string.Format(str, record.Parameters);
      }
      return str;
    }

    public abstract string Format(LogRecord record);
  }
}
