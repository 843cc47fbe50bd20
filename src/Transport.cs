/*
 * Reads a flow meter over a serial port using Modbus RTU function 0x03. Connect stores the port
 * settings and the device address, then opens the port. Every read goes through ReadBlockCommand,
 * which sends the request, checks the reply's address, function code and CRC, and returns only the
 * data bytes. The public read methods request fixed register ranges and decode those bytes into a
 * serial number, a log position or a LogRecordData.
 */
namespace FlowMeterReportGenerator
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.IO.Ports;
   using System.Linq;
   using System.Text;

    class Transport
    {
        public string FLogFileName = "log.log";
        public bool FWriteLog = false;

        private SerialPort FPort = null;
        private byte FIdn;
        private string FPortName;
        private int FBaudRate;
        private int FDataBits;
        private Parity FParity;
        private StopBits FStopBits;
        private int FTimeout;

        private const byte COMMAND = 0x03;

        private void Trace(string msg)
        {
            if (FWriteLog) File.AppendAllText(FLogFileName, $"{DateTime.Now} {msg}\n");
        }

        public void OpenPort()
        {
            // Any earlier port is closed and disposed first, so Connect or OpenPort can be called
            // again without leaving the old port open.
            FPort?.Close();
            FPort?.Dispose();
            FPort = new SerialPort()
            {
                PortName = FPortName,
                BaudRate = FBaudRate,
                DataBits = FDataBits,
                Parity = FParity,
                StopBits = FStopBits,
                ReadTimeout = FTimeout,
                WriteTimeout = FTimeout,
            };
            FPort.Open();
        }

        public bool Connect(string portName, int baudRate = 9600, int dataBits = 8, Parity parity = Parity.None, StopBits stopBits = StopBits.One,
            int timeout = 3000, byte idn = 0x01)
        {
            FIdn = idn;
            FPortName = portName;
            FBaudRate = baudRate;
            FDataBits = dataBits;
            FParity = parity;
            FStopBits = stopBits;
            FTimeout = timeout;
            OpenPort();
            return true;
        }

        private List<byte> ReadBlockCommand(ushort startBlock)
        {
            return ReadBlockCommand(startBlock, 1);
        }
        private List<byte> ReadBlockCommand(ushort startBlock, ushort blockCount)
        {
            if (FPort is null) throw new Exception("Устройство не подключено");
            // Callers pass 1-based register numbers; the decrement makes them 0-based. Address and
            // count are reversed to big-endian, and the CRC is appended low byte first. Example:
            // startBlock 162 with count 1 sends address 0x00A1 and count 0x0001.
            startBlock--;
            List<byte> request = new List<byte>() { FIdn, COMMAND };
            request.AddRange(BitConverter.GetBytes(startBlock).Reverse());
            request.AddRange(BitConverter.GetBytes(blockCount).Reverse());

            request.AddRange(BitConverter.GetBytes(Crc16Modbus.Calc(request)));

            Trace($" >> {string.Join(" ", request.Select(x => x.ToString("X2")).ToArray())}");
            Trace("Чтение ответа. Попытка 1");
            FPort.Write(request.ToArray(), 0, request.Count);

            // The reply is read as address, function code and data byte count, followed by the
            // data and two CRC bytes.
            byte idn = (byte)FPort.ReadByte();
            if (idn != FIdn) throw new Exception($"Неверный начальный байт ответа: {idn} (ожидается {FIdn.ToString("X2")})");
            byte command = (byte)FPort.ReadByte();
            if (command != COMMAND) throw new Exception($"Неверный код команды: {command} (ожидается {COMMAND.ToString("X2")})");
            byte length = (byte)FPort.ReadByte();
            if (length < 0) throw new Exception($"Длина сообщения меньше 0: {length}");

            // Прочитать данные + CRC
            byte[] packed = new byte[256];
            var readlength = 0;
            var attempt = 0;
            // Read may return fewer bytes than requested, so it repeats until length + 2 bytes
            // have arrived or 51 calls have been made.
            do
            {
                readlength += FPort.Read(packed, readlength, length + 2);
            } while (attempt++ < 50 && readlength < length + 2);

            // The device CRC follows the data. The CRC is recomputed over the header bytes plus
            // the data, as the sender computed it, and then compared.
            var crcDevice = BitConverter.ToUInt16(packed.Skip(length).ToArray(), 0);
            var crcList = new List<byte>();
            crcList.Add(idn);
            crcList.Add(command);
            crcList.Add(length);
            crcList.AddRange(packed.Take(length));
            var crcCalculated = Crc16Modbus.Calc(crcList);
            if (crcDevice != crcCalculated) throw new Exception("Не совпадает контрольная сумма ответа. Ожидается: "
                + crcCalculated.ToString("X4") + "  Получено: " + crcDevice.ToString("X4"));

            Trace($" << {idn.ToString("X2")} {command.ToString("X2")} {length.ToString("X2")} {string.Join(" ", packed.Take(length + 2).Select(x => x.ToString("X2")).ToArray())}");
            return packed.Take(length).ToList();
        }

        public string ReadSerialNumber()
        {
            List<byte> response = ReadBlockCommand(1529, 2);

            if (response.Count != 4) throw new Exception($"Ответ на запрос серийного номера не соответствует ожидаемому(4): {response.Count} - {String.Join("", response.ConvertAll(x => x.ToString("X2")))}");

            // Поменять местами байты внутри каждой пары
            response = response.Take(2).Reverse().Concat(response.Skip(2).Take(2).Reverse()).ToList();

            // Example: bytes 12 34 56 78 are swapped within each pair to 34 12 78 56, giving the
            // string "34127856".
            string serialNumber = String.Join("", response.ConvertAll(x => x.ToString("X2")));

            Trace($"Серийный номер: {serialNumber}");

            return serialNumber;
        }

        public int ReadDeviceLogCurrentIndex()
        {
            List<byte> response = ReadBlockCommand(162);

            if (response.Count != 2) throw new Exception($"Ответ на запрос текущей позиции лога не соответствует ожидаемому(2): {response.Count} - {String.Join("", response.ConvertAll(x => x.ToString("X2")))}");

            // The bytes arrive high first, so they are reversed for BitConverter. Masking then
            // maps the signed result to 0..65535; for example, bytes 80 00 give 32768 rather than
            // -32768.
            int currentIndex = BitConverter.ToInt16(response.Take(2).Reverse().ToArray(), 0) & ushort.MaxValue;

            Trace($"Текущий индекс в логе: {currentIndex}");

            return currentIndex;
        }

        public LogRecordData ReadDeviceLogRecord(int logRecordIndex)
        {
            // Each record is 16 registers (32 bytes) starting at register 10241. Index 2 requests
            // register 10273. From index 3456 upward the sum exceeds 65535 and the ushort cast
            // wraps it.
            List<byte> response = ReadBlockCommand((ushort)(10240 + 1 + 16 * logRecordIndex), 16);

            if (response.Count != 32) throw new Exception($"Ответ на запрос блока лога не соответствует ожидаемому(32): {response.Count} - {String.Join("", response.ConvertAll(x => x.ToString("X2")))}");

            string hex = String.Join("", response.ConvertAll(x => x.ToString("X2")));

            byte[] floatArray = new byte[4];

            // Bytes 8–11 hold two registers. The bytes of each register are swapped, and the first
            // register becomes the low half, which gives the layout BitConverter expects on a
            // little-endian host.
            floatArray[0] = response[9];
            floatArray[1] = response[8];
            floatArray[2] = response[11];
            floatArray[3] = response[10];

            float flow = BitConverter.ToSingle(floatArray, 0);

            floatArray[0] = response[13];
            floatArray[1] = response[12];
            floatArray[2] = response[15];
            floatArray[3] = response[14];

            float dayTotal = BitConverter.ToSingle(floatArray, 0);

            LogRecordData logRecord = new LogRecordData() 
            {  
                Date = String.Join(".", new List<string>() { response[0].ToString("X2"), response[3].ToString("X2"), "20" + response[2].ToString("X2") }.ToArray()),
                DayFlow = flow,
                DayTotal = dayTotal
            };

            return logRecord;
        }

    }
}
