/*
 * Handles a Return element by passing it, with the current function name and level, to
 * Variables.SetFunctionReturn, the shared state that RunBlock and CallRunner read through
 * FunctionReturned and FunctionReturn.
 */
using Cylarel.Server;
using System.Xml;
using System.Net;
namespace ScriptRunningEngine
{
    public class ReturnRunner : AbstractScriptElement
    {
        public ReturnRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat, string function, int functionLevel)
            : base(scriptElement, baseUrl,  container, timeout,variables, stat, function, functionLevel)
        {
            
        }
        
        public ReturnRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container, timeout ,variables, stat, "",0)
        {

        }

        public override void Execute()
        {
            // Skipped once a stop has been requested.
            if (!statistic.ShouldBeStopped())
            {
               variables.SetFunctionReturn(scriptElement,function,functionLevel);
            }
        }
    }
}
