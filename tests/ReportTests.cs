/*
 * Each test runs Program.Main in this process against one end of a socat pty pair and plays the
 * meter on the other end, either through the FlowMeterStub process or by answering on the port
 * itself. Checks cover the exit code, the console text, the report file and the log.log file in
 * the working directory. The constructor needs its order: the pair is created, both links are
 * awaited, the old log is removed and only then is the console redirected. Dispose kills every
 * started process and deletes the temporary folder.
 */
namespace FlowMeterReportGenerator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Each test gets its own socat pty pair: Main talks on FProgramPort, the meter answers on
    /// FMeterPort. Run under the preload of stubs/ptyioctl.so (bash stubs/run.sh test).
    /// </summary>
    public class ReportTests : IDisposable
    {
        private readonly string FFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string FProgramPort;
        private readonly string FMeterPort;
        private readonly List<Process> FStarted = new List<Process>();
        private readonly StringWriter FOutput = new StringWriter();

        public ReportTests()
        {
            Directory.CreateDirectory(FFolder);
            FProgramPort = Path.Combine(FFolder, "program");
            FMeterPort = Path.Combine(FFolder, "meter");
            Start("socat", $"pty,raw,echo=0,link={FProgramPort} pty,raw,echo=0,link={FMeterPort}");
            while (!File.Exists(FProgramPort) || !File.Exists(FMeterPort)) Thread.Sleep(50);
            // Removes the previous run's log, so the frame check reads only this test's traffic.
            File.Delete("log.log");
            // Main runs in this process, so its console messages land in FOutput for the
            // assertions.
            Console.SetOut(FOutput);
        }

        public void Dispose()
        {
            // The stub loops forever and socat keeps running, so both have to be killed.
            FStarted.ForEach(x => x.Kill());
            Directory.Delete(FFolder, true);
        }

        private Process Start(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            FStarted.Add(process);
            return process;
        }

        /// <summary>
        /// Passing the report path keeps Main from opening the file dialog.
        /// </summary>
        private int RunMain() => Program.Main(new[] { FProgramPort, Path.Combine(FFolder, "report.csv") });

        [Fact]
        public void WritesOneRowPerRecordOfTheMeter()
        {
            string data = Path.Combine(FFolder, "meter.txt");
            File.WriteAllLines(data, new[] { "0A1B2C3D", "05.11.2026 1.5 100.25", "16.12.2026 2.75 103" });
            // The stand-in prints a line once its port is open.
            Start("mono", $"FlowMeterStub.exe {FMeterPort} {data}").StandardOutput.ReadLine();

            Assert.Equal(0, RunMain());
            // Each row holds the date and the day total. Interpolating the floats formats them in
            // the current culture, as the report does.
            Assert.Equal(new[] { $"05.11.2026;{100.25f}", $"16.12.2026;{103f}" }, File.ReadAllLines(Path.Combine(FFolder, "report.csv")));
            Assert.Contains("0A1B2C3D", FOutput.ToString());
            // One-based register 162 goes out zero-based and big-endian, CRC low byte first.
            Assert.Contains(" >> 01 03 00 A1 00 01 D5 E8", File.ReadAllText("log.log"));
        }

        [Fact]
        public void CalculatesTheModbusCrc()
        {
            Assert.Equal(0x0A84, Crc16Modbus.Calc(new List<byte>() { 1, 3, 0, 0, 0, 1 }));
        }

        /// <summary>
        /// The test plays the meter: it waits for the serial number request and answers it wrongly.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 1, 3, 4, 0x12, 0x34, 0x56, 0x78, 0, 0 }, "Не совпадает контрольная сумма")]
        [InlineData(new byte[] { 2, 3 }, "Неверный начальный байт ответа: 2")]
        [InlineData(new byte[] { 1, 0x83 }, "Неверный код команды: 131")]
        [InlineData(new byte[] { 1, 3, 2, 0x12, 0x34, 0xB5, 0x33 }, "не соответствует ожидаемому(4)")]
        public void ReportsAWrongAnswer(byte[] answer, string message)
        {
            using (var port = new SerialPort(FMeterPort))
            {
                port.Open();
                Task meter = Task.Run(() =>
                {
                    // Takes the request frame without checking it, then sends the case's bytes.
                    port.Read(new byte[8], 0, 8);
                    port.Write(answer, 0, answer.Length);
                });

                // Main catches the error, prints its message and returns 1.
                Assert.Equal(1, RunMain());
                meter.Wait();
            }
            Assert.Contains(message, FOutput.ToString());
        }

        [Fact]
        public void ReportsAMissingPort()
        {
            // The port path does not exist, so Connect fails and the system's error text is
            // printed.
            Assert.Equal(1, Program.Main(new[] { Path.Combine(FFolder, "none"), "report.csv" }));
            Assert.Contains("No such file", FOutput.ToString());
        }
    }
}
