/*
 * Contract for a log sink that receives each LogRecord and holds a replaceable formatter.
 */
namespace Cylarel.Server
{
	public interface ILogListener
	{
		void Publish(LogRecord record);
		ILogFormatter Formatter{get; set;}
	}
}
