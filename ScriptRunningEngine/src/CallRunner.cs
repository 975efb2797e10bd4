/*
 * Runs a call to a script-defined function. It finds the Function element whose Name matches
 * anywhere in the script document, sets up its variables one level deeper, and runs its body
 * between optional delays. It records the timing and copies the returned value into a variable
 * when asked. The function name and level are swapped in for the call and restored afterwards, so
 * blocks run inside the body see the callee's scope.
 */
using System;
using Cylarel.Server;
using System.Xml;
using System.Net;
namespace ScriptRunningEngine
{
    public class CallRunner : AbstractScriptElement
    {
        XmlDocument scriptDocument;
        Delay delay = null;
        
        public CallRunner(XmlElement scriptElement, string baseUrl, CookieContainer container,int timeout ,Variables variables, Statistic stat, string function, int functionLevel)
            : base(scriptElement, baseUrl, container, timeout ,variables, stat, function, functionLevel)
        {
            // The owner document is kept because function definitions are searched across the
            // whole script, not only under this element.
            scriptDocument = scriptElement.OwnerDocument;
        }
        
        public CallRunner(XmlElement scriptElement, string baseUrl, CookieContainer container,int timeout, Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container,timeout ,variables, stat , "",0)
        {

        }

        public override void Execute()
        {
            if (scriptElement.HasAttribute("Name"))
            {
                statistic.Write(LogLevel.TRACE, "Call " + scriptElement.GetAttribute("Name") + "(...)");
                XmlElement function = (XmlElement)scriptDocument.SelectSingleNode("//Function[@Name='" + scriptElement.GetAttribute("Name") + "']");
                if (function != null)
                {
                    // Raised before the body runs so RunBlock passes the deeper level to every
                    // child; a call made at level 0 runs its body at level 1.
                    functionLevel++;
                    string oldFunction = this.function;
                    this.function = scriptElement.GetAttribute("Name");

                    variables.InitiateFunctionVariables(function, scriptElement, this.function, functionLevel);
                    XmlElement delayDefinition = (XmlElement)function.SelectSingleNode("Delay");
                    if (delayDefinition != null)
                    {
                        delay = new Delay(delayDefinition, variables, this.function, functionLevel);
                    }
                    if (delay != null)
                    {
                        delay.SleepBefore();
                    }

                    DateTime startDate = DateTime.Now;

                    RunBlock(function);

                    DateTime endDate = DateTime.Now;
                    statistic.UpdateStatistic(function, startDate, endDate);

                    if (delay != null)
                    {
                        delay.SleepAfter();
                    }

                    // The result is stored only if the body reached a Return. The SetTo text is
                    // first resolved through GetValues, so the target variable name may itself
                    // come from a variable.
                    if (scriptElement.HasAttribute("SetTo") && variables.FunctionReturned)
                    {
                        variables[variables.GetValues(scriptElement.GetAttribute("SetTo"),this.function,functionLevel), this.function,functionLevel] = variables.FunctionReturn;
                    }
                    // Called with the same function, name and level as InitiateFunctionVariables,
                    // so setup and teardown refer to the same scope.
                    variables.DestroyFunctionVariables(function, scriptElement, this.function, functionLevel);
                    
                    this.function = oldFunction;
                    functionLevel--;
                }
                else
                {
                    statistic.Error(scriptElement, "Function " + scriptElement.GetAttribute("Name") + " doesn't exists in the script.");
                }
            }
        }
    }
}
