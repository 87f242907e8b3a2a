/*
 * Builds the reverse of one generated SQL command by pattern matching: a created table becomes a
 * drop table, and an added constraint or column becomes a drop of that item. Anything else yields
 * an empty string. Only the first match of each pattern is used, and matching is case-sensitive,
 * so only lowercase "create table [Name]" and "alter table [Name]" forms are recognized.
 */
using System;
using System.Text.RegularExpressions;

using DaldeLia.Core;

namespace DaldeLia.Nhib.MigratorFoo
{
    public class SimpleMigrationInverter : IMigrationInverter
    {
        /// <summary>
        /// Captures the bracketed table name; names holding characters outside letters, digits and
        /// underscore do not match.
        /// </summary>
        private const string CreateTableRegex = @"create table \[([\w\d_]+)\]";

        private const string AlterTableRegex = @"alter table \[([\w\d_]+)\]";
        private const string AddConstraintRegex = @"add constraint ([\w\d_]+)";
        /// <summary>
        /// Requires a captured name of at least two characters.
        /// </summary>
        private const string AddColumnRegex = @"add (\w[\w\d_]+)";

        public string InvertCommand(string script)
        {
            if (Regex.IsMatch(script, CreateTableRegex))
            {
                return ParseCreateTable(script);
            }
            else if (Regex.IsMatch(script, AlterTableRegex))
            {
                return ParseAlterTable(script);
            }
            else
            {
                return string.Empty;
            }
        }

        private static string ParseCreateTable(string script)
        {
            var createMatches = Regex.Match(script, CreateTableRegex);
            if (!createMatches.Success)
            {
                throw new ArgumentException("No create table found in sql script");
            }

            return StringUtil.DoFormat(
                    "drop table [{0}];{1}",
                    createMatches.Groups[1].Value,
                    Environment.NewLine);
        }
        private static string ParseAlterTable(string script)
        {
            var alterMatches = Regex.Match(script, AlterTableRegex);
            var headerStatement = StringUtil.DoFormat(
                "alter table [{0}] ",
                alterMatches.Groups[1].Value);

            // Checked before the column pattern because "add constraint X" also matches
            // AddColumnRegex, which would capture "constraint" as a column name. Example: "alter
            // table [Orders] add constraint FK_A ..." fills the templates with Orders and FK_A,
            // giving "alter table [Orders] drop constraint FK_A;" followed by a newline.
            if (Regex.IsMatch(script, AddConstraintRegex))
            {
                // Check for added constraint
                var addConstraintMatch = Regex.Match(script, AddConstraintRegex);
                return headerStatement
                       + StringUtil.DoFormat(
                           "drop constraint {0};{1}",
                           addConstraintMatch.Groups[1].Value,
                           Environment.NewLine);
            }
            else if (Regex.IsMatch(script, AddColumnRegex))
            {
                var addColumnMatch = Regex.Match(script, AddColumnRegex);
                return headerStatement
                       + StringUtil.DoFormat(
                           "drop column {0};{1}",
                           addColumnMatch.Groups[1].Value,
                           Environment.NewLine);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
