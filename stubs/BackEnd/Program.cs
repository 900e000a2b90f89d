// Stand-in for the web shop's back end, which can't be had here: an HTTP listener on loopback that takes what
// ServiceAgent sends, stores it in a folder and prints a line for each request.
//   POST /CustomerNumber?contactId=ID   body: the Visma customer number; appended to CustomerNumbers.txt as "ID<tab>number"
//   POST /HANDLER?fileName=NAME         body: an exported file; stored as HANDLER/NAME
// Usage: BackEnd [prefix, default http://127.0.0.1:8085/] [folder, default backend]
using System;
using System.IO;
using System.Net;

namespace BackEnd
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
			string folder = args.Length > 1 ? args[1] : "backend";
			Directory.CreateDirectory(folder);

			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Back end stand-in listening. [Prefix: \"{0}\" Folder: \"{1}\"]", prefix, Path.GetFullPath(folder));

			while (true) {
				HttpListenerContext context = listener.GetContext();
				HttpListenerRequest request = context.Request;
				string handler = request.Url.AbsolutePath.Trim('/');
				string contactId = request.QueryString["contactId"];
				string fileName = request.QueryString["fileName"];
				string body = new StreamReader(request.InputStream).ReadToEnd();

				if (handler == "CustomerNumber" && !string.IsNullOrEmpty(contactId)) {
					File.AppendAllText(Path.Combine(folder, "CustomerNumbers.txt"), contactId + "\t" + body + "\n");
					Console.WriteLine("Customer number saved. [ContactId: \"{0}\" CustomerNumber: \"{1}\"]", contactId, body);
				} else if (handler.Length > 0 && !string.IsNullOrEmpty(fileName)) {
					string handlerFolder = Path.Combine(folder, Path.GetFileName(handler));
					Directory.CreateDirectory(handlerFolder);
					File.WriteAllText(Path.Combine(handlerFolder, Path.GetFileName(fileName)), body);
					Console.WriteLine("File uploaded. [Handler: \"{0}\" FileName: \"{1}\" Bytes: \"{2}\"]", handler, fileName, body.Length);
				} else {
					context.Response.StatusCode = 400;
					Console.WriteLine("Request refused. [Url: \"{0}\"]", request.Url);
				}

				context.Response.Close();
			}
		}
	}
}
