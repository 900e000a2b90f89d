using System;
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Xml;

namespace Selletec.ErpLink.VismaSpcs
{
	/// <summary>
	/// This class contains settings which are read from Settings.xml file.
	/// </summary>
	[Serializable]
	public class Settings : SettingsBase
	{
		/// <summary>
		/// Read from Settings.xml. If it is missing, the property is null and the Importer and
		/// Exporter constructors throw ArgumentNullException.
		/// </summary>
		public ConnectionSettings Connection { get; set; }
	}
}
