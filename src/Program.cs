namespace FlowMeterReportGenerator
{
    using System;
    using System.IO;
    using System.Linq;

    class Program
    {
        /// <summary>
        /// Читает серийный номер и лог расходомера на порту args[0] и пишет по строке на запись в
        /// отчёт CSV args[1]; без него файл отчёта выбирается в диалоге.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Использование: FlowMeterReportGenerator.exe ПОРТ [ОТЧЁТ.csv]");
                return 1;
            }
            try
            {
                var transport = new Transport() { FWriteLog = true };
                transport.Connect(args[0]);
                string serialNumber = transport.ReadSerialNumber();
                int currentIndex = transport.ReadDeviceLogCurrentIndex();
                var records = Enumerable.Range(0, currentIndex).Select(transport.ReadDeviceLogRecord).ToList();

                string fileName = args.Length > 1 ? args[1] : OpenFileHelper.OpenFile($"{serialNumber}.csv");
                if (fileName == "") return 1;
                File.WriteAllLines(fileName, records.Select(x => x.ToString()));
                Console.WriteLine($"Серийный номер: {serialNumber}. Записей в отчёте: {records.Count}. Файл: {fileName}");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
