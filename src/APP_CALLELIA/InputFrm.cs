/*
 * Collects a fiscal period, a report currency and three checkbox options, then opens a GLReport
 * form with them. The constructor subscribes to application-wide item and menu events. Once the
 * report is opened, bModal is set and these handlers cancel events on every form other than the
 * one with UID "AppReport" and bring the report back to the front, so the report behaves as a
 * modal dialog. Closing the "AppReport" form clears the flag. OnCustomInitialize fills the period
 * combo from the company's finance periods.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SAPbouiCOM.Framework;
using System.Globalization;
using SAPbobsCOM;
using System.Timers;


namespace EVDAVAN
{
    [FormAttribute("EVDAVAN.InputFrm", "InputFrm.b1f")]
    class InputFrm : UserFormBase
    {
        private SAPbouiCOM.Application SBO_Application;
        bool bModal;

        public InputFrm()
        {
            this.SBO_Application = SAPbouiCOM.Framework.Application.SBO_Application;
            this.SBO_Application.ItemEvent += new SAPbouiCOM._IApplicationEvents_ItemEventEventHandler(this.SBO_Application_ItemEvent);
            this.SBO_Application.MenuEvent += new SAPbouiCOM._IApplicationEvents_MenuEventEventHandler(this.SBO_Application_MenuEvent);
        }

        private void SBO_Application_ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            SAPbouiCOM.BoEventTypes ev_types = pVal.EventType;
            // While modal, any item event on another form, this one included, is cancelled and
            // focus is pushed back to the report. Freezing around Select suspends redrawing while
            // the report is brought forward.
            if (bModal & FormUID != "AppReport")
            {
                this.reportForm.UIAPIRawForm.Freeze(true);
                this.reportForm.UIAPIRawForm.Select();
                this.reportForm.UIAPIRawForm.Freeze(false);

                BubbleEvent = false;
            }
            else if (FormUID == "AppReport" & ev_types == SAPbouiCOM.BoEventTypes.et_FORM_CLOSE & bModal == true)
            {
                bModal = false;
            }
        }

        private void SBO_Application_MenuEvent(ref SAPbouiCOM.MenuEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            // While modal, every menu command is cancelled.
            if (bModal)
            {
                BubbleEvent = false;
            }
        }

        private SAPbouiCOM.Button Button0;
        private SAPbouiCOM.StaticText StaticText0;
        private GLReport reportForm;

        public override void OnInitializeComponent()
        {
            this.Button0 = ((SAPbouiCOM.Button)(this.GetItem("Item_0").Specific));
            this.Button0.ClickBefore += new SAPbouiCOM._IButtonEvents_ClickBeforeEventHandler(this.Button0_ClickBefore);
            this.StaticText0 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_1").Specific));
            this.PeriodBox = ((SAPbouiCOM.ComboBox)(this.GetItem("PeriodBox").Specific));
            this.StaticText1 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_3").Specific));
            this.StaticText2 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_4").Specific));
            this.Button1 = ((SAPbouiCOM.Button)(this.GetItem("Item_2").Specific));
            this.Button1.ClickBefore += new SAPbouiCOM._IButtonEvents_ClickBeforeEventHandler(this.Button1_ClickBefore);
            this.CurrencyBox = ((SAPbouiCOM.ComboBox)(this.GetItem("RepCurBox").Specific));
            this.StaticText3 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_5").Specific));
            this.StaticText4 = ((SAPbouiCOM.StaticText)(this.GetItem("Item_6").Specific));
            this.branchck = ((SAPbouiCOM.CheckBox)(this.GetItem("Item_7").Specific));
            this.mdck = ((SAPbouiCOM.CheckBox)(this.GetItem("Item_8").Specific));
            this.prjck = ((SAPbouiCOM.CheckBox)(this.GetItem("Item_9").Specific));

            this.OnCustomInitialize();
        }

        private void OnCustomInitialize()
        {

            // Centres the form horizontally and places it a third of the way down the free height,
            // e.g. a working width of 1920 and a form width of 600 give Left 660.
            UIAPIRawForm.Left = (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - UIAPIRawForm.Width) / 2;
            UIAPIRawForm.Top = ((System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - UIAPIRawForm.Height) / 3);

            SAPbobsCOM.Company DICompany = SAPbouiCOM.Framework.Application.SBO_Application.Company.GetDICompany() as SAPbobsCOM.Company;

            SAPbobsCOM.CompanyService cmpService = DICompany.GetCompanyService();
            SAPbobsCOM.PeriodCategoryParamsCollection periods = cmpService.GetPeriods();

            PeriodBox.ExpandType = SAPbouiCOM.BoExpandType.et_ValueDescription;
            CurrencyBox.ExpandType = SAPbouiCOM.BoExpandType.et_ValueDescription;
            // Preselects the currency entry whose description is "Local Currency".
            CurrencyBox.Select("Local Currency", SAPbouiCOM.BoSearchKey.psk_ByDescription);
            int allCount = 0;
            int counter;
            SAPbobsCOM.FinancePeriods financePeriods;
            SAPbobsCOM.FinancePeriod financePeriod;
            DateTimeFormatInfo mfi = new DateTimeFormatInfo();
            // Walks every period category and each of its finance periods. Only codes containing
            // "-" become combo values, each labelled with the month name of PostingDateFrom and
            // its year, so month 3 is shown as March followed by the year.
            for (counter = 0; counter < periods.Count; counter++)
            {
                cmpService.GetPeriod(periods.Item(counter));
                financePeriods = cmpService.GetFinancePeriods(periods.Item(counter));
                for (int j = 0; j < financePeriods.Count; j++)
                {

                    financePeriod = financePeriods.Item(j);
                    int m = financePeriod.PostingDateFrom.Month;
                    String pc = financePeriod.PeriodCode;
                    if (pc.IndexOf("-") != -1)
                    {
                        int y = financePeriod.PostingDateFrom.Year;
                        try
                        {
                            // A failing Add, for instance for a code already in the list, is
                            // ignored so the loop continues.
                            PeriodBox.ValidValues.Add(pc, mfi.GetMonthName(m) + " " + y);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    allCount++;
                }

            }
        }
        private SAPbouiCOM.ComboBox PeriodBox;
        private SAPbouiCOM.StaticText StaticText1;
        private SAPbouiCOM.StaticText StaticText2;
        private SAPbouiCOM.Button Button1;
        private SAPbouiCOM.ComboBox CurrencyBox;
        private SAPbouiCOM.StaticText StaticText3;
        private SAPbouiCOM.StaticText StaticText4;
        private SAPbouiCOM.CheckBox branchck;
        private SAPbouiCOM.CheckBox mdck;
        private SAPbouiCOM.CheckBox prjck;

        private void Button0_ClickBefore(object sboObject, SAPbouiCOM.SBOItemEventArg pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            // Without a period, a status error is shown and nothing opens.
            if (PeriodBox.Selected==null)
            {
                SAPbouiCOM.Framework.Application.SBO_Application.SetStatusBarMessage("Select fiscal period to continue",SAPbouiCOM.BoMessageTime.bmt_Medium,true);
                return;
            }
            String selectedPeriodCode = this.PeriodBox.Selected.Value;
            bool branches = this.branchck.Checked;
            bool mdimensions = this.mdck.Checked;
            bool projects = this.prjck.Checked;
            // Only one report form exists at a time. A new one is built only when none exists or
            // the previous one is no longer Alive; otherwise the click does nothing.
            if (reportForm == null || !reportForm.Alive)
            {
                reportForm = new GLReport(selectedPeriodCode, this.PeriodBox.Selected.Description, this.CurrencyBox.Selected.Value, branches, mdimensions, projects);
                // Sets the flag that the item and menu handlers above check.
                this.bModal = true;
                this.reportForm.Show();
            }

        }

        private void Button1_ClickBefore(object sboObject, SAPbouiCOM.SBOItemEventArg pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            // Closes only this input form; an open report form is left as it is.
            this.UIAPIRawForm.Close();
            
        }

        public void OnInitializeFormEvents()
        {
        }
    }
}
