using System.Collections.Generic;
using System.Text;

/// <summary>
/// Splits CSV text into a grid of cells.
/// </summary>
public static class CSVReader
{
	/// <summary>
	/// The grid is indexed [column, row] and has one more column than the widest line and one more
	/// row than there are lines, both left empty; cells past the end of a shorter line are null.
	/// A field in double quotes may hold commas and line breaks, and "" inside it is one quote.
	/// </summary>
	public static string[,] SplitCsvGrid(string csvText)
	{
		List<List<string>> lines = new List<List<string>>();
		List<string> line = new List<string>();
		StringBuilder field = new StringBuilder();
		bool quoted = false;
		int width = 0;

		for (int i = 0; i <= csvText.Length; i++)
		{
			char c = i < csvText.Length ? csvText[i] : '\n';
			if (quoted)
			{
				if (c == '"' && i + 1 < csvText.Length && csvText[i + 1] == '"')
				{
					field.Append('"');
					i++;
				}
				else if (c == '"')
					quoted = false;
				else
					field.Append(c);
			}
			else if (c == '"')
				quoted = true;
			else if (c == ',')
			{
				line.Add(field.ToString());
				field.Length = 0;
			}
			else if (c == '\n')
			{
				if (field.Length > 0 || line.Count > 0)
					line.Add(field.ToString());
				field.Length = 0;
				lines.Add(line);
				width = System.Math.Max(width, line.Count);
				line = new List<string>();
			}
			else if (c != '\r')
				field.Append(c);
		}

		string[,] grid = new string[width + 1, lines.Count + 1];
		for (int y = 0; y < lines.Count; y++)
		{
			for (int x = 0; x < lines[y].Count; x++)
				grid[x, y] = lines[y][x];
		}
		return grid;
	}
}
