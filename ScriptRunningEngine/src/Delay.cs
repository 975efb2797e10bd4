/*
 * Reads a Delay element's Before and After attributes, resolves them through Variables in the
 * given function scope, and turns them into sleep times in milliseconds for Thread.Sleep. Each
 * attribute is paired with a BeforeType or AfterType attribute that picks Constant or Random. Any
 * other type, a missing attribute, or text that does not parse gives 0, which means no sleep.
 */
using System;
using System.Xml;
using System.Threading;

namespace ScriptRunningEngine
{
    public class Delay
    {
        XmlElement delayDefinition;
        Variables variables;

        string function;
        int level;

        public Delay(XmlElement delay, Variables variables, string function, int level)
        {
            this.delayDefinition = delay;
            this.variables = variables;

            this.function = function;
            this.level = level;
        }

        public int GetDelayBefore()
        {
            return GetDelay("Before");
        }
        public int GetDelayAfter()
        {
            return GetDelay("After");
        }

        /// <summary>
        /// mode is Before or After. Both the value and the type name pass through GetValues, so
        /// either one may come from a variable.
        /// </summary>
        private int GetDelay(string mode)
        {
            string value;
            int delayValue = 0;
            if (delayDefinition.HasAttribute(mode))
            {
                value = delayDefinition.GetAttribute(mode);
                value = variables.GetValues(value,function,level);
                string type = variables.GetValues(delayDefinition.GetAttribute(mode + "Type"), function, level);
                switch (type)
                {
                    case "Constant":
                        if (value != "")
                        {
                            try
                            {
                                delayValue = int.Parse(value);
                            }
                            catch (FormatException) { }
                        }
                        break;
                    case "Random":
                        int min = 0;
                        int max = 0;
                        if (value != "")
                        {
                            // Random takes min:max. For example, 100:500 gives a value from 100 up
                            // to 499, because Random.Next excludes the upper bound; a single
                            // number such as 300 means 0 to 299.
                            string[] parms = value.Split(new char[] { ':' });
                            try
                            {
                                if (parms.Length >= 2)
                                {
                                    min = int.Parse(parms[0]);
                                    max = int.Parse(parms[1]);
                                }
                                else if (parms.Length == 1)
                                {
                                    max = int.Parse(parms[0]);
                                }
                            }
                            catch (FormatException) { }

                            // Also covers a parse failure after min was set: with 50:x, min stays
                            // 50 and max stays 0, so the delay is 50. Equal bounds such as 200:200
                            // give exactly 200.
                            if (min >= max)
                            {
                                delayValue = min;
                            }
                            else
                            {
                                delayValue = (new Random()).Next(min, max);
                            }
                        }
                        break;

                }


            }
            
            return delayValue;
        }
        
        public void SleepBefore()
        {
            int delay = GetDelayBefore();
            if (delay > 0)
            {
                Thread.Sleep(delay);
            }
        }

        public void SleepAfter()
        {
            int delay = GetDelayAfter();
            if (delay > 0)
            {
                Thread.Sleep(delay);
            }
        }

    }
}
