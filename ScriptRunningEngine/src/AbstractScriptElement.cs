/*
 * Base class for runners that each wrap one XML script element and implement Execute. RunBlock
 * walks an element's children in document order, gets a runner for each child element from
 * ScriptElement.GetScriptElement and executes it. Every runner in a call chain passes on the same
 * Variables, Statistic, base URL, cookie container, timeout, function name and nesting level, so
 * all of them share state.
 */
using System;
using System.Xml;
using Cylarel.Server;
using System.Net;
namespace ScriptRunningEngine
{
    public abstract class AbstractScriptElement
    {
        protected XmlElement scriptElement;
        protected Variables variables;
        protected Statistic statistic;
        
        protected string function;
        protected int functionLevel;
        
        protected string baseUrl;
        protected CookieContainer container;
        protected int timeout;
        
        protected string xPath;

        
        public AbstractScriptElement(XmlElement scriptElement, string baseUrl, CookieContainer container,int timeout,Variables variables, Statistic stat,
                                        string function, int functionLevel)
        {
            // A deep copy is stored, so edits to this element do not reach the caller's tree.
            this.scriptElement = (XmlElement)scriptElement.CloneNode(true);
            this.baseUrl = baseUrl.Trim();

            this.container = container;
            this.timeout = timeout;
            this.variables = variables;
            this.statistic = stat;

            this.function = function;
            this.functionLevel = functionLevel;
        }

        /// <summary>
        /// Top-level form: there is no enclosing function, so the name is empty and the level is 0.
        /// </summary>
        public AbstractScriptElement(XmlElement scriptElement, string baseUrl, CookieContainer container,int timeout, Variables variables, Statistic stat)
            : this(scriptElement, baseUrl, container,timeout, variables, stat,"",0)
        {

        }

        public abstract void Execute();

        protected void RunBlock(XmlElement blockToRun)
        {
            AbstractScriptElement element;

            foreach (XmlNode node in blockToRun.ChildNodes)
            {
                // Checked before each child, so a stop request or a Return inside a nested block
                // ends the rest of this block at the next sibling.
                if (statistic.ShouldBeStopped() || variables.FunctionReturned)
                {
                    break;
                }
                if (node.NodeType == XmlNodeType.Element)
                {
                    element = ScriptElement.GetScriptElement((XmlElement)node, baseUrl, container, timeout, variables, statistic, function, functionLevel);
                    if (element != null)
                    {
                        element.Execute();
                    }
                }
            }
        }

    }
}
