using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Velsavel.Protocols.Modbus
{
    /// <summary>
    /// A Modbus RTU frame: the slave address, the function code and its data; the CRC-16 is added on sending.
    /// </summary>
    public class ModbusRTUPacket
    {
        const byte FunctionReadInputRegisters = 0x04;

        internal byte Address { get; private set; }

        internal byte Function { get; private set; }

        /// <summary>The data between the function code and the CRC.</summary>
        internal byte[] Payload { get; private set; }

        internal ModbusRTUPacket(byte address, byte function, byte[] payload)
        {
            Address = address;
            Function = function;
            Payload = payload;
        }

        /// <summary>
        /// Read Input Registers (function 0x04): count registers from start on the slave at address.
        /// </summary>
        public static ModbusRTUPacket CreateReadAnalogInputRegs(byte address, ushort start, ushort count)
        {
            return new ModbusRTUPacket(address, FunctionReadInputRegisters, new byte[] { (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
        }

        /// <summary>
        /// The registers of a read reply (its byte count, then big-endian words).
        /// </summary>
        public short[] PayloadToShort()
        {
            if (Payload == null || Payload.Length < 1)
                return null;

            var count = Math.Min(Payload[0], Payload.Length - 1) / 2;
            var regs = new short[count];
            for (var i = 0; i < count; i++)
            {
                regs[i] = (short)((Payload[1 + i * 2] << 8) | Payload[2 + i * 2]);
            }
            return regs;
        }

        /// <summary>The frame as sent: address, function, data, CRC-16 low byte first.</summary>
        internal byte[] ToFrame()
        {
            var frame = new List<byte> { Address, Function };
            frame.AddRange(Payload);
            var crc = Crc16(frame, frame.Count);
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            return frame.ToArray();
        }

        /// <summary>CRC-16/Modbus (polynomial 0xA001 reflected, initial 0xFFFF) of the first length bytes.</summary>
        internal static ushort Crc16(IList<byte> data, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }

    public static class ModbusSerialPortExtensions
    {
        /// <summary>
        /// Sends the packet as an RTU frame and reads the reply: null when none comes within timeoutMs, it is short, or its CRC is bad.
        /// </summary>
        public static ModbusRTUPacket SendModbus(this SerialPort port, ModbusRTUPacket packet, int timeoutMs)
        {
            port.DiscardInBuffer();
            var frame = packet.ToFrame();
            port.Write(frame, 0, frame.Length);

            var reply = new List<byte>();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var expected = 5;
            while (reply.Count < expected)
            {
                var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                    return null;

                port.ReadTimeout = left;
                try
                {
                    reply.Add((byte)port.ReadByte());
                }
                catch (TimeoutException)
                {
                    return null;
                }

                // A read reply carries its byte count; an exception reply (function | 0x80) is address, function, code, CRC
                if (reply.Count == 3 && (reply[1] == 0x03 || reply[1] == 0x04))
                    expected = 5 + reply[2];
            }

            var crc = ModbusRTUPacket.Crc16(reply, reply.Count - 2);
            if (reply[reply.Count - 2] != (byte)crc || reply[reply.Count - 1] != (byte)(crc >> 8))
                return null;

            return new ModbusRTUPacket(reply[0], reply[1], reply.GetRange(2, reply.Count - 4).ToArray());
        }
    }
}
