using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink
{
	/// <summary>
	/// The settings of every ERP link, read from Settings.xml with the link's own.
	/// </summary>
	[Serializable]
	public class SettingsBase
	{
		public LogLevel LogLevel { get; set; } = LogLevel.Info;

		/// <summary>
		/// The back end's address, that ServiceAgent calls.
		/// </summary>
		public string BackEndUrl { get; set; }

		/// <summary>
		/// The XSLT that turns an order into the import document; with none, the order is imported as it is.
		/// </summary>
		public string ImportXslt { get; set; }

		[XmlArrayItem("Export")]
		public List<ExportSettings> Exports { get; } = new List<ExportSettings>();


		public static string Get32BitProgramFilesDir()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
		}
	}
}
