/*
 * Drives a visible Excel instance through COM to fill parameter workbooks, recalculate them and
 * read back a bill-of-materials tree with CAD command data. Run and GetBomInfoFromTelmerioTable
 * start Excel and hand each drawing to MultiRunTelmerioTable. That method runs CalDrawingInfo on a
 * worker delegate, waits up to 60 seconds, and kills and restarts Excel after a failure or
 * timeout, for at most ten attempts. CalDrawingInfo gets a workbook path from the
 * GetExcelFileHandler event, opens the file and writes InputParameter values into named input
 * cells. It then recalculates, reads outputs, child rows up to an END BOM marker and CAD ranges
 * named in appSettings, and recurses into qualifying children. The Excel application and its
 * process sit in shared fields that both the worker and the waiting thread replace or kill;
 * progress, logs and results leave through the TotalFiles, Log and CompleteRunFile events.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Jalnovik.EDS.ValtaNix
{
    /// <summary>
    /// A caller sets ExcelPath and InputParameter, subscribes to GetExcelFileHandler to supply
    /// workbook files, then calls Run or GetBomInfoFromTelmerioTable. Both entry points and the
    /// retry logic assign the same application and process fields.
    /// </summary>
    public class ValtaNix
    {
        /// <summary>
        /// 通过Excel窗体句柄获得进程
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="lpdwProcessId"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        /// <summary>
        /// The Excel instance that CalDrawingInfo opens workbooks in. It is created by the entry
        /// points and by the retry loop. The worker callback sets it to null after a failed
        /// calculation, and the waiting loop reads that null as failure.
        /// </summary>
        private Excel.Application application;
        /// <summary>
        /// The OS process behind application, found from its window handle. It is kept so that a
        /// hung or failed Excel can be killed rather than only asked to quit, and it is set to null
        /// after a kill.
        /// </summary>
        private Process process;

        private const int RETRYTIMES = 10;//运算异常分析重试次数

        /// <summary>
        /// Cache of CAD range and title names read from appSettings by LoadCadConfig on first use;
        /// once set, it is not reloaded for the life of the instance.
        /// </summary>
        private CADConfig cadConfig;

        /// <summary>
        /// 文件路径
        /// </summary>
        public string ExcelPath { get; set; }

        /// <summary>
        /// 获得excel窗体的进程
        /// </summary>
        /// <param name="excelApp">Excel应用</param>
        /// <returns></returns>
        private Process GetExcelProcess(Excel.Application excelApp)
        {
            int id;
            // Excel's main window handle is resolved to the owning process id through user32. This
            // lets the process be killed later even when COM calls on the application no longer
            // return.
            GetWindowThreadProcessId(excelApp.Hwnd, out id);
            OnLog("启动Excel：" + id, null);
            return System.Diagnostics.Process.GetProcessById(id);
        }

        /// <summary>
        /// 参数
        /// </summary>
        public IDictionary<string, string> InputParameter { get; set; }

        /// <summary>
        /// 运行指定路径下指定图号列表的文件
        /// </summary>
        /// <param name="drawingNos"></param>
        /// <returns></returns>
        public IList<BomInfo> Run(IDictionary<Guid, string> drawingNos)
        {
            // A null or empty list, or an ExcelPath that is not an existing directory, ends the
            // run with null rather than an empty list, after logging an error. Excel is not
            // started in these cases.
            if (drawingNos == null || !drawingNos.Any())
            {
                OnLog("图号列表为空!!", null, true);
                return null;
            }

            if (!Directory.Exists(ExcelPath))
            {
                OnLog("文件夹不存在!" + ExcelPath, null, true);
                return null;
            }

            // The count is the number of top-level drawings only; children processed recursively
            // inside CalDrawingInfo are not included in it.
            OnTotalFiles(drawingNos.Count);

            // Each run works in its own workspace\<guid> subfolder under the application base
            // directory, so separate runs get separate folders. The whole subfolder is deleted at
            // the end of the run.
            string tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "workspace");
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            tempDirectory = Path.Combine(tempDirectory, Guid.NewGuid().ToString());

            Directory.CreateDirectory(tempDirectory);

            // The trailing backslash marks the value as a folder. CalDrawingInfo combines it with
            // the drawing number and a new GUID to form the target name passed to
            // GetExcelFileHandler.
            tempDirectory = tempDirectory.TrimEnd('\\') + "\\";

            var boms = new List<BomInfo>();
            try
            {
                // One Excel instance is shared by the drawings in the loop until
                // MultiRunTelmerioTable replaces it after a failed or timed-out attempt.
                application = new ApplicationClass();
                application.Visible = true;
                process = GetExcelProcess(application);

                var index = 0;
                // Each key becomes the BomInfo Id and each value its part number. The same value
                // is also passed as the drawing number, so the temporary file name and log lines
                // are built from it.
                foreach (var pair in drawingNos)
                {
                    var bomInfo = new BomInfo
                    {
                        Id = pair.Key,
                        Children = new List<BomInfo>(),
                        ErrLog = new List<String>(),
                        PartNo = pair.Value

                    };

                    MultiRunTelmerioTable(bomInfo, boms, tempDirectory, index, pair.Value, (bom, tboms) =>
                    {
                        // Each attempt gets a fresh BomInfo that copies Id, PartNo and DrawingNo
                        // from the template and is appended to boms, the list Run returns. On a
                        // failed attempt before the last one, MultiRunTelmerioTable removes it
                        // again.
                        var tempbom = new BomInfo
                        {
                            Id = bom.Id,
                            Children = new List<BomInfo>(),
                            ErrLog = new List<String>(),
                            PartNo = bom.PartNo,
                            DrawingNo = bom.DrawingNo
                        };
                        tboms.Add(tempbom);
                        return tempbom;
                    });
                }
            }
            catch (Exception ex)
            {
                OnLog(ex.ToString(), null);
            }
            finally
            {
                // Quitting in finally also runs after an exception from the loop, and the entries
                // collected so far are still returned below.
                if (application != null)
                {
                    application.Quit();
                    application = null;
                }
            }

            try
            {
                // Deletion is recursive and runs after Excel has quit. A failure is logged as an
                // error and does not stop the return.
                Directory.Delete(tempDirectory, true);
            }
            catch (Exception ex)
            {
                OnLog("删除文件夹失败!" + tempDirectory + Environment.NewLine + ex.ToString(), null, true);
            }

            // The list holds at most one entry per top-level drawing, in dictionary order, with
            // children nested inside each entry rather than listed here.
            return boms;
        }

        /// <summary>
        /// 运行指定路径单个图号的文件
        /// </summary>
        /// <param name="drawingNo"></param>
        /// <param name="partNo"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public BomInfo GetBomInfoFromTelmerioTable(string drawingNo, string partNo, string path)
        {
            // Unlike Run, this entry point takes the folder path directly, creates no workspace
            // folder and raises no TotalFiles event. The returned BomInfo is the one built by the
            // last attempt.
            var bom = new BomInfo
            {
                DrawingNo = drawingNo,
                PartNo = partNo,
                Id = Guid.NewGuid(),
                Children = new List<BomInfo>(),
                ErrLog = new List<String>()

            };
            application = new ApplicationClass();
            application.Visible = true;
            process = GetExcelProcess(application);
            // The initializer ignores its arguments and builds a new BomInfo with a new Id on each
            // attempt, so a retry starts from empty lists. The throwaway list passed as boms
            // receives nothing from this initializer.
            bom = MultiRunTelmerioTable(bom, new List<BomInfo>(), path, 0, drawingNo, (b, tboms) =>
                new BomInfo
                {
                    DrawingNo = drawingNo,
                    PartNo = partNo,
                    Id = Guid.NewGuid(),
                    Children = new List<BomInfo>(),
                    ErrLog = new List<String>()

                });

            if (application != null)
            {
                try
                {
                    // The process is looked up again because a retry may have replaced Excel. Quit
                    // is followed by Kill so the instance ends even if Quit leaves it running; any
                    // failure here, such as the process having already exited, is ignored.
                    process = GetExcelProcess(application);
                    application.Quit();
                    process.Kill();
                }
                catch (Exception)
                {
                }
            }
            return bom;
        }

        /// <summary>
        /// 多次执行单个文件的解析
        /// </summary>
        /// <param name="bom"></param>
        /// <param name="boms"></param>
        /// <param name="path"></param>
        /// <param name="index"></param>
        /// <param name="drawingNo"></param>
        /// <param name="initBomInfo"></param>
        /// <returns></returns>
        private BomInfo MultiRunTelmerioTable(BomInfo bom, List<BomInfo> boms, string path, int index, string drawingNo, Func<BomInfo, List<BomInfo>, BomInfo> initBomInfo)
        {
            //加入App无响应重启判断处理
            int running = 0;
            // Set only by the waiting loop or the completion callback below, and it decides
            // whether another attempt is made.
            bool successed = false;
            BomInfo tempbom = null;
            do
            {
                running++;
                // The initializer decides where an attempt's result lives: Run's version appends a
                // new entry to boms, and GetBomInfoFromTelmerioTable's makes a detached one. The
                // child version in CalDrawingInfo clears and reuses the child node already in the
                // tree.
                tempbom = initBomInfo(bom, boms);
                // Signalled once by the completion callback; the waiting loop uses it to bound
                // each attempt to 60 seconds.
                var waiter = new System.Threading.AutoResetEvent(false);
                var isFinished = false;
                Func<BomInfo, string, List<BomInfo>, string, int, int> func = this.CalDrawingInfo;
                // CalDrawingInfo runs through the delegate's asynchronous BeginInvoke, and the
                // callback runs when it returns. CalDrawingInfo processes child drawings
                // recursively before returning, so the 60-second limit covers the drawing together
                // with its children.
                func.BeginInvoke(tempbom, drawingNo, boms, path, index, ar =>
                {
                    var tempIndex = func.EndInvoke(ar);
                    // CalDrawingInfo returns a positive index after a completed run, including
                    // when no workbook file was found, and -1 when an exception escaped its
                    // processing. Only that exception path counts as failure here.
                    if (tempIndex > 0)
                    {
                        index = tempIndex;
                    }
                    else
                    {
                        // On failure the callback shuts Excel down itself and nulls application.
                        // The waiting thread then sees the null and records the failure.
                        isFinished = true;
                        successed = false;
                        try
                        {
                            application.Quit();
                        }
                        catch (Exception)
                        {
                        }

                        application = null;

                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                            process = null;
                        }
                    }
                    waiter.Set();
                }, null);

                // Both branches below set isFinished, so the body runs at most once. It is skipped
                // when the callback has already marked a failure before the wait begins.
                while (!isFinished)
                {
                    if (waiter.WaitOne(60000))
                    {
                        // A signal with application null means the callback saw a failure and
                        // already quit Excel. The process is checked again and killed if it is
                        // still running.
                        if (application == null)
                        {
                            isFinished = true;
                            successed = false;

                            if (process != null && !process.HasExited)
                            {
                                process.Kill();
                                process = null;
                            }
                        }
                        else
                        {
                            isFinished = true;
                            successed = true;
                        }
                    }
                    else
                    {
                        // A timeout does not stop the worker; only the Excel process is killed,
                        // and the next attempt starts with a new instance.
                        isFinished = true;
                        successed = false;

                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                            process = null;
                        }
                    }
                }

                // After a failure a fresh Excel instance is started for the next attempt. The
                // entry added to the shared list by initBomInfo is removed before a retry, so
                // retries never leave duplicates in boms; after the last attempt it stays.
                if (!successed)
                {
                    OnLog("DrawingNo：" + drawingNo + " 运算超时！  " + index, tempbom);
                    application = new ApplicationClass();
                    application.Visible = true;
                    process = GetExcelProcess(application);
                    if (running < RETRYTIMES)
                    {
                        boms.Remove(tempbom);
                    }
                    OnLog("DrawingNo：" + drawingNo + " 重启Excel！  " + index, tempbom);
                }

                // The loop stops after RETRYTIMES (10) failed attempts. In that case the last entry
                // stays with an error recorded and is returned, even though the run did not
                // succeed.
                if (!successed && running >= RETRYTIMES)
                {
                    OnLog(string.Format("Excel File is Broken! Try to open {0} times!", running), tempbom);
                    tempbom.ErrLog.Add(string.Format("Excel File is Broken! Try to open {0} times!", running));
                    break;
                }

            } while (!successed);
            return tempbom;
        }

        /// <summary>
        /// Replaces the shared application with a new visible Excel instance; the process field is
        /// left as it was.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            application = new ApplicationClass();
            application.Visible = true;
        }

        /// <summary>
        /// 获得cad配置
        /// </summary>
        private void LoadCadConfig()
        {
            // Each setting is a '|'-separated list of names, so several workbook names or column
            // titles can map to the same CAD field.
            if (cadConfig == null)
            {
                cadConfig = new CADConfig();
                cadConfig.ChildStatusRange = GetConfigArr("ChildStatusRange");
                cadConfig.ColModelPosition = GetConfigArr("ColModelPosition");
                cadConfig.DimensionRange = GetConfigArr("DimensionRange");
                cadConfig.EngineeringDrawing = GetConfigArr("EngineeringDrawing");
                cadConfig.ExpandedDrawing = GetConfigArr("ExpandedDrawing");
                cadConfig.FeatureRange = GetConfigArr("FeatureRange");
                cadConfig.ModelName = GetConfigArr("ModelName");
                cadConfig.PropertyRange = GetConfigArr("PropertyRange");
                cadConfig.ReferenceConfig = GetConfigArr("ReferenceConfig");
                cadConfig.RelevanceModel = GetConfigArr("RelevanceModel");
                cadConfig.TitleRange = GetConfigArr("TitleRange");
                cadConfig.TitleChildStatus = GetConfigArr("TitleChildStatus");
                cadConfig.TitleDimension = GetConfigArr("TitleDimension");
                cadConfig.TitleFeature = GetConfigArr("TitleFeature");
                cadConfig.TitleProperty = GetConfigArr("TitleProperty");

            }
        }

        private string[] GetConfigArr(string key)
        {
            var range = ConfigurationManager.AppSettings[key];
            // A missing or empty setting gives an empty array, so the Any and Contains checks that
            // use these lists find no match instead of meeting null.
            if (string.IsNullOrEmpty(range))
            {
                return new string[0];
            }
            // Empty pieces are dropped, so "A||B|" yields two entries, A and B. Entries are not
            // trimmed, so spaces around a separator stay part of the name.
            return range.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Receives the BomInfo being processed and a unique target path inside the working folder,
        /// and returns the path of an existing workbook to open. Null, empty or a path that does
        /// not exist is logged as a missing file for that drawing.
        /// </summary>
        public event Func<ValtaNix, BomInfo, string, string> GetExcelFileHandler;

        /// <summary>
        /// 计算图号的信息
        /// </summary>
        /// <param name="drawingNo">根图号</param>
        /// <param name="boms">输出</param>
        /// <param name="path">excel文件夹</param>
        /// <returns></returns>
        private int CalDrawingInfo(BomInfo rootBom, string drawingNo, List<BomInfo> boms, string path, int index)
        {
            Excel.Workbook workBook = null;
            try
            {
                // The drawing number plus a new GUID keeps the name unique across retries and
                // recursive child runs that share the same folder.
                string filePath = Path.Combine(path, drawingNo + "_" + Guid.NewGuid().ToString()).TrimEnd('\\');
                var trgDrawingNoPath = OnGetExcelFileHandler(rootBom, filePath);
                // A missing file is not treated as a failure: index is still advanced and
                // returned, so MultiRunTelmerioTable does not retry. The BomInfo is left with only
                // the error log entry, and its children are not processed.
                if (string.IsNullOrEmpty(trgDrawingNoPath) || !File.Exists(trgDrawingNoPath))
                {
                    OnLog(string.Format("File {0} not exists in path:{1}!", drawingNo, ExcelPath), rootBom, true);
                    index++;
                    return index;
                }

                // Type.Missing leaves every optional Open argument at Excel's default; the
                // workbook is closed without saving in the finally block below.
                workBook = application.Workbooks.Open(trgDrawingNoPath,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing);
                OnLog("成功打开文件:" + trgDrawingNoPath, rootBom);

                //读取名称 选取区域
                var names = (from Excel.Name o in workBook.Names
                             where new Func<bool>(() =>
                             {
                                 try
                                 {
                                     // A defined name is kept only if reading RefersToRange
                                     // succeeds and its formula text contains neither "+" nor
                                     // "#REF"; any exception excludes it. The resulting snapshot
                                     // of name, range and formula text is what the later lookups
                                     // in this method search.
                                     var test = o.RefersToRange; return !Convert.ToString(o.RefersTo).Contains("+") && !Convert.ToString(o.RefersTo).Contains("#REF");
                                 }
                                 catch (Exception)
                                 {
                                     return false;
                                 }
                             })()
                             select new { Name = o.Name, Range = o.RefersToRange, RefersTo = o.RefersTo }).ToList();
                Excel.Worksheet workSheet = null;
                // The names desc, inputtable, limitcheck, outputtable and bomstart are matched
                // ignoring case. A missing desc only writes an informational log line.
                var desc = names.FirstOrDefault(o => o.Name.ToLower() == "desc");
                if (desc != null)
                {
                    rootBom.Desc = Convert.ToString(desc.Range.Value2);
                    OnLog(string.Format("Desc:{0}", rootBom.Desc), rootBom);
                }
                else
                {
                    OnLog("未找到描述区域:Desc", rootBom);
                }

                List<CustomKeyValue> inputParameter = new List<CustomKeyValue>();
                List<CustomKeyValue> internalParameter = new List<CustomKeyValue>();
                var inputTable = names.FirstOrDefault(o => o.Name.ToLower() == "inputtable");
                //###################################################################################################
                //填写 输入变量区域
                if (inputTable != null)
                {
                    // The input table's sheet is activated first. Later sections switch sheets and
                    // recalculate only when their range lies on a different sheet from the one
                    // held in workSheet.
                    var inputTableRange = inputTable.Range;
                    workSheet = inputTableRange.Parent as Excel.Worksheet;
                    workSheet.Activate();
                    // Rectangle stores the column as X and the row as Y, so Right and Bottom are
                    // one past the last column and row. For a table at B3, four columns by five
                    // rows: Left is 2, Top 3, Right 6 and Bottom 8, so rows 3 to 7 and columns 2
                    // to 5 count as inside.
                    var inputTempRect = new System.Drawing.Rectangle(inputTableRange.Column, inputTableRange.Row, inputTableRange.Columns.Count,
                        inputTableRange.Rows.Count);

                    // Input variables are the defined names on the table's sheet whose top-left
                    // cell falls inside the table, excluding the table's own name.
                    var inputVariablesNames = names.Where(o => workSheet == o.Range.Parent as Excel.Worksheet
                    && o.Name.ToLower() != "inputtable"
                  && o.Range.Row >= inputTempRect.Top
                  && o.Range.Row <= inputTempRect.Bottom - 1
                  && o.Range.Column >= inputTempRect.Left
                  && o.Range.Column <= inputTempRect.Right - 1).ToList();

                    // Value2 of a multi-cell range is a one-based object array indexed row first.
                    // It is used only to read the label cell next to a name whose address was
                    // already seen.
                    object[,] array = inputTableRange.Value2 as object[,];

                    // Holds the formula text of each processed name, so that two names pointing at
                    // the same cell can be told apart.
                    List<string> seenAddresses = new List<string>();
                    foreach (var item in inputVariablesNames)
                    {
                        var name = item.Name;
                        // Sheet-scoped names carry a "Sheet!" prefix. Only the part after the
                        // first '!' is compared with InputParameter keys and stored.
                        if (name.Contains("!"))
                        {
                            name = name.Substring(name.IndexOf('!') + 1);
                        }
                        var cell = item.Range;
                        var address = Convert.ToString(item.RefersTo);

                        // The first name seen for an address is always processed. A later name for
                        // the same address is processed only if the label to the left of the cell
                        // equals it, ignoring case, or if no label can be read; otherwise it is
                        // skipped.
                        if (seenAddresses.Contains(address))
                        {
                            // Here row is one-based within the table. col is one less, giving the
                            // column to the left of the named cell, which is read as its label. If
                            // the name sits in the first table column, col is zero, outside the
                            // one-based array, and the name is processed.
                            var row = cell.Row - inputTempRect.Top + 1;
                            var col = cell.Column - inputTempRect.Left;

                            // Trace with the table at B3 and a repeated name on D5: row is 3 and
                            // col is 2, so array[3,2] is cell C5. The name is processed when C5
                            // holds its text, and skipped when C5 holds any other text, including
                            // an empty cell.
                            if (!(col < 1 || array.GetLength(0) < row || array.GetLength(1) < col || Convert.ToString(array[row, col]).ToLower() == name.ToLower()))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            seenAddresses.Add(address);
                        }
                        // InputParameter must be set before a run, since it is searched for every
                        // input name. Keys match ignoring case, and the first matching key wins.
                        if (InputParameter.Any(o => o.Key.ToLower() == name.ToLower()))
                        {
                            try
                            {
                                // Removing data validation lets values outside a dropdown's list
                                // be written. Errors from this step are ignored.
                                cell.Validation.Delete();
                            }
                            catch (Exception)
                            {

                            }

                            try
                            {
                                // A failed write is logged as an error for this BomInfo, but the
                                // requested value is still recorded below. The result's
                                // InputParameter therefore shows what was requested rather than
                                // what the cell holds.
                                cell.Value2 = InputParameter.FirstOrDefault(o => o.Key.ToLower() == name.ToLower()).Value;
                            }
                            catch (Exception)
                            {
                                OnLog(name + "=" + InputParameter.FirstOrDefault(o => o.Key.ToLower() == name.ToLower()).Value + "  赋值失败！", rootBom, true);
                            }
                            inputParameter.Add(new CustomKeyValue
                            {
                                Name = name,
                                Value = InputParameter.FirstOrDefault(o => o.Key.ToLower() == name.ToLower()).Value
                            });
                        }
                        else
                        {
                            // Names without a supplied value keep the workbook's current value,
                            // recorded as text, so the result lists each input variable whether it
                            // was set or not.
                            inputParameter.Add(new CustomKeyValue
                            {
                                Name = name,
                                Value = Convert.ToString(cell.Value2)
                            });
                        }
                    }
                    OnLog("填写输入参数:" + Environment.NewLine + string.Join(Environment.NewLine, inputParameter.Select(o => string.Format("{0} = {1}", o.Name, o.Value))), rootBom);
                    // After the inputs are stored, a full rebuild recalculates all formulas, so
                    // the limit check and outputs read next reflect the new inputs.
                    rootBom.InputParameter = inputParameter;
                    //刷新重算
                    application.CalculateFullRebuild();
                    //###################################################################################################
                    //limitcheck
                    var limitCheckRange = names.FirstOrDefault(o => o.Name.ToLower() == "limitcheck");
                    // Defaults to true, so a workbook without a limitcheck name passes. When the
                    // name exists, the flag is true only if its text, trimmed and upper-cased,
                    // equals TRUE.
                    bool limitCheck = true;
                    if (limitCheckRange != null)
                    {
                        if (workSheet != limitCheckRange.Range.Parent as Excel.Worksheet)
                        {
                            workSheet = limitCheckRange.Range.Parent as Excel.Worksheet;
                            workSheet.Activate();
                            application.CalculateFullRebuild();
                        }
                        // A Boolean cell converts to "True", which passes, and the text "true "
                        // also passes after trimming; 1 or "Yes" give false.
                        limitCheck = Convert.ToString(limitCheckRange.Range.Value2).Trim().ToUpper() == "TRUE";
                    }
                    else
                    {
                        OnLog("未找到LimitCheck区域!", rootBom);
                    }
                    rootBom.LimitCheck = limitCheck;
                    OnLog("LimitCheck:" + limitCheck.ToString(), rootBom);


                    //###################################################################################################
                    //读取输出变量区域
                    var outputTable = names.FirstOrDefault(o => o.Name.ToLower() == "outputtable");
                    // Copying names and clearing the copy gives an empty list of the same
                    // anonymous element type, which a plain new List could not name.
                    var outputVariablesNames = names.ToList();
                    outputVariablesNames.Clear();
                    if (outputTable != null)
                    {
                        var outputTableRange = outputTable.Range;

                        if (workSheet != outputTableRange.Parent as Excel.Worksheet)
                        {
                            workSheet = outputTableRange.Parent as Excel.Worksheet;
                            workSheet.Activate();
                            //刷新
                            application.CalculateFullRebuild();
                        }

                        var outputTempRect = new System.Drawing.Rectangle(outputTableRange.Column, outputTableRange.Row,
                                                           outputTableRange.Columns.Count,
                                                           outputTableRange.Rows.Count);
                        // With an outputtable name, outputs are the names on its sheet whose cell
                        // lies inside its rectangle, using the same bounds rule as the input
                        // table.
                        outputVariablesNames = names.Where(o => workSheet == o.Range.Parent as Excel.Worksheet
                        && o.Name.ToLower() != "outputtable"
                                                && o.Range.Row >= outputTempRect.Top
                                                && o.Range.Row <= outputTempRect.Bottom - 1
                                                && o.Range.Column >= outputTempRect.Left
                                                && o.Range.Column <= outputTempRect.Right - 1).ToList();
                    }
                    else
                    {
                        // Without an outputtable name, outputs are taken from the sheet held in
                        // workSheet. They are the names whose row lies within the input table's
                        // rows and whose column is right of its last column; for the B3 example,
                        // rows 3 to 7 from column 6 onward.
                        outputVariablesNames = names.Where(o => (workSheet == o.Range.Parent as Excel.Worksheet)
                                                && o.Range.Row >= inputTempRect.Top
                                                && o.Range.Row <= inputTempRect.Bottom - 1
                                                && o.Range.Column > inputTempRect.Right - 1).ToList();
                    }

                    foreach (var o in outputVariablesNames)
                    {
                        var name = o.Name;
                        if (name.Contains("!"))
                        {
                            name = name.Substring(name.IndexOf('!') + 1);
                        }
                        var value2 = o.Range.Value2;
                        // A name covering several cells yields an array and is skipped, so only
                        // single-cell outputs become internal parameters.
                        if (!(value2 is object[,]))
                        {
                            internalParameter.Add(new CustomKeyValue
                            {
                                Name = name,
                                Value = Convert.ToString(value2)
                            });
                        }
                    }
                    OnLog("获得输出参数:" + Environment.NewLine + string.Join(Environment.NewLine, internalParameter.Select(o => string.Format("{0} = {1}", o.Name, o.Value))), rootBom);
                    rootBom.InternalParameter = internalParameter;
                }
                else
                {
                    OnLog("未找到输入变量区域:InputTable", rootBom, true);
                }

                // The CAD configuration is read even when no input table was found. A root command
                // object is created only when that configuration is not empty.
                LoadCadConfig();
                CustomCADCommands cadCommands = null;
                if (cadConfig != null && !cadConfig.IsEmpty())
                {
                    cadCommands = new CustomCADCommands();
                    rootBom.CadCommandsList.Add(cadCommands);
                }
                //##################################################################################################
                //读取子件区域
                var bomStart = names.FirstOrDefault(o => o.Name.ToLower() == "bomstart");
                // The bomstart range is the child table's header row of column titles; cells just
                // to its right may hold CAD column titles.
                if (bomStart != null)
                {
                    var bomStartRange = bomStart.Range;

                    if (workSheet != bomStartRange.Parent as Excel.Worksheet)
                    {
                        workSheet = bomStartRange.Parent as Excel.Worksheet;
                        workSheet.Activate();
                        //刷新
                        application.CalculateFullRebuild();
                    }

                    // Keys are one-based column positions within the header and values are the
                    // title text. Convert.ToString turns empty cells into an empty string, so
                    // blank header cells are left out.
                    var titleRangeDic = new Dictionary<int, string>();
                    var titleValues = bomStartRange.Value2 as object[,];

                    // levCol is the header's first column, maxCol the first column after it, and
                    // row the header row; rows below the header are read starting at levCol.
                    var levCol = bomStartRange.Column;
                    var width = bomStartRange.Columns.Count;
                    var maxCol = bomStartRange.Column + width;
                    var row = bomStartRange.Row;
                    //列名
                    if (titleValues != null)
                    {
                        for (int i = 1; i <= titleValues.GetLength(1); i++)
                        {
                            var t = Convert.ToString(titleValues[1, i]);
                            if (t != string.Empty)
                            {
                                titleRangeDic[i] = t;
                            }
                        }
                    }

                    //读取cadconfig区域
                    var bomSheet = bomStart.Range.Parent as Excel.Worksheet;
                    var cadtitleRangeDic = new Dictionary<int, string>();
                    // Up to 101 cells right of the header, starting at maxCol, are searched. They
                    // are matched against titles listed in the ModelName, ReferenceConfig,
                    // RelevanceModel, EngineeringDrawing or ExpandedDrawing settings.
                    var cadStart = bomSheet.Cells[row, maxCol] as Excel.Range;
                    var cadEnd = bomSheet.Cells[row, maxCol + 100] as Excel.Range;
                    var cadTitleValues = bomSheet.get_Range(cadStart, cadEnd).Value2 as object[,];

                    if (cadTitleValues != null)
                    {
                        for (int i = 1; i <= cadTitleValues.GetLength(1); i++)
                        {
                            var cadtitle = Convert.ToString(cadTitleValues[1, i]);
                            if (cadtitle != string.Empty)
                            {
                                if (cadConfig.ModelName.Any(o => o.ToLower() == cadtitle.ToLower())
                                    || cadConfig.ReferenceConfig.Any(o => o.ToLower() == cadtitle.ToLower())
                                    || cadConfig.RelevanceModel.Any(o => o.ToLower() == cadtitle.ToLower())
                                    || cadConfig.EngineeringDrawing.Any(o => o.ToLower() == cadtitle.ToLower())
                                    || cadConfig.ExpandedDrawing.Any(o => o.ToLower() == cadtitle.ToLower()))

                                {
                                    // Keys are shifted by the header width so they count from
                                    // levCol, like the data arrays. With the header at C and five
                                    // columns wide, maxCol is H, and a CAD title in H has i 1 and
                                    // key 6, the sixth column of each data row.
                                    cadtitleRangeDic[i + width] = cadtitle;
                                }
                            }

                        }

                    }

                    // Child rows keyed by sheet row number; a row is kept only when it yields at
                    // least one property.
                    IDictionary<int, TempPartInfo> tempPartInfoDic = new Dictionary<int, TempPartInfo>();

                    //查找结束标识 END BOM
                    int recordRow = row + 100;
                    // After the increment, width is the position of the first column past the
                    // header. A value found there is stored under the property name X, since no
                    // header title covers that column.
                    width++;
                    if (bomSheet != null)
                    {
                        //标识是否达到最后一行
                        bool reachEnd = false;

                        do
                        {
                            // Rows are read in blocks of 100 below the header. With the header on
                            // row 1, the blocks are 2 to 101, 102 to 201 and so on; the loop stops
                            // once recordRow reaches 4000, so the last block read ends at row
                            // 3901.
                            var start = bomSheet.Cells[row + 1, levCol] as Excel.Range;
                            //最后列
                            var end = bomSheet.Cells[recordRow, cadtitleRangeDic.Any() ? cadtitleRangeDic.Max(o => o.Key) + maxCol : maxCol] as Excel.Range;

                            // The block's last column is computed from the largest CAD key, so it
                            // reaches past every CAD title column; without CAD titles it ends at
                            // maxCol.
                            object[,] bomInfoValues = bomSheet.get_Range(start, end).Value2 as object[,];

                            if (bomInfoValues != null)
                            {
                                for (int i = 1; i <= bomInfoValues.GetLength(0); i++)
                                {
                                    int bomRow = row + i;
                                    TempPartInfo partInfo = new TempPartInfo(bomRow);
                                    tempPartInfoDic[bomRow] = partInfo;
                                    for (int j = 1; j <= bomInfoValues.GetLength(1); j++)
                                    {
                                        var val = Convert.ToString(bomInfoValues[i, j]);
                                        // The marker is matched in any cell of the row, ignoring
                                        // case, and stops the scan at that cell, so values to its
                                        // left in the same row are still stored. recordRow becomes
                                        // the marker row, which later bounds the last CAD command
                                        // block.
                                        if (val.ToUpper() == "END BOM")
                                        {
                                            reachEnd = true;
                                            recordRow = bomRow;
                                            break;
                                        }

                                        if (val != string.Empty)
                                        {
                                            val = ConvertErrMsg(val);

                                            // Error codes are turned into Excel error text first.
                                            // A value may then be stored both in PartProps, under
                                            // its header title or X, and in CADTitles when its
                                            // column has a CAD title.
                                            if (titleRangeDic.ContainsKey(j))
                                            {
                                                partInfo.PartProps[titleRangeDic[j]] = val;
                                            }
                                            else if (j == width)
                                            {
                                                partInfo.PartProps["X"] = val;
                                            }

                                            if (cadtitleRangeDic.ContainsKey(j))
                                            {
                                                partInfo.CADTitles[cadtitleRangeDic[j]] = val;
                                            }
                                        }
                                    }

                                    //没有寻找到 属性
                                    if (!tempPartInfoDic[bomRow].PartProps.Any())
                                    {
                                        // Rows with no value under a header title or in the X
                                        // column are dropped, even when they hold CAD values;
                                        // blank rows are dropped as well.
                                        tempPartInfoDic.Remove(bomRow);
                                    }

                                    if (reachEnd)
                                    {
                                        break;
                                    }
                                }

                                if (reachEnd)
                                {
                                    break;
                                }
                            }

                            // The next block starts just after the last row read; when the marker
                            // was hit, the loop has already exited through the break.
                            row = recordRow;
                            recordRow += 100;

                        } while (recordRow < 4000);
                        // A missing END BOM is logged as an error, but the rows read so far are
                        // kept and processed.
                        if (!reachEnd)
                        {
                            OnLog("未找到子件结束标识\"END BOM\" 查找4000行,到" + recordRow, rootBom, true);
                        }
                    }
                    //排序子件信息
                    tempPartInfoDic = tempPartInfoDic.OrderBy(o => o.Key).ToDictionary(o => o.Key, o => o.Value);

                    if (cadtitleRangeDic.Any())
                    {
                        // minCol is the sheet column of the leftmost CAD title: key 6 with levCol
                        // 3 gives column 8.
                        var minCol = cadtitleRangeDic.Min(o => o.Key) + levCol - 1;
                        var partInfos = tempPartInfoDic.Values.OrderBy(o => o.Row).ToList();
                        for (int i = 0; i < partInfos.Count; i++)
                        {
                            var partInfo = partInfos[i];
                            if (partInfo.CADTitles.Any())
                            {
                                var nextrow = 0;

                                // A part's command block ends one row above the next part below it
                                // that has a non-empty part-number column, or at recordRow when
                                // there is none. Rows in between, including those dropped from
                                // tempPartInfoDic, belong to this part's block.
                                var nextPartInfo = partInfos.FirstOrDefault(p => p.Row > partInfo.Row
                                    && p.PartProps.Any(o => PartNoColumnTitles.Any(c => o.Key.ToUpper().StartsWith(c)))
                                    && !string.IsNullOrEmpty(p.PartProps.FirstOrDefault(o => PartNoColumnTitles.Any(c => o.Key.ToUpper().StartsWith(c))).Value));
                                {
                                    if (nextPartInfo != null)
                                    {
                                        nextrow = nextPartInfo.Row - 1;
                                    }
                                    else
                                    {
                                        nextrow = recordRow;
                                    }
                                }

                                // The block starts one row under the part's own row at minCol and
                                // spans 101 columns; its first column holds command titles.
                                var start = bomSheet.Cells[partInfo.Row + 1, minCol] as Excel.Range;
                                //最后列
                                var end = bomSheet.Cells[nextrow, minCol + 100] as Excel.Range;

                                object[,] bomInfoValues = bomSheet.get_Range(start, end).Value2 as object[,];
                                List<KeyValuePair<string, string>> commandList = new List<KeyValuePair<string, string>>();

                                IDictionary<int, string> paramNames = new Dictionary<int, string>();
                                int lastrow = -1;
                                if (bomInfoValues != null)
                                {
                                    for (int i1 = 1; i1 <= bomInfoValues.GetLength(0); i1++)
                                    {
                                        // A non-empty first-column cell starts a new command. Its
                                        // list is stored under that title in CADCommands,
                                        // replacing an earlier list with the same title.
                                        var title = Convert.ToString(bomInfoValues[i1, 1]);
                                        if (!string.IsNullOrEmpty(title))
                                        {
                                            commandList = new List<KeyValuePair<string, string>>();
                                            partInfo.CADCommands[title] = commandList;
                                            lastrow = i1;
                                        }
                                        if (lastrow != -1 && commandList != null)
                                        {
                                            // Counting from the title row as offset 0, even
                                            // offsets are name rows and odd offsets are value
                                            // rows. With a title on block row 3, rows 3 and 5 hold
                                            // names and rows 4 and 6 hold values for them.
                                            if ((i1 - lastrow + 1) % 2 == 1)
                                            {
                                                paramNames = new Dictionary<int, string>();
                                                // Columns run from 2 up to but not including the
                                                // block's last column. Names are keyed by column, so
                                                // each value pairs with the name above it.
                                                for (int j = 2; j < bomInfoValues.GetLength(1); j++)
                                                {
                                                    var paramName = Convert.ToString(bomInfoValues[i1, j]);
                                                    if (!string.IsNullOrEmpty(paramName))
                                                    {
                                                        paramNames[j] = paramName;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Only columns with a name and a non-empty value add
                                                // a pair, in column order.
                                                for (int j = 2; j < bomInfoValues.GetLength(1); j++)
                                                {
                                                    var value = Convert.ToString(bomInfoValues[i1, j]);
                                                    if (paramNames.ContainsKey(j) && !string.IsNullOrEmpty(value))
                                                    {
                                                        commandList.Add(new KeyValuePair<string, string>(paramNames[j], value));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The root's level key is a new upper-case GUID. levDic maps each level key to
                    // the last BomInfo placed at that level, starting with the root.
                    rootBom.Lev = Guid.NewGuid().ToString().ToUpper();

                    IDictionary<string, BomInfo> levDic = new Dictionary<string, BomInfo>();
                    levDic[rootBom.Lev] = rootBom;

                    // pre is the last part placed; a row whose level has not been seen before
                    // becomes its child.
                    var pre = rootBom;

                    //设置父对象
                    if (tempPartInfoDic.Any(o => o.Value.PartProps.Any(p => p.Key.ToUpper() == "PN")))
                    {
                        //删除掉头部信息
                        var tempPair = tempPartInfoDic.FirstOrDefault(o => o.Value.PartProps.Any(p => p.Key.ToUpper() == "PN" && p.Value == rootBom.PartNo));
                        // When rows carry a PN column, only the rows from the one whose PN equals
                        // the root's part number are kept. With PN P1 on row 10, P2 on row 20 and
                        // root part P2, rows before 20 are removed; if no row matches, all rows
                        // are cleared and no children are read.
                        if (tempPair.Value != null)
                        {
                            int firstRow = tempPair.Key;
                            tempPartInfoDic.Where(o => o.Key < tempPair.Key).ToList().ForEach(o => tempPartInfoDic.Remove(o.Key));

                            //获取下一行信息
                            var nextRow = tempPartInfoDic.FirstOrDefault(o => o.Key > firstRow && o.Value.PartProps.Any(p => p.Key.ToUpper() == "PN" && !string.IsNullOrEmpty(p.Value)));
                            // The next row with a non-empty PN, and everything after it, is
                            // removed. In the example, rows 20 to 29 would remain if another PN
                            // appeared on row 30.
                            if (nextRow.Value != null)
                            {
                                //删除掉尾部信息
                                tempPartInfoDic.Where(o => o.Key >= nextRow.Key).ToList().ForEach(o => tempPartInfoDic.Remove(o.Key));
                            }
                        }
                        else
                        {
                            tempPartInfoDic.Clear();
                        }
                    }

                    foreach (var partInfo in tempPartInfoDic)
                    {
                        var dic = partInfo.Value.PartProps;

                        OnLog(string.Format("找到子件:行号:{0}  {1}", partInfo.Key, string.Join(",", dic.Select(o => string.Format("{0}:{1}", o.Key, o.Value)))), rootBom);

                        var bom = new BomInfo();
                        bom.Row = partInfo.Key;
                        // Columns are found by title ignoring case, and a missing column leaves
                        // the field null. Lev instead becomes an empty string and is then trimmed
                        // and upper-cased, so "a " and "A" are the same level.
                        bom.Desc = dic.Any(o => o.Key.ToLower() == "description") ? dic.First(o => o.Key.ToLower() == "description").Value : null;
                        bom.Lev = dic.Any(o => o.Key.ToLower() == "lev") ? dic.First(o => o.Key.ToLower() == "lev").Value : null;
                        if (bom.Lev == null)
                        {
                            bom.Lev = "";
                        }
                        bom.DrawingNo = dic.Any(o => o.Key.ToUpper() == "DRAWINGNO") ? dic.First(o => o.Key.ToUpper() == "DRAWINGNO").Value : null;
                        bom.Lev = bom.Lev.ToUpper().Trim();
                        bom.PackageNo = dic.Any(o => o.Key.ToUpper() == "PACKING") ? dic.First(o => o.Key.ToUpper() == "PACKING").Value : null;
                        // The part number comes from the first column whose upper-cased title
                        // starts with an entry of PartNoColumnTitles, so either kind of title can
                        // supply it.
                        bom.PartNo = dic.Any(o => PartNoColumnTitles.Any(t => o.Key.ToUpper().StartsWith(t))) ? dic.FirstOrDefault(o => PartNoColumnTitles.Any(t => o.Key.ToUpper().StartsWith(t))).Value : null;

                        bom.PartNo = bom.PartNo == null ? null : bom.PartNo.Trim();
                        bom.Uom = dic.Any(o => o.Key.ToUpper() == "UNIT") ? dic.First(o => o.Key.ToUpper() == "UNIT").Value : null;
                        bom.QtyStr = dic.Any(o => o.Key.ToUpper() == "QTY") ? dic.First(o => o.Key.ToUpper() == "QTY").Value : null;
                        bom.Remark = dic.Any(o => o.Key.ToUpper() == "REMARK") ? dic.First(o => o.Key.ToUpper() == "REMARK").Value : null;
                        bom.X = dic.Any(o => o.Key.ToUpper() == "X") ? dic.First(o => o.Key.ToUpper() == "X").Value : null;

                        bom.props = dic.ToDictionary(o => o.Key, o => o.Value);

                        // Rows without a part number are logged but not added to the tree, and
                        // they do not change pre or levDic.
                        if (!string.IsNullOrEmpty(bom.PartNo))
                        {
                            BomInfo parent = null;
                            // A level already seen gives a sibling: the row takes the current
                            // entry for the level of that earlier row's parent, or the root when
                            // there is none. With levels A, B, B, A, the first A goes under the
                            // root and B under A. The second B finds level A through the first B's
                            // parent, and the last A finds the root's key and goes under the root.
                            if (levDic.ContainsKey(bom.Lev))
                            {
                                var father = levDic[bom.Lev].Parent;
                                if (father == null)
                                {
                                    parent = rootBom;
                                }
                                else
                                {
                                    var preLev = father.Lev;
                                    if (levDic.ContainsKey(preLev))
                                    {
                                        parent = levDic[preLev];
                                    }
                                    else
                                    {
                                        parent = rootBom;
                                    }
                                }
                            }
                            else
                            {
                                // An unseen level nests the row under the previous part, which is
                                // how deeper levels are built.
                                parent = pre;
                            }

                            if (parent != null)
                            {
                                parent.Children.Add(bom);
                                bom.Parent = parent;
                            }

                            levDic[bom.Lev] = bom;
                            pre = bom;

                            // A child with a model-position column adds its positions to its
                            // parent's first command object, each paired with the child's sheet
                            // row; "P1,P2" gives two entries. A parent without a command object
                            // gets nothing.
                            if (bom.props.Any(o => cadConfig.ColModelPosition.Any(c => c.ToLower() == o.Key.ToLower())))
                            {
                                var commands = parent.CadCommandsList.FirstOrDefault();
                                if (commands != null)
                                {
                                    var pos = bom.props.FirstOrDefault(o => cadConfig.ColModelPosition.Any(c => c.ToLower() == o.Key.ToLower())).Value;
                                    if (!string.IsNullOrEmpty(pos))
                                    {
                                        int childRow = bom.Row;
                                        if (pos.Contains(","))
                                        {
                                            foreach (var p in pos.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                            {
                                                commands.CADChildStatusDataList.Add(new KeyValuePair<string, object>(p, childRow));
                                            }
                                        }
                                        else
                                        {
                                            commands.CADChildStatusDataList.Add(new KeyValuePair<string, object>(pos, childRow));
                                        }
                                    }
                                }
                            }

                            // Title values fill a new command object for this child. Each title is
                            // checked against every list, so a title listed in several settings
                            // sets several fields.
                            if (partInfo.Value.CADTitles.Any())
                            {
                                CustomCADCommands cadCommand = new CustomCADCommands();
                                bom.CadCommandsList.Add(cadCommand);

                                foreach (var title in partInfo.Value.CADTitles)
                                {
                                    var value = title.Value;
                                    if (cadConfig.ModelName.Any(o => o.ToLower() == title.Key.ToLower()))
                                    {
                                        cadCommand.ModelName = value;
                                    }
                                    if (cadConfig.ReferenceConfig.Any(o => o.ToLower() == title.Key.ToLower()))
                                    {
                                        cadCommand.ReferenceConfig = value;
                                    }
                                    if (cadConfig.RelevanceModel.Any(o => o.ToLower() == title.Key.ToLower()))
                                    {
                                        cadCommand.RelevanceModelEx = value;
                                    }
                                    if (cadConfig.ExpandedDrawing.Any(o => o.ToLower() == title.Key.ToLower()))
                                    {
                                        cadCommand.ExpandedDrawingEx = value;
                                    }
                                    if (cadConfig.EngineeringDrawing.Any(o => o.ToLower() == title.Key.ToLower()))
                                    {
                                        cadCommand.EngineeringDrawingEx = value;
                                    }
                                }

                                if (partInfo.Value.CADCommands != null && partInfo.Value.CADCommands.Any())
                                {
                                    foreach (var o in partInfo.Value.CADCommands)
                                    {
                                        // Command titles are matched with a case-sensitive
                                        // Contains, unlike the column titles. Each matching
                                        // category replaces its list with that command's pairs.
                                        if (cadConfig.TitleProperty.Contains(o.Key))
                                        {
                                            cadCommand.CADPropertyDataList = o.Value.Select(p => new KeyValuePair<string, object>(p.Key, p.Value)).ToList();
                                        }
                                        if (cadConfig.TitleChildStatus.Contains(o.Key))
                                        {
                                            cadCommand.CADChildStatusDataList = o.Value.Select(p => new KeyValuePair<string, object>(p.Key, p.Value)).ToList();
                                        }
                                        if (cadConfig.TitleDimension.Contains(o.Key))
                                        {
                                            cadCommand.CADDimensionsList = o.Value.Select(p => new KeyValuePair<string, object>(p.Key, p.Value)).ToList();
                                        }
                                        if (cadConfig.TitleFeature.Contains(o.Key))
                                        {
                                            cadCommand.CADFeatureDataList = o.Value.Select(p => new KeyValuePair<string, object>(p.Key, p.Value)).ToList();
                                        }
                                    }
                                }
                            }

                        }

                    }
                }
                else
                {
                    OnLog("未找到子件标题区域:BOMStart", rootBom, true);
                }

                if (cadCommands != null)
                {
                    // The root command object is filled only from a name listed in TitleRange. Its
                    // first row holds titles and the row below holds the values, read cell by
                    // cell.
                    var title = names.FirstOrDefault(o => cadConfig.TitleRange.Any(t => t.ToLower() == o.Name.ToLower()));
                    if (title != null)
                    {
                        var titleRange = title.Range.Rows[1] as Excel.Range;
                        if (workSheet != titleRange.Parent as Excel.Worksheet)
                        {
                            workSheet = titleRange.Parent as Excel.Worksheet;
                            workSheet.Activate();
                            //刷新
                            application.CalculateFullRebuild();
                        }
                        var array = titleRange.Value2 as object[,];

                        if (array != null)
                        {
                            var dic = new Dictionary<int, string>();
                            for (int i = 1; i <= array.GetLength(1); i++)
                            {
                                if (Convert.ToString(array[1, i]) != string.Empty)
                                {
                                    dic[i] = Convert.ToString(array[1, i]);
                                }
                            }

                            foreach (var pair in dic)
                            {
                                // The value column is titleRange.Column plus the one-based key
                                // minus 1, which is the title's own column, one row down.
                                var value = Convert.ToString((workSheet.Cells[titleRange.Row + 1, titleRange.Column + pair.Key - 1] as Excel.Range).Value2);
                                if (cadConfig.ModelName.Any(o => o.ToLower() == pair.Value.ToLower()))
                                {
                                    cadCommands.ModelName = value;
                                }
                                if (cadConfig.ReferenceConfig.Any(o => o.ToLower() == pair.Value.ToLower()))
                                {
                                    cadCommands.ReferenceConfig = value;
                                }
                                if (cadConfig.RelevanceModel.Any(o => o.ToLower() == pair.Value.ToLower()))
                                {
                                    cadCommands.RelevanceModelEx = value;
                                }
                                if (cadConfig.ExpandedDrawing.Any(o => o.ToLower() == pair.Value.ToLower()))
                                {
                                    cadCommands.ExpandedDrawingEx = value;
                                }
                                if (cadConfig.EngineeringDrawing.Any(o => o.ToLower() == pair.Value.ToLower()))
                                {
                                    cadCommands.EngineeringDrawingEx = value;
                                }
                            }

                            var propertyRange = names.FirstOrDefault(o => cadConfig.PropertyRange.Any(t => t.ToLower() == o.Name.ToLower()));
                            if (propertyRange != null && workSheet != propertyRange.Range.Parent as Excel.Worksheet)
                            {
                                workSheet = propertyRange.Range.Parent as Excel.Worksheet;
                                workSheet.Activate();
                                //刷新
                                application.CalculateFullRebuild();
                            }
                            // Each of the four ranges is read with GetCADCommandDic, and a missing
                            // name gives an empty list. Each one switches and recalculates the
                            // sheet only when it lies on a different sheet from the last.
                            cadCommands.CADPropertyDataList = GetCADCommandDic(propertyRange != null ? propertyRange.Range : null);

                            var dimensionRange = names.FirstOrDefault(o => cadConfig.DimensionRange.Any(t => t.ToLower() == o.Name.ToLower()));
                            if (dimensionRange != null && workSheet != dimensionRange.Range.Parent as Excel.Worksheet)
                            {
                                workSheet = dimensionRange.Range.Parent as Excel.Worksheet;
                                workSheet.Activate();
                                //刷新
                                application.CalculateFullRebuild();
                            }

                            cadCommands.CADDimensionsList = GetCADCommandDic(dimensionRange != null ? dimensionRange.Range : null);
                            var featureRange = names.FirstOrDefault(o => cadConfig.FeatureRange.Any(t => t.ToLower() == o.Name.ToLower()));
                            if (featureRange != null && workSheet != featureRange.Range.Parent as Excel.Worksheet)
                            {
                                workSheet = featureRange.Range.Parent as Excel.Worksheet;
                                workSheet.Activate();
                                //刷新
                                application.CalculateFullRebuild();
                            }

                            cadCommands.CADFeatureDataList = GetCADCommandDic(featureRange != null ? featureRange.Range : null);
                            var childStatusRange = names.FirstOrDefault(o => cadConfig.ChildStatusRange.Any(t => t.ToLower() == o.Name.ToLower()));
                            if (childStatusRange != null && workSheet != childStatusRange.Range.Parent as Excel.Worksheet)
                            {
                                workSheet = childStatusRange.Range.Parent as Excel.Worksheet;
                                workSheet.Activate();
                                //刷新
                                application.CalculateFullRebuild();
                            }
                            // This assignment replaces the root's child status list, including
                            // positions added for direct children while building the tree. The
                            // loop below then adds the direct children's positions again, after
                            // the values from the range.
                            cadCommands.CADChildStatusDataList = GetCADCommandDic(childStatusRange != null ? childStatusRange.Range : null);

                            // Only direct children of the root are added here; deeper positions
                            // stay on their own parents' command objects.
                            foreach (var bom in rootBom.Children)
                            {
                                if (bom.props.Any(o => cadConfig.ColModelPosition.Any(c => c.ToLower() == o.Key.ToLower())))
                                {
                                    var pos = bom.props.First(o => cadConfig.ColModelPosition.Any(c => c.ToLower() == o.Key.ToLower())).Value;
                                    if (!string.IsNullOrEmpty(pos))
                                    {
                                        int row = bom.Row;
                                        if (pos.Contains(","))
                                        {
                                            foreach (var p in pos.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                            {
                                                cadCommands.CADChildStatusDataList.Add(new KeyValuePair<string, object>(p, row));
                                            }
                                        }
                                        else
                                        {
                                            cadCommands.CADChildStatusDataList.Add(new KeyValuePair<string, object>(pos, row));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //###################################################################################################
                OnCompleteRunFile(rootBom, index);
            }
            catch (Exception ex)
            {
                // An exception closes the workbook without saving, and a close failure is logged;
                // the finally block tries to close it once more. The -1 returned makes
                // MultiRunTelmerioTable treat the attempt as failed and restart Excel, and child
                // processing after the try block is skipped.
                if (workBook != null)
                {
                    try
                    {
                        ////activex组件可能导致文件无法关闭 重新开启Excel
                        workBook.Close(false, Type.Missing, Type.Missing);
                    }
                    catch (Exception ex1)
                    {
                        index = -2;
                        OnLog(ex1.ToString(), rootBom);
                    }
                }
                OnLog(ex.ToString(), rootBom, true);
                index = -2;
                return -1;
            }
            finally
            {
                // Runs after success, a missing file and an exception alike, closing without
                // saving and logging completion for the drawing.
                if (workBook != null)
                {
                    try
                    {
                        ////activex组件可能导致文件无法关闭 重新开启Excel
                        workBook.Close(false, Type.Missing, Type.Missing);
                    }
                    catch (Exception ex1)
                    {
                        OnLog(ex1.ToString(), rootBom);
                        index = -2;
                    }
                }
                OnLog(string.Format("图号 {0}运算完成!", drawingNo), rootBom);
            }

            // The returned index counts this drawing; CompleteRunFile was raised earlier with the
            // value before this increment.
            index++;
            //子件尾部信息
            foreach (var child in rootBom.Children)
            {
                // Only direct children with a drawing number, an empty level and no children of
                // their own are processed as separate workbooks. Each one goes through the same
                // retry logic with the same folder and boms list.
                if (child.Children.Count == 0 && !string.IsNullOrEmpty(child.DrawingNo) && string.IsNullOrEmpty(child.Lev))
                {
                    // The parent's drawing number is passed again, so the child's temporary file
                    // name and log lines use it; GetExcelFileHandler receives the child BomInfo
                    // itself.
                    MultiRunTelmerioTable(child, boms, path, index, drawingNo, (bom, tboms) =>
                    {
                        // Reusing the child node keeps it linked under its parent, while clearing
                        // its lists stops a retry from stacking results from earlier attempts.
                        bom.CadCommandsList.Clear();
                        bom.Children.Clear();
                        bom.Log.Clear();
                        bom.ErrLog.Clear();
                        bom.InputParameter = new List<CustomKeyValue>();
                        bom.InternalParameter = new List<CustomKeyValue>();
                        return bom;
                    });
                }
            }
            return index;
        }

        /// <summary>
        /// 转换Excel错误值到错误信息
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string ConvertErrMsg(string value)
        {
            // Only strings starting with the shared prefix are compared further; any other value,
            // including an empty one, is returned unchanged.
            if (string.IsNullOrEmpty(value) || !value.StartsWith("-21468262"))
            {
                return value;
            }
            // Each listed numeric string is replaced by the error text paired with it here; an
            // unlisted value with the prefix falls through and is returned unchanged.
            if (value == "-2146826281")
            {
                return "#DIV/0!";
            }
            if (value == "-2146826246")
            {
                return "#N/A!";
            }
            if (value == "-2146826245")
            {
                return "#GETTING_DATA!";
            }
            if (value == "-2146826259")
            {
                return "#NAME!";
            }
            if (value == "-2146826288")
            {
                return "#NULL!";
            }
            if (value == "-2146826252")
            {
                return "#NUM!";
            }
            if (value == "-2146826265")
            {
                return "#REF!";
            }
            if (value == "-2146826273")
            {
                return "#VALUE!";
            }
            return value;
        }

        /// <summary>
        /// 构建dic
        /// </summary>
        /// <param name="propertyRange"></param>
        /// <returns></returns>
        private List<KeyValuePair<string, object>> GetCADCommandDic(Excel.Range propertyRange)
        {
            List<KeyValuePair<string, object>> dic = new List<KeyValuePair<string, object>>();
            if (propertyRange != null)
            {
                // Rows are read in pairs: each odd row holds names, and the row after it holds the
                // values in the same columns. For a four-row range, rows 1 and 3 give names and
                // rows 2 and 4 give values.
                var rows = propertyRange.Rows.Count;
                var cols = propertyRange.Columns.Count;
                for (int i = 1; i <= rows; i = i + 2)
                {
                    for (int j = 1; j <= cols; j++)
                    {
                        var name = Convert.ToString((propertyRange.Cells[i, j] as Excel.Range).Value2);
                        if (!string.IsNullOrEmpty(name))
                        {
                            // The value is the raw Value2 object, not text. With an odd row count,
                            // the last name row reads its value from the cell just below the
                            // range, since Cells indexes relative to the range's first cell.
                            var value = (propertyRange.Cells[(i + 1), j] as Excel.Range).Value2;
                            dic.Add(new KeyValuePair<string, object>(name, value));
                        }
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// 运行完成一个图号运算操作后
        /// </summary>
        public event Action<ValtaNix, BomInfo, int> CompleteRunFile;

        /// <summary>
        /// 日志
        /// </summary>
        public event Action<String, bool> Log;

        /// <summary>
        /// 文件总数
        /// </summary>
        public event Action<ValtaNix, int> TotalFiles;

        /// <summary>
        /// Raised from CalDrawingInfo on the thread that runs it, before the workbook is closed and
        /// before any child drawings are processed.
        /// </summary>
        protected virtual void OnCompleteRunFile(BomInfo bom, int index)
        {
            if (CompleteRunFile != null)
            {
                CompleteRunFile(this, bom, index);
            }
        }

        /// <summary>
        /// The message goes to the BomInfo's Log when one is given, and errors also go to its
        /// ErrLog. The Log event receives the message with its error flag in both cases.
        /// </summary>
        protected virtual void OnLog(String obj, BomInfo bom, bool isErr = false)
        {
            if (bom != null)
            {
                bom.Log.Add(obj);
                if (isErr)
                {
                    bom.ErrLog.Add(obj);
                }
            }
            if (Log != null)
            {
                Log(obj, isErr);
            }
        }

        /// <summary>
        /// Raised once per Run, after the input checks and before Excel starts.
        /// </summary>
        protected virtual void OnTotalFiles(int count)
        {
            if (TotalFiles != null)
            {
                TotalFiles(this, count);
            }
        }

        /// <summary>
        /// Prefixes compared with StartsWith against upper-cased column titles, so a title such as
        /// "PACKING NO. 1" also counts as a part-number column.
        /// </summary>
        private string[] PartNoColumnTitles = new string[] { "M/L OR PART", "PACKING NO." };

        /// <summary>
        /// Without a subscriber, null is returned, which CalDrawingInfo reports as a missing file.
        /// </summary>
        protected virtual string OnGetExcelFileHandler(BomInfo bomInfo, string trgFileName)
        {
            if (GetExcelFileHandler != null)
            {
                return GetExcelFileHandler(this, bomInfo, trgFileName);
            }
            return null;
        }
    }
}
