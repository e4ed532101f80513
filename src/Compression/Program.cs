/*
 * A console tool that uses Excel through COM interop to trim and then merge workbooks. Command 1
 * first reads the second sheet of the template workbook into m_DicTemplate, mapping sheet names to
 * the column headers to keep. DeleteData then opens each entry in the Template folder, deletes
 * unlisted columns and sheets, removes the deleted sheets' rows from the Index sheet, and saves a
 * renamed copy into the 压缩文件 folder. Command 2 passes that folder to MergerData, which appends
 * data rows from every later workbook into the matching sheets of the first one and saves the
 * result under a joined name. Every Excel instance opened is closed, quit and passed to
 * releaseObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using System.IO;

namespace Compression
{
    class Program
    {
        /// <summary>
        /// Maps a sheet name (template column 2) to the non-empty headers in columns 3 onward of
        /// the same row. It stays null until command 1 runs, is rebuilt on each command 1, and only
        /// DeleteData reads it.
        /// </summary>
        static Dictionary<string, List<string>> m_DicTemplate=null;
        /// <summary>
        /// First source row copied when merging, so rows above it in the second and later workbooks
        /// are skipped; with 10 used rows, rows 6 to 10 (five rows) are copied.
        /// </summary>
        static int m_Index = 6;
        /// <summary>
        /// Reads commands until "q"; any input other than "1" or "2" just shows the prompt again.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("将需要压缩的文件解压到安装目录下的Template文件夹下");
            Console.WriteLine("若需要合并，则将文件都放到安装目录下的压缩文件夹下");
            Console.WriteLine("压缩:1  合并:2  退出:q");            
            Console.Write("请输入:");
            string str = Console.ReadLine();
            string path = string.Empty;
            while (str != "q")
            {
                switch (str)
                {
                    case "1":
                        Console.WriteLine("<开始压缩>");
                        Console.WriteLine("读取范例......");
                        //存储施工范例
                        m_DicTemplate = new Dictionary<string, List<string>>();

                        string filePath = Path.Combine(Application.StartupPath, "操作范例.xlsx");

                        //创建Excel景象App
                        Excel.Application excelApp = new Excel.ApplicationClass();
                        // The third argument opens the template read-only, so loading never
                        // changes it.
                        Excel.Workbook workBook = excelApp.Workbooks.Open(filePath, 0, true, 5, "", "", true, Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
                        // The template sits on the second worksheet; the loop below starts at row
                        // 2, which skips the header row.
                        Excel.Worksheet workSheet = (Excel.Worksheet)workBook.Worksheets.get_Item(2);
                        Excel.Range range = workSheet.UsedRange;
                        try
                        {
                            int rowCount;
                            int columnCount;
                            for (rowCount = 2; rowCount <= range.Rows.Count; rowCount++)
                            {
                                // Dictionary.Add throws on a duplicate or null sheet name, and
                                // there is no catch here, so that exception leaves Main after the
                                // finally block releases the objects.
                                string key = (string)(range.Cells[rowCount, 2] as Excel.Range).Value2;
                                m_DicTemplate.Add(key, new List<string>());
                                //添加施工范例
                                for (columnCount = 3; columnCount <= range.Columns.Count; columnCount++)
                                {
                                    string data = (string)(range.Cells[rowCount, columnCount] as Excel.Range).Value2;
                                    // Empty cells give a null Value2 and are skipped, so gaps in a
                                    // row add no entries.
                                    if (data != null)
                                    {
                                        m_DicTemplate[key].Add(data);
                                    }

                                }
                            }
                            // Closes without saving; the template was only read.
                            workBook.Close(false, null, null);
                            excelApp.Quit();
                        }
                        finally
                        {
                            releaseObject(workSheet);
                            releaseObject(workBook);
                            releaseObject(excelApp);
                        }
                        // If the Template folder is missing, command 1 loads the template and then
                        // does nothing more.
                        path = Path.Combine(Application.StartupPath, "Template");
                        if (System.IO.Directory.Exists(path))
                        {
                            DirectoryInfo fileDir = new DirectoryInfo(path);
                            FileSystemInfo[] fsis = fileDir.GetFileSystemInfos();
                            Console.WriteLine("<开始压缩文件>");
                            DeleteData(fsis);
                        }
                        break;
                    case "2":
                        // Merging reads from the folder that command 1 writes its output to.
                        path = Path.Combine(Application.StartupPath, "压缩文件");
                        if (System.IO.Directory.Exists(path))
                        {
                            Console.WriteLine("<开始合并文件>");
                            DirectoryInfo fileDir = new DirectoryInfo(path);
                            FileSystemInfo[] fsis = fileDir.GetFileSystemInfos();
                            MergerData(fsis);
                        }
                        break;
                }
                Console.WriteLine("压缩:1  合并:2  退出:q");
                Console.Write("请输入:");
                str = Console.ReadLine();
            }

           
        }

        /// <summary>
        /// Releases one COM reference and forces a collection; any exception from the release is
        /// swallowed so the callers' finally blocks go on to release the next object.
        /// </summary>
        private static void releaseObject(object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
            }
            finally
            {
                GC.Collect();
            }
        }
        //删除表格中无用数据
        private static void DeleteData(FileSystemInfo[] fsis)
        {
            
            // Each file gets its own Excel instance, which is quit and released in the finally
            // block below.
            foreach (FileSystemInfo fsi in fsis)
            {
                //获取数据
                Console.WriteLine("正在压缩"+fsi.Name+"......");
                string filePath = (fsi as FileInfo).FullName;


                string extension = fsi.Extension;
                // Base name without extension, e.g. "A.xlsx" gives "A", used to build the output
                // name.
                string mFile = fsi.Name.Replace(extension, "");

                Excel.Application excelApp = new Excel.ApplicationClass();
                              
                Excel.Workbook workBook = excelApp.Workbooks.Open(filePath, Type.Missing, Type.Missing,
       Type.Missing, Type.Missing, Type.Missing,
       Type.Missing, Type.Missing, Type.Missing,
       Type.Missing, Type.Missing, Type.Missing,
       Type.Missing, Type.Missing, Type.Missing);

                try
                {
                    workBook.EnableAutoRecover = false;
                    // Turning off alerts keeps sheet deletion and SaveAs from stopping on a
                    // confirmation prompt.
                    excelApp.DisplayAlerts = false;
                    Excel.Sheets sheets = workBook.Sheets;
                    int sheetCount = sheets.Count;
                    // listNoFill holds names of sheets to delete; listFillIndex holds Index-sheet
                    // row numbers that name those sheets.
                    List<string> listNoFill = new List<string>();
                    List<int> listFillIndex = new List<int>();
                    int n = 0;
                    for (int i = 1; i <= sheetCount; i++)
                    {
                        Excel.Worksheet worksheet = (Excel.Worksheet)sheets[i];
                        string sheetName = worksheet.Name;

                        // 填写的工作表
                        if (m_DicTemplate.ContainsKey(sheetName))
                        {
                            //空的工作表 不填写清除掉 该工作表
                            if (m_DicTemplate[sheetName].Count == 0)
                            {
                                listNoFill.Add(sheetName);
                            }
                            else
                            {
                                Excel.Range firstRange = worksheet.UsedRange;

                                int column = 0;
                                List<int> listColumn = new List<int>();

                                //遍历每一列
                                for (column = 1; column <= firstRange.Columns.Count; column++)
                                {
                                    // Headers come from row 1 of the used range; blank headers are
                                    // never marked for deletion.
                                    string str = (string)(firstRange.Cells[1, column] as Excel.Range).Value2;
                                    //不为空列
                                    if (str != null && str != "")
                                    {
                                        if (!m_DicTemplate[sheetName].Contains(str))
                                        {
                                            listColumn.Add(column);
                                        }

                                    }
                                }

                                // Each deletion shifts later columns left by one, so the j-th
                                // stored column is at its index minus j; for columns 2 and 5,
                                // column 2 is deleted, then column 4. This relies on listColumn
                                // being ascending, which the loop above guarantees.
                                for (int j = 0; j < listColumn.Count; j++)
                                {
                                    int delIndex = listColumn[j] - j;

                                    worksheet.get_Range(worksheet.Cells[1, delIndex],
                                         worksheet.Cells[worksheet.Rows.Count, delIndex]).Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);


                                }
                            }
                        }
                        else
                        {
                            // Sheets absent from the template are dropped, except Index, which is
                            // kept and edited below.
                            if (sheetName != "Index")
                            {
                                listNoFill.Add(sheetName);
                            }
                        }
                    }

                    // The workbook must contain an Index sheet; if it does not, the lookup throws,
                    // the catch prints the error and the file is not saved.
                    Excel.Range lastRange = (sheets["Index"] as Excel.Worksheet).UsedRange;
                    //将清除的表从Index工作表里关系删除
                    for (n = 2; n <= lastRange.Rows.Count; n++)
                    {
                        // Column 2 of the Index sheet, from row 2 on, names the sheets it refers
                        // to.
                        string sheetName = (string)(lastRange.Cells[n, 2] as Excel.Range).Value2;
                        if (listNoFill.Contains(sheetName))
                        {
                            listFillIndex.Add(n);
                        }
                    }

                    for (int w = 0; w < listFillIndex.Count; w++)
                    {
                        // Same offset as for columns: each removed row moves later rows up by one.
                        int delWIndex = listFillIndex[w] - w;
                        ((sheets["Index"] as Excel.Worksheet).Rows[delWIndex, System.Reflection.Missing.Value] as Excel.Range).Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
                    }

                    // Sheets are deleted only after both loops, so sheet positions and Index rows
                    // do not shift while they are still being read.
                    foreach (string sName in listNoFill)
                    {
                        Excel.Worksheet rSheet = (Excel.Worksheet)(sheets.get_Item(sName));
                        rSheet.Delete();
                    }

                    // Both replacements apply to the whole path, e.g. "...\Template\A.xlsx"
                    // becomes "...\压缩文件\A_压缩.xlsx".
                    filePath = filePath.Replace(mFile, mFile + "_压缩").Replace("Template", "压缩文件");
                    workBook.SaveAs(filePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                   
                    Console.WriteLine("压缩"+fsi.Name+"成功");
                    Console.WriteLine("压缩文件保存路径为：" + filePath);


                }
                catch (Exception ex)
                {
           
                    // The error is printed and the loop goes on to the next file; the finally
                    // block closes this one unsaved.
                    Console.WriteLine(ex);
                }
                finally
                {

                    // The changes were already written by SaveAs, so the opened file is closed
                    // without saving.
                    workBook.Close(false, null, null);
                    excelApp.Quit();
                    releaseObject(workBook);
                    releaseObject(excelApp);
                }

            }

        }

        //工作簿合并
        private static void MergerData(FileSystemInfo[] fsis)
        {
            // Builds the merged name from each file's name part before its first underscore,
            // joined with "+".
            string mFile = string.Empty;
            if (fsis.Length == 0) return;
            // The first entry in the listing becomes the base workbook that receives all copied
            // rows.
            FileSystemInfo baseFSI = fsis[0];
            string baseFile = (baseFSI as FileInfo).FullName;
            mFile = mFile + baseFSI.Name.Split('_')[0];

            // Suffix of the base name after the prefix, e.g. "A_压缩.xlsx" gives "_压缩"; merging it
            // with "B_压缩.xlsx" later yields "A+B_压缩.xlsx".
            string fFile = baseFSI.Name.Replace(mFile, "").Replace(baseFSI.Extension, "");
            Excel.Application baseExcelApp = new Excel.ApplicationClass();
            Excel.Workbook baseWorkBook = baseExcelApp.Workbooks.Open(baseFile, Type.Missing, Type.Missing,
 Type.Missing, Type.Missing, Type.Missing,
 Type.Missing, Type.Missing, Type.Missing,
 Type.Missing, Type.Missing, Type.Missing,
 Type.Missing, Type.Missing, Type.Missing);


            baseWorkBook.EnableAutoRecover = false;
            baseExcelApp.DisplayAlerts = false;

            Excel.Sheets baseSheets = baseWorkBook.Sheets;
            try
            {
                //从第二个工作簿开始
                for (int filesIndex = 1; filesIndex < fsis.Length; filesIndex++)
                {
                    FileSystemInfo fsi = fsis[filesIndex];

                    string filePath = (fsi as FileInfo).FullName;

                    mFile = mFile + "+" + fsi.Name.Split('_')[0];

                    Excel.Application excelApp = new Excel.ApplicationClass();

                    excelApp.DisplayAlerts = false;
                    Excel.Workbook workBook = excelApp.Workbooks.Open(filePath, Type.Missing, Type.Missing,
        Type.Missing, Type.Missing, Type.Missing,
        Type.Missing, Type.Missing, Type.Missing,
        Type.Missing, Type.Missing, Type.Missing,
        Type.Missing, Type.Missing, Type.Missing);

                    workBook.EnableAutoRecover = false;

                    try
                    {
                        Excel.Sheets sheets = workBook.Sheets;
                        int sheetCount = sheets.Count;
                        // Only sheets from position 2 up to one before the last are copied; the
                        // first and last sheets are not.
                        for (int i = 2; i < sheetCount; i++)
                        {

                            Excel.Worksheet worksheet = (Excel.Worksheet)sheets[i];
                            string sheetName = worksheet.Name;
                            // The base must have a sheet with the same name; if it does not, the
                            // catch prints the error and the remaining sheets of this file are
                            // skipped.
                            Excel.Worksheet worksheet1 = (Excel.Worksheet)(baseSheets.get_Item(sheetName));


                            Excel.Range range1 = worksheet1.UsedRange;
                            Excel.Range range = worksheet.UsedRange;
                            //最后一行
                            int rowsCount = range1.Rows.Count + 1;
                            Excel.Range range2 = worksheet.get_Range(worksheet.Cells[m_Index, 1],
                                worksheet.Cells[range.Rows.Count, range.Columns.Count]);

                            range2.Copy();

                            // Target height matches the source block: with 20 base rows and 10
                            // source rows, rows 6 to 10 land in rows 21 to 25.
                            Excel.Range range3 = worksheet1.get_Range(worksheet1.Cells[rowsCount, 1],
             worksheet1.Cells[rowsCount + range.Rows.Count - m_Index, range.Columns.Count]);

                            // The target workbook and sheet are activated and selected before
                            // pasting into the other Excel instance. Only values are pasted, so
                            // formulas and formatting are not carried over.
                            baseWorkBook.Activate();
                            worksheet1.Select(Type.Missing);

                            range3.Select();
                            range3.PasteSpecial(Excel.XlPasteType.xlPasteValues, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);

                        }

                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex);

                    }
                    finally
                    {
                        // Source workbooks are only read, so they close without saving.
                        workBook.Close(false, null, null);
                        excelApp.Quit();
                        releaseObject(workBook);
                        releaseObject(excelApp);
                    }
                }
                // Replaces the base prefix with the joined name plus suffix, then moves the path
                // into the 合并文件 folder.
                baseFile = baseFile.Replace(baseFSI.Name.Split('_')[0], mFile + fFile) ;
                baseFile = baseFile.Replace("压缩文件", "合并文件");

                baseWorkBook.SaveAs(baseFile, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
               
                Console.WriteLine("<合并文件结束>");
                Console.WriteLine("合并文件保存路径为：" + baseFile);

            }
            finally
            {
                // Runs even if a copy or SaveAs fails, so the base Excel instance is always quit
                // and released.
                baseWorkBook.Close(false, null, null);
                baseExcelApp.Quit();
                releaseObject(baseWorkBook);
                releaseObject(baseExcelApp);
            }

        }


    }
}
