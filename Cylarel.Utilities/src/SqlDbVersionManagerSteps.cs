using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Install and upgrade steps, read from the configuration under baseSection:
	/// &lt;create&gt; (run in master), &lt;install version="…"&gt; and &lt;upgrade version="…"&gt;
	/// scripts, each run as written, one batch between GO lines at a time. The scripts keep the
	/// Version table that the Version property reads.
	/// </summary>
	public partial class SqlDbVersionManager
	{
		public override void Install(System.Version aoVersion)
		{
			string databaseName = resources.getProperty(baseSection + ".name");
			ShowInfo("Install " + databaseName + " " + aoVersion);
			ExecuteBatches("master", resources.getText(baseSection, "create"));
			foreach (XmlElement script in resources.getNodeList(baseSection, "install"))
			{
				if (new System.Version(script.GetAttribute("version")) == aoVersion)
				{
					ExecuteBatches(databaseName, script.InnerText);
				}
			}
		}

		public override void Upgrade(System.Version aoVersion)
		{
			string databaseName = resources.getProperty(baseSection + ".name");
			System.Version current = Version;
			SortedList steps = new SortedList();
			foreach (XmlElement step in resources.getNodeList(baseSection, "upgrade"))
			{
				System.Version stepVersion = new System.Version(step.GetAttribute("version"));
				if (stepVersion > current && stepVersion <= aoVersion)
				{
					steps.Add(stepVersion, step.InnerText);
				}
			}
			foreach (DictionaryEntry step in steps)
			{
				ShowInfo("Upgrade " + databaseName + " " + step.Key);
				ExecuteBatches(databaseName, (string)step.Value);
			}
		}

		private void ShowInfo(string text)
		{
			if (showInfoControl != null)
			{
				showInfoControl.Text = text;
				showInfoControl.Refresh();
			}
		}

		private void ExecuteBatches(string databaseName, string sql)
		{
			foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				if (batch.Trim().Length > 0)
				{
					ExecuteSql(databaseName, batch);
				}
			}
		}
	}
}
