/*
 * Checks a response string against the Validator child elements of a rules element and records the
 * outcome. Validate parses the response as XML once and then runs every rule in document order.
 * XPath rules read the parsed document, Text rules search the raw string, and External rules hand
 * the string to an IValidateResponse type loaded by name. Failures are reported to Statistic
 * against the rules element's parent. A rule with SetTo writes "true" or "false" into the shared
 * Variables store under the function and level given to the constructor.
 */
using System;
using System.Xml;

namespace ScriptRunningEngine
{
	/// <summary>
	/// Summary description for Validator.
	/// </summary>
	public class Validator
	{
		private string stringToValidate;

		/// <summary>
		/// Element whose Validator children are the rules; its parent is the element every error is
		/// reported against.
		/// </summary>
		private XmlElement rules;
		private Variables variables;
		private Statistic statistic;
		private string function;
		private int functionLevel;

		public Validator(string stringToValidate, XmlElement rules, Statistic stat, Variables variables, string function, int functionLevel)
		{
			this.stringToValidate=stringToValidate;
			this.rules			=rules;
			this.statistic		=stat;
			this.variables		=variables;
			this.function		=function;
			this.functionLevel	=functionLevel;
		}

		public bool Validate()
		{
			bool result=true;

			// parsing the XML response
			XmlDocument		xmlDoc=null;
			XmlException	xmlEx=null;
			// A null response fails every rule. Each SetTo variable becomes "false", and the
			// method returns before any rule type is looked at.
			if(stringToValidate!=null)
			{
				xmlDoc=new XmlDocument();
				try
				{
					xmlDoc.LoadXml(stringToValidate);
				}
				catch(XmlException ex)
				{
					// A parse failure is not fatal here. XPath rules fail later and report this
					// exception, while Text and External rules still see the raw string.
					xmlEx		=ex;
					xmlDoc		=null;
				}
			}
				// there is no response
			else
			{
				result=false;
				foreach(XmlElement validatorEl in rules.SelectNodes("Validator"))
				{
					if(validatorEl.HasAttribute("SetTo"))
					{
						// The SetTo attribute is itself substituted, so a name written as {v}
						// resolves to the value of v before it is assigned.
						string varName=variables.GetValues(validatorEl.GetAttribute("SetTo"), function, functionLevel);
						variables[varName, function, functionLevel]="false";
					}
				}
				statistic.Error((XmlElement)rules.ParentNode, "There is not response here.");
				return result;
			}


			// Every rule runs even after one fails, so all SetTo variables are written; result
			// ends up as the AND of all the rules.
			foreach(XmlElement validatorEl in rules.SelectNodes("Validator"))
			{
				string type	=validatorEl.GetAttribute("Type");
				bool valid=true;
				// A Type matching no case leaves valid true and does not change result.
				switch(type)
				{
					case "XPath-IsValue":
						// XML having around the validator element
						// ..response is XML
						if(xmlDoc!=null)
						{
							if(validatorEl.HasAttribute("XPath"))
							{
								// pointer for some node of the XML by XPath.
								XmlNode node=xmlDoc.SelectSingleNode(validatorEl.GetAttribute("XPath"));
								if(node!=null)
								{
									// Only attribute and text nodes carry a Value. A selected
									// element has a null Value, so it never equals the attribute
									// string.
									if(node.Value!=validatorEl.GetAttribute("Value"))
									{
										result=false;
										valid=false;
										// Without an ErrorMessage attribute, a mismatch fails with
										// nothing logged.
										if(validatorEl.HasAttribute("ErrorMessage"))
											this.statistic.Error((XmlElement)rules.ParentNode,  validatorEl.GetAttribute("ErrorMessage"),  "NotValid");
									}
								}
								else
								{
									result=false;
									valid=false;
									statistic.Error((XmlElement)rules.ParentNode, "XPath: "+validatorEl.GetAttribute("XPath")+" doesn't point on the node in the XML: "+stringToValidate, "NotValid");
								}
							}
							else
							{
								result=false;
								valid=false;
								statistic.Error((XmlElement)rules.ParentNode, "XPath is missed in the validator.");
							}
						}
							// ..response isn't XML
						else
						{
							result=false;
							valid=false;
							if(xmlEx!=null)
								statistic.Error((XmlElement)rules.ParentNode, xmlEx);
						}
						break;

					case "XPath-IsNotValue":
						// XML having around the validator element
						// ..response is XML
						if(xmlDoc!=null)
						{
							if(validatorEl.HasAttribute("XPath"))
							{
								/// pointer for some node of the XML by XPath.
								XmlNode node=xmlDoc.SelectSingleNode(validatorEl.GetAttribute("XPath"));
								if(node!=null)
								{
									if(node.Value==validatorEl.GetAttribute("Value"))
									{
										result=false;
										valid=false;
										if(validatorEl.HasAttribute("ErrorMessage"))
											statistic.Error((XmlElement)rules.ParentNode,  validatorEl.GetAttribute("ErrorMessage"), "NotValid");
									}
								}
								else
								{
									result=false;
									valid=false;
									statistic.Error((XmlElement)rules.ParentNode, "XPath: "+validatorEl.GetAttribute("XPath")+" doesn't point on the node in the XML: "+stringToValidate);
								}
							}
							else
							{
								result=false;
								valid=false;
								statistic.Error((XmlElement)rules.ParentNode, "XPath is missed in the validator.");
							}
						}
							// ..response isn't XML
						else
						{
							result=false;
							valid=false;
							if(xmlEx!=null)
								statistic.Error((XmlElement)rules.ParentNode, xmlEx);
						}
						break;
					case "Text-Exist":
						// A missing Value attribute reads as an empty string, which IndexOf finds
						// at 0. Text-Exist then always passes and Text-NotExist always fails.
						if(stringToValidate.IndexOf(validatorEl.GetAttribute("Value"))>=0)
							break;
						result=false;
						valid=false;
						if(validatorEl.HasAttribute("ErrorMessage"))
							statistic.Error((XmlElement)rules.ParentNode,  validatorEl.GetAttribute("ErrorMessage"), "NotValid");
						break;
					case "Text-NotExist":
						if(stringToValidate.IndexOf(validatorEl.GetAttribute("Value"))<0)
							break;
						result=false;
						valid=false;
						if(validatorEl.HasAttribute("ErrorMessage"))
							statistic.Error((XmlElement)rules.ParentNode, validatorEl.GetAttribute("ErrorMessage"), "NotValid");
						break;
					case "External":
						// Value must be a type name that Type.GetType can resolve. The type needs
						// a public parameterless constructor and must implement IValidateResponse,
						// or the cast throws. A new instance is made for every check.
						Type validatorType	=Type.GetType(validatorEl.GetAttribute("Value"));
						if(validatorType!=null)
						{
							IValidateResponse validator=(IValidateResponse)Activator.CreateInstance(validatorType);
							valid=validator.IsValid(stringToValidate);
							if(!valid)
							{
								result=false;
								if(validatorEl.HasAttribute("ErrorMessage"))
									statistic.Error((XmlElement)rules.ParentNode, validatorEl.GetAttribute("ErrorMessage"), "NotValid");
							}
						}
						else
						{
							result=false;
							valid=false;
							statistic.Error((XmlElement)rules.ParentNode, "Validator "+validatorEl.GetAttribute("Value")+" doesn't exist.");
						}
						break;
				}

				// setting variable value
				if(validatorEl.HasAttribute("SetTo"))
				{
					string varName=variables.GetValues(validatorEl.GetAttribute("SetTo"), function, functionLevel);
					variables[varName, function, functionLevel]=valid?"true":"false";
				}
			}

			return result;
		}
	}
}
