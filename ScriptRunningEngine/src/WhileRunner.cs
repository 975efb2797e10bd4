/*
 * Runs a While element's body repeatedly while its Expression, with variables substituted,
 * evaluates to true.
 */
using System;
using System.Net;
using System.Xml;

using Cylarel.Server;

namespace ScriptRunningEngine
{
	/// <summary>
	/// Summary description for WhileRunner.
	/// </summary>
	public class WhileRunner: AbstractScriptElement
	{
		public WhileRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel):base(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel){}
		
		/// <summary>
		/// Top-level constructor using an empty function name and level 0, so variables resolve in
		/// global scope.
		/// </summary>
		public WhileRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat):this(scriptElement, baseUrl, container, timeout, variables, stat, "", 0){}
		
		// run the script
		public override void Execute()
		{
			// find the expression listed in the While element
			if(scriptElement.HasAttribute("Expression"))
			{
				statistic.Write(LogLevel.TRACE, "While("+scriptElement.GetAttribute("Expression")+")");
				try
				{
					// The expression is substituted and compiled anew on every pass, so variables
					// changed by the body affect the next check. Boolean.Parse accepts "True" and
					// "False" in any case.
					while(Boolean.Parse(Variables.Eval(variables.GetValues(
						scriptElement.GetAttribute("Expression"), function, functionLevel), statistic)))
					{
						RunBlock(scriptElement);
						// Checked after each pass, so a stop request ends the loop.
						if(this.statistic.ShouldBeStopped())
							break;
					}
				}
				catch(FormatException ex)
				{
					// Any other result, such as "null" or the empty string from a failed Eval,
					// throws in Parse. The error is logged here and the loop ends.
					statistic.Error(scriptElement,  ex);
				}
			}
		}
	}
}
