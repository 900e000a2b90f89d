using System.Xml;
using System.Xml.Xsl;

namespace Selletec.ErpLink.Contracts
{
	/// <summary>
	/// The ERP program that a link imports into.
	/// </summary>
	public enum ImportProgram
	{
		Spcs
	}

	/// <summary>
	/// How much is logged; each level logs the ones before it too.
	/// </summary>
	public enum LogLevel
	{
		Error,
		Warning,
		Info,
		Debug
	}

	/// <summary>
	/// A connection to the ERP that is opened before work and closed after it.
	/// </summary>
	public interface ISession
	{
		void Open();
		void Close();
	}

	public interface IImporter
	{
		/// <summary>
		/// Imports an order and returns its sales order number.
		/// </summary>
		string Import(XmlDocument order);
	}

	public interface IExporter
	{
		void Export(ExportQuery query);
	}

	/// <summary>
	/// An importer that gives the import XSLT its extension objects.
	/// </summary>
	public interface IExtensionProvider
	{
		void AddXsltExtensions(XsltArgumentList argumentList);
	}
}
