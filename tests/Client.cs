using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVDAVAN.Tests
{
    // Runs the add-on's own Main on an STA thread with a company file that the test gives,
    // and reaches the stand-in client's windows as a user would.
    internal sealed class Client : IDisposable
    {
        private readonly Thread thread;
        private readonly ToolStripItem statusBar;
        private Exception failure;

        public Client(DataSet company)
        {
            // The schema keeps the empty report table and the DateTime column typed when the
            // add-on reads the file back.
            string companyFile = Path.GetTempFileName();
            company.WriteXml(companyFile, XmlWriteMode.WriteSchema);
            this.thread = new Thread(() =>
            {
                try
                {
                    // Main gets the company file path as its only argument; an exception it throws
                    // is kept for WaitFor and Shutdown to report.
                    System.Reflection.Assembly.Load("EVDAVAN").EntryPoint.Invoke(null, new object[] { new[] { companyFile } });
                }
                catch (Exception e)
                {
                    this.failure = e;
                }
            });
            // A background thread lets the test process end even if the add-on never returns.
            this.thread.IsBackground = true;
            // Windows Forms dialogs such as the save dialog need an STA thread.
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
            // The stub titles its main window "SAP Business One - " and the company name.
            this.MainWindow = this.WaitFor(() => this.OpenForms().FirstOrDefault(form => form.Text.StartsWith("SAP Business One")));
            this.statusBar = this.On(this.MainWindow, () => this.MainWindow.Controls.OfType<StatusStrip>().Single().Items[0]);
            // Mono's X11 driver moves one mouse-hover timer between the threads that the pointer enters,
            // unsafely: the pointer is kept off the windows, where the report's export thread cannot take it.
            this.On(this.MainWindow, () => Cursor.Position = new System.Drawing.Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Bottom - 1));
        }

        public Form MainWindow { get; private set; }

        public string StatusBar
        {
            get { return this.statusBar.Text; }
        }

        // The company file: one fiscal year's periods, and the report's rows where the test gives them.
        public static DataSet Company(params object[][] reportRows)
        {
            DataSet company = new DataSet("Company");
            company.Tables.Add("OADM").Columns.Add("CompnyName");
            company.Tables["OADM"].Rows.Add("Test Company");
            company.Tables.Add("OACP").Columns.Add("PeriodCat");
            company.Tables["OACP"].Rows.Add("2026");
            DataTable periods = company.Tables.Add("OFPR");
            periods.Columns.AddRange(new[] { new DataColumn("Code"), new DataColumn("Category"), new DataColumn("F_RefDate", typeof(DateTime)) });
            periods.Rows.Add("2026-01", "2026", new DateTime(2026, 1, 1));
            periods.Rows.Add("2026", "2026", new DateTime(2026, 2, 1));
            periods.Rows.Add("2026-03", "2026", new DateTime(2026, 3, 1));
            company.Tables.Add("OASG").Columns.Add("Name");
            company.Tables["OASG"].Rows.Add("Account");
            DataTable report = company.Tables.Add("#evdavan_GeneralLedger");
            foreach (string column in new[] { "Acc Name/Period", "Trx Date", "Details", "Reference/Name", "Debit", "Credit", "Balance", "Branch", "ProfitCode", "Project", "OcrCode2", "OcrCode3", "OcrCode4", "OcrCode5" })
            {
                report.Columns.Add(column);
            }
            foreach (object[] row in reportRows)
            {
                report.Rows.Add(row);
            }
            return company;
        }

        public T WaitFor<T>(Func<T> find) where T : class
        {
            // 200 tries of 50 ms wait about 10 seconds. Each try checks the thread, so an add-on
            // that has died fails at once with its exception.
            for (int i = 0; i < 200; i++)
            {
                T found = find();
                if (found != null)
                {
                    return found;
                }
                Assert.True(this.thread.IsAlive, "the add-on ended: " + this.failure);
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        // A form counts once its window belongs to the add-on's thread: Mono shows it Visible before that,
        // and Invoke on it would run on the test's own thread. The add-on's threads open and close forms
        // meanwhile, so the list is read again until it holds still.
        public System.Collections.Generic.IEnumerable<Form> OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().Where(form => form.Visible && form.InvokeRequired).ToList();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public Form OpenForm(string uid)
        {
            return this.OpenForms().FirstOrDefault(form => form.Name == uid);
        }

        public T On<T>(Control window, Func<T> action)
        {
            // Invoke runs the action on the window's thread and waits; an exception there is
            // thrown here.
            return (T)window.Invoke(action);
        }

        public T Item<T>(Form form, string uid) where T : Control
        {
            // The search goes through nested controls; the id must match exactly one.
            return (T)form.Controls.Find(uid, true).Single();
        }

        public void Press(Form form, string uid)
        {
            this.Click(form, this.Item<Button>(form, uid).PerformClick);
        }

        // Clicks without waiting on what the click opens: a message box's loop still answers the second call.
        public void Click(Control window, Action click)
        {
            // Queued, not invoked, so a modal loop the click opens does not block this call.
            window.BeginInvoke(click);
            try
            {
                // This call queues behind the click, so it returns once the click has run or the
                // click's modal loop is taking messages.
                this.On(window, () => true);
            }
            catch (InvalidOperationException) when (!window.IsHandleCreated)
            {
                // The click closed its window (Mono says so as disposed or as having no handle): it has run.
            }
        }

        public Form OpenInputForm()
        {
            this.Click(this.MainWindow, () =>
            {
                // Menus are found by their text, as a user sees them.
                ToolStripMenuItem reports = (ToolStripMenuItem)this.MainWindow.MainMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Reports");
                ToolStripMenuItem mireTra = reports.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "MireTra");
                mireTra.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "General Ledger Report").PerformClick();
            });
            return this.WaitFor(() => this.OpenForm("InputFrm"));
        }

        // Opens the report for March 2026 with the Department check boxes given.
        public Form OpenReport(bool branch = false, bool dimensions = false, bool project = false)
        {
            Form input = this.OpenInputForm();
            this.On(input, () =>
            {
                ComboBox periods = this.Item<ComboBox>(input, "PeriodBox");
                // Single throws if March 2026 is not listed.
                periods.SelectedItem = periods.Items.Cast<object>().Single(period => period.ToString() == "March 2026");
                this.Item<CheckBox>(input, "Item_7").Checked = branch;
                this.Item<CheckBox>(input, "Item_8").Checked = dimensions;
                this.Item<CheckBox>(input, "Item_9").Checked = project;
                return true;
            });
            this.Press(input, "Item_0");
            return this.WaitFor(() => this.OpenForm("AppReport"));
        }

        public string[][] Grid(Form report)
        {
            return this.On(report, () => this.Item<DataGridView>(report, "Item_1").Rows.Cast<DataGridViewRow>()
                .Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => Convert.ToString(cell.Value)).ToArray()).ToArray());
        }

        // Closes the client's main window; the add-on's Main must then return.
        public bool Shutdown()
        {
            if (this.thread.IsAlive)
            {
                // Queued, since closing raises the shutdown event on the add-on's thread and may
                // end Main.
                this.MainWindow.BeginInvoke(new Action(this.MainWindow.Close));
            }
            // True only if the thread ended within 10 seconds and Main threw nothing.
            return this.thread.Join(10000) && this.failure == null;
        }

        public void Dispose()
        {
            // The result is ignored here; tests that need it call Shutdown themselves.
            this.Shutdown();
        }
    }
}
