/*
 * Contract for a component that displays statistics passed in as an XML element.
 */
using System.Xml;

namespace ScriptRunningEngine
{
	/// <summary>
	/// Summary description for IStatisticMonitor.
	/// </summary>
	public interface IStatisticMonitor
	{
		void Show(XmlElement statistic);
	}
}
