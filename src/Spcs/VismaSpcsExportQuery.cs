using System;
using System.Xml.Serialization;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.VismaSpcs
{
	/// <summary>
	/// Exports the records of a Visma table; read from Settings.xml.
	/// </summary>
	[Serializable]
	public class VismaSpcsExportQuery : ExportQuery
	{
		/// <summary>
		/// The table, e.g. CUST for ADK_DB_CUST; it names the exported file and its XML elements.
		/// </summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Whether the file is CSV (tab-separated, with a header) rather than XML.
		/// </summary>
		[XmlAttribute]
		public bool ExportCsv { get; set; }

		[XmlArrayItem("Field", typeof(VismaSpcsExportField)), XmlArrayItem("Lookup", typeof(VismaSpcsExportLookup))]
		public VismaSpcsExportField[] Fields { get; set; }
	}

	/// <summary>
	/// A field of the exported table.
	/// </summary>
	[Serializable]
	public class VismaSpcsExportField
	{
		/// <summary>
		/// The field, e.g. NAME for ADK_CUST_NAME, or a whole ADK_ name.
		/// </summary>
		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// The column or element name; with none, the field's name.
		/// </summary>
		[XmlAttribute]
		public string Label { get; set; }

		/// <summary>
		/// A TypeCode name; with none, String.
		/// </summary>
		[XmlAttribute]
		public string Type { get; set; }
	}

	/// <summary>
	/// A field of another table, in the record that the search fields find.
	/// </summary>
	[Serializable]
	public class VismaSpcsExportLookup : VismaSpcsExportField
	{
		[XmlAttribute]
		public string Table { get; set; }

		/// <summary>
		/// Whether the record is found by its key rather than by walking the table.
		/// </summary>
		[XmlAttribute]
		public bool UsePrimaryKey { get; set; }

		[XmlArrayItem("SearchField")]
		public VismaSpcsExportSearchField[] SearchFields { get; set; }
	}

	[Serializable]
	public class VismaSpcsExportSearchField
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string Type { get; set; }

		/// <summary>
		/// A literal value to search for.
		/// </summary>
		[XmlAttribute]
		public string Value { get; set; }

		/// <summary>
		/// The field of the exported record whose value is searched for.
		/// </summary>
		[XmlAttribute]
		public string ValueOf { get; set; }
	}
}
