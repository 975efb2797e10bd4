/*
 * Contract that turns one LogRecord into its text form.
 */
namespace Cylarel.Server
{
	public interface ILogFormatter
	{
		string Format(LogRecord record);
	}
}
