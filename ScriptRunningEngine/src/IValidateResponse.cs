/*
 * Contract for a pluggable response check that the Validator's External rule creates by type name.
 */
namespace ScriptRunningEngine
{
	/// <summary>
	/// Summary description for IValidateResponse.
	/// </summary>
	public interface IValidateResponse
	{
		bool IsValid(string response);
	}
}
