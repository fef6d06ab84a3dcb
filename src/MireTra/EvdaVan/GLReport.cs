/*
 * Builds a general ledger report for one fiscal period inside an SAP Business One form and offers
 * it for export as CSV. The constructor stores the period, currency and dimension options, then
 * runs OnCustomInitialize. That method assembles one T-SQL batch, runs it through a DI API
 * recordset, and copies each result row into the grid's DataTable while writing the same row into
 * the csv buffer. The batch walks the postable accounts with nested cursors and writes
 * beginning-balance, period, line and ending-balance rows into a temporary table, whose identity
 * column fixes the output order. The export button later writes the csv buffer to a file the user
 * picks, on a separate STA thread; the close button clears the buffer and closes the form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using SAPbouiCOM.Framework;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace EVDAVAN
{
    /// <summary>
    /// Binds the class to its form type and .b1f layout; the item ids looked up in
    /// OnInitializeComponent must exist in that layout.
    /// </summary>
    [FormAttribute("EVDAVAN.GLReport", "GLReport.b1f")]
    class GLReport : UserFormBase
    {
        /// <summary>
        /// Win32 call used by CallSaveDialog to get the handle of the window currently in front,
        /// which becomes the owner of the save dialog.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Grid that shows the report; rows are filled by column index 0 to 7, so the layout's grid
        /// needs at least eight columns in the order the row loop writes them.
        /// </summary>
        private SAPbouiCOM.Grid Grid0;
        /// <summary>
        /// Cached DataTable of Grid0, written cell by cell with SetValue(column, row, text).
        /// </summary>
        private SAPbouiCOM.DataTable dt;
        /// <summary>
        /// Matched against OFPR.Code in the SQL and reused in the suggested export file name.
        /// </summary>
        private string periodCode = "";
        /// <summary>
        /// Only used for the form title.
        /// </summary>
        private string periodStr = "";
        /// <summary>
        /// Only the exact, case-sensitive text "system" switches the amounts to system-currency
        /// columns; any other value, including this default, uses the local Debit and Credit
        /// columns.
        /// </summary>
        private string currency = "local";
        /// <summary>
        /// CSV text built once during initialization and read later by the save thread; Button1
        /// clears it before closing.
        /// </summary>
        private StringBuilder csv = new StringBuilder();
        private SAPbouiCOM.StaticText StaticText0;
        private SAPbouiCOM.Button Button0;
        private SAPbouiCOM.Button Button1;
        /// <summary>
        /// Outcome of the last save dialog, assigned on the dialog thread.
        /// </summary>
        private DialogResult result;
        /// <summary>
        /// Replaced by the DI company name during initialization; it becomes the prefix of the
        /// suggested file name.
        /// </summary>
        private string companyName = "Report";
        /// <summary>
        /// The three flags branch, multidimension and project choose which dimension values are
        /// joined into the Department column; when all are false that column stays empty.
        /// </summary>
        private bool branch;
        private bool multidimension;
        private bool project;

        /// <summary>
        /// Stores the options before calling OnCustomInitialize, because the query and the CSV
        /// building read them; the whole report is produced during construction.
        /// </summary>
        public GLReport(string pCode, string pStr, string curr,bool pbranch,bool pmd, bool prj)
        {
            periodCode = pCode;
            periodStr = pStr;
            currency = curr;
            branch = pbranch;
            multidimension = pmd;
            project = prj;
            // Relies on Grid0 and dt having been assigned by OnInitializeComponent, since the row
            // loop writes into dt.
            OnCustomInitialize();
        }
        /// <summary>
        /// Initialize components. Called by framework after form created.
        /// </summary>
        public override void OnInitializeComponent()
        {
            this.Grid0 = ((SAPbouiCOM.Grid)(this.GetItem("Item_1").Specific));
            this.StaticText0 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_0").Specific));
            this.Button0 = ((SAPbouiCOM.Button)(this.GetItem("Item_2").Specific));
            this.Button0.ClickBefore += new SAPbouiCOM._IButtonEvents_ClickBeforeEventHandler(this.Button0_ClickBefore);
            this.Button1 = ((SAPbouiCOM.Button)(this.GetItem("2").Specific));
            this.Button1.ClickBefore += new SAPbouiCOM._IButtonEvents_ClickBeforeEventHandler(this.Button1_ClickBefore);
            this.dt = this.Grid0.DataTable;

        }

        /// <summary>
        /// Initialize form events. Called by framework before form creation.
        /// </summary>
        public override void OnInitializeFormEvents()
        {
            // The handler is empty, so loading the form adds no work; all data is loaded from the
            // constructor.
            this.LoadAfter += new LoadAfterHandler(this.Form_LoadAfter);

        }


        /// <summary>
        /// Produces the whole report in one pass: builds the SQL text, runs it, then fills dt and
        /// csv from the same rows. It must run after dt is assigned and before any export.
        /// </summary>
        private void OnCustomInitialize()
        {
            // Takes the DI API company from the running UI session, so the query runs against the
            // company the user is logged into.
            SAPbobsCOM.Company company = SAPbouiCOM.Framework.Application.SBO_Application.Company.GetDICompany() as SAPbobsCOM.Company;
            companyName = company.CompanyName;
            // One recordset serves two queries: first OASG to count the account segments, then the
            // full report batch.
            SAPbobsCOM.Recordset oRecordset = company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);

            this.UIAPIRawForm.Title = "MireTra General Ledger Report for Fiscal Period: " + periodStr;
            // Centers the form on the primary screen; for example a 1920-pixel working width and
            // an 800-pixel form give Left = 560.
            this.UIAPIRawForm.Left = (Screen.PrimaryScreen.WorkingArea.Width - this.UIAPIRawForm.Width) / 2;
            this.UIAPIRawForm.Top = (Screen.PrimaryScreen.WorkingArea.Height - this.UIAPIRawForm.Height) / 2;

            StringBuilder strSQLQry = new StringBuilder();


            // These column names are spliced into every amount expression below: JDT1 Debit/Credit
            // by default, SYSDeb/SYSCred for system currency.
            string credit = "Credit";
            string debit = "Debit";
            if (currency.Equals("system"))
            {
                credit = "SYSCred";
                debit = "SYSDeb";
            }
            // Variables for the whole batch; each cursor's FETCH targets must match its select
            // list in count and order.
            strSQLQry.AppendLine("declare @sAccFrom as nvarchar(10)");
            strSQLQry.AppendLine("declare @sAccTo as nvarchar(10)");
            strSQLQry.AppendLine("declare @sPCFrom as nvarchar(10)");
            strSQLQry.AppendLine("declare @sPCTo as nvarchar(10)");
            strSQLQry.AppendLine("declare @dPostFromMax as datetime");
            strSQLQry.AppendLine("declare @dPostToMax as datetime");
            strSQLQry.AppendLine("declare @dPostFrom as datetime");
            strSQLQry.AppendLine("declare @dPostTo as datetime");
            strSQLQry.AppendLine("declare @dDocFrom as datetime");
            strSQLQry.AppendLine("declare @dDocTo as datetime");
            strSQLQry.AppendLine("declare @dTaxFrom as datetime");
            strSQLQry.AppendLine("declare @dTaxTo as datetime");
            strSQLQry.AppendLine("declare @dPeriodFrom as datetime");
            strSQLQry.AppendLine("declare @dPeriodTo as datetime");
            strSQLQry.AppendLine("declare @dPeriod as datetime");
            strSQLQry.AppendLine("declare @sTmp as nchar(1)");
            strSQLQry.AppendLine("declare @AcctCode as nvarchar(20)");
            strSQLQry.AppendLine("declare @AcctCode_Tmp as nvarchar(20)");
            strSQLQry.AppendLine("declare @PrevAcctCode as nvarchar(20)");
            strSQLQry.AppendLine("declare @AcctName as nvarchar(100)");
            strSQLQry.AppendLine("declare @PrevAcctName as nvarchar(100)");
            strSQLQry.AppendLine("declare @RefDate as nvarchar(20)");
            strSQLQry.AppendLine("declare @TransType as nvarchar(10)");
            strSQLQry.AppendLine("declare @TransTypeD as nvarchar(4)");
            strSQLQry.AppendLine("declare @TransId as int");
            strSQLQry.AppendLine("declare @Desc2 as nvarchar(254)");
            strSQLQry.AppendLine("declare @LineMemo as nvarchar(254)");
            strSQLQry.AppendLine("declare @Debit as numeric(19,6)");
            strSQLQry.AppendLine("declare @Credit as numeric(19,6)");
            strSQLQry.AppendLine("declare @ValueTmp as numeric(19,6)");
            strSQLQry.AppendLine("declare @DiscPrcnt as numeric(19,6)");
            strSQLQry.AppendLine("declare @PrevBalance as numeric(19,6)");
            strSQLQry.AppendLine("declare @TempBalance as numeric(19,6)");
            strSQLQry.AppendLine("declare @PrevBalanceTmp as numeric(19,6)");
            strSQLQry.AppendLine("declare @Balance as numeric(19,6)");
            strSQLQry.AppendLine("declare @GrandBalance as numeric(19,6)");
            strSQLQry.AppendLine("declare @Index as int");
            strSQLQry.AppendLine("declare @CreditAcc as nvarchar(1)");
            strSQLQry.AppendLine("declare @PYear as int");
            strSQLQry.AppendLine("declare @CurrPTmp as int");
            strSQLQry.AppendLine("declare @CurrP as int");
            strSQLQry.AppendLine("declare @PFrom as int");
            strSQLQry.AppendLine("declare @PTo as int");
            strSQLQry.AppendLine("declare @FormatedAcctId as nvarchar(100)");
            strSQLQry.AppendLine("declare @PrevFormatedAcctId as nvarchar(100)");
            strSQLQry.AppendLine("declare @RefName as nvarchar(100)");
            strSQLQry.AppendLine("declare @ContraAct as nvarchar(20)");
            strSQLQry.AppendLine("declare @Branch as nvarchar(100)");
            strSQLQry.AppendLine("declare @ProfitCode as nvarchar(8)");
            strSQLQry.AppendLine("declare @OcrCode2 as nvarchar(8)");
            strSQLQry.AppendLine("declare @OcrCode3 as nvarchar(8)");
            strSQLQry.AppendLine("declare @OcrCode4 as nvarchar(8)");
            strSQLQry.AppendLine("declare @OcrCode5 as nvarchar(8)");
            strSQLQry.AppendLine("declare @Project as nvarchar(20)");
            strSQLQry.AppendLine("");
            // Report rows accumulate here. IdInt IDENTITY records insertion order and the final
            // SELECT sorts by it, so the output sequence is exactly the order of the INSERTs.
            // LineType marks the row kind: 0 beginning balance, 1 period header, 3 journal line, 2
            // ending balance.
            strSQLQry.AppendLine("CREATE TABLE [#evdavan_GeneralLedger] (");
            strSQLQry.AppendLine("   IdInt int PRIMARY KEY IDENTITY,");
            strSQLQry.AppendLine("   LineType int,");
            strSQLQry.AppendLine("   AcctCode  nvarchar(20),");
            strSQLQry.AppendLine("   AcctName  nvarchar(100),");
            strSQLQry.AppendLine("   RefDate  nvarchar(20),");
            strSQLQry.AppendLine("   TransType  nvarchar(4),");
            strSQLQry.AppendLine("   TransTypeCode  nvarchar(10),");
            strSQLQry.AppendLine("   TransId  int,   ");
            strSQLQry.AppendLine("   Desc2  nvarchar(254),");
            strSQLQry.AppendLine("   LineMemo  nvarchar(254),");
            strSQLQry.AppendLine("   Debit  numeric(19,6),");
            strSQLQry.AppendLine("   Credit  numeric(19,6),");
            strSQLQry.AppendLine("   Balance  numeric(19,6),");
            strSQLQry.AppendLine("   FormatCode  nvarchar(50),");
            strSQLQry.AppendLine("   ReferenceName nvarchar(100),");
            strSQLQry.AppendLine("   Branch nvarchar(100),");
            strSQLQry.AppendLine("   ProfitCode nvarchar(8),");
            strSQLQry.AppendLine("   OcrCode2 nvarchar(8),");
            strSQLQry.AppendLine("   OcrCode3 nvarchar(8),");
            strSQLQry.AppendLine("   OcrCode4 nvarchar(8),");
            strSQLQry.AppendLine("   OcrCode5 nvarchar(8),");
            strSQLQry.AppendLine("   Project nvarchar(20)");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine(")");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("declare @PeriodCode as nvarchar(20)");
            // Single quotes are doubled so a code containing one stays inside the literal; a null
            // code becomes empty.
            strSQLQry.AppendLine("set @PeriodCode = '" + (periodCode ?? "").Replace("'", "''") + "'");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("/*The FromDate and ToDate should be the coming from period*/");
            strSQLQry.AppendLine("declare  @FromDate as datetime");
            // Period bounds come from OFPR; if no period matches, both dates are NULL, no journal
            // line passes the date filters, and each account gets only zero beginning and ending
            // rows.
            strSQLQry.AppendLine("set @FromDate = (Select F_RefDate from OFPR where Code = @PeriodCode)");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("declare  @ToDate as datetime");
            strSQLQry.AppendLine("set @ToDate = (Select T_RefDate from OFPR where Code = @PeriodCode)");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            // The GETDATE assignments are overwritten at once, so the effective values are the
            // period start and end.
            strSQLQry.AppendLine("SET @dPostFromMax =  GETDATE()");
            strSQLQry.AppendLine("SET @dPostFromMax =  @FromDate");
            strSQLQry.AppendLine("SET @dPostToMax =  GETDATE()");
            strSQLQry.AppendLine("SET @dPostToMax =  @ToDate ");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("SET @Index=0");
            strSQLQry.AppendLine("SET @PFrom = 0");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("SET @PYear = DATEPART(YEAR, @dPostFromMax)");
            // @PFrom is the first OFPR entry whose start falls in the year and month of the period
            // start. @PTo matches the end month within that same year. @PFrom only seeds @CurrP.
            strSQLQry.AppendLine("SET @PFrom = (select top 1 T1.AbsEntry from OFPR T1 where DATEPART(YEAR,T1.F_RefDate)= @PYear AND DATEPART(MONTH,T1.F_RefDate)=DATEPART(MONTH, @dPostFromMax))");
            strSQLQry.AppendLine("SET @PTo = (select top 1 T1.AbsEntry from OFPR T1 where DATEPART(YEAR,T1.T_RefDate)= @PYear AND DATEPART(MONTH,T1.T_RefDate)=DATEPART(MONTH, @dPostToMax))");
            strSQLQry.AppendLine("");
            // Outer cursor over accounts; LocManTran is fetched into @CreditAcc and the segment
            // expression into @FormatedAcctId.
            strSQLQry.AppendLine("DECLARE Zero1 CURSOR FOR");
            strSQLQry.AppendLine("Select T0.AcctCode, T0.AcctName,T0.LocManTran, ");
            // One segment column is appended per OASG row: with three rows the select list ends
            // T0.Segment_0 +'-'+T0.Segment_1 +'-'+T0.Segment_2, a dash-joined account code.
            oRecordset.DoQuery("Select * from OASG");
            int i = 0;
            while (!oRecordset.EoF)
            {
                if (i == 0)
                {
                    strSQLQry.AppendLine("T0.Segment_" + i);
                }
                else
                {
                    strSQLQry.AppendLine("+'-'+T0.Segment_" + i);
                }
                i++;
                oRecordset.MoveNext();
            }

            // Only postable accounts are listed, and the order of the first six segment columns
            // sets the account order of the report.
            strSQLQry.AppendLine(" from oact T0 where Postable = 'Y' ORDER BY T0.Segment_0, T0.Segment_1,T0.Segment_2,T0.Segment_3,T0.Segment_4, T0.Segment_5");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("OPEN Zero1 ");
            strSQLQry.AppendLine("FETCH NEXT FROM Zero1");
            strSQLQry.AppendLine("INTO @AcctCode, @AcctName, @CreditAcc, @FormatedAcctId");
            strSQLQry.AppendLine("WHILE @@Fetch_Status = 0");
            strSQLQry.AppendLine("BEGIN");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("SET @PrevBalance = 0");
            // Opening balance is debit minus credit over all lines dated before the period start,
            // excluding year-end closing (-3); IsNULL makes an account with no earlier lines start
            // at 0.
            strSQLQry.AppendLine("SET @PrevBalance=(SELECT IsNULL(SUM(IsNULL(T1." + debit + ",0.0)),0.0) - IsNULL(SUM(IsNULL(T1." + credit + ",0.0)),0.0) FROM oact T0, jdt1 T1 where T1.TransType <> -3 and T1.Account = @AcctCode AND T1.Account = T0.AcctCode AND T1.RefDate < @FromDate)");
            // The 'Beginning Balance' label goes into the RefDate column, so it later shows under
            // Trx Date.
            strSQLQry.AppendLine("INSERT INTO [#evdavan_GeneralLedger] select 0, @AcctCode, @AcctName,'Beginning Balance','','',NULL,'','',NULL,NULL,@PrevBalance,@FormatedAcctId,'',@Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            // Inner cursor declared per account and deallocated at the end of that account, so it
            // can be declared again on the next Zero1 iteration.
            strSQLQry.AppendLine("DECLARE First1 CURSOR FOR ");
            strSQLQry.AppendLine("");

            strSQLQry.AppendLine("select ");
            // Style 101 yields MM/DD/YYYY text; the listed TransType codes get labels and any
            // other code passes through unchanged.
            strSQLQry.AppendLine(" CONVERT(VARCHAR(20),T1.RefDate, 101) as [MM/DD/YYYY],T1.TransType,");
            strSQLQry.AppendLine(" Case when T1.TransType= -3 then 'Year-end closing'");
            strSQLQry.AppendLine("    when T1.TransType=-2 then 'COA Opening Balance'");
            strSQLQry.AppendLine("    when T1.TransType=13 then 'A/R Invoices'");
            strSQLQry.AppendLine("    when T1.TransType=14 then 'A/R Credit Memos'");
            strSQLQry.AppendLine("    when T1.TransType=15 then 'Deliveries'");
            strSQLQry.AppendLine("    when T1.TransType=16 then 'Returns'");
            strSQLQry.AppendLine("    when T1.TransType=18 then 'A/P Invoices'");
            strSQLQry.AppendLine("    when T1.TransType=19 then 'A/P Credit Memos'");
            strSQLQry.AppendLine("    when T1.TransType=20 then 'Goods Receipt POs'");
            strSQLQry.AppendLine("    when T1.TransType=21 then 'Goods Return'");
            strSQLQry.AppendLine("    when T1.TransType=24 then 'A/R Invoice Payments'");
            strSQLQry.AppendLine("    when T1.TransType=25 then 'Deposit'");
            strSQLQry.AppendLine("    when T1.TransType=30 then 'Recurring Posting'");
            strSQLQry.AppendLine("    when T1.TransType=46 then 'A/P Payment'");
            strSQLQry.AppendLine("    when T1.TransType=59 then 'Receipt from Production'");
            strSQLQry.AppendLine("    when T1.TransType=67 then 'Inventory Transfer'");
            strSQLQry.AppendLine("    when T1.TransType=202 then 'Production Order'");
            strSQLQry.AppendLine(" else T1.TransType end,");
            strSQLQry.AppendLine(" T1.TransId,");
            strSQLQry.AppendLine(" '',");
            strSQLQry.AppendLine(" T1.LineMemo,");
            // Zero amounts become NULL, so an unused side counts as missing in the IsNULL and sign
            // checks below.
            strSQLQry.AppendLine(" case when T1." + debit + "=0.0 then NULL else T1." + debit + " end,");
            strSQLQry.AppendLine(" case when T1." + credit + "=0.0 then NULL else T1." + credit + " end,");
            strSQLQry.AppendLine(" '',");
            strSQLQry.AppendLine(" T1.ContraAct,");
            strSQLQry.AppendLine(" T1.BPLName,");
            strSQLQry.AppendLine(" T1.ProfitCode,");
            strSQLQry.AppendLine(" T1.OcrCode2,");
            strSQLQry.AppendLine(" T1.OcrCode3,");
            strSQLQry.AppendLine(" T1.OcrCode4,");
            strSQLQry.AppendLine(" T1.OcrCode5,");
            strSQLQry.AppendLine(" T1.Project");
            strSQLQry.AppendLine(" from jdt1 T1");
            // Lines of the current account inside the period, excluding year-end closing, ordered
            // by date and then transaction id so the running balance follows posting order.
            strSQLQry.AppendLine(" where T1.Account = @AcctCode and T1.TransType <> -3");
            strSQLQry.AppendLine("\tAND T1.RefDate >= @FromDate ");
            strSQLQry.AppendLine("\tAND T1.RefDate <= @ToDate");
            strSQLQry.AppendLine("\tORDER BY T1.RefDate, T1.TransId");

            strSQLQry.AppendLine("");
            // Resetting @AcctCode_Tmp to '' makes the first fetched line of each account take the
            // account-change branch.
            strSQLQry.AppendLine("SET @AcctCode_Tmp=''");
            strSQLQry.AppendLine("SET @Balance=0.0");
            strSQLQry.AppendLine("SET @CurrP = @PFrom");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("OPEN First1");
            strSQLQry.AppendLine("FETCH NEXT FROM First1");
            strSQLQry.AppendLine("INTO ");
            // Targets follow the select list: the date text, the raw TransType, the label into
            // @TransTypeD, then '' placeholders into @Desc2 and @RefName, and BPLName into
            // @Branch.
            strSQLQry.AppendLine(" @RefDate, @TransType, @TransTypeD,");
            strSQLQry.AppendLine(" @TransId, @Desc2, @LineMemo, @Debit, @Credit , @RefName, @ContraAct, ");
            strSQLQry.AppendLine(" @Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("WHILE @@Fetch_Status = 0");
            strSQLQry.AppendLine("BEGIN");
            // Finds the fiscal period that contains the line's date.
            strSQLQry.AppendLine(" SET @CurrPTmp = (select top 1 AbsEntry from OFPR WHERE T_RefDate>=@RefDate and F_RefDate<=@RefDate)");
            strSQLQry.AppendLine("");
            // A period boundary inside the same account: adds the running balance to @Balance and
            // inserts a header row carrying the new period's date range.
            strSQLQry.AppendLine(" IF ( @CurrP <> @CurrPTmp and @AcctCode = @AcctCode_Tmp)");
            strSQLQry.AppendLine(" BEGIN");
            strSQLQry.AppendLine("  SET @dPeriodFrom = (select top 1 T1.F_RefDate from OFPR T1 where T1.AbsEntry=LTRIM(RTRIM( @CurrPTmp)))");
            strSQLQry.AppendLine("  SET @dPeriodTo = (select top 1 T1.T_RefDate from OFPR T1 where  T1.AbsEntry=LTRIM(RTRIM( @CurrPTmp)))");
            strSQLQry.AppendLine("");
            // The beginning-balance row is already in the table, so this count is positive here.
            strSQLQry.AppendLine("  IF (SELECT COUNT(*) FROM [#evdavan_GeneralLedger]) > 0");
            strSQLQry.AppendLine("  BEGIN");
            strSQLQry.AppendLine("   SET @Balance= @Balance + IsNULL( @PrevBalance,0.0)");
            strSQLQry.AppendLine("   SET @dPeriod = (select top 1 T1.F_RefDate from OFPR T1  where T1.AbsEntry=LTRIM(RTRIM( @CurrP)))   ");
            
            // The header text is the day, month name, a comma and the year of the period start, a
            // dash, then the same for the period end.
            strSQLQry.AppendLine("   INSERT INTO [#evdavan_GeneralLedger] select 1,'',  CAST(DATEPART(DAY, @dPeriodFrom) as NVARCHAR(2))+' ' + DATENAME(MONTH, @dPeriodFrom) + ','+ DATENAME(YEAR, @dPeriodFrom)+' - ' + CAST(DATEPART(DAY, @dPeriodTo) as NVARCHAR(2))+' ' + DATENAME(MONTH, @dPeriodTo)+',' + DATENAME(YEAR, @dPeriodTo),NULL,'','',NULL,'','',NULL,NULL,@Balance, @FormatedAcctId,@RefName,@Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("  END");
            strSQLQry.AppendLine("  SET @CurrP = @CurrPTmp");
            strSQLQry.AppendLine(" END");
            // First line of an account: adopts the line's period as current without emitting a
            // header, and resets @Index.
            strSQLQry.AppendLine(" IF @AcctCode <> @AcctCode_Tmp");
            strSQLQry.AppendLine(" BEGIN");
            strSQLQry.AppendLine("  IF (SELECT COUNT(*) FROM [#evdavan_GeneralLedger])>0");
            strSQLQry.AppendLine("  BEGIN");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("   SET @dPeriod = (select top 1 T1.F_RefDate from  OFPR T1 where T1.AbsEntry=LTRIM(RTRIM( @CurrP)))   ");
            strSQLQry.AppendLine("   ");
            strSQLQry.AppendLine("  END");
            strSQLQry.AppendLine("  SET @CurrP = @CurrPTmp");
            strSQLQry.AppendLine("  SET @AcctCode_Tmp = @AcctCode");
            strSQLQry.AppendLine("  SET @Index=0");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine(" END");
            strSQLQry.AppendLine(" ");
            strSQLQry.AppendLine("    SET @dPeriodFrom = (select top 1 T1.F_RefDate from OFPR T1 where T1.AbsEntry=LTRIM(RTRIM( @CurrP)))");
            strSQLQry.AppendLine("  SET @dPeriodTo = (select top 1 T1.T_RefDate from OFPR T1 where  T1.AbsEntry=LTRIM(RTRIM( @CurrP)))");
            strSQLQry.AppendLine(" ");
            // @Index is 0 only right after an account change, so the previous-account values are
            // captured once per account; it is then 1 and every line is processed.
            strSQLQry.AppendLine(" IF @Index=0");
            strSQLQry.AppendLine(" BEGIN");
            strSQLQry.AppendLine("  set @PrevAcctCode = @AcctCode");
            strSQLQry.AppendLine("  set @PrevAcctName = @AcctName");
            strSQLQry.AppendLine("  set @PrevFormatedAcctId = @FormatedAcctId");
            strSQLQry.AppendLine("  SET @Index =1");
            strSQLQry.AppendLine(" END");
            strSQLQry.AppendLine(" IF  @Index = 1");
            strSQLQry.AppendLine(" BEGIN");
            strSQLQry.AppendLine("  ");
            strSQLQry.AppendLine("  BEGIN");
            // The running balance uses the signed amounts before the side swap below, so the swap
            // never changes it: Debit -50 with no credit subtracts 50, and the row then shows
            // Credit 50.
            strSQLQry.AppendLine("   SET @PrevBalance =  @PrevBalance + IsNULL( @Debit,0.0) - IsNULL( @Credit,0.0)");
            strSQLQry.AppendLine("   ");
            strSQLQry.AppendLine("   IF @Debit < 0");
            strSQLQry.AppendLine("    BEGIN");
            strSQLQry.AppendLine("     SET @ValueTmp = ABS( @Debit)");
            strSQLQry.AppendLine("     SET @Debit = NULL");
            strSQLQry.AppendLine("     SET @Credit = IsNULL( @Credit,0) + @ValueTmp");
            strSQLQry.AppendLine("    END");
            strSQLQry.AppendLine("   IF @Credit < 0");
            strSQLQry.AppendLine("    BEGIN");
            strSQLQry.AppendLine("     SET @ValueTmp = ABS( @Credit)");
            strSQLQry.AppendLine("     SET @Credit = NULL");
            strSQLQry.AppendLine("     SET @Debit = IsNULL( @Debit,0) + @ValueTmp");
            strSQLQry.AppendLine("    END");
            strSQLQry.AppendLine("    ");
            strSQLQry.AppendLine("    IF @Credit = 0 and @Debit = 0");
            strSQLQry.AppendLine("    BEGIN");
            strSQLQry.AppendLine("     SET @ValueTmp = 0");
            strSQLQry.AppendLine("     SET @Credit = 0");
            strSQLQry.AppendLine("     SET @Debit = 0");
            strSQLQry.AppendLine("    END ");
            // Contra codes beginning '_SYS' show the account's own name; otherwise the name comes
            // from OCRD by card code and is NULL when no business partner matches.
            strSQLQry.AppendLine("    IF LEFT(@ContraAct, 4) = '_SYS'");
            strSQLQry.AppendLine("       BEGIN");
            strSQLQry.AppendLine("\t   SET @RefName = @AcctName");
            strSQLQry.AppendLine("       END");
            strSQLQry.AppendLine("    ELSE");
            strSQLQry.AppendLine("       BEGIN");
            strSQLQry.AppendLine("\t   SET @RefName = (select CardName from OCRD where CardCode = @ContraAct)");
            strSQLQry.AppendLine("       END ");
            strSQLQry.AppendLine("        ");
            // Without BEGIN/END this IF governs only the SET; the INSERT below runs for every line
            // whatever @CreditAcc holds.
            strSQLQry.AppendLine("   IF @CreditAcc <> 'Y'");
            strSQLQry.AppendLine("\tSET @TempBalance = 0.0");
            // Journal-line row (type 3) carrying the running balance after this line.
            strSQLQry.AppendLine("    INSERT INTO [#evdavan_GeneralLedger] select 3,@AcctCode, @AcctName, @RefDate , @TransTypeD , @TransType , @TransID , @Desc2 , @LineMemo , @Debit , @Credit , @PrevBalance, @FormatedAcctId, @RefName,@Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("  END");
            strSQLQry.AppendLine(" END");
            strSQLQry.AppendLine(" FETCH NEXT FROM First1");
            strSQLQry.AppendLine(" INTO ");
            strSQLQry.AppendLine("  @RefDate , @TransType , @TransTypeD ,");
            strSQLQry.AppendLine("  @TransId , @Desc2 , @LineMemo , @Debit , @Credit , @RefName, @ContraAct,");
            strSQLQry.AppendLine("  @Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("END");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("IF (SELECT COUNT(*) FROM [#evdavan_GeneralLedger])>0");
            strSQLQry.AppendLine("BEGIN");
            // Adds the closing running balance to @Balance. With no period change inside the
            // account, @Balance was 0, so an opening of 100 with lines +30 and -10 ends at 120.
            strSQLQry.AppendLine(" SET @Balance = @Balance + @PrevBalance ");
            strSQLQry.AppendLine(" SET @dPeriod = (select top 1 T1.F_RefDate from OFPR T1 where T1.AbsEntry=LTRIM(RTRIM( @CurrP)))");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("END");
            strSQLQry.AppendLine("CLOSE First1");
            strSQLQry.AppendLine("DEALLOCATE First1 ");
            strSQLQry.AppendLine("");
            // Ending-balance row for the account; @Balance is then reset so the next account
            // starts from 0.
            strSQLQry.AppendLine("INSERT INTO [#evdavan_GeneralLedger] select 2,@AcctCode, @AcctName,'Ending Balance','','',NULL,'','',NULL,NULL, @Balance,@FormatedAcctId,'',@Branch,@ProfitCode, @OcrCode2, @OcrCode3 , @OcrCode4, @OcrCode5, @Project");
            strSQLQry.AppendLine("   SET @Balance = 0;");
            strSQLQry.AppendLine("   ");
            strSQLQry.AppendLine("FETCH NEXT FROM Zero1");
            strSQLQry.AppendLine("INTO @AcctCode, @AcctName, @CreditAcc, @FormatedAcctId");
            strSQLQry.AppendLine("END");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("CLOSE Zero1");
            strSQLQry.AppendLine("DEALLOCATE Zero1 ");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("");
            // Rows with a FormatCode show 'code - name', others just the name. Amounts are cast to
            // money and converted to text. Sorting by IdInt gives insertion order, and dropping
            // the table lets the batch run again on the same connection.
            strSQLQry.AppendLine("SELECT  case when IsNULL(T0.FormatCode,'')='' then '' else T0.FormatCode + ' - ' end  +  T0.AcctName as [Acc Name/Period], T0.RefDate as [Trx Date], T0.LineMemo as [Details], T0.ReferenceName as [Reference/Name],");
            strSQLQry.AppendLine("convert(varchar(25),cast(T0.Debit as money), -1) as [Debit], convert(varchar(25),cast(T0.Credit as money), -1) as [Credit], convert(varchar(25),cast(T0.Balance as money), -1) as [Balance], ");
            strSQLQry.AppendLine("T0.Branch,T0.ProfitCode,T0.Project,T0.OcrCode2,T0.OcrCode3,T0.OcrCode4,T0.OcrCode5 ");
            strSQLQry.AppendLine(" from [#evdavan_GeneralLedger] T0");
            strSQLQry.AppendLine("ORDER BY T0.IdInt");
            strSQLQry.AppendLine("");
            strSQLQry.AppendLine("DROP TABLE [#evdavan_GeneralLedger]");
            
            // Runs the whole batch; the recordset then holds the rows of the final SELECT.
            oRecordset.DoQuery(strSQLQry.ToString());

            // Adds one DataTable row per result row up front, so SetValue can address each row by
            // index i.
            this.dt.Rows.Add(oRecordset.RecordCount);
            
            // Eight header columns, matching the eight fields appended for each row.
            this.csv.Clear();
            this.csv.Append("Account,");
            this.csv.Append("Date,");
            this.csv.Append("Name,");
            this.csv.Append("Description,");
            this.csv.Append("Department,");
            this.csv.Append("Debit,");
            this.csv.Append("Credit,");
            this.csv.AppendLine("Balance");
            
            i = 0;
            double dtmp = 0.0;
            double ctmp = 0.0;
            string creditStr = "";
            string debitStr = "";
            string output = null;
            int j;
            

            // Each result row is written to the grid and to the CSV in the same column order; j is
            // the grid column and i the grid row.
            while (!oRecordset.EoF) {
                j = 0;
                dtmp = 0.0;
                ctmp = 0.0;
                creditStr = "";
                debitStr = "";
                output = null;
                
                    // Nulls from Details and Reference become empty text in the grid, and
                    // csvFormat passes null through, so the CSV field is simply empty.
                    output = (string)oRecordset.Fields.Item("Acc Name/Period").Value; //AcctName
                    this.dt.SetValue(j, i, output);
                    this.csv.Append(csvFormat(output) + ",");
                    j++;
                    output = (string)oRecordset.Fields.Item("Trx Date").Value;
                    this.dt.SetValue(j, i, output);
                    this.csv.Append(csvFormat(output) + ",");
                    j++;
                    output = (string)oRecordset.Fields.Item("Details").Value;
                    this.dt.SetValue(j, i, (output==null)?"":output);
                    this.csv.Append(csvFormat(output) + ",");
                    j++;
                    output = (string)oRecordset.Fields.Item("Reference/Name").Value;
                    this.dt.SetValue(j, i, (output == null) ? "" : output);
                    this.csv.Append(csvFormat(output) + ",");
                    j++;
                    output = "";
                    // Department text is only built when at least one dimension flag is set; the
                    // seven branches cover every such combination.
                    if (branch || multidimension || project) {
                        string vbranch = (string)oRecordset.Fields.Item("Branch").Value;
                        string vprofit = (string)oRecordset.Fields.Item("ProfitCode").Value;
                        string vproject = (string)oRecordset.Fields.Item("Project").Value;
                        string vdepto = (string)oRecordset.Fields.Item("OcrCode2").Value;
                        string vcosto = (string)oRecordset.Fields.Item("OcrCode3").Value;
                        string vsegmento = (string)oRecordset.Fields.Item("OcrCode4").Value;
                        string vproduct = (string)oRecordset.Fields.Item("OcrCode5").Value;

                        // Each combination joins the chosen values through isNull, which adds a
                        // trailing dash to non-empty ones: with branch and project set, branch
                        // 'B1' and an empty project give 'B1-'.
                        if (branch && !multidimension && !project) {
                            output = isNull(vbranch);
                        }
                        else if (branch && multidimension && !project) {
                            output = isNull(vbranch)+isNull(vprofit)+isNull(vdepto)+isNull(vcosto)+isNull(vsegmento)+isNull(vproduct);
                        }
                        else if (branch && multidimension && project){
                            output = isNull(vbranch)+isNull(vprofit)+isNull(vdepto)+isNull(vcosto)+isNull(vsegmento)+isNull(vproduct)+isNull(vproject);
                        }
                        else if (branch && !multidimension && project) {
                            output = isNull(vbranch)+isNull(vproject);
                        }
                        else if (!branch && multidimension && !project) {
                            output = isNull(vprofit) + isNull(vdepto) + isNull(vcosto) + isNull(vsegmento) + isNull(vproduct);
                        }
                        else if (!branch && multidimension && project) {
                            output = isNull(vprofit) + isNull(vdepto) + isNull(vcosto) + isNull(vsegmento) + isNull(vproduct)+isNull(vproject);
                        }
                        else if (!branch && !multidimension && project) {
                            output = isNull(vproject);
                        }
                        // Drops the final dash, so 'B1-' becomes 'B1'; an empty result stays
                        // empty.
                        if (output.EndsWith("-")) {
                            output = output.Substring(0,output.Length-1);
                        }
                        this.csv.Append(csvFormat(output) + ",");
                    }
                    else {
                        // With all flags off, an empty Department field keeps the CSV column
                        // count.
                        this.csv.Append(",");
                    }
                    this.dt.SetValue(j, i, (output == null) ? "" : output);
                    j++;
                    // The test runs on the Department text held in output at this point; when it
                    // does not contain 'Balance', the amounts are read.
                    if (!output.Contains("Balance")) {
                        // Field values are converted to text and parsed with Double.Parse under
                        // the current culture; empty text leaves the amount at 0.
                        output = "" + oRecordset.Fields.Item("Debit").Value;
                        if (output != null && !output.Equals("")) {
                            dtmp = Double.Parse(output);
                        }
                        
                        output = "" + oRecordset.Fields.Item("Credit").Value;
                        if (output != null && !output.Equals("")) {
                            ctmp = Double.Parse(output);
                        }

                        // Debit only when debit > 0 and credit is 0; credit only when debit is 0
                        // and credit > 0; '0' in Debit when both are 0; 'ERROR' in both when both
                        // are positive. Any other combination leaves both empty.
                        if (dtmp > 0) {
                            if (ctmp == 0) {
                                creditStr = "";
                                debitStr = "" + oRecordset.Fields.Item("Debit").Value;
                            } else if (ctmp > 0) {
                                creditStr = "ERROR";
                                debitStr = "ERROR";
                            }
                        } else if (dtmp == 0) {
                            if (ctmp == 0) {
                                creditStr = "";
                                debitStr = "0";
                            } else if (ctmp > 0) {
                                creditStr = ""+oRecordset.Fields.Item("Credit").Value;
                                debitStr = "";
                            }
                        }
                    }
                    // The grid gets the plain text, while the CSV copy is quoted and then stripped
                    // of every comma, so 1,234.50 becomes 1234.50 in quotes.
                    this.dt.SetValue(j, i, debitStr);
                    debitStr = csvFormat(debitStr);
                    debitStr = debitStr.Replace(",", "");
                    this.csv.Append(debitStr+",");
                    j++;
                    this.dt.SetValue(j, i, creditStr);
                    creditStr = csvFormat(creditStr);
                    creditStr = creditStr.Replace(",","");
                    this.csv.Append(creditStr+",");
                    j++;
                    // Balance follows the same path as the amounts, and null becomes an empty
                    // field.
                    output = (string)oRecordset.Fields.Item("balance").Value;
                    this.dt.SetValue(j, i, (output == null)?"":output);
                    output = csvFormat(output == null?"":output);
                    output = output.Replace(",","");
                    this.csv.AppendLine(output);

                    i++;
                oRecordset.MoveNext();
            }
            
        }

        /// <summary>
        /// Adds a dash separator after non-empty text and turns null or empty into an empty string,
        /// so missing dimensions leave no gap: 'A', null and 'C' join as 'A-C-'.
        /// </summary>
        private string isNull(string value) {
            if (value != null && !value.Equals("")) {
                return value + "-";
            } else {
                return "";
            }
        }

        /// <summary>
        /// Wraps non-empty text in quotes and doubles inner quotes, so a value holding a comma or
        /// quote stays one field. Null and empty are returned unchanged, and appending null adds
        /// nothing.
        /// </summary>
        private string csvFormat(string output) {
            if (output != null && !output.Equals("")) {
                output = "\"" + output.Replace("\"", "\"\"") + "\"";
            }
            return output;
        }

        private void Form_LoadAfter(SAPbouiCOM.SBOItemEventArg pVal)
        {
            
        }

        /// <summary>
        /// Handles item '2': clears the buffer and closes the form, letting the click continue.
        /// </summary>
        private void Button1_ClickBefore(object sboObject, SAPbouiCOM.SBOItemEventArg pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            this.csv.Clear();
            this.UIAPIRawForm.Close();
        }

        /// <summary>
        /// Runs the save dialog on a new thread set to STA, as Windows Forms dialogs require; the
        /// click handler returns at once.
        /// </summary>
        private void Button0_ClickBefore(object sboObject, SAPbouiCOM.SBOItemEventArg pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            Thread t0 = new Thread(CallSaveDialog);
            t0.SetApartmentState(ApartmentState.STA);
            t0.Start(); 
        }

        /// <summary>
        /// Asks for a target path and writes the csv buffer built during initialization; it runs on
        /// its own thread, so the form stays responsive meanwhile.
        /// </summary>
        private void CallSaveDialog() {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            
            saveFileDialog1.Filter = "CSV File|*.csv";
            // The suggested name is the company name, then _GL_, then the period code.
            saveFileDialog1.FileName = companyName+"_GL_"+periodCode+".csv";
            saveFileDialog1.DefaultExt = ".csv";

            // The handle of the current foreground window is wrapped and passed as the dialog
            // owner, so the dialog opens in front of it.
            IntPtr hwnd = GetForegroundWindow();
            // Create Window object
            WindowWrapper win = new WindowWrapper(hwnd);
            this.result = saveFileDialog1.ShowDialog(win);
            if (result == DialogResult.OK)
            {
                try
                {
                    // FileMode.Create replaces an existing file, and a StreamWriter with
                    // Encoding.UTF8 writes a byte-order mark first.
                    using (FileStream fs = new FileStream(saveFileDialog1.FileName, FileMode.Create))
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.Write(csv.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to open or write the file is shown as an error on the SAP status
                    // bar, so no exception escapes this thread.
                    SAPbouiCOM.Framework.Application.SBO_Application.SetStatusBarMessage(ex.Message, SAPbouiCOM.BoMessageTime.bmt_Short, true);
                }
            }
        
        }
    }
}
