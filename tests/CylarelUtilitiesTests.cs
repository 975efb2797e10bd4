/*
 * Exercises the XML resource loader and the SQL and WinForms helpers of Cylarel.Utilities, using
 * in-memory inputs and small temporary files. XMLResourcesLoaderTests writes two resource layouts
 * to disk: an object/property layout addressed by dotted names, and an attribute-based version '2'
 * layout. It checks reading, defaults, failures, writing back and per-file caching. UtilitiesTests
 * drives the evaluator, hexadecimal code generation, type-name mapping, progress-bar sizing,
 * adapter commands built from a resource file, grid-column editing and combo-box completion. The
 * adapter test reuses the first layout by reading its private constant through reflection.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Cylarel.Utilities;
using Xunit;

namespace Tests
{
	public class XMLResourcesLoaderTests
	{
		/// <summary>
		/// First layout: objects hold property elements with id and value, id/value maps and text
		/// elements, and a nested object is reached as object.inner.member, as in table.Code.size.
		/// 'broken' deliberately lacks a value attribute, and the size 'unlimited' is not a number.
		/// </summary>
		const string VersionOne = @"<resources>
  <object id='query'>
    <property id='select' value='SELECT Code, Name FROM Items'/>
    <property id='insert' value='INSERT INTO Items (Code, Name) VALUES (@Code, @Name)'/>
    <property id='update' value='UPDATE Items SET Code = @Code, Name = @Name WHERE Code = @Original_Code AND Name = @Original_Name'/>
    <property id='delete' value='DELETE FROM Items WHERE Code = @Original_Code AND Name = @Original_Name'/>
    <property id='broken'/>
    <text id='help'>Reads the items</text>
  </object>
  <object id='table'>
    <map id='columns'><pair id='1' value='Code'/><pair id='2' value='Name'/></map>
    <object id='Code'><property id='sqlType' value='Char'/><property id='size' value='4'/></object>
    <object id='Name'><property id='sqlType' value='VarChar'/><property id='size' value='unlimited'/></object>
  </object>
</resources>";

		/// <summary>
		/// Second layout, chosen by the version '2' passed to getLoader: settings are attributes of
		/// elements reached by path. A map names its own pair, key and value tags (Admins) or falls
		/// back to pair/key/value (Plain). Texts may hold markup.
		/// </summary>
		const string VersionTwo = @"<resources version='2'>
  <Common LogLevel='5' Debug='true'/>
  <Admins pairTag='Admin' keyTag='IPAddress' valueTag='Name'><Admin IPAddress='localhost:5010' Name='Admin'/></Admins>
  <Plain><pair key='k' value='v'/></Plain>
  <Scripts><Script Name='a'/><Script Name='b'/></Scripts>
  <Help><About>Load <b>test</b></About></Help>
</resources>";

		/// <summary>
		/// Shared with UtilitiesTests; it overwrites any file of that name and returns the full
		/// path handed to getLoader.
		/// </summary>
		public static string Write(string dir, string name, string content)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, content);
			return path;
		}

		[Fact]
		public void VersionOneReadsPropertiesMapsAndTexts()
		{
			XMLResourcesLoader loader = XMLResourcesLoader.getLoader(Write(Wait.TempDir(), "one.xml", VersionOne));
			Assert.Equal("SELECT Code, Name FROM Items", loader.getProperty("query.select"));
			// The object and property may be passed separately; here the object is the nested
			// table.Code.
			Assert.Equal("Char", loader.getProperty("table.Code", "sqlType"));
			Hashtable columns = loader.getMap("table.columns");
			Assert.Equal("Code", columns["1"]);
			Assert.Equal("Name", columns["2"]);
			Assert.Equal("Reads the items", loader.getText("query.help"));
			// '4' parses to 4.
			Assert.Equal(4, loader.getIntegerValue("table.Code.size", 10));
			// The non-numeric 'unlimited' gives -1, not the default 10, so the default applies
			// only when the property is absent, as the next line shows.
			Assert.Equal(-1, loader.getIntegerValue("table.Name.size", 10));
			Assert.Equal(10, loader.getIntegerValue("table.Name.missing", 10));
			// Readers that take a default never throw on a missing property; they return the
			// default, here true and 'none'.
			Assert.True(loader.getBoolean("query.missing", true));
			Assert.Equal("none", loader.getString("query.missing", "none"));
			// In this layout a property name selects no node list, so null comes back rather than
			// an exception.
			Assert.Null(loader.getNodeList("query.select"));

			// Readers without a default throw XMLResourcesLoadException for a missing text, object
			// or map alike.
			Assert.Throws<XMLResourcesLoadException>(() => loader.getText("query.missing"));
			Assert.Throws<XMLResourcesLoadException>(() => loader.getProperty("nowhere.x"));
			Assert.Throws<XMLResourcesLoadException>(() => loader.getMap("table.nomap"));

			// setProperty changes only the loaded document; Save writes it to the file behind
			// loader.URI, where a fresh getLoader must see the new value.
			loader.setProperty("query.select", "SELECT 1");
			loader.Save();
			Assert.Equal("SELECT 1", XMLResourcesLoader.getLoader(loader.URI.LocalPath).getProperty("query.select"));

			// A file name with a percent sign is saved and looked up again under its own name.
			string percent = Write(Wait.TempDir(), "50%off.xml", VersionOne);
			// A worker with a five-second limit turns a hang in Save or in the following lookup
			// into a failed assertion instead of a blocked run.
			Assert.True(Task.Run(() =>
			{
				XMLResourcesLoader.getLoader(percent).Save();
				XMLResourcesLoader.getLoader(percent);
			}).Wait(5000), "Save and getLoader");

			// Malformed XML reaches the caller as the parser's XmlException, not as
			// XMLResourcesLoadException.
			Assert.Throws<XmlException>(() => XMLResourcesLoader.getLoader(Write(Wait.TempDir(), "broken.xml", "<resources><object id='a'>")));
		}

		[Fact]
		public void VersionTwoReadsAttributesAndCreatesWhatItSets()
		{
			string path = Write(Wait.TempDir(), "two.xml", VersionTwo);
			// The second argument names the layout version, matching the root's version attribute.
			XMLResourcesLoader loader = XMLResourcesLoader.getLoader(path, "2");
			Assert.Equal("5", loader.getProperty("Common.LogLevel"));
			Assert.True(loader.getBoolean("Common", "Debug", false));
			// The Admins map is keyed by each Admin's IPAddress attribute and yields its Name.
			Assert.Equal("Admin", loader.getMap("Admins")["localhost:5010"]);
			Assert.Equal("v", loader.getMap("Plain")["k"]);
			Assert.Equal(2, loader.getNodeList("Scripts.Script").Count);
			// An element with child markup returns its concatenated text, so <b>test</b> adds only
			// 'test'.
			Assert.Equal("Load test", loader.getText("Help.About"));
			Assert.Equal(7, loader.getIntegerValue("Common.Missing", 7));
			Assert.Throws<XMLResourcesLoadException>(() => loader.getText("Help.Missing"));
			Assert.Throws<XMLResourcesLoadException>(() => loader.getProperty("Nowhere.x"));

			// Neither TCPServer nor a Script named c exists yet. setProperty must create the
			// element (for the predicate form, a Script carrying Name='c') and then set the
			// attribute.
			loader.setProperty("TCPServer.Port", "5050");
			loader.setProperty(@"Scripts.Script[@Name=""c""].Path", "c.xml");
			loader.Save();

			// A plain XmlDocument reads the file back, so the check does not go through the
			// loader.
			XmlDocument saved = new XmlDocument();
			saved.Load(path);
			Assert.Equal("5050", ((XmlElement)saved.SelectSingleNode("resources/TCPServer")).GetAttribute("Port"));
			Assert.Equal("c.xml", ((XmlElement)saved.SelectSingleNode("resources/Scripts/Script[@Name='c']")).GetAttribute("Path"));
		}

		[Fact]
		public void GetLoaderResolvesRelativeNamesAndReloadsChangedFiles()
		{
			string dir = Wait.TempDir();
			Write(dir, "config.xml", VersionTwo);
			// The trailing separator makes the URI a directory, so config.xml resolves inside it
			// instead of replacing its last segment. The base is static and stays set for later
			// relative lookups.
			XMLResourcesLoader.setBaseResourcesPath(new Uri(dir + Path.DirectorySeparatorChar));
			XMLResourcesLoader first = XMLResourcesLoader.getLoader("config.xml");
			Assert.Same(first, XMLResourcesLoader.getLoader("config.xml"));
			Assert.Equal("5", first.getProperty("Common.LogLevel"));

			// The pause separates the rewrite from the first load; after it getLoader must return
			// a new instance with the new value.
			Thread.Sleep(50);
			Write(dir, "config.xml", VersionTwo.Replace("LogLevel='5'", "LogLevel='2'"));
			XMLResourcesLoader second = XMLResourcesLoader.getLoader("config.xml");
			Assert.NotSame(first, second);
			Assert.Equal("2", second.getProperty("Common.LogLevel"));
		}

		[Fact]
		public void AttributesAreIncreasedAndCopied()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement element = (XmlElement)doc.AppendChild(doc.CreateElement("a"));
			XmlElement from = doc.CreateElement("b");
			element.SetAttribute("n", "5");
			element.SetAttribute("bad", "abc");
			from.SetAttribute("n", "10");
			from.SetAttribute("m", "x");

			// IncreaseAttribute adds to the attribute's integer and returns the result: 5 + 3 = 8.
			Assert.Equal(8, XMLResourcesLoader.IncreaseAttribute(element, "n", 3));
			// A value that does not parse counts as 0, so 'abc' plus 3 gives 3; a missing
			// attribute also starts at 0, with a default increment of 1.
			Assert.Equal(3, XMLResourcesLoader.IncreaseAttribute(element, "bad", 3));
			Assert.Equal(1, XMLResourcesLoader.IncreaseAttribute(element, "new"));
			// Passing an element adds its attribute of the same name: 8 + 10 = 18. With a named
			// source attribute, from's 'm' holds 'x', counts as 0, and leaves 18.
			Assert.Equal(18, XMLResourcesLoader.IncreaseAttribute(element, "n", from));
			Assert.Equal(18, XMLResourcesLoader.IncreaseAttribute(element, "n", from, "m"));
			Assert.Equal("18", element.GetAttribute("n"));

			// CopyAttributes overwrites same-named attributes and adds new ones, but keeps those
			// the source lacks, such as 'new'.
			XMLResourcesLoader.CopyAttributes(from, element);
			Assert.Equal("10", element.GetAttribute("n"));
			Assert.Equal("x", element.GetAttribute("m"));
			Assert.Equal("1", element.GetAttribute("new"));
		}

		[Fact]
		public void ExceptionTellsWhatIsMissing()
		{
			XMLResourcesLoader loader = XMLResourcesLoader.getLoader(Write(Wait.TempDir(), "one.xml", VersionOne));
			// Each message ends with the resources' URI and a full stop, and ToString gives just
			// the message.
			string uri = loader.URI.ToString();
			Assert.Equal("Property \"nope\" is not found in object \"query\" of the resources " + uri + ".",
				Assert.Throws<XMLResourcesLoadException>(() => loader.getProperty("query.nope")).ToString());
			// A property without a value attribute gets its own message, apart from an absent
			// property.
			Assert.Equal("Property \"broken\" of object \"query\" has no value attribute in the resources " + uri + ".",
				Assert.Throws<XMLResourcesLoadException>(() => loader.getProperty("query.broken")).ToString());
			Assert.Equal("Object \"nowhere\" is not found in the resources " + uri + ".",
				Assert.Throws<XMLResourcesLoadException>(() => loader.getProperty("nowhere.x")).ToString());
			Assert.Equal("Map \"nomap\" is not found in object \"table\" of the resources " + uri + ".",
				Assert.Throws<XMLResourcesLoadException>(() => loader.getMap("table.nomap")).ToString());
			Assert.Equal("Text \"nothing\" is not found in object \"query\" of the resources " + uri + ".",
				Assert.Throws<XMLResourcesLoadException>(() => loader.getText("query.nothing")).ToString());
		}
	}

	public class UtilitiesTests
	{
		[Fact]
		public void EvaluatorCompilesMembersAndInvokesThem()
		{
			// The string is a member declaration; Evaluator compiles it into a type whose instance
			// is Executor.
			Evaluator evaluator = new Evaluator("public int Twice(int x) { return 2 * x; }");
			// The indexer selects by name and parameter types, so overloads stay distinct;
			// invoking with 21 gives 2 * 21 = 42.
			MethodInfo twice = evaluator[ "Twice", new Type[] { typeof(int) } ];
			Assert.Equal(42, twice.Invoke(evaluator.Executor, new object[] { 21 }));
		}

		[Fact]
		public void NewCodesAreOnePastTheLastInHexadecimal()
		{
			// The last code is read as hexadecimal, incremented and zero-padded to the width: 0xFF
			// + 1 = 0x100 gives '0100'.
			Assert.Equal("0100", SqlUtilities.getNewCode("00FF", 4));
			Assert.Equal("001", SqlUtilities.getNewCode("0", 3));
			// 0xFFF + 1 = 0x1000 needs four digits, so the result grows past width 3 instead of
			// being cut.
			Assert.Equal("1000", SqlUtilities.getNewCode("FFF", 3));

			DataSet dataSet = new DataSet();
			DataTable table = dataSet.Tables.Add("Items");
			table.Columns.Add("Code", typeof(string));
			// An empty table starts at 1, padded to '0001'.
			Assert.Equal("0001", SqlUtilities.getNewCode(dataSet, "Items", "Code", 4));
			// Rows are out of order; the base is the highest value, 000A, not the last row, 0002,
			// so the result is 000B.
			table.Rows.Add("0009");
			table.Rows.Add("000A");
			table.Rows.Add("0002");
			Assert.Equal("000B", SqlUtilities.getNewCode(dataSet, "Items", "Code", 4));
		}

		[Fact]
		public void TypeNamesMapBothWays()
		{
			// Names match SqlDbType members case-sensitively: 'NVarChar' maps, while 'nvarchar'
			// and null fall back to VarChar.
			Assert.Equal(SqlDbType.NVarChar, SqlUtilities.getSqlDbType("NVarChar"));
			Assert.Equal(SqlDbType.VarChar, SqlUtilities.getSqlDbType("nvarchar"));
			Assert.Equal(SqlDbType.VarChar, SqlUtilities.getSqlDbType((string)null));
			// The reverse mapping returns the member name; an unmapped type such as Xml comes back
			// as 'VarChar'.
			Assert.Equal("Money", SqlUtilities.getSqlDbType(SqlDbType.Money));
			Assert.Equal("VarChar", SqlUtilities.getSqlDbType(SqlDbType.Xml));
			// OleDb names behave the same way; 'Money' is not an OleDbType name, so it falls back
			// to VarChar.
			Assert.Equal(OleDbType.Currency, SqlUtilities.getOleDbType("Currency"));
			Assert.Equal(OleDbType.VarChar, SqlUtilities.getOleDbType("Money"));
			Assert.Equal("Date", SqlUtilities.getOleDbType(OleDbType.Date));
			Assert.Equal("VarChar", SqlUtilities.getOleDbType(OleDbType.BSTR));
			foreach (SqlDbType type in new[] { SqlDbType.BigInt, SqlDbType.Bit, SqlDbType.UniqueIdentifier, SqlDbType.Variant })
				Assert.Equal(type, SqlUtilities.getSqlDbType(SqlUtilities.getSqlDbType(type)));
		}

		[Fact]
		public void ProgressBarStepGrowsWithTheRowCount()
		{
			ProgressBar progress = new ProgressBar();
			// Each pair is a row count and its expected step. Steps rise in bands: 1000 gives 100,
			// but 999 gives 50.
			int[,] steps = { { 12000, 300 }, { 5000, 200 }, { 1000, 100 }, { 999, 50 }, { 250, 10 }, { 99, 1 } };
			for (int i = 0; i < steps.GetLength(0); i++)
			{
				// Each case starts from 0; initProgressBar must set Maximum to the row count and
				// leave Value at 0.
				progress.Value = 0;
				SqlUtilities.initProgressBar(progress, steps[i, 0]);
				Assert.Equal(steps[i, 1], progress.Step);
				Assert.Equal(steps[i, 0], progress.Maximum);
				Assert.Equal(0, progress.Value);
			}
		}

		[Fact]
		public void ReferenceBuildsTheSqlClientAdapterCommands()
		{
			// This is the first layout with Name's size made numeric, giving @Name a size of 10.
			string file = XMLResourcesLoaderTests.Write(Wait.TempDir(), "reference.xml", GetVersionOne());
			SqlDataAdapter adapter = new SqlDataAdapter();
			// Creating a SqlConnection does not open it, so building the commands needs no server.
			SqlConnection connection = new SqlConnection("Data Source=localhost;Initial Catalog=Shop");
			new Reference(file, connection, adapter);

			Assert.Equal("SELECT Code, Name FROM Items", adapter.SelectCommand.CommandText);
			Assert.Same(connection, adapter.InsertCommand.Connection);
			// Type and size come from the column's sqlType and size in the table object, and
			// SourceColumn from the column name.
			SqlParameter code = adapter.InsertCommand.Parameters["@Code"];
			Assert.Equal(SqlDbType.Char, code.SqlDbType);
			Assert.Equal(4, code.Size);
			Assert.Equal("Code", code.SourceColumn);
			Assert.Equal(10, adapter.InsertCommand.Parameters["@Name"].Size);
			// Update binds @Code and @Name to current values plus @Original_Code and
			// @Original_Name to original ones; Delete uses only the two originals.
			Assert.Equal(4, adapter.UpdateCommand.Parameters.Count);
			Assert.Equal(DataRowVersion.Original, adapter.UpdateCommand.Parameters["@Original_Name"].SourceVersion);
			Assert.Equal(2, adapter.DeleteCommand.Parameters.Count);
			Assert.Equal(DataRowVersion.Original, adapter.DeleteCommand.Parameters["@Original_Code"].SourceVersion);
		}

		static string GetVersionOne()
		{
			// VersionOne is a private const, which reflection sees as a non-public static field.
			return typeof(XMLResourcesLoaderTests).GetField("VersionOne", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString()
				.Replace("value='unlimited'", "value='10'");
		}

		[Fact]
		public void GridColumnsAreInsertedAndReplaced()
		{
			DataGridTableStyle style = new DataGridTableStyle();
			foreach (string name in new[] { "A", "B" })
				style.GridColumnStyles.Add(new DataGridTextBoxColumn { MappingName = name });
			// Inserting C at index 1 gives A, C, B; replacing index 0 with D then gives D, C, B.
			WinUtilities.InsertColumn(style, new DataGridTextBoxColumn { MappingName = "C" }, 1);
			WinUtilities.ReplaceColumn(style, new DataGridTextBoxColumn { MappingName = "D" }, 0);
			string names = "";
			foreach (DataGridColumnStyle column in style.GridColumnStyles)
				names += column.MappingName;
			Assert.Equal("DCB", names);
		}

		[Fact]
		public void ComboBoxCompletesTheTypedText()
		{
			using (Form form = new Form())
			{
				ComboBox combo = new ComboBox();
				combo.Items.AddRange(new object[] { "apple", "banana", "blueberry" });
				// A shown form gives the combo box its native window, where selection and selected
				// text are kept.
				form.Controls.Add(combo);
				form.Show();

				// Each call extends the typed prefix by one key: 'b' selects banana and highlights
				// the completed part, 'anana'.
				WinUtilities.ComboBoxAutoComplete(combo, 'b');
				Assert.Equal(1, combo.SelectedIndex);
				Assert.Equal("anana", combo.SelectedText);

				// The prefix is now 'bl', so blueberry at index 2 is selected with 'ueberry'
				// highlighted.
				WinUtilities.ComboBoxAutoComplete(combo, 'l');
				Assert.Equal(2, combo.SelectedIndex);
				Assert.Equal("ueberry", combo.SelectedText);

				// No item starts with 'blx', so the selection stays put.
				WinUtilities.ComboBoxAutoComplete(combo, 'x');
				Assert.Equal(2, combo.SelectedIndex);
			}
		}
	}
}
