using System;

namespace FiscalServiceCommon.DataModel
{
    /// <summary>
    /// DTO - узнать количество свободных ячеек, можно только распечатав х-отчёт
    /// </summary>
    public class ZReport
    {
        /// <summary>
        /// Maps one ZREPORT row; CellsFree is read from an integer column.
        /// </summary>
        public Int64 Id { get; set; }

        public Int64 SerialNumber { get; set; }

        public DateTime ReportDate { get; set; }

        public Decimal TotalSum { get; set; }

        public Decimal CellsFree { get; set; }
    }
}
