/*
 * Splits text on newlines into rows of trimmed fields. A row starting with "GUID" becomes Header,
 * and rows starting with "sep=" are dropped. Every other row, including an empty trailing line, is
 * added to Lines in order.
 */
using System.Collections.Generic;

namespace Caldavo
{
    public class CsvIndex
    {
        private string rawData = string.Empty;

        public string[] Header;
        public List<string[]> Lines = new List<string[]>();

        public CsvIndex(string data)
        {
            rawData = data;
            string[] lines = data.Split('\n');

            if (lines.Length > 0)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("GUID"))
                    {
                        Header = ParseLine(lines[i]);
                    }
                    else if (!lines[i].StartsWith("sep="))
                    {
                        Lines.Add(ParseLine(lines[i]));
                    }
                }
            }
        }

        private string[] ParseLine(string line)
        {
            // The separator is chosen per line: any semicolon makes ';' the delimiter, so commas
            // inside that row stay within fields.
            char sep = line.Contains(";") ? ';' : ',';
            string[] results = line.Split(sep);

            for (int i = 0; i < results.Length; i++)
            {
                if (!string.IsNullOrEmpty(results[i]))
                {
                    // Trimming also strips a '\r' left at the end of a row by CRLF text after the
                    // '\n' split.
                    results[i] = results[i].Trim();
                }
            }

            return results;
        }

        private string Concatenate(string[] line)
        {
            string ret = string.Empty;

            for (int i = 0; i < line.Length; i++)
            {
                ret += line[i];
            }

            return ret;
        }
    }
}
