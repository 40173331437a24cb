// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example: the T-SQL to SQLite rewrites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.SqlServer
{
    /// <summary>Text helpers: statement splitting and the few T-SQL forms rewritten for SQLite.</summary>
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        /// <summary>
        /// Returns a copy of the text of the same length where quoted strings, [identifiers] and parenthesised parts
        /// are replaced by '_' and comments by spaces, so top-level keywords and separators can be found by position.
        /// <paramref name="withoutComments"/> is the original text with only the comments blanked.
        /// </summary>
        public static string Mask(string text, out string withoutComments)
        {
            var mask = text.ToCharArray();
            var plain = text.ToCharArray();
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                var end = -1;
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    end = text.IndexOf('\n', i);
                    end = (end < 0 ? text.Length : end) - 1;
                    for (var j = i; j <= end; j++) mask[j] = plain[j] = ' ';
                    i = end;
                    continue;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? text.Length - 1 : end + 1;
                    for (var j = i; j <= end; j++) mask[j] = plain[j] = ' ';
                    i = end;
                    continue;
                }
                if (c == '\'' || c == '"' || c == '[')
                {
                    end = text.IndexOf(c == '[' ? ']' : c, i + 1);
                    end = end < 0 ? text.Length - 1 : end;
                    for (var j = i; j <= end; j++) mask[j] = '_';
                    i = end;
                    continue;
                }
                if (c == '(') depth++;
                if (depth > 0) mask[i] = '_';
                if (c == ')' && depth > 0) depth--;
            }
            withoutComments = new string(plain);
            return new string(mask);
        }

        /// <summary>Splits text at top-level separators; parts that hold nothing but whitespace and comments are dropped.</summary>
        public static List<string> Split(string text, char separator)
        {
            var mask = Mask(text, out var plain);
            var parts = new List<string>();
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && mask[i] != separator) continue;
                if (mask.Substring(start, i - start).Trim().Length > 0) parts.Add(plain.Substring(start, i - start).Trim());
                start = i + 1;
            }
            return parts;
        }

        public static string FirstWord(string statement) =>
            Regex.Match(statement, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();

        /// <summary>The SELECT list items (up to the top-level FROM) or RETURNING items, or null.</summary>
        public static List<string> ResultExpressions(string statement)
        {
            var mask = Mask(statement, out _);
            var select = Regex.Match(mask, @"^\s*SELECT\s+(DISTINCT\s+)?", Options);
            if (select.Success)
            {
                var from = Regex.Match(mask, @"\bFROM\b", Options);
                var end = from.Success ? from.Index : statement.Length;
                return Split(statement.Substring(select.Length, end - select.Length), ',');
            }
            var returning = Regex.Match(mask, @"\bRETURNING\b", Options);
            return returning.Success ? Split(statement.Substring(returning.Index + returning.Length), ',') : null;
        }

        /// <summary>The few T-SQL forms rewritten: [dbo]., OFFSET/FETCH, OUTPUT INSERTED.x, rowversion on UPDATE.</summary>
        public static string Rewrite(string statement, Func<string, string> rowVersionColumn)
        {
            statement = Regex.Replace(statement, @"\[dbo\]\.|\bdbo\.", "", Options);
            statement = Regex.Replace(statement,
                @"\bOFFSET\s+(@\w+|\d+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(@\w+|\d+)\s+ROWS?\s+ONLY\b", "LIMIT $2 OFFSET $1", Options);

            const string inserted = @"INSERTED\.(?:\w+|\[[^\]]+\])";
            var output = Regex.Match(statement, $@"\bOUTPUT\s+({inserted}(?:\s*,\s*{inserted})*)", Options);
            if (output.Success)
            {
                var columns = Regex.Replace(output.Groups[1].Value, @"INSERTED\.", "", Options);
                statement = statement.Remove(output.Index, output.Length).TrimEnd() + " RETURNING " + columns;
            }

            var update = Regex.Match(statement, @"^\s*UPDATE\s+(\[[^\]]+\]|\w+)\s+SET\s+", Options);
            if (update.Success && rowVersionColumn(update.Groups[1].Value.Trim('[', ']')) is { } version)
            {
                statement = statement.Insert(update.Index + update.Length, $"[{version}] = ix_rowversion(), ");
            }
            return statement;
        }

        /// <summary>
        /// Maps a T-SQL CREATE TABLE to SQLite: types kept as declared ((max) as (-1)), NEWID() default, IDENTITY and
        /// rowversion through the registered functions, COLLATE NOCASE on text and uniqueidentifier columns.
        /// </summary>
        public static string CreateTable(string statement, Action<string, string> identity)
        {
            var table = Regex.Match(statement, @"^\s*CREATE\s+TABLE\s+(\[[^\]]+\]|[\w.]+)\s*\((.*)\)\s*$", Options);
            if (!table.Success) return statement;
            var name = table.Groups[1].Value.Trim('[', ']');

            var items = Split(table.Groups[2].Value, ',').Select(item =>
            {
                var column = Regex.Match(item, @"^(\[[^\]]+\]|\w+)\s+(\w+)(\s*\([^)]*\))?(.*)$", Options);
                if (!column.Success || Regex.IsMatch(item, @"^(PRIMARY|UNIQUE|CONSTRAINT|FOREIGN|CHECK)\b", Options)) return item;

                var columnName = column.Groups[1].Value.Trim('[', ']');
                var type = column.Groups[2].Value.ToLowerInvariant();
                var size = Regex.Replace(column.Groups[3].Value, @"\bmax\b", "-1", Options);
                var rest = Regex.Replace(column.Groups[4].Value, @"\bDEFAULT\s+(\w+\s*\(\s*\))", "DEFAULT ($1)", Options);
                if (Regex.IsMatch(rest, @"\bIDENTITY\b", Options))
                {
                    rest = Regex.Replace(rest, @"\bIDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "", Options) + $" DEFAULT (ix_identity('{name}'))";
                    identity(name, columnName);
                }
                if (type is "rowversion" or "timestamp") rest += " DEFAULT (ix_rowversion())";
                if (type is "nvarchar" or "nchar" or "varchar" or "char" or "uniqueidentifier") rest += " COLLATE NOCASE";
                return $"[{columnName}] {type}{size}{rest}";
            });

            return $"CREATE TABLE IF NOT EXISTS [{name}] ({string.Join(", ", items)})";
        }
    }
}
