/*
 * Runs the Then or Else child of a conditional element. The Expression attribute is resolved
 * through GetValues in the current function scope and evaluated by Variables.Eval, and the
 * resulting text is parsed as a boolean to choose the branch.
 */
using System;
using Cylarel.Server;
using System.Xml;
using System.Net;
namespace ScriptRunningEngine
{
    public class IfRunner : AbstractScriptElement
    {
        public IfRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat, string function, int functionLevel)
            : base(scriptElement, baseUrl, container,timeout ,variables, stat, function, functionLevel)
        {
            
        }
        public IfRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container, timeout ,variables, stat, "",0)
        {

        }

        public override void Execute()
        {
            // With no Expression attribute the element is skipped entirely.
            if (scriptElement.HasAttribute("Expression"))
            {
                statistic.Write(LogLevel.TRACE, "If(" + scriptElement.GetAttribute("Expression") + ")");
                try
                {
                    // bool.Parse accepts True or False in any case, with surrounding whitespace
                    // allowed. Any other result throws FormatException, which is reported below,
                    // and neither branch runs.
                    if (bool.Parse(Variables.Eval(variables.GetValues(scriptElement.GetAttribute("Expression"),function,functionLevel),statistic)))
                    {
                        // Only the first Then child is used, and a missing branch does nothing.
                        XmlElement then = (XmlElement)scriptElement.SelectSingleNode("Then");
                        if (then != null)
                        {
                            RunBlock(then);                            
                        }
                    }
                    else
                    {
                        XmlElement elseBlock = (XmlElement)scriptElement.SelectSingleNode("Else");
                        if (elseBlock != null)
                        {
                            RunBlock(elseBlock);
                        }
                    }
                }
                catch (FormatException e)
                {
                    statistic.Error(scriptElement,e);
                }
            }
        }
    }
}
