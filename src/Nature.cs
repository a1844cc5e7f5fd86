/*
 * Parses one tab-separated row of a natures section into a number, a name and a list of amounts.
 * It can also tell whether the row is a sub-nature of another row by its number, and add another
 * row's amounts into this one.
 */
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Globalization;

namespace Quanotra.ExcelGen
{
	public sealed class Nature
	{
		public Nature (string line)
		{
			Montants = new List<double> ();
			var data = line.SplitTabbedLine ();

			int index = 0;
			foreach (var segment in data)
			{
				if (index == 0)
				{
					Numero = segment;
				}
				else if (index == 1)
				{
					Nom = segment;
				}
				else
				{
					// A field that does not parse as an invariant number still adds 0, so each
					// amount keeps its column position.
					double.TryParse (segment, NumberStyles.Number, CultureInfo.InvariantCulture, out var montant);
					Montants.Add (montant);
				}

				index++;
			}
		}

		public string Numero
		{
			get;
			private set;
		}

		public string Nom
		{
			get;
			private set;
		}

		public List<double> Montants
		{
			get;
			private set;
		}

		public bool IsSubNatureOf (Nature nature)
		{
			if (nature.Numero[0] != this.Numero[0])
			{
				return false;
			}
			// True only for a seven-character number with a dot at index 4 whose first four
			// characters equal the other number, e.g. 3101.01 under 3101. An empty number throws
			// when index 0 is read.
			return this.Numero.Length == 7 && this.Numero[4] == '.' && this.Numero.Substring (0, 4) == nature.Numero;
		}

		public void AddMontants (Nature nature)
		{
			// The loop runs over this row's amounts, so the other row needs at least as many.
			for (int i = 0; i<Montants.Count; i++)
			{
				Montants[i] += nature.Montants[i];
			}

		}
	}
}
