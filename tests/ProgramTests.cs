/*
 * Runs Program.Main end to end on temporary files and checks its exit codes: 0 when conversion
 * succeeds, 1 when it fails and 2 for a wrong argument count. For 0 and 1 the same code must also
 * be written to a status file next to the output.
 */
using ClosedXML.Excel;
using System.IO;
using Xunit;

namespace Quanotra.ExcelGen.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void ConvertFillsHiddenSheetsAndKeepsTemplate()
		{
			var files = new Files ("Sample export\n<NATURES>\n3000\tSalaires\t12.5\n</NATURES>\n");

			Assert.Equal (0, Program.Main (new[] { files.Template, files.Output, files.Data }));

			// The status file path is the output path with its extension changed to .out, so
			// output.xlsm gives output.out.
			Assert.Equal ("0", File.ReadAllText (Path.ChangeExtension (files.Output, ".out")).Trim ());
			using (var workbook = new XLWorkbook (files.Output))
			{
				Assert.Equal ("template", workbook.Worksheet ("Report").Cell ("A1").GetString ());
				Assert.Equal (XLWorksheetVisibility.Visible, workbook.Worksheet ("Report").Visibility);
				var compta = workbook.Worksheet ("COMPTA");
				Assert.Equal (XLWorksheetVisibility.Hidden, compta.Visibility);
				Assert.Equal ("Salaires", compta.Cell ("B1").GetString ());
			}
		}

		/// <summary>
		/// The cases are an unknown tag, a close tag with no open tag, an open tag inside a section
		/// that is already open, a repeated key in TEXTS, and null, for which Files writes no data
		/// file.
		/// </summary>
		[Theory]
		[InlineData ("<UNKNOWN>\n")]
		[InlineData ("</TEXTS>\n")]
		[InlineData ("<TEXTS>\n<INFO>\n")]
		[InlineData ("<TEXTS>\n1\ta\n1\tb\n</TEXTS>\n")]
		[InlineData (null)]
		public void FailedConversionWritesOne(string data)
		{
			var files = new Files (data);

			Assert.Equal (1, Program.Main (new[] { files.Template, files.Output, files.Data }));

			Assert.Equal ("1", File.ReadAllText (Path.ChangeExtension (files.Output, ".out")).Trim ());
		}

		[Fact]
		public void WrongArgumentsReturnTwo()
		{
			// An empty reader makes any read of standard input during the call reach end of input
			// at once.
			System.Console.SetIn (new StringReader (""));

			Assert.Equal (2, Program.Main (new[] { "template.xlsm", "output.xlsm" }));
		}
	}
}
