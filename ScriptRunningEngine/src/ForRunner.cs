/*
 * Repeats its child elements a counted number of times. From, To and an optional Step (default 1)
 * are parsed as integers, and the children run once for each value of i from From up to, but not
 * including, To.
 */
using System;
using Cylarel.Server;
using System.Xml;
using System.Net;
namespace ScriptRunningEngine
{
    public class ForRunner : AbstractScriptElement
    {
        public ForRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat, string function, int functionLevel)
            : base(scriptElement, baseUrl, container,timeout ,variables, stat, function, functionLevel)
        {
        }
        
        public ForRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container, timeout ,variables, stat, "",0)
        {

        }


        public override void Execute()
        {
            // Without both bounds the element does nothing, not even a trace line.
            if (scriptElement.HasAttribute("From") && scriptElement.HasAttribute("To") )
            {
                statistic.Write(LogLevel.TRACE, "For(int i=" + scriptElement.GetAttribute("From") + ";i<"+scriptElement.GetAttribute("To")+";i+="+(scriptElement.HasAttribute("Step")?scriptElement.GetAttribute("Step"):"1")+")");
                try
                {
                    int start = int.Parse(scriptElement.GetAttribute("From"));
                    int end = int.Parse(scriptElement.GetAttribute("To"));
                    int step = int.Parse(scriptElement.HasAttribute("Step") ? scriptElement.GetAttribute("Step") : "1");

                    // For example, From=0, To=10, Step=3 runs the block for i = 0, 3, 6 and 9,
                    // four times in all; i itself is not handed to the block.
                    for (int i = start; i < end; i += step)
                    {
                        RunBlock(scriptElement);
                        if (statistic.ShouldBeStopped())
                        {
                            break;
                        }
                    }
                }
                catch (FormatException e)
                {
                    // A bound or step that is not an integer is reported here, and the body never
                    // runs because parsing happens before the loop.
                    statistic.Error(scriptElement,e);
                }
            }
        }
    }
}
