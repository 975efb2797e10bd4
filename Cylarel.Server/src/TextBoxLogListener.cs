namespace Cylarel.WinComponents
{
using System;
using System.Windows.Forms;
using Cylarel.Server;

  /// <summary>
  /// Appends each record that its level lets through, formatted, as a line of a TextBox.
  /// Records arrive on the logger's thread, so the line is handed to the control's own thread.
  /// </summary>
  public class TextBoxLogListener: AbstractLogListener
  {
    private delegate void AppendTextDelegate(string text);
    private TextBox textBox;

    public TextBoxLogListener(TextBox textBox, ILogFormatter formatter, LogLevel level): base(formatter, level)
    {
      this.textBox = textBox;
    }
    public override void Publish(LogRecord record)
    {
      if (CheckLevel(record) && !textBox.IsDisposed)
      {
        string line = formatter.Format(record) + Environment.NewLine;
        try
        {
          if (textBox.IsHandleCreated)
          {
            textBox.BeginInvoke(new AppendTextDelegate(textBox.AppendText), new object[] {line});
          }
          else
          {
            textBox.AppendText(line);
          }
        }
        catch (InvalidOperationException)
        {
          // The control was closed while the record was on its way.
        }
      }
    }
  }
}
