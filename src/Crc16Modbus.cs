/*
 * Computes the CRC-16/Modbus checksum of a byte list by XOR-ing each byte into a 16-bit register
 * and then shifting that register right eight times.
 */
namespace FlowMeterReportGenerator
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// CRC-16/Modbus: initial value 0xFFFF, reflected polynomial 0xA001, bits processed low first.
    /// </summary>
    public static class Crc16Modbus
    {
        public static UInt16 Calc(List<byte> Message)
        {
            byte[] CRCFull = { 0, 0 };
            UInt16 CRCRegister = 0xFFFF;
            UInt16 CRCPolynomial = 0xA001;

            for (int i = 0; i < Message.Count; i++)
            {
                // Example: if the first byte is 0x01, the register becomes 0xFFFE. Its low bit is
                // 0, so the first shift gives 0x7FFF without XOR-ing in the polynomial.
                CRCRegister = (UInt16)(CRCRegister ^ Message[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((CRCRegister & 0x0001) == 0x0001)
                    {
                        CRCRegister >>= 1;
                        CRCRegister = (UInt16)(CRCRegister ^ CRCPolynomial);
                    }
                    else
                    {
                        CRCRegister >>= 1;
                    }
                }
            }

            CRCFull[1] = (byte)(CRCRegister >> 8);
            CRCFull[0] = (byte)(CRCRegister & 0x00FF);

            // On a little-endian host, placing the low byte at index 0 makes this return the
            // register value unchanged.
            return BitConverter.ToUInt16(CRCFull, 0);
        }
    }
}
