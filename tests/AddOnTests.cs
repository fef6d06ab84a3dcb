/*
 * Drives the add-on end to end through Client. Each test builds a company file with Client.Company
 * and the report rows it needs, opens forms through the Reports menu and presses their buttons by
 * item uid. It then reads back what a user would see: window titles, the status bar, the report
 * grid as strings and the exported file's bytes. Every test disposes its Client in a using block,
 * which closes the main window and waits up to ten seconds for the add-on to end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EVDAVAN.Tests
{
    public class AddOnTests
    {
        /// <summary>
        /// A cash sale in the report table's column order: account, date, details, reference,
        /// debit, credit, balance, branch, profit code, project, then dimensions 2 to 5. Dimension
        /// 3 is null, and the details hold quotes and a comma for the CSV test.
        /// </summary>
        private static readonly object[] CashSale = { "100 - Cash", "03/05/2026", "Sale \"big\", paid", "Customer A", "1,250.00", null, "2,250.00", "BR1", "PC", "PRJ", "D2", null, "D4", "D5" };

        [Fact]
        public void StartAddsTheMenusAndShutdownRemovesThemAndEnds()
        {
            using (Client client = new Client(Client.Company()))
            {
                Form input = client.OpenInputForm();
                Assert.Equal("MireTra General Ledger Report", input.Text);
                // Held before shutdown, so the test can still look at the Reports menu after the
                // add-on has taken its own entries out of it.
                ToolStripMenuItem reports = (ToolStripMenuItem)client.MainWindow.MainMenuStrip.Items[0];

                // True only if the add-on's thread ended within Shutdown's ten-second wait and
                // threw nothing.
                Assert.True(client.Shutdown());
                Assert.Empty(reports.DropDownItems);
                Assert.Equal("MireTra menus removed from Reports", client.StatusBar);
            }
        }

        [Fact]
        public void InputFormListsThePeriodsWithADashAndPresetsLocalCurrency()
        {
            using (Client client = new Client(Client.Company()))
            {
                Form input = client.OpenInputForm();
                // Read through On because the combo box belongs to the add-on's thread. Of the
                // three period codes only 2026-01 and 2026-03 have a dash, and only those two are
                // expected.
                string[] periods = client.On(input, () => client.Item<ComboBox>(input, "PeriodBox").Items.Cast<object>().Select(period => period.ToString()).ToArray());
                Assert.Equal(new[] { "January 2026", "March 2026" }, periods);
                Assert.Equal("Local Currency", client.On(input, () => client.Item<ComboBox>(input, "RepCurBox").Text));
            }
        }

        [Fact]
        public void OkWithNoPeriodAsksForOneAndOpensNoReport()
        {
            using (Client client = new Client(Client.Company()))
            {
                Form input = client.OpenInputForm();
                client.Press(input, "Item_0");
                Assert.Equal("Select fiscal period to continue", client.StatusBar);
                Assert.Null(client.OpenForm("AppReport"));
            }
        }

        [Fact]
        public void OpenReportHoldsOtherFormsUntilItIsCancelled()
        {
            using (Client client = new Client(Client.Company()))
            {
                Form report = client.OpenReport();
                Form input = client.OpenForm("InputFrm");

                // With a report open, the input form's Item_2 and Item_0 must both do nothing: the
                // input form stays and no second report opens.
                client.Press(input, "Item_2");
                client.Press(input, "Item_0");
                Assert.False(input.IsDisposed);
                Assert.Single(Application.OpenForms.Cast<Form>(), form => form.Name == "AppReport");

                client.Press(report, "2");
                Assert.True(report.IsDisposed);
                client.Press(input, "Item_2");
                Assert.True(input.IsDisposed);
            }
        }

        [Fact]
        public void ReportShowsEachRowOnceForThePeriod()
        {
            // A beginning-balance row: the date column holds the label, and debit and credit are
            // both null, which the grid shows as "0" and an empty credit.
            object[] beginning = { "100 - Cash", "Beginning Balance", null, "", null, null, "1,000.00", null, null, null, null, null, null, null };
            using (Client client = new Client(Client.Company(beginning, CashSale)))
            {
                Form report = client.OpenReport();
                Assert.Equal("MireTra General Ledger Report for Fiscal Period: March 2026", report.Text);
                Assert.Equal(new[]
                {
                    new[] { "100 - Cash", "Beginning Balance", "", "", "", "0", "", "1,000.00" },
                    new[] { "100 - Cash", "03/05/2026", "Sale \"big\", paid", "Customer A", "", "1,250.00", "", "2,250.00" }
                }, client.Grid(report));
            }
        }

        [Fact]
        public void DepartmentShowsTheCheckedValuesWithoutATrailingDash()
        {
            using (Client client = new Client(Client.Company(CashSale)))
            {
                // With Dimensions, the expected Department joins ProfitCode and OcrCode2, 4 and 5;
                // CashSale's null OcrCode3 must leave no double dash, and Project comes last.
                var cases = new[]
                {
                    new { Branch = true, Dimensions = false, Project = false, Department = "BR1" },
                    new { Branch = true, Dimensions = true, Project = false, Department = "BR1-PC-D2-D4-D5" },
                    new { Branch = true, Dimensions = true, Project = true, Department = "BR1-PC-D2-D4-D5-PRJ" },
                    new { Branch = true, Dimensions = false, Project = true, Department = "BR1-PRJ" },
                    new { Branch = false, Dimensions = true, Project = false, Department = "PC-D2-D4-D5" },
                    new { Branch = false, Dimensions = true, Project = true, Department = "PC-D2-D4-D5-PRJ" },
                    new { Branch = false, Dimensions = false, Project = true, Department = "PRJ" }
                };
                foreach (var row in cases)
                {
                    Form report = client.OpenReport(row.Branch, row.Dimensions, row.Project);
                    Assert.Equal(row.Department, client.Grid(report)[0][4]);
                    // Closed before the next case, since an open report would be found again by
                    // OpenReport's wait and would keep the input form from opening another.
                    client.Press(report, "2");
                }
            }
        }

        [Fact]
        public void DebitAndCreditFollowTheAmounts()
        {
            // Debit and credit in, grid cells out: null and 300.00 give empty and 300.00; 0.00 and
            // 0.00 give "0" and empty; 5.00 and 6.00, both nonzero, give ERROR twice.
            object[] credit = { "200 - Sales", "03/06/2026", "", "", null, "300.00", "-300.00", null, null, null, null, null, null, null };
            object[] zero = { "200 - Sales", "03/07/2026", "", "", "0.00", "0.00", "-300.00", null, null, null, null, null, null, null };
            object[] both = { "200 - Sales", "03/08/2026", "", "", "5.00", "6.00", "-301.00", null, null, null, null, null, null, null };
            using (Client client = new Client(Client.Company(CashSale, credit, zero, both)))
            {
                string[][] grid = client.Grid(client.OpenReport());
                Assert.Equal(new[] { "1,250.00", "" }, grid[0].Skip(5).Take(2));
                Assert.Equal(new[] { "", "300.00" }, grid[1].Skip(5).Take(2));
                Assert.Equal(new[] { "0", "" }, grid[2].Skip(5).Take(2));
                Assert.Equal(new[] { "ERROR", "ERROR" }, grid[3].Skip(5).Take(2));
            }
        }

        [Fact]
        public void ExportWritesTheCsvToTheFilePickedAndSaysWhenItCannot()
        {
            // A fresh name each run, so no file left by an earlier run is read as this export.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".csv");
            using (Client client = new Client(Client.Company(CashSale)))
            {
                Form report = client.OpenReport();
                Action export = () =>
                {
                    client.Press(report, "Item_2");
                    // The save dialog is found by its file name box, which holds the company name,
                    // "_GL_" and the period code 2026-03.
                    ComboBox fileName = client.WaitFor(() => client.OpenForms()
                        .SelectMany(Descendants).OfType<ComboBox>()
                        .FirstOrDefault(box => box.Text == "Test Company_GL_2026-03.csv"));
                    Button save = Descendants(fileName.FindForm()).OfType<Button>().Single(button => button.Text == "Save");
                    // As a user's click does, Save takes the focus, and with it the file name's caret goes: Mono keeps
                    // one caret for all threads and draws it on any window's paint, even after its own window has gone.
                    client.On(fileName, () =>
                    {
                        fileName.Text = path;
                        return save.Focus();
                    });
                    client.Click(save, save.PerformClick);
                };
                export();
                // Polled until the export has written the file and let go of it.
                byte[] written = client.WaitFor(() => ReadWhenClosed(path));
                // A UTF-8 byte order mark, the header, then the row, with LF line ends. Text
                // fields are quoted with inner quotes doubled, empty fields are left bare, and
                // thousands separators are dropped, so 1,250.00 becomes 1250.00.
                Assert.Equal(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(
                    "Account,Date,Name,Description,Department,Debit,Credit,Balance\n" +
                    "\"100 - Cash\",\"03/05/2026\",\"Sale \"\"big\"\", paid\",\"Customer A\",,\"1250.00\",,\"2250.00\"\n")), written);

                // Holding the file with no sharing keeps the second export from writing it.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    export();
                    // The failed write is answered with a modal box; once its OK is pressed, the
                    // status bar must name the path.
                    Button overwrite = client.WaitFor(() => client.OpenForms().Where(form => form.Modal)
                        .SelectMany(Descendants).OfType<Button>().FirstOrDefault(button => button.Text == "OK"));
                    client.Click(overwrite, overwrite.PerformClick);
                    Assert.Contains(path, client.WaitFor(() => client.StatusBar.Contains(path) ? client.StatusBar : null));
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        // Opens the file only once the export has written to it: opened before, it could keep the export out.
        private static byte[] ReadWhenClosed(string path)
        {
            // Null keeps WaitFor polling while the file is missing or still empty.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                return null;
            }
            try
            {
                // FileShare.None throws IOException while another handle still holds the file, and
                // that also gives null for another poll.
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    byte[] bytes = new byte[file.Length];
                    file.Read(bytes, 0, bytes.Length);
                    return bytes;
                }
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
