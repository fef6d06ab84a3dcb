// Stand-in for SAP Business One's DI API company service: the company's period categories
// (table OACP) and their financial periods (table OFPR).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace SAPbobsCOM
{
    public class CompanyService
    {
        private readonly Company company;

        internal CompanyService(Company company)
        {
            this.company = company;
        }

        public PeriodCategoryParamsCollection GetPeriods()
        {
            PeriodCategoryParamsCollection periods = new PeriodCategoryParamsCollection();
            foreach (DataRow row in this.company.Data.Tables["OACP"].Rows)
            {
                periods.Add(new PeriodCategoryParams(Convert.ToString(row["PeriodCat"])));
            }
            return periods;
        }

        public DataRow GetPeriod(PeriodCategoryParams PeriodCategoryParams)
        {
            // Gives the category's raw OACP row, not the PeriodCategory object that the DI API's
            // GetPeriod returns.
            return this.company.Data.Tables["OACP"].Select(PeriodCategoryParams.Filter("PeriodCat"))[0];
        }

        public FinancePeriods GetFinancePeriods(PeriodCategoryParams PeriodCategoryParams)
        {
            FinancePeriods periods = new FinancePeriods();
            foreach (DataRow row in this.company.Data.Tables["OFPR"].Select(PeriodCategoryParams.Filter("Category")))
            {
                periods.Add(new FinancePeriod(Convert.ToString(row["Code"]), Convert.ToDateTime(row["F_RefDate"], CultureInfo.InvariantCulture)));
            }
            return periods;
        }
    }

    public class PeriodCategoryParams
    {
        private readonly string category;

        internal PeriodCategoryParams(string category)
        {
            this.category = category;
        }

        internal string Filter(string column)
        {
            return column + " = '" + this.category.Replace("'", "''") + "'";
        }
    }

    public class PeriodCategoryParamsCollection : List<PeriodCategoryParams>
    {
        public PeriodCategoryParams Item(int Index)
        {
            return this[Index];
        }
    }

    public class FinancePeriod
    {
        internal FinancePeriod(string periodCode, DateTime postingDateFrom)
        {
            this.PeriodCode = periodCode;
            this.PostingDateFrom = postingDateFrom;
        }

        public string PeriodCode { get; private set; }

        public DateTime PostingDateFrom { get; private set; }
    }

    public class FinancePeriods : List<FinancePeriod>
    {
        public FinancePeriod Item(int Index)
        {
            return this[Index];
        }
    }
}
