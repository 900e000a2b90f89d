using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Selletec.ErpLink.VismaSpcs.Tests
{
	public class BackEndTests
	{
		[Fact]
		public void ImportAndExport_ReportNewCustomerNumbersAndUploadFilesToTheBackEnd()
		{
			using (var folder = new TestFolder()) {
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				string url = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/";
				listener.Stop();
				string received = Path.Combine(folder.Root, "backend");
				folder.WriteSettings(TestFolder.AdkPath, url);
				var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BackEnd.dll"), url, received } };

				using (Process backEnd = Process.Start(start)) {
					try {
						Assert.StartsWith("Back end stand-in listening.", backEnd.StandardOutput.ReadLine());
						Assert.Equal(0, folder.Run("import", folder.WriteOrder("new.xml")).ExitCode);
						// This order already carries customer number 1, so it adds no second line
						// to CustomerNumbers.txt.
						Assert.Equal(0, folder.Run("import", folder.WriteOrder("known.xml", "<CustomerNumber></CustomerNumber>", "<CustomerNumber>1</CustomerNumber>")).ExitCode);
						Assert.Equal(0, folder.Run("export").ExitCode);
					} finally {
						backEnd.Kill();
					}
				}

				// Only one line is expected: contact 17 was given customer number 1 by the first
				// import, and the second order was already known.
				Assert.Equal("17\t1\n", File.ReadAllText(Path.Combine(received, "CustomerNumbers.txt")));
				Assert.Equal("CustomerNumber\tName\tEmail\n1\tAnna Berg\tanna.berg@example.com\n", File.ReadAllText(Path.Combine(received, "VismaExport", "CUST.csv")));
				Assert.Contains("<CustomerName>Anna Berg</CustomerName><CustomerCity>Uppsala</CustomerCity></ORDER>", File.ReadAllText(Path.Combine(received, "VismaExport", "ORDER.xml")));

				// The back end was killed above, so reporting this order's number fails; the
				// import still exits with 0 and prints the error.
				var (exitCode, output) = folder.Run("import", folder.WriteOrder("unreported.xml", "anna.berg", "bo"));
				Assert.Equal(0, exitCode);
				Assert.Contains("ERROR System.Net.Http.HttpRequestException", output);
			}
		}
	}
}
