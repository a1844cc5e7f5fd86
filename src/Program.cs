/*
 * Command-line entry point that takes a template workbook, an output path and a data file. It runs
 * WorkbookTransformer's load, read and save steps in that order. The outcome is reported both as
 * the exit code and in a side file next to the output. Any exception is printed in red and gives
 * code 1, while a wrong argument count returns 2 without writing the side file.
 */
using ClosedXML.Excel;
using System;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Quanotra.ExcelGen
{
	public class Program
	{
		/// <summary>
		/// The side file holds only the numeric code: 0 for success, 1 for failure.
		/// </summary>
		static void WriteErrorOutput (int errorcode, string errorfile)
		{
			Console.WriteLine ("Writing error file {0}", errorfile);
			using (StreamWriter writer = new StreamWriter (errorfile))
			{
				writer.WriteLine (errorcode);
			}
		}

		public static int Main(string[] args)
		{
			// On Unix-like systems .NET takes the temp folder from TMPDIR, so this steers the temp
			// file made by SaveAs to the TMP folder.
			Environment.SetEnvironmentVariable ("TMPDIR", Environment.GetEnvironmentVariable ("TMP"));
			var versionnumber = typeof (Program).Assembly.FullName.Split (new[] { ',' })[1].Split (new[] { '=' })[1];
			Console.WriteLine (@"Crésus ExcelGen {0}", versionnumber);
			Console.WriteLine ();
			if (args.Length != 3 && args.Length != 4)
			{
				Console.WriteLine ("Please provide following arguments: input.xlsm output.xlsm data.txt [-waitaftererror]");
				// Waits for Enter so the usage text stays readable before the window closes.
				Console.ReadLine ();
				return 2;
			}
			// A fourth argument other than -waitaftererror is accepted and ignored.
			var waitAfterError = args.Length == 4 && args[3] == "-waitaftererror";

			// Invariant culture makes number parsing and formatting use '.' as the decimal
			// separator whatever the machine settings.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			// e.g. out.xlsm gives out.out; the file is written on both success and failure.
			var exitexcelfile = Path.ChangeExtension(args[1], ".out");

			try
			{
				Console.Title =
					"Crésus ExcelGen " + GetVersion ();
				var templatePath = args[0];
				var outputPath = args[1];
				var dataPath = args[2];

				using (var workbookTransformer = new WorkbookTransformer ())
				{
					workbookTransformer.LoadTemplate (templatePath);
					workbookTransformer.ReadCresusData (dataPath);
					workbookTransformer.SaveAs (outputPath);
				}
			}
			catch (Exception ex)
			{
				var oldColor = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine (ex.Message);
				Console.ForegroundColor = oldColor;
				Console.WriteLine ();
				if (waitAfterError)
				{
					Console.ReadLine ();
				}

				Console.WriteLine ("Error during conversion");
				WriteErrorOutput (1, exitexcelfile);
				return 1;
			}

			Console.WriteLine ("Conversion was successful");
			WriteErrorOutput (0, exitexcelfile);
			return 0;
		}

		private static string GetVersion()
		{
			return Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
		}
	}
}
