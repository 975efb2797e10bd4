/*
 * Holds script variables as strings in one flat hashtable and substitutes {name} references in
 * strings and XML nodes. Keys encode scope: name_function_level for a function's locals, the same
 * with _param for its parameters, and name__0 for globals; at top level (function "", level 0) the
 * local key is the global key. InitiateFunctionVariables creates a call's parameters and locals,
 * the indexer reads and writes through the scopes, and DestroyFunctionVariables removes them. The
 * two must be called in pairs with the same elements, function and level. Expressions run by
 * compiling them as C#, and a single return slot carries a function's result.
 */
using System;
using System.Collections;
using System.Xml;

using Cylarel.Server;

namespace ScriptRunningEngine
{
	/// <summary>
	/// Store and deliver variable values for the current module.
	/// </summary>
	public class Variables
	{
		/// <summary>
		/// Maps scoped key strings to string values; a missing key is read as the text "null".
		/// </summary>
		private Hashtable	storage;
		private Statistic	statistic;
		/// <summary>
		/// One shared slot for the latest Return, not one per level. FunctionReturned is set by
		/// SetFunctionReturn and cleared only by DestroyFunctionVariables.
		/// </summary>
		private string		functionReturn;
		private bool		functionReturned;


		/// <summary>
		/// Symbol left to the variable name.
		/// </summary>
		private string startSeparator="{";
		/// <summary>
		/// Symbol right to the variable name.
		/// </summary>
		private string stopSeparator="}";


		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stat">Log</param>
		public Variables(Statistic stat)
		{
			this.storage	=new Hashtable();
			this.statistic	=stat;
		}
		
		/// <summary>
		/// Substitute all variables' names in the given node (and, if deep,
		/// in its descendants) with appropriate values.
		/// </summary>
		public void GetValues(XmlNode scriptElement, string function, int functionLevel, bool deep)
		{
			// An element's own Value is null, so only its attributes are rewritten; other node
			// kinds have their Value rewritten. The node is changed in place, so the references in
			// the script tree are gone after this runs.
			if(scriptElement.NodeType==XmlNodeType.Element)
			{
				foreach(XmlAttribute attr in scriptElement.Attributes)
				{
					attr.Value=GetValues(attr.Value, function, functionLevel);
				}
			}
			else
			{
				scriptElement.Value=GetValues(scriptElement.Value, function, functionLevel);
			}

			// With deep set, text children and nested elements are substituted recursively.
			if(deep)
			{
				foreach(XmlNode childNode in scriptElement.ChildNodes)
				{
					GetValues(childNode, function, functionLevel, deep);
				}
			}
		}
		/// <summary>
		/// Substitude references on variables appropriate values
		/// </summary>
		/// <param name="stringWithVariables"></param>
		/// <returns></returns>
		public string GetValues(string stringWithVariables, string function, int functionLevel)
		{
			string validString=stringWithVariables;
			string varValue=null;
			string tempValue;

			// within the string are varibles' names
			int varNameStart;
			int varNameEnd=0;
			// The search always restarts at the first "{" of the current string, so a substituted
			// value that itself contains a reference is expanded in turn.
			while((varNameStart=validString.IndexOf(startSeparator))>=0)
			{
				int level=0;
				varValue=null;
				// search variable's name end
				for(int i=varNameStart+1 ; i<validString.Length ; i++)
				{
					if(validString.Substring(i, startSeparator.Length)==startSeparator)
					{
						level++;
					}
					else if(validString.Substring(i, stopSeparator.Length)==stopSeparator)
					{
						if(level>0)
						{
							level--;
						}
						else
						{
							varNameEnd	=i;
							// The name between the braces is expanded first. With i="2" and
							// a2="z", "a{i}" becomes "a2", so "x{a{i}}y" becomes "xzy".
							tempValue	=GetValues
								(validString.Substring(varNameStart+1, varNameEnd-varNameStart-1),
								function, functionLevel);
							// The indexer never returns null, so an unknown name becomes the text
							// "null" rather than stopping the loop.
							varValue	=this[tempValue, function, functionLevel];
							break;
						}
					}
				}
				// if variable's name found
				if(varValue!=null)
				{
					validString=validString.Substring(0, varNameStart)
						+varValue+
						validString.Substring(varNameEnd+stopSeparator.Length);
				}
				else
				{
					// Reached only when a "{" has no matching "}". That text and every reference
					// after it are left unexpanded.
					break;
				}
			}

			// Logs both the original and the expanded string at detailed trace level.
			this.statistic.Write(LogLevel.DETAILED_TRACE, this.GetType().Name+".GetValues(string,string,int): Unprepared="+stringWithVariables+" Prepared="+validString);

			return validString;
		}

		/// <summary>
		/// Process the Set tag
		/// </summary>
		/// <param name="setElement"></param>
		/// <param name="response"></param>
		public void SetValues(XmlElement setElement, string response, string function, int functionLevel)
		{
			// parse the response
			XmlDocument		xmlDoc=null;
			// A null or unparsable response is ignored here; XPath variables then just become
			// "null".
			if(response!=null)
			{
				xmlDoc=new XmlDocument();
				try
				{
					xmlDoc.LoadXml(response);
				}
				catch(XmlException)
				{
					xmlDoc=null;
				}
			}

			// find all variables for setting
			XmlNodeList variables=setElement.SelectNodes("Variable");
			// The first attribute found wins, in this order: XPath, Value, Expression; with none
			// of them the value is the text "null".
			foreach(XmlElement variableEl in variables)
			{
				// find variable's name
				string name=GetValues(variableEl.GetAttribute("Name"), function, functionLevel);

				// variable's value definition
				string value;

				// by XPath
				if(variableEl.HasAttribute("XPath"))
				{
					// get the requered value
					string xpath=variableEl.GetAttribute("XPath");
					if(xmlDoc!=null)
					{
						// The XPath is expanded only once a document exists. Matching an element
						// stores its null Value, which is read back as "null".
						xpath=GetValues(xpath, function, functionLevel);
						XmlNode node=xmlDoc.SelectSingleNode(xpath);
						if(node!=null)
							value=node.Value;
						else
							value="null";
					}
					else
					{
						value="null";
					}
				}

				// by Value
				else if(variableEl.HasAttribute("Value"))
				{
					value=GetValues(variableEl.GetAttribute("Value"), function, functionLevel);
				}

				// by Expression
				else if(variableEl.HasAttribute("Expression"))
				{
					value=GetValues(variableEl.GetAttribute("Expression"), function, functionLevel);
					// The raw response is passed to Eval, so an Expression may use the parameter
					// named response.
					value=Eval(value, statistic, response);
				}

				// by nothing
				else
				{
					value="null";
				}

				// set
				this[name, function, functionLevel]=value;
			}
		}

		/// <summary>
		/// Get the variable's value
		/// </summary>
		public string this[string name, string function, int functionLevel]
		{
			get
			{
				// Lookup order is local, then parameter, then global. For example, name "x" in
				// function "f" at level 2 tries "x_f_2", then "x_f_2_param", then "x__0". With
				// function "" only the first key is tried, which at level 0 is already the global
				// key.
				string value=(string)this.storage[name+"_"+function+"_"+functionLevel];
				if(value==null && function!="")
				{
					value=(string)this.storage[name+"_"+function+"_"+functionLevel+"_param"];
					if(value==null)
						value=(string)this.storage[name+"__"+(0).ToString()];
				}
				// Missing names and stored nulls both read as "null", so callers never receive
				// null.
				if(value==null)
					value="null";
				return value;
			}
			set
			{
				// Writes go to an existing local, else to an existing parameter, else to the
				// global key. A new name is never created as a local here.
				if(this.storage.ContainsKey(name+"_"+function+"_"+functionLevel))
				{
					this.storage[name+"_"+function+"_"+functionLevel]=value;
				}
				else if(this.storage.ContainsKey(name+"_"+function+"_"+functionLevel+"_param"))
				{
					this.storage[name+"_"+function+"_"+functionLevel+"_param"]=value;
				}
				else
				{
					this.storage[name+"__"+(0).ToString()]=value;
				}
			}
		}

		/// <summary>
		/// Initiate the Function's Variables 
		/// </summary>
		public void InitiateFunctionVariables(XmlElement functionDefinition, XmlElement functionCall, string function, int functionLevel)
		{
			// Definition parameters are stored first with their defaults (or "null"). Call
			// parameters with the same name then overwrite them, so call arguments win.
			XmlNodeList parameters=functionDefinition.SelectNodes("Parameters/Parameter");
			foreach(XmlElement paramEl in parameters)
			{
				string paramName	=GetValues(paramEl.GetAttribute("Name"), function, functionLevel);
				string paramValue	="null";

				// parameter's description
				if(paramEl.HasAttribute("Value"))
				{
					paramValue		=GetValues(paramEl.GetAttribute("Value"), function, functionLevel);
				}

				// Written straight to storage rather than through the indexer, so parameters stay
				// in the function's scope instead of falling through to globals.
				this.storage[paramName+"_"+function+"_"+functionLevel+"_param"]=paramValue;
			}

			parameters=functionCall.SelectNodes("Parameters/Parameter");
			foreach(XmlElement paramEl in parameters)
			{
				string paramName	=GetValues(paramEl.GetAttribute("Name"), function, functionLevel);
				string paramValue;

				// parameter's description
				if(paramEl.HasAttribute("Value"))
				{
					paramValue		=GetValues(paramEl.GetAttribute("Value"), function, functionLevel);
				}
				else if(paramEl.HasAttribute("Expression"))
				{
					paramValue		=GetValues(paramEl.GetAttribute("Expression"), function, functionLevel);
					// Call expressions are evaluated without a response, so response is null
					// inside them.
					paramValue		=Eval(paramValue, statistic);
				}
				else
				{
					paramValue="null";
				}

				this.storage[paramName+"_"+function+"_"+functionLevel+"_param"]=paramValue;
			}

			// Declared Variable elements become locals, which shadow parameters and globals of the
			// same name in the indexer.
			XmlNodeList variables=functionDefinition.SelectNodes("Variable");
			foreach(XmlElement varEl in variables)
			{
				string varName	=GetValues(varEl.GetAttribute("Name"), function, functionLevel);
				string varValue	="null";

				// parameter's description
				if(varEl.HasAttribute("Value"))
				{
					varValue		=GetValues(varEl.GetAttribute("Value"), function, functionLevel);
				}

				this.storage[varName+"_"+function+"_"+functionLevel]=varValue;
			}
		}

		/// <summary>
		/// Destroy the Function's variables
		/// </summary>
		public void DestroyFunctionVariables(XmlElement functionDefinition, XmlElement functionCall, string function, int functionLevel)
		{
			XmlNodeList parameters=functionDefinition.SelectNodes("Parameters/Parameter");
			foreach(XmlElement paramEl in parameters)
			{
				// Names are expanded again here. They must resolve to the same text as at
				// initiation, or their entries stay in storage.
				string paramName	=GetValues(paramEl.GetAttribute("Name"), function, functionLevel);
				this.storage.Remove(paramName+"_"+function+"_"+functionLevel+"_param");
			}

			parameters=functionCall.SelectNodes("Parameters/Parameter");
			foreach(XmlElement paramEl in parameters)
			{
				string paramName	=GetValues(paramEl.GetAttribute("Name"), function, functionLevel);
				this.storage.Remove(paramName+"_"+function+"_"+functionLevel+"_param");
			}

			XmlNodeList variables=functionDefinition.SelectNodes("Variable");
			foreach(XmlElement paramEl in variables)
			{
				string varName	=GetValues(paramEl.GetAttribute("Name"), function, functionLevel);
				this.storage.Remove(varName+"_"+function+"_"+functionLevel);
			}

			// Clearing the flag lets the next call's Return be detected afresh.
			this.functionReturned=false;
		}

		/// <summary>
		/// Set the return value for the function
		/// </summary>
		/// <param name="functionReturnElement"></param>
		/// <param name="function"></param>
		/// <param name="functionLevel"></param>
		public void SetFunctionReturn(XmlElement functionReturnElement, string function, int functionLevel)
		{
			// by Value
			if(functionReturnElement.HasAttribute("Value"))
			{
				// Value is expanded; Expression is expanded and then compiled and run; with
				// neither attribute the return is "null".
				this.functionReturn=GetValues(functionReturnElement.GetAttribute("Value"), function, functionLevel);
			}

			// by Expression
			else if(functionReturnElement.HasAttribute("Expression"))
			{
				this.functionReturn=GetValues(functionReturnElement.GetAttribute("Expression"), function, functionLevel);
				this.functionReturn=Eval(this.functionReturn, this.statistic);
			}

				// by nothing
			else
			{
				this.functionReturn="null";
			}
			this.functionReturned=true;
		}
		/// <summary>
		/// Function return
		/// </summary>
		public string FunctionReturn
		{
			get
			{
				return this.functionReturn;
			}
		}



		/// <summary>
		/// Function return
		/// </summary>
		public bool FunctionReturned
		{
			get
			{
				return this.functionReturned;
			}
		}




		/// <summary>
		/// Evaluate the given expression and gives give back the evaluation result
		/// </summary>
		/// <param name="expression">The expression</param>
		/// <returns></returns>
		public static string Eval(string expression, Statistic stat)
		{
			return Eval(expression, stat, null);
		}
		public static string Eval(string expression, Statistic stat, string response)
		{

			// Makes the expression the body of a method that returns object and takes a string
			// named response. The code is compiled in memory and the method invoked, with a new
			// assembly compiled on each call. Only the System namespace is imported.
			Microsoft.CSharp.CSharpCodeProvider codeProvider=new Microsoft.CSharp.CSharpCodeProvider();
			System.CodeDom.Compiler.ICodeCompiler compiler=codeProvider.CreateCompiler();

			System.CodeDom.Compiler.CompilerParameters parms = new System.CodeDom.Compiler.CompilerParameters();
			parms.GenerateInMemory = true;

			string code=
				"using System;"+
				"namespace EvaluatorAssembly"+
				"{"+
				"  public class Evaluator"+
				"  {"+
				"    public object Eval(string response)"+
				"    {"+
				"      return ("+expression+");"+
				"    }"+
				"  }"+
				"}";

			System.CodeDom.Compiler.CompilerResults results = compiler.CompileAssemblyFromSource(parms, code);

			object result;
			// Compile errors and runtime exceptions in the expression both end here. The error is
			// logged with no element, and the result is an empty string.
			try
			{
				// Do the compilation.
				System.Reflection.Assembly assembly = results.CompiledAssembly;
				Type evaluatorType		=assembly.GetType("EvaluatorAssembly.Evaluator");
				object evaluatorInstance=Activator.CreateInstance(evaluatorType);

				System.Reflection.MethodInfo method= evaluatorType.GetMethod("Eval", new Type[]{typeof(string)});
				result=method.Invoke(evaluatorInstance, new object[]{response});
			}
			catch(Exception)
			{
				result=string.Empty;
				stat.Error(null, "Error in the expression evaluation. Expression='"+expression+"'");
			}

			// Returns the value's ToString. For example, "1+2" gives "3" and a bool gives "True"
			// or "False"; a null result gives "null".
			return result==null ? "null" : result.ToString();
		}
	}
}
