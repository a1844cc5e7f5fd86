using ClosedXML.Excel;
using System;
using System.IO;
using System.Text;

namespace Quanotra.ExcelGen.Tests
{
	/// <summary>
	/// Writes a small template and a windows-1252 data file into a fresh temp folder.
	/// </summary>
	internal sealed class Files
	{
		public Files(string data, Action<XLWorkbook> fillTemplate = null)
		{
			var dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			Directory.CreateDirectory (dir);
			Template = Path.Combine (dir, "template.xlsm");
			Output = Path.Combine (dir, "output.xlsm");
			Data = Path.Combine (dir, "data.txt");

			using (var workbook = new XLWorkbook ())
			{
				workbook.Worksheets.Add ("Report").Cell ("A1").Value = "template";
				fillTemplate?.Invoke (workbook);
				workbook.SaveAs (Template);
			}
			if (data != null)
			{
				Encoding.RegisterProvider (CodePagesEncodingProvider.Instance);
				File.WriteAllText (Data, data.Replace ("\n", "\r\n"), Encoding.GetEncoding (1252));
			}
		}

		public string Template { get; }
		public string Output { get; }
		public string Data { get; }

		/// <summary>
		/// Runs the transformer as Program.Main joins it and opens what it saved.
		/// </summary>
		public XLWorkbook Convert()
		{
			using (var transformer = new WorkbookTransformer ())
			{
				transformer.LoadTemplate (Template);
				transformer.ReadCresusData (Data);
				transformer.SaveAs (Output);
			}
			return new XLWorkbook (Output);
		}
	}
}
