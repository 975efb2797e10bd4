/*
 * Runs a named group of script elements as one timed unit: an optional Delay child adds a pause
 * before and after, and the time spent running the children in between is recorded through
 * Statistic.UpdateStatistic.
 */
using System;
using System.Xml;
using Cylarel.Server;
using System.Net;

namespace ScriptRunningEngine
{
    public class CollectionRunner : AbstractScriptElement
    {
        Delay delay = null;
        public CollectionRunner(XmlElement scriptElement, string baseUrl, CookieContainer container,int timeout, Variables variables, Statistic stat ,string function, int functionLevel)
            : base(scriptElement, baseUrl, container, timeout ,variables, stat, function, functionLevel)
        {
            
        }

        public CollectionRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout ,Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container, timeout, variables, stat, "",0)
        {
            
        }


        public override void Execute()
        {
            statistic.Write(LogLevel.TRACE, "Collection: " + scriptElement.GetAttribute("Name"));
            XmlElement delayDefinition = (XmlElement)scriptElement.SelectSingleNode("Delay");
            if (delayDefinition != null)
            {
                // Built with the current function name and level, so delay values that refer to
                // variables resolve in the enclosing scope.
                delay = new Delay(delayDefinition, variables, function, functionLevel);
            }
            if (delay != null)
            {
                delay.SleepBefore();
            }

            // The timing brackets only RunBlock, so the delays are not counted in the recorded
            // duration.
            DateTime startDate = DateTime.Now;

            RunBlock(scriptElement);

            DateTime endDate = DateTime.Now;
            statistic.UpdateStatistic(scriptElement, startDate, endDate);

            if (delay != null)
            {
                delay.SleepAfter();
            }

        }
    }
}
