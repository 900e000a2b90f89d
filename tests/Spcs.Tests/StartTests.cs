/*
 * Runs the built program in a temporary folder and checks its exit code and printed output when no
 * command is given and when the settings name a wrapper file that does not exist.
 */
using Xunit;

namespace Selletec.ErpLink.VismaSpcs.Tests
{
	public class StartTests
	{
		[Fact]
		public void Start_WithoutACommandItRuns_PrintsUsageAndFails()
		{
			using (var folder = new TestFolder()) {
				// Both no arguments and an import with no order files count as having no command.
				foreach (string[] args in new[] { new string[0], new[] { "import" } }) {
					var (exitCode, output) = folder.Run(args);

					Assert.Equal(1, exitCode);
					Assert.StartsWith("Usage: Spcs import <order files> | Spcs export", output);
				}
			}
		}

		[Fact]
		public void Import_WithMissingAdkFile_LogsApiWrapperMessageAndFails()
		{
			using (var folder = new TestFolder()) {
				// A relative path under the test folder that is never created.
				folder.WriteSettings("missing/AdkNetWrapper.dll");

				var (exitCode, output) = folder.Run("import", folder.WriteOrder("order.xml"));

				Assert.Equal(1, exitCode);
				Assert.Contains("ERROR File was not found, please check utility settings. [AdkPath: \"missing/AdkNetWrapper.dll\"]", output);
			}
		}
	}
}
