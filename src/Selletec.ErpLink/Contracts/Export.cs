using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Selletec.ErpLink.Contracts
{
	/// <summary>
	/// One export of Settings.xml: the queries that one exporter runs, and the back end's handler that takes their files.
	/// </summary>
	[Serializable]
	public class ExportSettings
	{
		[XmlAttribute]
		public string UploadHandlerName { get; set; }

		[XmlArrayItem("Query")]
		public List<ExportQuery> Queries { get; } = new List<ExportQuery>();
	}

	/// <summary>
	/// A query of an export; each ERP link derives its own, named by xsi:type in Settings.xml.
	/// </summary>
	[Serializable]
	public abstract class ExportQuery
	{
		/// <summary>
		/// The folder that the exported file is written to.
		/// </summary>
		[XmlAttribute]
		public string Folder { get; set; } = ".";

		public void SaveFile(string content, string fileName, string uploadHandlerName)
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, fileName), content);

			if (!string.IsNullOrEmpty(uploadHandlerName)) ServiceAgent.Current.UploadFile(uploadHandlerName, fileName, content);
		}
	}
}
