/*
 * Runs the built program as a child Mono process inside a throwaway copy of its build directory,
 * feeding menu choices on standard input and checking both its console output and the workbooks it
 * writes. The constructor fills a fresh temporary folder and Dispose deletes it, and xUnit makes a
 * new instance for each test, so every test starts from the same files. Save builds input
 * workbooks with ClosedXML from rows of values, Run drives the process, and Text flattens rows or
 * a sheet's used cells into one "a,b;c,d" string, so that expected and saved contents compare as
 * single strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ClosedXML.Excel;
using Xunit;

namespace Compression.Tests
{
    // Runs the built Compression.exe under Mono from a copy of its install directory, typing at its prompt as a user does.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
        /// name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "compression-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            // Single throws, failing the test, when the test assembly carries no CompressionDir
            // metadata or more than one.
            string build = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CompressionDir").Value;
            Directory.CreateDirectory(dir);
            foreach (string entry in Directory.GetFileSystemEntries(build))
            {
                string to = Path.Combine(dir, Path.GetFileName(entry));
                // Only top-level entries are copied; a subdirectory of the build is recreated
                // empty, without its contents.
                if (Directory.Exists(entry)) Directory.CreateDirectory(to); else File.Copy(entry, to);
            }
        }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void CompressKeepsTheListedSheetsAndColumnsAndTheirIndexRows()
        {
            // Each 范例 row gives a number, a sheet name and the columns to keep; the 空表 row names
            // no columns.
            Save(Path.Combine(dir, "操作范例.xlsx"), ("说明", new[] { Row("说明") }),
                ("范例", new[] { Row("序号", "工作表", "保留列"), Row(1, "数据", "姓名", "年龄"), Row(2, "空表") }));
            string[] names = { "甲", "乙" };
            // 丙 is saved without its Index sheet because Skip drops the first sheet for that name
            // only.
            foreach (string name in names.Append("丙"))
            {
                // a column with no header stays; 丙 has no Index, so it fails and its original must stay as it was
                Save(Path.Combine(dir, "Template", name + "_数据.xlsx"), new[] {
                    ("Index", new[] { Row("序号", "表名"), Row(1, "数据"), Row(2, "空表"), Row(3, "其他") }),
                    ("数据", new[] { Row("编号", "姓名", "地址", null, "年龄"), Row(1, name + "一", "街", "备注", 30), Row(2, name + "二", "路", "备注", 40) }),
                    ("空表", new[] { Row("空") }), ("其他", new[] { Row("其他") }) }.Skip(name == "丙" ? 1 : 0).ToArray());
            }

            // Chooses menu item 1, then q to end the program.
            string output = Run("1\nq\n");

            foreach (string name in names)
            {
                string saved = Path.Combine(dir, "压缩文件", name + "_数据_压缩.xlsx");
                Assert.Contains("压缩文件保存路径为：" + saved, output);
                using (var book = new XLWorkbook(saved))
                {
                    Assert.Equal(new[] { "Index", "数据" }, book.Worksheets.Select(s => s.Name));
                    // Of the three Index rows, only the one naming 数据 is expected to remain.
                    Assert.Equal("序号,表名;1,数据", Text(book.Worksheet("Index")));
                    // 编号 and 地址 are expected to go, while the header-less column stays; Text skips
                    // its empty header cell, so the header row shows two values and each data row
                    // shows three.
                    Assert.Equal("姓名,年龄;" + name + "一,备注,30;" + name + "二,备注,40", Text(book.Worksheet("数据")));
                }
            }
            using (var book = new XLWorkbook(Path.Combine(dir, "Template", "丙_数据.xlsx")))
            {
                // The failed workbook must still hold every column: the null header is skipped by
                // Text, giving four headers over five data values.
                Assert.Equal("编号,姓名,地址,年龄;1,丙一,街,备注,30;2,丙二,路,备注,40", Text(book.Worksheet("数据")));
            }
        }

        [Fact]
        public void MergeAppendsTheOtherWorkbooksRowsFromRowSixToTheInnerSheets()
        {
            foreach (string prefix in new[] { "甲", "乙", "丙" })
            {
                // Each workbook has a cover, two inner sheets and a last sheet 尾页, and every sheet
                // except the cover holds Rows output.
                Save(Path.Combine(dir, "压缩文件", prefix + "_压缩.xlsx"), ("封面", new[] { Row(prefix) }),
                    ("表一", Rows(prefix + "一")), ("表二", Rows(prefix + "二")), ("尾页", Rows(prefix + "尾")));
            }

            string output = Run("2\nq\n");

            // Single fails the test unless exactly one merged file was written.
            string merged = Directory.GetFiles(Path.Combine(dir, "合并文件")).Single();
            Assert.Contains("<合并文件结束>\n合并文件保存路径为：" + merged, output);
            // the merged name lists the files' prefixes in the order they were merged, the base first
            string[] order = Path.GetFileName(merged).Split('_')[0].Split('+');
            Assert.Equal(3, order.Length);
            using (var book = new XLWorkbook(merged))
            {
                foreach (string sheet in new[] { "一", "二" })
                {
                    // The expected result is all seven rows of the base, then rows 6 and 7
                    // (Skip(5)) of each other workbook; with base 甲 that gives 甲一标题1 to 甲一标题5,
                    // 甲一6,6, 甲一7,7, 乙一6,6, 乙一7,7, 丙一6,6 and 丙一7,7.
                    var rows = Rows(order[0] + sheet).Concat(order.Skip(1).SelectMany(prefix => Rows(prefix + sheet).Skip(5)));
                    Assert.Equal(Text(rows), Text(book.Worksheet("表" + sheet)));
                }
                // The last sheet must keep only the base's rows, with nothing appended.
                Assert.Equal(Text(Rows(order[0] + "尾")), Text(book.Worksheet("尾页")));
            }
        }

        [Fact]
        public void MenuAsksAgainAfterEveryLineUntilQ()
        {
            // an empty 压缩文件/, as the build leaves it, merges nothing and asks again
            Assert.Equal(2, Run("2\nq\n").Split("请输入:").Length - 1);
            // Directory.Delete without recursion throws if the folder is not empty, so these
            // folders must still be empty at this point.
            Directory.Delete(Path.Combine(dir, "Template"));
            Directory.Delete(Path.Combine(dir, "压缩文件"));

            string output = Run("9\n1\n2\nq\n");

            // Four lines give four prompts: the invalid 9, compress with no Template, merge with
            // no 压缩文件, then q.
            Assert.Equal(4, output.Split("请输入:").Length - 1);
            Assert.DoesNotContain("<开始压缩文件>", output);
            Assert.DoesNotContain("<开始合并文件>", output);
            // The merge output folder must still exist and be left empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "合并文件")));
        }

        string Run(string input)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "Compression.exe"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            // Gives the child a UTF-8 locale to match StandardOutputEncoding, since the prompts
            // and paths are Chinese.
            start.Environment["LANG"] = "C.UTF-8";
            using (Process process = Process.Start(start))
            {
                // Reading starts before the input is written, so a full output pipe cannot stall
                // the child while the test waits on it.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing standard input gives the program end of file after the last typed line.
                process.StandardInput.Close();
                bool ended = process.WaitForExit(60000);
                // After 60 seconds the process is killed, and the assertion then fails with the
                // message.
                if (!ended) process.Kill();
                Assert.True(ended, "Compression did not end at q");
                return output.Result;
            }
        }

        static object[] Row(params object[] cells) { return cells; }

        // five title rows, then data from row 6
        static object[][] Rows(string tag)
        {
            // For example, Rows("甲一") gives 甲一标题1 to 甲一标题5 as one-cell rows, then [甲一6, 6] and
            // [甲一7, 7].
            return Enumerable.Range(1, 7).Select(r => r < 6 ? Row(tag + "标题" + r) : Row(tag + r, r)).ToArray();
        }

        /// <summary>
        /// Sheets are added in the order given, and rows[r][c] goes to cell (r + 1, c + 1).
        /// </summary>
        static void Save(string path, params (string Name, object[][] Rows)[] sheets)
        {
            using (var book = new XLWorkbook())
            {
                foreach (var sheet in sheets)
                {
                    IXLWorksheet worksheet = book.AddWorksheet(sheet.Name);
                    for (int r = 0; r < sheet.Rows.Length; r++)
                        for (int c = 0; c < sheet.Rows[r].Length; c++)
                            worksheet.Cell(r + 1, c + 1).Value = sheet.Rows[r][c];
                }
                book.SaveAs(path);
            }
        }

        static string Text(IEnumerable<IEnumerable<object>> rows)
        {
            // For example, the rows [a, b] and [c] give "a,b;c".
            return string.Join(";", rows.Select(r => string.Join(",", r)));
        }

        static string Text(IXLWorksheet sheet)
        {
            // RowsUsed and CellsUsed skip empty rows and cells, so blank gaps do not show up in
            // the text and only cell values are compared.
            return Text(sheet.RowsUsed().Select(r => r.CellsUsed().Select(c => c.Value)));
        }
    }
}
