/*
 * Holds one decoded device log entry; ToString outputs only the date and the day total, separated
 * by a semicolon.
 */
namespace FlowMeterReportGenerator
{
    class LogRecordData
    {
        public int Id { get; set; }
        public string Date { get; set; }
        public float DayFlow { get; set; }
        public float DayTotal { get; set; }

        public override string ToString()
        {
            return $"{Date};{DayTotal}";
        }
    }
}
