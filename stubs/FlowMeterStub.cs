// Stand-in for the flow meter (a device): a Modbus RTU slave at address 1 on a serial port that
// answers function 0x03 from a register map built from a data file (see meter.txt): the serial
// number on its first line, then one daily record a line, "dd.MM.yyyy DAYFLOW DAYTOTAL".
// Usage: mono FlowMeterStub.exe PORT DATAFILE
namespace FlowMeterStub
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using FlowMeterReportGenerator;

    static class Program
    {
        static void Main(string[] args)
        {
            string[] lines = File.ReadAllLines(args[1]).Where(x => x.Trim() != "").ToArray();
            int count = lines.Length - 1;
            // Zero-based, as on the wire: Transport's register N is registers[N - 1].
            var registers = new ushort[10240 + 16 * count];
            // ReadSerialNumber swaps the bytes of each word, so they are stored swapped.
            for (int i = 0; i < 2; i++)
            {
                ushort word = Convert.ToUInt16(lines[0].Substring(4 * i, 4), 16);
                registers[1528 + i] = (ushort)(word << 8 | word >> 8);
            }
            registers[161] = (ushort)count;
            for (int i = 0; i < count; i++)
            {
                string[] fields = lines[i + 1].Split(' ');
                // The date is BCD: its decimal digits read as hex give the bytes.
                string[] date = fields[0].Split('.');
                int record = 10240 + 16 * i;
                registers[record] = (ushort)(Convert.ToByte(date[0], 16) << 8);
                registers[record + 1] = (ushort)(Convert.ToByte(date[2].Substring(2), 16) << 8 | Convert.ToByte(date[1], 16));
                // Day flow in registers 4-5 and day total in 6-7 of the record, low word first.
                for (int k = 0; k < 2; k++)
                {
                    uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(fields[k + 1], CultureInfo.InvariantCulture)), 0);
                    registers[record + 4 + 2 * k] = (ushort)bits;
                    registers[record + 5 + 2 * k] = (ushort)(bits >> 16);
                }
            }

            var port = new SerialPort(args[0]);
            port.Open();
            Console.WriteLine($"Прибор {lines[0]} отвечает на порту {args[0]}");
            var request = new byte[8];
            while (true)
            {
                for (int read = 0; read < 8; ) read += port.Read(request, read, 8 - read);
                // A frame with a wrong CRC, for another address or another function gets no answer.
                if (Crc16Modbus.Calc(request.Take(6).ToList()) != BitConverter.ToUInt16(request, 6) || request[0] != 1 || request[1] != 3) continue;
                int start = request[2] << 8 | request[3], length = request[4] << 8 | request[5];
                var answer = new List<byte>() { 1, 3, (byte)(2 * length) };
                foreach (ushort word in registers.Skip(start).Take(length)) answer.AddRange(new[] { (byte)(word >> 8), (byte)word });
                answer.AddRange(BitConverter.GetBytes(Crc16Modbus.Calc(answer)));
                port.Write(answer.ToArray(), 0, answer.Count);
            }
        }
    }
}
