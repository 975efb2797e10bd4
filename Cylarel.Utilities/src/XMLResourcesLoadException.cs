/*
 * An exception whose message is a resource key, not display text, carrying format arguments for
 * it; ToString looks that key up for the current UI culture and fills in the stored parameters.
 */
using System;
using System.Resources;
using System.Threading;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Description résumée de XMLResourcesLoadException.
	/// </summary>
	public class XMLResourcesLoadException : Exception
	{
		/// <summary>
		/// Stays an empty array for the constructors without parameters; an array passed in is
		/// stored as given, not copied.
		/// </summary>
		private Object[] parameters = new Object[0];

		public XMLResourcesLoadException(string msg, Exception cause) : base(msg, cause) {}
		public XMLResourcesLoadException(string msg, Object[] parameters): base(msg) 
		{
			this.parameters = parameters;
		}
		public XMLResourcesLoadException(string msg, Object param) : base(msg) 
		{
			this.parameters = new Object[1];
			parameters[0] = param;
		}
		public XMLResourcesLoadException(string msg, Exception cause, Object[] parameters) : base(msg, cause)
		{
			this.parameters = parameters;
		}

		public XMLResourcesLoadException(string msg, Exception cause, Object param) : base(msg, cause)
		{
			this.parameters = new Object[1];
			parameters[0] = param;
		}

		public Object[] getParams()
		{
			return parameters;
		}

		public override string ToString()
		{
			ResourceManager rm = new ResourceManager("Cylarel.Utilities.XMLResourcesLoader", typeof(XMLResourcesLoader).Assembly);
			// Message, such as ObjectNotFound, is looked up as a key in the loader's resources,
			// and the parameters fill its format placeholders in order.
			return String.Format(rm.GetString(Message, Thread.CurrentThread.CurrentUICulture), parameters);
		}
	}
}
