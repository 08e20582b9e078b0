// Stand-in for Excel's Application, with only the members the library calls. There is no Excel
// here: workbooks are opened with ClosedXML, and a small child process stands for Excel's own.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        private readonly Process process;

        public Application()
        {
            // The stand-in process ends by itself once the program that started it is gone.
            var info = new ProcessStartInfo("/bin/sh",
                "-c \"while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process = Process.Start(info);
            Workbooks = new Workbooks();
        }

        public bool Visible { get; set; }

        /// <summary>
        /// The id of the stand-in process; user32's stand-in gives it back as the process id.
        /// </summary>
        public int Hwnd => process.Id;

        public Workbooks Workbooks { get; }

        public void CalculateFullRebuild()
        {
            foreach (var workbook in Workbooks.Opened)
            {
                workbook.Book.RecalculateAllFormulas();
            }
        }

        public void Quit()
        {
            foreach (var workbook in Workbooks.Opened.ToArray())
            {
                workbook.Close(false);
            }
            try
            {
                // Waiting for the end, as Excel's process is gone once Quit has returned, so the
                // library never finds it still running and kills it a second time.
                process.Kill();
                process.WaitForExit();
            }
            catch (System.InvalidOperationException)
            {
                // Already ended, for example killed by the library.
            }
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Opened = new List<Workbook>();

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var workbook = new Workbook(this, Filename);
            Opened.Add(workbook);
            return workbook;
        }
    }
}
