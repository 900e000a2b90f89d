using System.IO;
using Selletec.ErpLink.Contracts;
using Xunit;

namespace Selletec.ErpLink.VismaSpcs.Tests
{
	public class ExportTests
	{
		[Fact]
		public void Export_WritesCsvAndXmlWithValuesLookedUpByKeyAndBySearch()
		{
			using (var folder = new TestFolder()) {
				// The second order's CUSTCODE 9 matches no customer, so its key lookup has no
				// record to read.
				ImportTests.Import(folder, "<CUST><Set><CUSTCODE>1</CUSTCODE><NAME>Ann\tBerg</NAME></Set></CUST>" +
											"<ARTI><Set><ARTCODE>MUG-1</ARTCODE><PRICE type=\"Double\">89.5</PRICE></Set></ARTI>" +
											"<ORDER><Set><CUSTCODE>1</CUSTCODE></Set></ORDER><ORDER><Set><CUSTCODE>9</CUSTCODE></Set></ORDER>");
				string exportFolder = Path.Combine(folder.Root, "export");
				var customers = new VismaSpcsExportQuery { Name = "CUST", ExportCsv = true, Folder = exportFolder, Fields = new[] {
					new VismaSpcsExportField { Name = "CUSTCODE" }, new VismaSpcsExportField { Name = "NAME", Label = "Name", Type = "String" } } };
				var orders = new VismaSpcsExportQuery { Name = "ORDER", Folder = exportFolder, Fields = new VismaSpcsExportField[] {
					new VismaSpcsExportField { Name = "ORDERNO", Type = "Double" },
					new VismaSpcsExportLookup { Name = "NAME", Label = "Customer", Table = "CUST", UsePrimaryKey = true,
												SearchFields = new[] { new VismaSpcsExportSearchField { Name = "CUSTCODE", ValueOf = "CUSTCODE" } } },
					new VismaSpcsExportLookup { Name = "PRICE", Label = "MugPrice", Type = "Double", Table = "ARTI",
												SearchFields = new[] { new VismaSpcsExportSearchField { Name = "ARTCODE", Value = "MUG-1" } } } } };
				// The export settings are empty, so they name no upload handler.
				var exporter = new Exporter(folder.Connection, new ExportSettings(), LogLevel.Error);

				exporter.Open();
				try {
					exporter.Export(customers);
					exporter.Export(orders);
				} finally {
					exporter.Close();
				}

				// The first column has no label and keeps its field name, CUSTCODE. The tab inside
				// Ann Berg is written as an underscore, so it cannot split the tab-separated row.
				Assert.Equal("CUSTCODE\tName\n1\tAnn_Berg\n", File.ReadAllText(Path.Combine(exportFolder, "CUST.csv")));
				Assert.Equal("<Root><ORDER><ORDERNO>1</ORDERNO><Customer>Ann\tBerg</Customer><MugPrice>89.5</MugPrice></ORDER>" +
							"<ORDER><ORDERNO>2</ORDERNO><Customer></Customer><MugPrice>89.5</MugPrice></ORDER></Root>", File.ReadAllText(Path.Combine(exportFolder, "ORDER.xml")));
			}
		}
	}
}
