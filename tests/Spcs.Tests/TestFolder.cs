using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Selletec.ErpLink.VismaSpcs.Tests
{
	/// <summary>
	/// A folder that the program runs in, with its company and system folders; deleted after the test.
	/// </summary>
	internal sealed class TestFolder : IDisposable
	{
		public static readonly string AdkPath = Path.Combine(AppContext.BaseDirectory, "AdkNetWrapper.dll");

		/// <summary>
		/// Each instance gets a fresh temporary folder, so tests never share company data.
		/// </summary>
		public string Root { get; } = Directory.CreateTempSubdirectory("spcs").FullName;

		public ConnectionSettings Connection
		{
			// Absolute paths for in-process use. WriteSettings gives the same folders relative to
			// Root, which Run makes the working directory.
			get { return new ConnectionSettings { AdkPath = AdkPath, CompanyPath = Path.Combine(Root, "company"), SystemPath = Path.Combine(Root, "system") }; }
		}

		/// <summary>
		/// The company's data as the ADK stand-in saved it.
		/// </summary>
		public XElement Company
		{
			get { return XElement.Load(Path.Combine(Root, "company", "Company.xml")); }
		}


		public TestFolder()
		{
			Directory.CreateDirectory(Connection.CompanyPath);
			Directory.CreateDirectory(Connection.SystemPath);
		}

		/// <summary>
		/// Writes the shipped Settings.xml, pointed at this folder.
		/// </summary>
		public void WriteSettings(string adkPath, string backEndUrl = "")
		{
			// BackEndUrl defaults to empty for tests that need no back end.
			XElement settings = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Settings.xml"));
			settings.Element("BackEndUrl").Value = backEndUrl;
			// Absolute, because the program runs in Root, away from the test binaries.
			settings.Element("ImportXslt").Value = Path.Combine(AppContext.BaseDirectory, "Order.xslt");
			settings.Element("Connection").Element("CompanyPath").Value = "company";
			settings.Element("Connection").Element("SystemPath").Value = "system";
			settings.Element("Connection").Element("AdkPath").Value = adkPath;
			// A relative folder puts every query's export under Root/export.
			foreach (XElement query in settings.Descendants("Query")) query.SetAttributeValue("Folder", "export");
			settings.Save(Path.Combine(Root, "Settings.xml"));
		}

		/// <summary>
		/// Writes the README's example order with the replacements (old, new, old, new ...) and returns its name.
		/// </summary>
		public string WriteOrder(string name, params string[] replacements)
		{
			string order = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "order.xml"));
			// Replacements come in old/new pairs. An odd count throws when i + 1 runs past the
			// array. Each old text is replaced everywhere it occurs.
			for (int i = 0; i < replacements.Length; i += 2) order = order.Replace(replacements[i], replacements[i + 1]);
			File.WriteAllText(Path.Combine(Root, name), order);
			return name;
		}

		/// <summary>
		/// Starts the program in this folder as a user does and returns its exit code and output.
		/// </summary>
		public (int ExitCode, string Output) Run(params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Spcs.dll"));
			foreach (string arg in args) start.ArgumentList.Add(arg);

			using (Process process = Process.Start(start)) {
				// Reading to the end before WaitForExit keeps a full output pipe from blocking the
				// child. Standard error is not captured.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		public void Dispose()
		{
			// Recursive, so any files the program or the back end wrote go too.
			Directory.Delete(Root, true);
		}
	}
}
