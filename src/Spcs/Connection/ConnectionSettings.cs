/*
 * Holds the three paths needed to open the accounting database: the ADK wrapper assembly, the
 * system folder and the company folder. The constructor supplies a default ADK path, and Validate
 * must pass before the importer or exporter opens the database.
 */
using System;
using System.IO;

namespace Selletec.ErpLink.VismaSpcs
{
	/// <summary>
	/// This class contains setings for connection to the Visma.Net database.
	/// </summary>
	[Serializable]
	public class ConnectionSettings
	{
		private const string DEFAULT_ADK_PATH = @"SPCS\SPCS Administration\AdkNetWrapper.dll";


		public string CompanyPath { get; set; }
		public string SystemPath { get; set; }
		public string AdkPath { get; set; }


        public void Validate()
        {
            // Validate checks only for null or empty values, not whether the paths exist.
            if (String.IsNullOrEmpty(AdkPath))      throw new InvalidOperationException("AdkPath is not defined in the Settings.xml.");
            if (String.IsNullOrEmpty(CompanyPath))  throw new InvalidOperationException("CompanyPath is not defined in the Settings.xml.");
            if (String.IsNullOrEmpty(SystemPath))   throw new InvalidOperationException("SystemPath is not defined in the Settings.xml");
        }


        public ConnectionSettings()
		{
			// The default resolves under the 32-bit Program Files folder.
			AdkPath = Path.Combine(SettingsBase.Get32BitProgramFilesDir(), DEFAULT_ADK_PATH);
		}
	}
}
