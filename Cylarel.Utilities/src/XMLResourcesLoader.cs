/*
 * Loads an XML resource file into a DOM and reads or writes values in it under one of two layouts,
 * chosen by the root's version attribute or else by the caller. getLoader resolves a path against
 * a shared base URI and returns a cached loader per absolute URI, rebuilding it when a local file
 * was written since loading. Layout 1 indexes object elements by dotted ids built from ancestor id
 * attributes; layout 2 turns dotted ids into XPath steps under the resources root, with properties
 * as attributes. Typed getters wrap getProperty and fall back to a default on any failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Text;
using System.Xml;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Description résumée de XMLResourcesLoader.
	/// </summary>
	public partial class XMLResourcesLoader
	{
		/// <summary>
		/// Layout 1 stores values in property, map and pair elements found by dotted id attributes;
		/// layout 2 finds elements by path and stores properties as attributes.
		/// </summary>
		public const string VS_1 = "1";
		public const string VS_2 = "2";

		private class LoaderInfo
		{
			public XMLResourcesLoader loader;
			public DateTime loadDate;

			public LoaderInfo(XMLResourcesLoader loader, DateTime loadDate)
			{
				this.loader = loader;
				this.loadDate = loadDate;
			}
		}
		
		/// <summary>
		/// Cache shared by every caller in the process, mapping an absolute Uri to its LoaderInfo.
		/// </summary>
		private static Hashtable loaders = new Hashtable();

		/// <summary>
		/// Base for relative paths passed to getLoader; stays null until setBaseResourcesPath is
		/// called.
		/// </summary>
		private static Uri baseResourcesUri = null;

		/// <summary>
		/// Full dotted id to object element; filled only for layout 1, so it stays null under
		/// layout 2.
		/// </summary>
		protected Hashtable objects;
		protected XmlDocument resources;
		private Uri uri;

		protected string version;

		/// <summary>
		/// Attribute names read from pairs; layout 2 switches the id name to "key".
		/// </summary>
		private string idAttributeName = "id";
		private string valueAttributeName = "value";
		
		/// <summary>
		/// Constructeur privé. Utiliser la méthode {@link #getLoader} pour créer un objet XMLResourcesLoader.
		/// </summary>
		/// <param name="uri">Chemin de fichier de l'arborescence XML de ressources.</param>
		private XMLResourcesLoader(Uri uri, string ver)
		{
			// ver is only a fallback: a version attribute on the root element replaces it.
			this.uri = uri;
			this.version = ver;
			
			resources = new XmlDocument();

			try 
			{
				// A malformed file throws its XmlException to the caller, and no loader is kept for it.
				resources.Load(uri.ToString());

				if (resources.DocumentElement.HasAttribute("version"))
				{
					version = resources.DocumentElement.GetAttribute("version");
				}

				// A version other than "1" or "2" leaves objects null and the default attribute
				// names, and later getters then find nothing to read.
				switch (version)
				{
					case VS_1:

						// On recupere tous les objets declares
						objects = new Hashtable();
						XmlNodeList objectsList = resources.GetElementsByTagName("object");
						foreach(XmlNode obj in objectsList)
					
						{
							// Hashtable.Add throws on a duplicate full id or on an object without
							// an id attribute (null key), and that exception leaves the
							// constructor.
							objects.Add(getFullObjectId(obj), obj);
						}
					
						idAttributeName = "id";
						valueAttributeName = "value";

						break;

					case VS_2:

						// getMap falls back to these names when a map element gives no keyTag or
						// valueTag.
						idAttributeName = "key";
						valueAttributeName = "value";

						break;
				}
			}
			catch (XmlException)
			{
				throw;
			}
		}
		
		/// <summary>
		/// Defaults to layout 1 unless the file's root says otherwise.
		/// </summary>
		private XMLResourcesLoader(Uri uri) : this(uri, "1") {}
		
		public static void setBaseResourcesPath(Uri newUri)
		{
			baseResourcesUri = newUri;
		}

		/// <summary>
		/// Builds a dotted id by prefixing the id attribute of every ancestor that has one;
		/// ancestors without it are skipped, not ends of the chain. For &lt;resources&gt;&lt;object
		/// id="app"&gt;&lt;property id="title"/&gt;&lt;/object&gt;&lt;/resources&gt; the property
		/// yields "app.title". A node without the attribute yields null.
		/// </summary>
		public string getFullObjectId(XmlNode node)
		{
			StringBuilder objectId = null;
			
			if ((node is XmlElement) && ((XmlElement)node).HasAttribute(idAttributeName))
			{
				objectId = new StringBuilder(((XmlElement)node).GetAttribute(idAttributeName));
				XmlNode currentParent = node;
				XmlNode newParent;
			
				while((newParent = currentParent.ParentNode) != null)
				{
					if ((newParent is XmlElement) && ((XmlElement)newParent).HasAttribute(idAttributeName))
					{
						objectId.Insert(0, ".");
						objectId.Insert(0, ((XmlElement)newParent).GetAttribute(idAttributeName));
					}
					currentParent = newParent;
				}
			}
			
			return (objectId != null) ? objectId.ToString() : null;
		}

		public static Uri getAbsoluteURI(Uri baseURI, string relativeURI)
		{
			try 
			{
				return new Uri(relativeURI);
			}
			catch (UriFormatException)
			{
				return new Uri(baseURI, relativeURI);
			}
		}
		
		/// <summary>
		/// Relative paths need setBaseResourcesPath to have been called, since the base is null
		/// until then.
		/// </summary>
		public static Uri getAbsoluteURI(string relativeURI)
		{
			return getAbsoluteURI(baseResourcesUri, relativeURI);
		}
		
		/*
		Principe d'obtention d'un objet XMLResourcesLoader :
			si un tel objet existe deja (un loader pour la ressource reperee par l'"uri"), on le renvoie
			sinon :
				s'il n'y a pas d'information de chargement (dernier chargement d'un chargeur pour cette ressource)
				ou si cette information correspond a un chargement avant la derniere mise a jour de la ressource
				(la derniere date stockee est anterieure a celle du fichier ressource)
				alors
					on cree un nouveau chargeur pour la ressource de l'uri que l'on remplace dans la table
				finsi
			finsi
			retourner le chargeur stocke pour l'uri
		*/
		
		public static XMLResourcesLoader getLoader(string resourcesURI, string ver)
		{
			LoaderInfo li = null;
			Uri uri = getAbsoluteURI(resourcesURI);
			
			// ver only matters when a loader is built; a cached loader keeps the version it was
			// loaded with.
			li = (LoaderInfo) loaders[uri];
			
			if ( li == null )
			{
				// If the constructor throws, nothing is added, so the next call tries to load
				// again.
				li = new LoaderInfo(new XMLResourcesLoader(uri, ver), DateTime.Now);
				loaders.Add(uri, li);
			}
			else if (uri.IsFile)
			{
				// Ressources locales : on effectue une gestion du rechargement auto.
				String fullChainPath = uri.AbsolutePath;
				
				// Le AbsolutePath peut contenir des caracteres encodes (notamment, %20, cas d'un espace) : les decoder.
				// Each %XX escape is decoded once, so "My%20File.xml" becomes "My File.xml" and
				// "50%25.xml" becomes "50%.xml" before the file system is queried.
				fullChainPath = Uri.UnescapeDataString(fullChainPath);
				
				// Verifier que la date du fichier n'a pas change depuis le dernier chargement
				DateTime lastWriteDate = File.GetLastWriteTime(fullChainPath);
				
				// Loaded at 10:00 and saved at 10:05, the file is read again on the next call.
				// Save on a loader also bumps the write time, so the next getLoader rebuilds from
				// disk, while callers still holding the old loader keep using it. Non-file URIs
				// are never reloaded.
				if ( lastWriteDate > li.loadDate )
				{
					// Should this throw, li keeps its old loader and date, so the reload is tried
					// again on the next call.
					li.loader = new XMLResourcesLoader(uri, ver);
					li.loadDate = DateTime.Now;
					
					// On met a jour l'entree dans la Hashtable
					loaders[uri] = li;
				}
			}
			
			return li.loader;
		}
		
		public static XMLResourcesLoader getLoader(string resourcesURI)
		{
			return getLoader(resourcesURI, "1");
		}

		/// <summary>
		/// Uses LocalName, so namespace prefixes are dropped; same-named attributes on the target
		/// are overwritten, others kept.
		/// </summary>
		public static void CopyAttributes(XmlElement from, XmlElement to)
		{
			foreach(XmlAttribute attribute in from.Attributes)
			{
				to.SetAttribute(attribute.LocalName, attribute.Value);
			}
		}

		/// <summary>
		/// Adds value to an integer attribute and writes it back: count="4" with value 3 becomes
		/// "7". A missing or unparsable attribute restarts at value, so "abc" with value 3 becomes
		/// "3".
		/// </summary>
		public static int IncreaseAttribute(XmlElement element, string attribute, int value)
		{
			int newValue;
			if (element.HasAttribute(attribute))
			{
				try
				{
					newValue = Int32.Parse(element.GetAttribute(attribute)) + value;
				}
				catch
				{
					newValue = value;
				}
			}
			else
			{
				newValue = value;
			}

			element.SetAttribute(attribute, newValue.ToString());

			return newValue;
		}

		public static int IncreaseAttribute(XmlElement element, string attribute)
		{
			return IncreaseAttribute(element, attribute, 1);
		}

		/// <summary>
		/// The increment comes from another element's attribute, 0 when it is missing or
		/// unparsable, so the target is still written (set to "0" if it was absent).
		/// </summary>
		public static int IncreaseAttribute(XmlElement element, string attribute, XmlElement from, string fromAttribute)
		{
			int value;

			if (from.HasAttribute(fromAttribute))
			{
				try
				{
					value = Int32.Parse(from.GetAttribute(fromAttribute));
				}
				catch
				{
					value = 0;
				}
			}
			else
			{
				value = 0;
			}

			return IncreaseAttribute(element, attribute, value);
		}

		/// <summary>
		/// Reads the increment from the same-named attribute on the other element.
		/// </summary>
		public static int IncreaseAttribute(XmlElement element, string attribute, XmlElement from)
		{
			return IncreaseAttribute(element, attribute, from, attribute);
		}

		public XmlDocument Document
		{
			get
			{
				return this.resources;
			}
		}

		public Uri URI
		{
			get
			{
				return this.uri;
			}
		}

		/// <summary>
		/// Only file URIs have their escapes decoded before the path is used.
		/// </summary>
		public void Save()
		{
			String fullChainPath = uri.AbsolutePath;
			
			// Le AbsolutePath peut contenir des caracteres encodes (notamment, %20, cas d'un espace) : les decoder.
			if ( uri.IsFile )
			{
				fullChainPath = Uri.UnescapeDataString(fullChainPath);
			}
            
			// Writes UTF-8, indented with one tab per level.
			XmlTextWriter writer = new XmlTextWriter(fullChainPath, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.Indentation = 1;
			writer.IndentChar = '\t';
			resources.Save(writer);
			writer.Close();
		}

		/// <summary>
		/// Layout 1 only: finds the object by full id in the table, then scans its descendants with
		/// the given tag at any depth. Object "app", tag "property", id "title" matches the element
		/// whose full id is "app.title"; one nested in a child object has a longer id and is not
		/// matched. Returns null when none matches and throws ObjectNotFound when the object is
		/// unknown.
		/// </summary>
		public XmlNode getResourceObjectByTagNameAndId(string objectId, string resourceTagName, string resourceId)
		{
			XmlNode resourceObject = null;

			XmlNode obj = (XmlNode) objects[objectId];
			if (obj != null)
			{
				XmlNodeList properties = ((XmlElement)obj).GetElementsByTagName(resourceTagName);
				IEnumerator objectElementsEnumerator = properties.GetEnumerator();
				while (objectElementsEnumerator.MoveNext())
				{
					XmlNode objectElement = (XmlNode) objectElementsEnumerator.Current;
					String fid = getFullObjectId(objectElement);
					if (fid != null && fid.Equals(objectId + "." + resourceId))
					{
						resourceObject = objectElement;
						break;
					}
				}
			}
			else
			{
				throw new XMLResourcesLoadException("ObjectNotFound", new object[]{objectId, uri.ToString()});
			}

			return resourceObject;
		}

		public String getProperty(String objectId, String propertyId)
		{
			String value = null;

			// Layout 1 reads the value attribute of a property element; both missing cases throw
			// instead of returning null.
			if (version == VS_1)
			{
				XmlNode property = getResourceObjectByTagNameAndId(objectId, "property", propertyId);
				if (property != null)
				{
					if (((XmlElement)property).HasAttribute(valueAttributeName))
						value = ((XmlElement)property).GetAttribute(valueAttributeName);
					else
					{
						throw new XMLResourcesLoadException("ValueAttributeMissed", new object[]{propertyId, objectId, uri.ToString()});
					}
				}
				else
				{
					throw new XMLResourcesLoadException("PropertyNotFound", new object[]{propertyId, objectId, uri.ToString()});
				}
			}
			else if ( version == VS_2)
			{
				// "app.window" becomes "resources/app/window", taken from the document node, so
				// the root element must be named resources; the first match wins.
				string objectPath = "resources/" + objectId.Replace(".", "/");
				XmlNode xmlObject = resources.SelectSingleNode(objectPath);
				if (xmlObject != null)
				{
					XmlElement xmlElement = (XmlElement) xmlObject;
					if (xmlElement.HasAttribute(propertyId))
						value = xmlElement.GetAttribute(propertyId);
					else
					{
						throw new XMLResourcesLoadException("PropertyNotFound", new object[]{propertyId, objectId, uri.ToString()});
					}
				}
				else
				{
					throw new XMLResourcesLoadException("ObjectNotFound", new object[]{objectId, uri.ToString()});
				}
			}

			return value;
		}

		public String getProperty(string fullPropertyId)
		{
			String value = null;

			// Splits at the last dot: "app.window.width" gives object "app.window" and property
			// "width". A string without a dot returns null without any lookup.
			int idx = fullPropertyId.LastIndexOf(".");
			if (idx != -1)
			{
				String objectId = fullPropertyId.Substring(0, idx);
				String propertyId = fullPropertyId.Substring(idx + 1);
				value = getProperty(objectId, propertyId);
			}

			return value;
		}

		public void setProperty(String objectId, String propertyId, String value)
		{
			// Layout 1 only updates an existing property and never creates one.
			if (version == VS_1)
			{
				XmlNode property = getResourceObjectByTagNameAndId(objectId, "property", propertyId);
				if (property != null)
				{
					((XmlElement)property).SetAttribute(valueAttributeName, value);
				}
				else
				{
					throw new XMLResourcesLoadException("PropertyNotFound", new object[]{propertyId, objectId, uri.ToString()});
				}
			}
			else if ( version == VS_2)
			{
				string objectPath = "resources/" + objectId.Replace(".", "/");
				XmlNode xmlObject = resources.SelectSingleNode(objectPath);
				if (xmlObject == null)
				{
					// Layout 2 builds the missing elements along the path, so setting a property
					// on a new object creates it.
					xmlObject = CreateObject(objectPath);
				}

				if (xmlObject != null)
				{
					XmlElement xmlElement = (XmlElement) xmlObject;
					xmlElement.SetAttribute(propertyId, value);
				}
				else
				{
					throw new XMLResourcesLoadException("ObjectNotFound", new object[]{objectId, uri.ToString()});
				}
			}
		}

		public void setProperty(string fullPropertyId, string value)
		{
			// A string without a dot is ignored and nothing is written.
			int idx = fullPropertyId.LastIndexOf(".");
			if (idx != -1)
			{
				String objectId = fullPropertyId.Substring(0, idx);
				String propertyId = fullPropertyId.Substring(idx + 1);
				setProperty(objectId, propertyId, value);
			}
		}

		public Hashtable getMap(String objectId, String mapId)
		{
			Hashtable map = null;

			// Layout 1 reads every pair element below the map at any depth; a duplicate key makes
			// Hashtable.Add throw, and a missing attribute gives an empty string.
			if (version == VS_1)
			{
				XmlNode obj = getResourceObjectByTagNameAndId(objectId, "map", mapId);
				if (obj != null)
				{
					map = new Hashtable();
					XmlNodeList properties = ((XmlElement)obj).GetElementsByTagName("pair");
					foreach (XmlNode property in properties)
					{
						XmlElement e = (XmlElement) property;
						map.Add(e.GetAttribute(idAttributeName), e.GetAttribute(valueAttributeName));
					}
				}
				else
				{
					throw new XMLResourcesLoadException("MapNotFound", new object[]{mapId, objectId, uri.ToString()});
				}
			}
			else if ( version == VS_2)
			{
				// A null objectId puts the map directly under the root: "resources/mapId".
				string mapPath = "resources/" + ((objectId != null) ? objectId.Replace(".", "/") + "/": "") + mapId;
				XmlNode xmlMap = resources.SelectSingleNode(mapPath);
				if (xmlMap != null)
				{
					XmlElement mapElement = (XmlElement) xmlMap;
					// The map element may rename its pair elements and their key and value
					// attributes; <colors pairTag="c" keyTag="n" valueTag="rgb"> reads <c n="…"
					// rgb="…"/>.
					String pairTag = (mapElement.HasAttribute("pairTag")) ? mapElement.GetAttribute("pairTag") : "pair";
					String keyTag = (mapElement.HasAttribute("keyTag")) ? mapElement.GetAttribute("keyTag") : idAttributeName;
					String valueTag = (mapElement.HasAttribute("valueTag")) ? mapElement.GetAttribute("valueTag"): valueAttributeName;

					map = new Hashtable();
					// Only direct children of the map are read here, unlike layout 1.
					XmlNodeList pairs = xmlMap.SelectNodes(pairTag);
					foreach(XmlNode node in pairs)
					{
						XmlElement pair = (XmlElement) node;
						map.Add(pair.GetAttribute(keyTag), pair.GetAttribute(valueTag));
					}
				}
				else
				{
					throw new XMLResourcesLoadException("MapNotFound", new object[]{mapId, objectId, uri.ToString()});
				}
			}
			return map;
		}

		public Hashtable getMap(string fullMapId)
		{
			Hashtable map = null;

			int idx = fullMapId.LastIndexOf(".");
			if (idx != -1)
			{
				String objectId = fullMapId.Substring(0, idx);
				String mapId = fullMapId.Substring(idx + 1);
				map = getMap(objectId, mapId);
			}
			else
			{
				// Without a dot the map is looked up under no object.
				map = getMap(null, fullMapId);
			}
			return map;
		}

		public XmlNodeList getNodeList(String objectId, String listId)
		{
			XmlNodeList nodeList = null;

			// Returns every node at the path under layout 2, and null under layout 1.
			if (version == VS_2)
			{
				string listPath = "resources/" + ((objectId != null) ? objectId.Replace(".", "/") + "/": "") + listId;
				nodeList = resources.SelectNodes(listPath);
			}
			return nodeList;
		}

		public XmlNodeList getNodeList(string fullListId)
		{
			XmlNodeList nodeList = null;
			int idx = fullListId.LastIndexOf(".");
			// Unlike getMap, an id without a dot returns null.
			if (idx != -1)
			{
				String objectId = fullListId.Substring(0, idx);
				String listId = fullListId.Substring(idx + 1);
				nodeList = getNodeList(objectId, listId);
			}
			return nodeList;
		}

		public String getText(String fullTextId)
		{
			string text = null;
			
			// Splits at the last dot and passes both parts to the two-argument getText.
			int idx = fullTextId.LastIndexOf(".");
			if (idx != -1)
			{
				String objectId = fullTextId.Substring(0, idx);
				String textId = fullTextId.Substring(idx + 1);
				text = getText(objectId, textId);
			}
			return text;
		}

		public int getIntegerValue(String objectId, String propertyId, int defaultValue)
		{
			int result = defaultValue;
			try
			{
				String sValue = getProperty(objectId, propertyId);
				if (sValue != null)
				{
					// "unlimited" maps to -1; "42" gives 42, while "abc", a missing object or any
					// other failure gives defaultValue because every exception is caught.
					if (! sValue.Equals("unlimited"))
						result = Int32.Parse(sValue);
					else
						result = -1;
				}
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		public int getIntegerValue(string fullPropertyId, int defaultValue)
		{
			int result = defaultValue;
			try
			{
				String sValue = getProperty(fullPropertyId);
				if (sValue != null)
				{
					if (! sValue.Equals("unlimited"))
						result = Int32.Parse(sValue);
					else
						result = -1;
				}
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		public bool getBoolean(String objectId, String propertyId, bool defaultValue)
		{
			bool result = defaultValue;
			try
			{
				String sValue = getProperty(objectId, propertyId);
				// Boolean.Parse takes "true" or "false" in any case; "1" or "yes" falls back to
				// defaultValue.
				if (sValue != null)
					result = Boolean.Parse(sValue);
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		public bool getBoolean(string fullPropertyId, bool defaultValue)
		{
			bool result = defaultValue;
			try
			{
				String sValue = getProperty(fullPropertyId);
				if (sValue != null)
					result = Boolean.Parse(sValue);
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		public String getString(String objectId, String propertyId, String defaultValue)
		{
			String result = defaultValue;
			try
			{
				// An empty attribute is returned as is; only a null or a failed lookup gives
				// defaultValue.
				String sValue = getProperty(objectId, propertyId);
				if (sValue != null)
					result = sValue;
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		public String getString(string fullPropertyId, String defaultValue)
		{
			String result = defaultValue;
			try
			{
				String sValue = getProperty(fullPropertyId);
				if (sValue != null)
					result = sValue;
			}
			catch (Exception)
			{
				result = defaultValue;
			}
			return result;
		}

		/// <summary>
		/// Walks up from the full path until a prefix exists, then creates the remaining steps
		/// below it. For "resources/app/window" with only the root present, unread becomes
		/// "app/window", remain "resources", and app then window are appended. The first step must
		/// already exist. Returns the deepest new element, or null if the path already existed.
		/// </summary>
		public XmlElement CreateObject(string xPath)
		{
			string remain;
			string unread = "";

			// Cherche objet inexistant le plus eleve dans la hierarchie
			remain = xPath;
			while (resources.SelectSingleNode(remain) == null && remain.Length > 0)
			{
				int sep = remain.LastIndexOf("/");
				unread = remain.Substring(sep + 1) + ((unread.Length>0) ? "/" : "") + unread;
				remain = remain.Substring(0, sep);
			}

			XmlElement parent;
			if (remain.Length > 0)
			{
				parent = (XmlElement) resources.SelectSingleNode(remain);
			}
			else
			{
				parent = resources.DocumentElement;
			}

			XmlElement newParent = null;
			while(unread.Length > 0)
			{
				int sep = unread.IndexOf("/");
				string nodeName;
				if (sep >= 0)
				{
					nodeName = unread.Substring(0, sep);
					unread = unread.Substring(sep+1);
				}
				else
				{
					nodeName = unread;
					unread = "";
				}

				if (nodeName.Length > 0)
				{
					// Understands one predicate of the form [@name="value"] with double quotes:
					// item[@name="a"] creates <item name="a"/>.
					sep = nodeName.IndexOf("[");
					string tagName;
					if (sep>=0)
						tagName = nodeName.Substring(0, sep);
					else
						tagName = nodeName;

					newParent = (XmlElement) parent.AppendChild(resources.CreateElement(tagName));
					if (sep>=0)
					{
						string attribute = nodeName.Substring(sep+1); // skip [
						attribute = attribute.Substring(0, attribute.IndexOf("]")); // remove ]
						string name = attribute.Substring(attribute.IndexOf("@")+1); // skip @
						name = name.Substring(0, name.IndexOf("=")); // remove after =
						string value = attribute.Substring(attribute.IndexOf("=")+2); // skip ="
						value = value.Substring(0, value.IndexOf("\"")); // remove after "
						newParent.SetAttribute(name, value);
					}

					parent = newParent;
				}
			}

			return newParent;
		}
	}
}
