/*
 * Runs an ERP link from the command line. Start checks the arguments, and Run sets up logging,
 * reads Settings.xml and sets ServiceAgent.Current. It then either imports each order file or runs
 * each export's queries. Importers and exporters that implement ISession are opened before their
 * work and closed after it. Any exception is logged and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using log4net;
using Selletec.ErpLink.Common;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.Xml
{
	/// <summary>
	/// Starts an ERP link: reads Settings.xml from the current folder and runs the command line's import or export.
	/// </summary>
	public abstract class ProgramBase<T> where T : SettingsBase
	{
		private const string SETTINGS_FILE = "Settings.xml";

		private static readonly ILog _log = LogManager.GetLogger(typeof(ProgramBase<T>));

		public T Settings { get; private set; }
		public LogLevel LogLevel { get { return Settings.LogLevel; } }


		protected abstract IImporter CreateImporter();

		protected abstract IExporter CreateExporter(ExportSettings settings);

		/// <param name="waitForKey">Whether the program waits for a key before it ends.</param>
		public void Start(ImportProgram program, string[] args, bool waitForKey)
		{
			string command = args.Length > 0 ? args[0] : null;
			// "import" needs at least one order file, while "export" ignores any further
			// arguments. Because && binds tighter than ||, this reads as (import with files) or
			// export.
			if (command == "import" && args.Length > 1 || command == "export") {
				Run(command, args.Skip(1));
			} else {
				Console.WriteLine("Usage: {0} import <order files> | {0} export", program);
				Environment.ExitCode = 1;
			}

			if (waitForKey) Console.ReadKey();
		}

		private void Run(string command, IEnumerable<string> orderFiles)
		{
			// Info applies until the settings are read, so a failure while reading Settings.xml is
			// still logged.
			Logging.Configure(LogLevel.Info);
			try {
				Settings = ReadSettings();
				Logging.Configure(LogLevel);
				// ExportQuery.SaveFile reaches the back end through this static agent, so it must
				// be set before importing or exporting.
				ServiceAgent.Current = new ServiceAgent(Settings.BackEndUrl);

				if (command == "import") Import(orderFiles);
				else Export();
			} catch (Exception ex) {
				_log.Error(ex.Message);
				_log.Debug(ex);
				Environment.ExitCode = 1;
			}
		}

		private static T ReadSettings()
		{
			// XmlSerializer must be given the derived query types so that an xsi:type in
			// Settings.xml can name them.
			Type[] queryTypes = typeof(T).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ExportQuery))).ToArray();
			using (XmlReader reader = XmlReader.Create(SETTINGS_FILE)) {
				return (T) new XmlSerializer(typeof(T), queryTypes).Deserialize(reader);
			}
		}

		private void Import(IEnumerable<string> orderFiles)
		{
			IImporter importer = CreateImporter();
			XslCompiledTransform transform = null;
			if (!string.IsNullOrEmpty(Settings.ImportXslt)) {
				transform = new XslCompiledTransform();
				transform.Load(Settings.ImportXslt);
			}

			// One session covers all order files. The first order that fails stops the rest, and
			// the session still closes.
			InSession(importer, () => {
				foreach (string orderFile in orderFiles) {
					Console.WriteLine(importer.Import(ReadOrder(orderFile, importer, transform)));
				}
			});
		}

		/// <summary>
		/// Reads an order, turned into the import document by the settings' XSLT when they name one.
		/// </summary>
		private static XmlDocument ReadOrder(string orderFile, IImporter importer, XslCompiledTransform transform)
		{
			var order = new XmlDocument();
			if (transform == null) {
				order.Load(orderFile);
				return order;
			}

			var arguments = new XsltArgumentList();
			var extensionProvider = importer as IExtensionProvider;
			if (extensionProvider != null) extensionProvider.AddXsltExtensions(arguments);

			// The transform writes straight into the empty document through the navigator's
			// writer, so no intermediate text is parsed.
			using (XmlWriter writer = order.CreateNavigator().AppendChild()) {
				transform.Transform(orderFile, arguments, writer);
			}

			return order;
		}

		private void Export()
		{
			foreach (ExportSettings exportSettings in Settings.Exports) {
				IExporter exporter = CreateExporter(exportSettings);
				InSession(exporter, () => exportSettings.Queries.ForEach(exporter.Export));
			}
		}

		/// <summary>
		/// Runs work between Open and Close when the worker is a session; Close runs always.
		/// </summary>
		private static void InSession(object worker, Action work)
		{
			var session = worker as ISession;
			try {
				if (session != null) session.Open();
				work();
			} finally {
				if (session != null) session.Close();
			}
		}
	}
}
