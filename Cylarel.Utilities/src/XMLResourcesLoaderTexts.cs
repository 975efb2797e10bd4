using System;
using System.Xml;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Text resources: the content of an element rather than an attribute value.
	/// </summary>
	public partial class XMLResourcesLoader
	{
		/// <summary>
		/// In version "1" the text element with id textId inside the object, found as properties
		/// are; in version "2" the element resources/&lt;object path&gt;/&lt;textId&gt;.
		/// </summary>
		public String getText(String objectId, String textId)
		{
			String value = null;
			XmlNode text = null;

			if (version == VS_1)
			{
				text = getResourceObjectByTagNameAndId(objectId, "text", textId);
			}
			else if (version == VS_2)
			{
				text = resources.SelectSingleNode("resources/" + objectId.Replace(".", "/") + "/" + textId);
			}
			else
			{
				return value;
			}

			if (text != null)
			{
				value = text.InnerText;
			}
			else
			{
				throw new XMLResourcesLoadException("TextNotFound", new object[]{textId, objectId, uri.ToString()});
			}
			return value;
		}
	}
}
