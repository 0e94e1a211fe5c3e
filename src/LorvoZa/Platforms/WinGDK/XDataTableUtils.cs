/*
 * Reads and writes comma- or tab-delimited tables as jagged string arrays, and inspects existing
 * files to infer how they were written. The public read and write methods only choose the
 * delimiter and, for files, do the file I/O. All parsing goes through ReadTable and all output
 * goes through WriteTable, and both use an XDataTableOptions instance, or the shared Default when
 * null is passed. Parsed tables are padded by NormalizeJaggedArray so every row has the same
 * width, and Transpose relies on that padding too. The detection helpers return values that
 * correspond to the Encoding, ForceFullQuoting and QuoteEmptyCells options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LorvoZa.Platforms.WinGDK
{
     /// <summary>
     /// Settings used by both reading and writing; wherever a null options argument is passed,
     /// Default is used instead.
     /// </summary>
     public class XDataTableOptions
    {
        /// <summary>
        /// Filler for cells added when a parsed or transposed row is shorter than the widest row.
        /// </summary>
        public string MissingColumnValue { get; set; } = string.Empty;
        /// <summary>
        /// Trimming is applied to each finished cell, so spaces that were inside quotes are removed
        /// too.
        /// </summary>
        public bool TrimCells { get; set; } = true;
        /// <summary>
        /// The true argument makes this encoding write a UTF-8 byte order mark when WriteCSV or
        /// WriteTSV saves a file.
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(true);

        // Quoting logic 
        public bool QuoteEmptyCells { get; set; } = false;
        /// <summary>
        /// Quotes every non-blank cell; blank or null cells are quoted only when QuoteEmptyCells is
        /// also true, because WriteTable checks the two together.
        /// </summary>
        public bool ForceFullQuoting { get; set; } = false;

        /// <summary>
        /// One shared, mutable instance: changing its properties changes the behaviour of every
        /// call that passes null options.
        /// </summary>
        public static readonly XDataTableOptions Default = new XDataTableOptions();
    }

    public static class XDataTableUtils
    {
        public static string[][] ReadCSV(string filepath, XDataTableOptions options = null)
        {
            string content = File.ReadAllText(filepath);
            return ReadCSVContent(content, options);
        }
        public static string[][] ReadCSVContent(string content, XDataTableOptions options = null)
        {
            return ReadTable(content, ',', options);
        }

        public static string[][] ReadTSV(string filepath, XDataTableOptions options = null)
        {
            string content = File.ReadAllText(filepath);
            return ReadTSVContent(content, options);
        }
        public static string[][] ReadTSVContent(string content, XDataTableOptions options = null)
        {
            return ReadTable(content, '\t', options);
        }
        
        public static void WriteCSV(string filepath, string[][] table, XDataTableOptions options = null)
        {
            XDataTableOptions opt = options ?? XDataTableOptions.Default;
            // WriteCSVContent gets the already resolved options, so the text and the file encoding
            // come from the same settings.
            File.WriteAllText(filepath, WriteCSVContent(table, opt), opt.Encoding);
        }
        public static string WriteCSVContent(string[][] table, XDataTableOptions options = null)
        {
            return WriteTable(table, ',', options);
        }

        
        public static void WriteTSV(string filepath, string[][] table, XDataTableOptions options = null)
        {
            XDataTableOptions opt = options ?? XDataTableOptions.Default;
            File.WriteAllText(filepath, WriteTSVContent(table, opt), opt.Encoding);
        }
        public static string WriteTSVContent(string[][] table, XDataTableOptions options = null)
        {
            return WriteTable(table, '\t', options);
        }

        public static Encoding DetectEncoding(string filepath)
        {
            // A missing file yields UTF-8 instead of an exception.
            if (!File.Exists(filepath)) return Encoding.UTF8;
            // Encoding.Default is only the fallback; with byte order mark detection on, a UTF-8,
            // UTF-16 or UTF-32 BOM at the start of the file overrides it.
            using (var reader = new StreamReader(filepath, Encoding.Default, true))
            {
                // CurrentEncoding reflects the detected BOM only after the reader has read from
                // the stream, so Peek forces that first read.
                reader.Peek();
                return reader.CurrentEncoding;
            }
        }

        public static bool HasUTF8BOM(string filepath)
        {
            // The preamble is checked because UTF8Encoding instances with and without a BOM are
            // the same type.
            return DetectEncoding(filepath) is UTF8Encoding utf8 && utf8.GetPreamble().Length > 0;
        }
        
        public static bool IsFullQuotingCSV(string filepath)
        {
            string content = File.ReadAllText(filepath);
            return IsFullQuotingContent(content, ',');
        }
        
        public static bool IsFullQuotingTSV(string filepath)
        {
            string content = File.ReadAllText(filepath);
            return IsFullQuotingContent(content, '\t');
        }

        public static bool IsQuotingEmptyCellsCSV(string filepath)
        {
            string content = File.ReadAllText(filepath);
            return IsQuotingEmptyCells(content, ',');
        }
        
        public static bool IsQuotingEmptyCellsTSV(string filepath)
        {
            string content = File.ReadAllText(filepath);
            return IsQuotingEmptyCells(content, '\t');
        }

        public static string[][] Transpose(this string[][] table, XDataTableOptions options = null)
        {
            // Null or empty input is returned as the same reference, not as a copy.
            if (table == null || table.Length == 0) return table;

            // Ragged rows are padded first: [[a,b],[c]] becomes [[a,b],[c,""]] and then transposes
            // to [[a,c],[b,""]] with the default MissingColumnValue.
            var normalizedTable = NormalizeJaggedArray(table.ToList(), options);

            int rowCount = normalizedTable.Length;
            // Row 0 gives the width of every row because normalisation made all rows equally long.
            int colCount = normalizedTable[0].Length;

            // All output arrays are new, so the input table is not modified even though
            // normalisation may reuse its rows.
            string[][] transposed = new string[colCount][];

            for (int c = 0; c < colCount; c++)
            {
                transposed[c] = new string[rowCount];
                for (int r = 0; r < rowCount; r++)
                {
                    transposed[c][r] = normalizedTable[r][c];
                }
            }

            return transposed;
        }

        private static bool IsQuotingEmptyCells(string content, char delimiter)
        {
            if (string.IsNullOrWhiteSpace(content)) return false;
            
            int quotedEmptyCells = 0;
            int unquotedEmptyCells = 0;
            
            // RemoveEmptyEntries drops blank lines and the empty piece between CR and LF, so CRLF
            // line endings are not counted as extra empty cells.
            string[] lines = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (string line in lines)
            {
                // This is a plain split that ignores quoting, so a delimiter inside quoted text
                // also splits the cell.
                string[] cells = line.Split(delimiter);
                foreach (string cell in cells)
                {
                    string trimmed = cell.Trim();
                    // After trimming, only a cell that is exactly two quote characters counts as
                    // quoted-empty; a cell of spaces counts as unquoted-empty.
                    if (trimmed == "\"\"") quotedEmptyCells++;
                    else if (string.IsNullOrEmpty(trimmed)) unquotedEmptyCells++;
                }
            }

            if (quotedEmptyCells + unquotedEmptyCells == 0) return false;
            
            // Ties return false: "",a, holds one quoted-empty and one unquoted-empty cell.
            return quotedEmptyCells > unquotedEmptyCells;
        }

        private static bool IsFullQuotingContent(string content, char delimiter)
        {
            // A quote-aware scan that counts only fields with visible text, so blank fields and
            // fields that are just a pair of quotes count toward neither total.
            if (string.IsNullOrWhiteSpace(content)) return false;

            int quotedCells = 0;
            int unquotedCells = 0;
            
            bool inQuotes = false;
            bool currentFieldHasQuotes = false;
            bool currentFieldHasText = false;
            
            int length = content.Length;

            // Closes over the counters and flags; it runs at each delimiter and LF outside quotes
            // and once after the loop, and it always resets the per-field flags.
            void CommitField()
            {
                if (currentFieldHasText)
                {
                    if (currentFieldHasQuotes) quotedCells++;
                    else unquotedCells++;
                }
                
                currentFieldHasQuotes = false;
                currentFieldHasText = false;
            }

            for (int i = 0; i < length; i++)
            {
                char c = content[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Peak ahead to see if it is an escaped quote
                        if (i + 1 < length && content[i + 1] == '"')
                        {
                            i++; // Skip the escaped quote
                            // An escaped quote counts as text, so a field holding only an escaped
                            // quote is still counted as quoted.
                            currentFieldHasText = true;
                        }
                        else
                        {
                            inQuotes = false; // Closing quote
                        }
                    }
                    else
                    {
                        currentFieldHasText = true;
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inQuotes = true;
                        // Any opening quote marks the field as quoted, even when it comes after
                        // unquoted text.
                        currentFieldHasQuotes = true;
                    }
                    else if (c == delimiter)
                    {
                        CommitField();
                    }
                    else if (c == '\n') // Newline without CR
                    {
                        CommitField();
                    }
                    else if (c != '\r' && !char.IsWhiteSpace(c))
                    {
                        // CR and whitespace outside quotes are not text, so spaces around a quoted
                        // value leave that field counted as quoted.
                        currentFieldHasText = true;
                    }
                }
            }
            
            // Commit the final field at the end of the file
            CommitField();

            int totalCells = quotedCells + unquotedCells;
            if (totalCells == 0) return false; 

            double threshold = 0.80;
            double quotedRatio = (double)quotedCells / totalCells;
            
            // The comparison is strictly greater: 4 quoted of 5 gives exactly 0.8 and returns
            // false, while 5 of 6, about 0.83, returns true.
            return quotedRatio > threshold;
        }

        private static string[][] ReadTable(string content, char delimiter, XDataTableOptions options)
        {
            // Single pass over the whole text; a quote outside quotes starts quoted mode at any
            // position, so ab"c,d"e reads as the one cell abc,de.
            if (string.IsNullOrEmpty(content)) return Array.Empty<string[]>();

            var opt = options ?? XDataTableOptions.Default;
            var rows = new List<string[]>();
            var currentRow = new List<string>();
            var currentCell = new StringBuilder();
            
            bool inQuotes = false;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Inside quotes a doubled quote is a literal quote, and every other
                        // character, including delimiters, CR and LF, stays in the cell.
                        if (i + 1 < content.Length && content[i + 1] == '"')
                        {
                            currentCell.Append('"'); // Escaped quote
                            i++; 
                        }
                        else
                        {
                            inQuotes = false; // End of quoted cell
                        }
                    }
                    else
                    {
                        currentCell.Append(c);
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else if (c == delimiter)
                    {
                        string cellValue = currentCell.ToString();
                        // Trimming runs on the finished cell value, so with TrimCells on it also
                        // strips spaces that were inside quotes.
                        currentRow.Add(opt.TrimCells ? cellValue.Trim() : cellValue);
                        currentCell.Clear();
                    }
                    else if (c == '\n')
                    {
                        // Outside quotes LF ends the row, and CR is dropped below, so CRLF and LF
                        // text parse the same way; a blank line yields a row with one empty cell.
                        string cellValue = currentCell.ToString();
                        currentRow.Add(opt.TrimCells ? cellValue.Trim() : cellValue);
                        rows.Add(currentRow.ToArray());
                        currentRow.Clear();
                        currentCell.Clear();
                    }
                    else if (c != '\r') 
                    {
                        currentCell.Append(c);
                    }
                }
            }

            // Catch any remaining data at the end of the file
            if (currentCell.Length > 0 || currentRow.Count > 0)
            {
                // The check above means a trailing LF adds no empty final row, while text ending
                // in a delimiter, such as a, still gets its trailing empty cell.
                string cellValue = currentCell.ToString();
                currentRow.Add(opt.TrimCells ? cellValue.Trim() : cellValue);
                rows.Add(currentRow.ToArray());
            }

            // Rows of different lengths are padded, so a,b LF c gives [[a,b],[c,""]].
            return NormalizeJaggedArray(rows, opt);
        }

        private static string WriteTable(string[][] table, char delimiter, XDataTableOptions options)
        {
            if (table == null || table.Length == 0) return string.Empty;

            var opt = options ?? XDataTableOptions.Default;
            var sb = new StringBuilder();

            // Rows are written at their own lengths without padding, and every row, the last one
            // included, ends with Environment.NewLine from AppendLine.
            foreach (string[] row in table)
            {
                for (int j = 0; j < row.Length; j++)
                {
                    // Null cells are written as empty.
                    string cell = row[j] ?? string.Empty;
                    
                    bool needsQuotes;

                    if (string.IsNullOrWhiteSpace(cell))
                    {
                        // Blank cells, including whitespace-only ones, are written unchanged
                        // unless both ForceFullQuoting and QuoteEmptyCells are set.
                        needsQuotes = opt.ForceFullQuoting && opt.QuoteEmptyCells;
                    }
                    else
                    {
                        // A CR or LF forces quotes so that ReadTable keeps the line break inside
                        // the cell.
                        needsQuotes = opt.ForceFullQuoting 
                                   || cell.Contains(delimiter) 
                                   || cell.Contains('"') 
                                   || cell.Contains('\n') 
                                   || cell.Contains('\r');
                    }

                    if (needsQuotes)
                    {
                        sb.Append('"');
                        // Inner quotes are doubled to match the reader, so a"b is written as
                        // "a""b".
                        sb.Append(cell.Replace("\"", "\"\""));
                        sb.Append('"');
                    }
                    else
                    {
                        sb.Append(cell);
                    }

                    if (j < row.Length - 1)
                    {
                        sb.Append(delimiter);
                    }
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static string[][] NormalizeJaggedArray(List<string[]> rows, XDataTableOptions options)
        {
            // This guard is needed because Max throws on an empty sequence.
            if (rows.Count == 0) return Array.Empty<string[]>();

            var opt = options ?? XDataTableOptions.Default;
            int maxColumns = rows.Max(r => r.Length);
            var normalized = new string[rows.Count][];

            for (int i = 0; i < rows.Count; i++)
            {
                // Rows already at full width are reused without copying, so the result may share
                // row arrays with the input list.
                if (rows[i].Length == maxColumns)
                {
                    normalized[i] = rows[i];
                }
                else
                {
                    // Shorter rows are copied into new arrays and filled out with
                    // MissingColumnValue, so [c] becomes [c,""] with the default value.
                    var paddedRow = new string[maxColumns];
                    Array.Copy(rows[i], paddedRow, rows[i].Length);
                    for (int j = rows[i].Length; j < maxColumns; j++)
                    {
                        paddedRow[j] = opt.MissingColumnValue;
                    }
                    normalized[i] = paddedRow;
                }
            }

            return normalized;
        }
    }
}
