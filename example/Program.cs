using System;
using System.IO;

using MimeKit.Text;

namespace Example {
	/// <summary>
	/// Prints an HTML file converted to plain text, a line "---", then the file converted to Markdown.
	/// </summary>
	static class Program
	{
		static int Main (string[] args)
		{
			if (args.Length != 1) {
				Console.Error.WriteLine ("Usage: dotnet run --project example -- FILE");
				return 1;
			}

			var html = File.ReadAllText (args[0]);

			Console.Out.NewLine = "\n";
			new HtmlToText ().Convert (new StringReader (html), Console.Out);
			Console.Out.WriteLine ();
			Console.Out.WriteLine ("---");
			new HtmlToMarkdown ().Convert (new StringReader (html), Console.Out);

			return 0;
		}
	}
}
