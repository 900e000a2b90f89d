/*
 * Sets up log4net's repository for this assembly with a single console appender that prints the
 * level and message. The appender is added only on the first call, and every call sets the root
 * level from a LogLevel.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.Common
{
	/// <summary>
	/// Sets up log4net to write to the console.
	/// </summary>
	public static class Logging
	{
		/// <summary>
		/// This array is indexed by the LogLevel value, so its order must match the enum: Warning
		/// (1) maps to Level.Warn.
		/// </summary>
		private static readonly Level[] _levels = { Level.Error, Level.Warn, Level.Info, Level.Debug };


		public static void Configure(LogLevel logLevel)
		{
			var hierarchy = (Hierarchy) LogManager.GetRepository(typeof(Logging).Assembly);
			if (!hierarchy.Configured) {
				var appender = new ConsoleAppender { Layout = new PatternLayout("%-5level %message%newline") };
				appender.ActivateOptions();
				BasicConfigurator.Configure(hierarchy, appender);
			}

			hierarchy.Root.Level = _levels[(int) logLevel];
		}
	}
}
