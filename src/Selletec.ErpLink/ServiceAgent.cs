using System;
using System.Net.Http;

namespace Selletec.ErpLink
{
	/// <summary>
	/// The program's client of the web shop's back end.
	/// </summary>
	public class ServiceAgent
	{
		private const string CUSTOMER_NUMBER_HANDLER = "CustomerNumber";

		private static readonly HttpClient _client = new HttpClient();

		private readonly string _backEndUrl;

		/// <summary>
		/// The agent that the program's start made from Settings.xml.
		/// </summary>
		public static ServiceAgent Current { get; set; }


		public ServiceAgent(string backEndUrl)
		{
			_backEndUrl = backEndUrl;
		}

		/// <summary>
		/// Tells the back end the Visma customer number of a web-shop contact.
		/// </summary>
		public void SaveCustomerNumber(string contactId, string customerNumber)
		{
			Post(CUSTOMER_NUMBER_HANDLER + "?contactId=" + Uri.EscapeDataString(contactId), customerNumber);
		}

		/// <summary>
		/// Uploads an exported file to a handler of the back end.
		/// </summary>
		public void UploadFile(string handlerName, string fileName, string content)
		{
			Post(Uri.EscapeDataString(handlerName) + "?fileName=" + Uri.EscapeDataString(fileName), content);
		}

		private void Post(string path, string content)
		{
			if (string.IsNullOrEmpty(_backEndUrl)) throw new InvalidOperationException("BackEndUrl is not defined in the Settings.xml.");

			var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_backEndUrl), path)) { Content = new StringContent(content) };
			using (HttpResponseMessage response = _client.Send(request)) {
				response.EnsureSuccessStatusCode();
			}
		}
	}
}
