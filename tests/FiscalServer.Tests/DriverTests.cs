/*
 * Tests the PayVkp80 driver by playing the register's side of the serial line from the test
 * itself. A socat link joins the driver's port path to a pseudo-terminal that the test opens
 * twice, once for reading and once for writing. In each test a peer task reads the driver's framed
 * requests with Request and answers them with Reply, while the test thread calls the driver and
 * checks its results. Each peer expects exactly as many requests as the driver calls send, in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using FiscalServiceCommon;
using FiscalServiceCommon.Devices;
using Xunit;

namespace FiscalServer.Tests
{
    /// <summary>
    /// The register driver against a peer that the test plays itself on a pseudo-terminal pair,
    /// for the replies the register stand-in never gives.
    /// </summary>
    [Collection("Fiscal server")]
    public class DriverTests : IDisposable
    {
        private const string Port = "/dev/ttyUSB8";
        private readonly Process socat;
        private readonly FileStream input, output;
        private readonly PayVkp80 driver;

        public DriverTests(StandIns stand)
        {
            string pty = Path.Combine(StandIns.Dir, "peer-pty");
            socat = stand.Socat(Port, pty);
            // A buffer size of 1 leaves the streams unbuffered, so each byte is seen or sent at
            // once.
            input = new FileStream(pty, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(pty, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            // The 500 ms timeouts bound the driver's wait for a reply that never comes.
            SerialPort port = new SerialPort(Port) { BaudRate = 9600, ReadTimeout = 500, WriteTimeout = 500, DtrEnable = true };
            driver = new PayVkp80(Port, port);
        }

        public void Dispose()
        {
            driver.Port.Close();
            input.Dispose();
            output.Dispose();
            socat.Kill();
        }

        /// <summary>Reads one request and returns its command and parameters, unescaped.</summary>
        private byte[] Request()
        {
            // Bytes before the start byte 0x02 are skipped.
            while (input.ReadByte() != 0x02)
            {
            }
            List<byte> payload = new List<byte>();
            for (int b = input.ReadByte(); b != 0x03; b = input.ReadByte())
                payload.Add((byte)(b == 0x10 ? input.ReadByte() : b));
            // The checksum byte is read and dropped unchecked.
            input.ReadByte();
            // Dropping the first two payload bytes leaves the command byte at index 0.
            return payload.Skip(2).ToArray();
        }

        private void Reply(params byte[] escapedPayload)
        {
            byte[] frame = new byte[] { 0x02 }.Concat(escapedPayload).Concat(new byte[] { 0x03 }).ToArray();
            // The XOR covers every byte after 0x02 up to and including 0x03: for Reply(0x55, 0) it
            // is 0x55 ^ 0x00 ^ 0x03 = 0x56.
            byte crc = frame.Skip(1).Aggregate((byte)0, (c, b) => (byte)(c ^ b));
            output.Write(frame.Concat(new[] { crc }).ToArray(), 0, frame.Length + 1);
            output.Flush();
        }

        [Fact]
        public void FailedAmountCancelsTheCheckAndKeepsTheFirstError()
        {
            Task<List<byte>> peer = Task.Run(() =>
            {
                List<byte> commands = new List<byte>();
                commands.Add(Request()[0]);
                Reply(0x55, 0);
                byte[] amount = Request();
                // 1003.10 goes out as BCD 00 00 10 03 10; its 0x10 and 0x03 must be escaped on the
                // wire, so this checks the driver's escaping.
                Assert.Equal(new byte[] { 0x52, 0, 0, 0x10, 0x03, 0x10 }, amount);
                commands.Add(amount[0]);
                // Error 103 makes the driver send a third command, and the OK reply to it must not
                // replace 103 as the last error.
                Reply(0x55, 103);
                commands.Add(Request()[0]);
                Reply(0x55, 0);
                return commands;
            });

            Assert.False(driver.Payment(1003.10m));
            Assert.Equal(new byte[] { 0x92, 0x52, 0x59 }, peer.Result);
            Assert.Equal(103, driver.LastErrorByte);
        }

        [Fact]
        public void EscapedReplyIsDecodedAndBadEscapeThrows()
        {
            Task peer = Task.Run(() =>
            {
                Request();
                // Unescaped, the data is 10 03 45 67 89, read as BCD 1003456789.
                Reply(0x55, 0, 0x10, 0x10, 0x10, 0x03, 0x45, 0x67, 0x89);
                Request();
                // 0x10 before 0x41 escapes a byte that is neither 0x10 nor 0x03.
                Reply(0x55, 0, 0x10, 0x41, 0x00, 0x00, 0x00, 0x00);
            });

            long eklz;
            Assert.True(driver.GetEklz(out eklz));
            Assert.Equal(1003456789, eklz);
            ClearDleException e = Assert.Throws<ClearDleException>(() => driver.GetEklz(out eklz));
            // Entries are six characters, such as "0X10, ", so Substring(12) skips the first two.
            Assert.Equal("0X10, 0X41, 0X00, 0X00, 0X00, 0X00, ", e.InputPacket.Substring(12));
            peer.Wait();
        }

        [Fact]
        public void StatusReplyMapsToPrinterAndFiscalState()
        {
            Task peer = Task.Run(() =>
            {
                Request();
                // Each call consumes one request and gets the same reply.
                Reply(0x55, 155, 0x04);
                Request();
                Reply(0x55, 155, 0x04);
            });

            driver.GetCurrentState();
            driver.GetCurrentFiscalState();
            Assert.Equal(PrinterState.Other, driver.PrinterState);
            Assert.Equal(FiscalState.NotClosedCheck, driver.FiscalState);
            Assert.Equal(155, driver.LastErrorByte);
            Assert.Equal(FiscalStatus.Other, new EventArgsFiscalPayKoisk(103, "").Status);
            peer.Wait();
        }

        [Fact]
        public void BadChecksumOrSilenceFailsTheCall()
        {
            Task peer = Task.Run(() =>
            {
                Request();
                // The last byte 0x00 is a wrong checksum; this frame needs 0x56.
                output.Write(new byte[] { 0x02, 0x55, 0x00, 0x03, 0x00 }, 0, 5);
                output.Flush();
                // The second request gets no reply, so that call ends on the read timeout.
                Request();
            });

            Assert.False(driver.XReport());
            Assert.Equal(BasePayKioskDevice.LineError, driver.LastErrorByte);
            driver.GetCurrentFiscalState();
            Assert.Equal(FiscalState.Other, driver.FiscalState);
            Assert.Equal(BasePayKioskDevice.LineError, driver.LastErrorByte);
            peer.Wait();
        }
    }
}
