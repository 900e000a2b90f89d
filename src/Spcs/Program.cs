/*
 * Entry point that starts the shared program base for this accounting system, which creates an
 * Importer or an Exporter on request from the connection settings and the log level.
 */
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Xml;

namespace Selletec.ErpLink.VismaSpcs
{
	internal class Program : ProgramBase<Settings>
	{
        static void Main(string[] args)
        {
            new Program().Start(ImportProgram.Spcs, args, false);
        }
		
        protected override IImporter CreateImporter()
        {
            return new Importer(Settings.Connection, LogLevel);
        }

		protected override IExporter CreateExporter(ExportSettings settings)
		{
			return new Exporter(Settings.Connection, settings, LogLevel);
		}
	}
}
