using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Selletec.ErpLink.Contracts;
using Xunit;

namespace Selletec.ErpLink.VismaSpcs.Tests
{
	public class ImportTests
	{
		/// <summary>
		/// The three orders are for one contact: a new customer, the same customer by number, and
		/// the same email under a new name. So one customer remains, named after the last order.
		/// </summary>
		[Fact]
		public void Import_Orders_CreateTheCustomerAndArticlesOnceAndAnOrderWithRowsEach()
		{
			using (var folder = new TestFolder()) {
				folder.WriteSettings(Path.GetRelativePath(folder.Root, TestFolder.AdkPath));
				string newCustomer = folder.WriteOrder("new.xml");
				string byNumber = folder.WriteOrder("number.xml", "<CustomerNumber></CustomerNumber>", "<CustomerNumber>1</CustomerNumber>");
				string byEmail = folder.WriteOrder("email.xml", "Anna Berg", "Anna Lund");

				var (exitCode, output) = folder.Run("import", newCustomer, byNumber, byEmail);

				Assert.Equal(0, exitCode);
				// Each import prints its sales order number on a line of its own; the numbers 1, 2
				// and 3 are the three orders in turn.
				Assert.Equal(new[] { "1", "2", "3" }, Regex.Matches(output, @"^\d+$", RegexOptions.Multiline).Select(m => m.Value));
				XElement company = folder.Company;
				XElement customer = Assert.Single(company.Element("CUST").Elements());
				Assert.Equal("1", customer.Element("CUSTCODE").Value);
				Assert.Equal("Anna Lund", customer.Element("NAME").Value);
				Assert.Equal(new[] { "MUG-1", "TEA-7" }, company.Element("ARTI").Elements().Select(a => a.Element("ARTCODE").Value));
				Assert.Equal(new[] { "1", "1", "1" }, company.Element("ORDER").Elements().Select(o => o.Element("CUSTCODE").Value));
				var rows = company.Element("ORDER").Elements().First().Element("ROWS").Elements().Select(r => r.Element("TEXT").Value).ToList();
				Assert.Equal(new[] { "Coffee mug", "Green tea, 100 g" }, rows.Take(2));
				// The rows after the two articles hold the order's comment; joined with spaces
				// they give the comment back, split over three rows.
				Assert.Equal(XElement.Load(Path.Combine(folder.Root, newCustomer)).Element("Comment").Value, string.Join(" ", rows.Skip(2)));
				Assert.Equal(3, rows.Count - 2);
			}
		}

		/// <summary>
		/// Traced in turn: A is created as A1 and updated to A2. OnlyCreate A3 finds A, so nothing
		/// is written. OnlyUpdate B1 finds no B, so nothing is created. C is created as C1 and then
		/// updated to C2.
		/// </summary>
		[Fact]
		public void Import_Action_DecidesWhetherAFoundOrMissingRecordIsWritten()
		{
			using (var folder = new TestFolder()) {
				Import(folder, Article("OnlyCreate", "A", "A1") + Article("OnlyUpdate", "A", "A2") + Article("OnlyCreate", "A", "A3") +
								Article("OnlyUpdate", "B", "B1") + Article("CreateOrUpdate", "C", "C1") + Article("CreateOrUpdate", "C", "C2"));

				Assert.Equal(new[] { "A:A2", "C:C2" }, folder.Company.Element("ARTI").Elements().Select(a => a.Element("ARTCODE").Value + ":" + a.Element("NAME").Value));
			}
		}

		/// <summary>
		/// The first import stores 10, 20 and 30 with no key or search field. In the second, ByKey
		/// finds 10 by its number, even though its email b@x belongs to 20. BySearch finds no 99 by
		/// number, so it falls back to the email c@x, finds 30, and overwrites its number with 99.
		/// </summary>
		[Fact]
		public void Import_KeyField_IsTriedBeforeTheSearchField()
		{
			using (var folder = new TestFolder()) {
				Import(folder, Customer("", "10", "a@x") + Customer("", "20", "b@x") + Customer("", "30", "c@x"));

				Import(folder, Customer("ByKey", "10", "b@x") + Customer("BySearch", "99", "c@x"));

				Assert.Equal(new[] { "10:ByKey", "20:", "99:BySearch" }, folder.Company.Element("CUST").Elements().Select(c => c.Element("CUSTCODE").Value + ":" + (string) c.Element("CITY")));
			}
		}

		/// <summary>
		/// The CUST component retrieves 42 into the variable Customer, and the ORDER component sets
		/// its CUSTCODE from that variable. The ORDERNO retrieved into SalesOrderNumber is what
		/// Import returns.
		/// </summary>
		[Fact]
		public void Import_RetrievedValues_AreVariablesOfLaterComponents()
		{
			using (var folder = new TestFolder()) {
				string salesOrderNumber = Import(folder, "<CUST><Set><CUSTCODE>42</CUSTCODE></Set><Get><CUSTCODE variable=\"Customer\" /></Get></CUST>" +
														"<ORDER><Set><CUSTCODE variable=\"Customer\" /></Set><Get><ORDERNO type=\"Double\" variable=\"SalesOrderNumber\" /></Get></ORDER>");

				Assert.Equal("1", salesOrderNumber);
				Assert.Equal("42", folder.Company.Element("ORDER").Element("Record").Element("CUSTCODE").Value);
			}
		}

		/// <summary>
		/// The first component retrieves the string Name, so every case has a defined variable to
		/// misuse. The last case's message is built from the ADK error: the failing function, the
		/// table and the field.
		/// </summary>
		[Theory]
		[InlineData("<PRICE type=\"Double\">cheap</PRICE>", "Field value has invalid format. [Field: \"PRICE\" Value: \"cheap\"]")]
		[InlineData("<PRICE type=\"Money\">1</PRICE>", "Field type is not supported. [Field: \"PRICE\" Type: \"Money\"]")]
		[InlineData("<PRICE variable=\"Missing\" />", "Field references undefined variable. [Field: \"PRICE\" Variable: \"Missing\"]")]
		[InlineData("<PRICE type=\"Double\" variable=\"Name\" />", "Value type mismatch. [ValueType: \"String\" FieldType: \"Double\" Field: \"PRICE\"]")]
		[InlineData("<COLOUR>red</COLOUR>", "Field does not exist. [Field: \"ADK_ARTI_COLOUR\"]")]
		[InlineData("<NAME type=\"Double\">1</NAME>", "Field is of another type. [Function: \"AdkSetDouble\" DbTable: \"ADK_DB_ARTI\" Field: \"ADK_ARTI_NAME\"]")]
		public void Import_InvalidField_FailsWithItsMessage(string field, string message)
		{
			using (var folder = new TestFolder()) {
				var ex = Assert.Throws<InvalidOperationException>(() => Import(folder,
					"<ARTI><Set><NAME>Mug</NAME></Set><Get><NAME variable=\"Name\" /></Get></ARTI><ARTI><Set>" + field + "</Set></ARTI>"));

				Assert.Equal(message, ex.Message);
			}
		}


		/// <summary>
		/// Imports the components through Importer on the ADK stand-in, opened on the folder's company.
		/// </summary>
		internal static string Import(TestFolder folder, string components)
		{
			// Wraps the components in an Import root element. Close runs in finally, even when
			// Import throws.
			var importer = new Importer(folder.Connection, LogLevel.Error);
			var order = new XmlDocument();
			order.LoadXml("<Import>" + components + "</Import>");

			importer.Open();
			try {
				return importer.Import(order);
			} finally {
				importer.Close();
			}
		}

		/// <summary>
		/// Each article is matched on ARTCODE as its key.
		/// </summary>
		private static string Article(string action, string number, string name)
		{
			return string.Format("<ARTI action=\"{0}\" key=\"ARTCODE\"><Set><ARTCODE>{1}</ARTCODE><NAME>{2}</NAME></Set></ARTI>", action, number, name);
		}

		private static string Customer(string city, string number, string email)
		{
			// An empty city gives a component with no key or searchField attribute.
			string find = city == "" ? "" : " key=\"CUSTCODE\" searchField=\"EMAIL\"";
			return string.Format("<CUST{0}><Set><CUSTCODE>{1}</CUSTCODE><EMAIL>{2}</EMAIL><CITY>{3}</CITY></Set></CUST>", find, number, email, city);
		}
	}
}
