/*
 * Drives a serial device through an FTDI D2XX handle by exchanging framed commands. Each request
 * carries a little-endian header: the start word, a header length of 12, the total length and a
 * command code, followed by an optional payload. The constructor opens and configures the port and
 * sets Initiated. Every I/O method returns false or an empty array without touching the device
 * unless that succeeded. Each I/O call takes a static lock shared by all instances, sends a break
 * sequence and writes its frame. It then polls byte by byte for a 0x55 0xAA reply whose header
 * gives the payload length and the answered command code, with 0xFF meaning failure.
 * SetDefaultState records the device's watchdog counter, and GetStatus sends SetWatchdog when the
 * reported counter rises past it or drops below a stored 0xFFF.
 */
#region using

using DatabaseHandler;
using FTD2XX_NET;
using LogHandler;
using Model;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight;
using FTDIHandler;
using System.Xml.Serialization;

#endregion using

namespace FTDIHandler.Outputter
{
    public class FTDIOutputter : ObservableObject
    {
        #region Declarations

        /// <summary>
        /// Set once by the constructor; every I/O method checks it inside the lock and returns its
        /// failure value without touching the device when it is false.
        /// </summary>
        private bool Initiated = false;
        /// <summary>
        /// Port settings passed to the constructor; BreakSequence reads BaudBreakRate, BaudRate and
        /// Purge from this object again on every call, so later changes to it affect the next
        /// frame.
        /// </summary>
        private FTDISettings s;
        /// <summary>
        /// Sent low byte first, so every frame begins 0x55 0xAA: LoByte gives 0x55 and HiByte gives
        /// 0xAA. The reply scans look for the same pair.
        /// </summary>
        private const Int32 startBytes = 0xAA55;
        /// <summary>
        /// One handle per outputter, opened only by the constructor; nothing in this class reopens
        /// it.
        /// </summary>
        private FTDI ftdi = new FTDI();
        private bool enabled = true;
        /// <summary>
        /// Last watchdog counter seen. SetDefaultState seeds it from its reply and GetStatus
        /// advances it. It starts at 0, so before any SetDefaultState the first positive counter
        /// reported to GetStatus triggers SetWatchdog.
        /// </summary>
        private long wdgCount = 0;
        /// <summary>
        /// Static, so all instances share it: I/O on outputters with different serial numbers is
        /// serialized as well, not only calls on the same device.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public bool Enabled
        {
            set
            {
                enabled = value;
                this.RaisePropertyChanged("Enabled");
            }
            get { return enabled; }
        }

        /// <summary>
        /// Read by the constructor to open the device; assigning it afterwards does not reopen
        /// anything.
        /// </summary>
        public string Serial { get; set; }

        #endregion Declarations

        #region Functions

        #region init

        /// <summary>
        /// Never throws. A non-OK status from any step is kept without logging, and an exception is
        /// logged and turned into a not-opened status. Callers notice a failed open only through
        /// later I/O methods returning false or empty arrays.
        /// </summary>
        public FTDIOutputter(FTDISettings _s, string _serial)
        {
            s = _s;
            Serial = _serial;
            FTDI.FT_STATUS result = FTDI.FT_STATUS.FT_OK;
            try
            {
                if (Serial != null)
                {
                    ftdi.Close(); //if already open? close
                    // Each step runs only while the ones before it succeeded, so the first
                    // failure is the status kept.
                    result = ftdi.OpenBySerialNumber(Serial);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetBaudRate(s.BaudRate);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetDataCharacteristics(s.Databits, s.Stopbits, s.Parity);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetFlowControl(s.FlowControl, 0, 0);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetLatency(s.Latency);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetRTS(s.RTS);
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetDTR(s.DTR);
                    // Read and write timeouts both use s.Timeout, and these bound each ftdi.Read
                    // in the reply loops. As a result, the 40 ms and 500 ms reply windows below
                    // can run over by up to one read timeout per poll.
                    if (result == FTDI.FT_STATUS.FT_OK) result = ftdi.SetTimeouts(s.Timeout, s.Timeout);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Log("FTDIOutputter: " + ex, false);
                // Forces a non-OK status so Initiated ends false even if the open had already
                // succeeded before the exception.
                result = FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // A failed step or an exception leaves the port uninitiated. A null serial leaves
            // Initiated true even though nothing was opened.
            Initiated = (result == FTDI.FT_STATUS.FT_OK);
        }

        #endregion init

        #region Read/Write

        /// <summary>
        /// Prepares the device before each frame. It discards buffered data using the s.Purge mask,
        /// sends one byte at BaudBreakRate, spins for 0.4 ms, then returns to BaudRate. It takes no
        /// lock itself; every caller here already holds locker. Errors are only logged, so the
        /// caller goes on to write its frame even if this step failed.
        /// </summary>
        void BreakSequence()
        {
            if (Initiated)
            {
                Stopwatch stopWatch = new Stopwatch();
                UInt32 numBytesWritten = 0;
                // A new byte array is zero-filled, so the single byte sent is 0x00.
                byte[] bytes = new byte[1];
                try
                {
                    // Statuses returned by Purge, SetBaudRate and Write here are ignored.
                    ftdi.Purge((uint)s.Purge);
                    ftdi.SetBaudRate(s.BaudBreakRate);
                    ftdi.Write(bytes, bytes.Length, ref numBytesWritten);

                    stopWatch.Start();
                    // Busy-waits because Thread.Sleep takes whole milliseconds and cannot express
                    // 0.4 ms; the thread spins on the CPU for that time.
                    while (stopWatch.Elapsed.TotalMilliseconds < 0.4)
                    {
                    }
                    stopWatch.Stop();
                    ftdi.SetBaudRate(s.BaudRate);
                }
                catch (Exception ex)
                {
                    ErrorLog.Instance.Log("FTDIOutputter BreakSequence: " + ex, false);
                }
            }
        }

        /// <summary>
        /// Low 8 bits of the value, e.g. 500 (0x01F4) gives 0xF4 and 0xAA55 gives 0x55.
        /// </summary>
        byte LoByte(int wParam)
        {
            return (byte)(0xFF & wParam);
        }

        /// <summary>
        /// Bits 8 to 15 of a non-negative value, e.g. 500 gives 0x01 and 0xAA55 gives 0xAA. Higher
        /// bits are dropped, so a 16-bit field holds at most 0xFFFF.
        /// </summary>
        byte HiByte(int wParam)
        {
            return (byte)((wParam / 0x100) & 0xFF);
        }

        /// <summary>
        /// Sends data as the payload of command 4. It returns true only when the device answers
        /// with command 4 and echoes exactly the same bytes. A 0xFF reply, a different echo length,
        /// a mismatched byte, a wrong second sync byte, a short write or an exception all give
        /// false. Null data throws inside the try and is logged, so it also gives false, as does no
        /// matching reply within about 500 ms.
        /// </summary>
        public bool WriteToFlash(byte[] data)
        {
            lock (locker)
            {
                if (Initiated)
                {
                    try
                    {

                        // Header is 12 bytes; bytes 8 to 11 stay zero from allocation and the
                        // payload starts at offset 12. E.g. 20 bytes of data give a 32-byte frame
                        // whose total length field is 0x20 0x00.
                        byte[] bytes = new byte[12 + data.Length];
                        bytes[0] = LoByte(startBytes);
                        bytes[1] = HiByte(startBytes);
                        // Header length field, 12 in every frame built here; replies are parsed
                        // with the same field.
                        bytes[2] = LoByte(12);
                        bytes[3] = HiByte(12);
                        bytes[4] = LoByte(12 + data.Length);
                        bytes[5] = HiByte(12 + data.Length);
                        // Command code 4; the reply must carry the same code for the echo
                        // comparison to run.
                        bytes[6] = LoByte(4);
                        bytes[7] = HiByte(4);
                        Array.Copy(data, 0, bytes, 12, data.Length);

                        UInt32 numBytesWritten = 0;
                        BreakSequence();
                        // The frame is written in one call; numBytesWritten decides whether a
                        // reply is awaited at all.
                        ftdi.Write(bytes, bytes.Count(), ref numBytesWritten);
                        // Waits a full second before polling while locker is held, so every other
                        // I/O call on any instance blocks for at least that long.
                        Thread.Sleep(1000);
                        // A short write gives up at once without reading any reply.
                        if (numBytesWritten == bytes.Length)
                        {
                            // timeout paces polls roughly 5 ms apart, and loopWatch bounds the
                            // whole wait, here to 500 ms against 40 ms for the other commands.
                            Stopwatch timeout = new Stopwatch();
                            timeout.Start();
                            Stopwatch loopWatch = new Stopwatch();
                            loopWatch.Start();
                            do
                            {
                                // A fresh buffer each poll, so a byte left from an earlier poll is
                                // never mistaken for sync.
                                byte[] rxB = new byte[1];
                                UInt32 numBytesRead = 0;
                                ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                if (rxB[0] == 0x55)
                                {
                                    // A byte other than 0xAA after 0x55 ends the call with failure
                                    // instead of resuming the scan.
                                    ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                    if (rxB[0] == 0xAA)
                                    {
                                        byte[] bytesRet = new byte[10];
                                        // The remaining 10 header bytes: header length at 0-1,
                                        // total length at 2-3 and command code at 4-5, all
                                        // little-endian; bytes 6-9 are not examined.
                                        ftdi.Read(bytesRet, (UInt32)bytesRet.Length, ref numBytesRead);
                                        numBytesRead = 0;
                                        // Payload length is total minus header length, e.g. 32 -
                                        // 12 = 20. A total smaller than the header makes this
                                        // negative; the array allocation then throws and the catch
                                        // turns it into failure.
                                        int bufLen = ((bytesRet[3] << 8) + bytesRet[2]) - ((bytesRet[1] << 8) + bytesRet[0]);
                                        byte[] bytesData = new byte[bufLen];
                                        for (int i = 0; i < bufLen; i++)
                                        {
                                            byte[] rxC = new byte[1];
                                            // numBytesRead is not checked, so the payload is taken
                                            // as complete after bufLen single-byte reads whether
                                            // or not each read returned a byte.
                                            ftdi.Read(rxC, (UInt32)rxC.Length, ref numBytesRead);
                                            bytesData[i] = rxC[0];
                                        }
                                        // Command code 0xFF in the reply is treated as failure.
                                        if (((bytesRet[5] << 8) + bytesRet[4]) == 0xFF)
                                        {
                                            return false;
                                        }
                                        else
                                            if (((bytesRet[5] << 8) + bytesRet[4]) == 0x04 && bytesData.Length == data.Length)
                                        {
                                            // The echo must match byte for byte; the first
                                            // difference fails the write.
                                            for (int i = 0; i < data.Length; i++)
                                            {
                                                if (bytesData[i] != data[i])
                                                {
                                                    return false;
                                                }
                                            }
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                // Reached after a non-sync byte or a reply whose command code
                                // matched neither 0xFF nor the expected code, so such a frame is
                                // skipped. It sleeps in 1 ms steps until 5 ms have passed since
                                // the last restart, counting time spent in the reads, then scans
                                // again.
                                while (timeout.Elapsed.TotalMilliseconds < 5)
                                {
                                    Thread.Sleep(1);
                                }
                                timeout.Restart();
                            }
                            while (loopWatch.Elapsed.TotalMilliseconds < 500);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("FTDIOutputter WriteToFlash: " + ex, false);
                    }
                }
                // Reached when Initiated is false, the write was short, an exception was caught or
                // the reply window expired.
                return false;
            }
        }

        /// <summary>
        /// Sends command 5 with no payload and returns the reply payload when the answer carries
        /// code 5. It returns an empty array on 0xFF, a wrong second sync byte, a short write, an
        /// exception, or no matching reply within about 40 ms. An empty result therefore looks the
        /// same as a device that answered with no payload.
        /// </summary>
        public byte[] ReadFromFlash()
        {
            lock (locker)
            {
                if (Initiated)
                {
                    try
                    {

                        // Header-only frame: start word, header length 12, total length 12,
                        // command 5 and four zero bytes.
                        byte[] bytes = {  LoByte(startBytes),
                                          HiByte(startBytes),
                                          LoByte(12),
                                          HiByte(12),
                                          LoByte(12),
                                          HiByte(12),
                                          LoByte(5),
                                          HiByte(5),
                                          LoByte(0x00),
                                          LoByte(0x00),
                                          LoByte(0x00),
                                          LoByte(0x00),
                    };

                        UInt32 numBytesWritten = 0;
                        BreakSequence();
                        ftdi.Write(bytes, bytes.Count(), ref numBytesWritten);
                        if (numBytesWritten == bytes.Length)
                        {
                            Stopwatch timeout = new Stopwatch();
                            timeout.Start();
                            Stopwatch loopWatch = new Stopwatch();
                            loopWatch.Start();
                            do
                            {
                                byte[] rxB = new byte[1];
                                UInt32 numBytesRead = 0;
                                ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                if (rxB[0] == 0x55)
                                {
                                    ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                    if (rxB[0] == 0xAA)
                                    {
                                        byte[] bytesRet = new byte[10];
                                        ftdi.Read(bytesRet, (UInt32)bytesRet.Length, ref numBytesRead);
                                        numBytesRead = 0;
                                        int bufLen = ((bytesRet[3] << 8) + bytesRet[2]) - ((bytesRet[1] << 8) + bytesRet[0]);
                                        byte[] bytesData = new byte[bufLen];
                                        for (int i = 0; i < bufLen; i++)
                                        {
                                            byte[] rxC = new byte[1];
                                            ftdi.Read(rxC, (UInt32)rxC.Length, ref numBytesRead);
                                            bytesData[i] = rxC[0];
                                        }
                                        if (((bytesRet[5] << 8) + bytesRet[4]) == 0xFF)
                                        {
                                            return new byte[0];
                                        }
                                        else
                                            if (((bytesRet[5] << 8) + bytesRet[4]) == 0x05)
                                            {
                                                return bytesData;
                                            }
                                    }
                                    else
                                    {
                                        return new byte[0];
                                    }
                                }
                                // Same pacing as in WriteToFlash, but the whole window is only 40
                                // ms, about eight polls when reads return at once.
                                while (timeout.Elapsed.TotalMilliseconds < 5)
                                {
                                    Thread.Sleep(1);
                                }
                                timeout.Restart();
                            }
                            while (loopWatch.Elapsed.TotalMilliseconds < 40);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("FTDIOutputter ReadFromFlash: " + ex, false);
                    }
                }
                return new byte[0];
            }
        }
        /// <summary>
        /// Last message passed to GetStatus. It is updated before the Initiated check and outside
        /// the lock, so it changes even when nothing is sent.
        /// </summary>
        FTID_Status_Message LastMsg { get; set; }
        /// <summary>
        /// Sends command 2 with msg in the last two bytes and returns the status payload from a
        /// code 2 reply, or an empty array on failure or timeout. As a side effect, it compares the
        /// counter in payload bytes 4-5 with wdgCount and calls SetWatchdog when that counter moves
        /// on.
        /// </summary>
        public byte[] GetStatus(FTID_Status_Message msg = FTID_Status_Message.Disabled)
        {
            // In service mode, switching from any non-Disabled message back to Disabled first
            // sends EnableVacuum through a nested call. That call sets LastMsg to EnableVacuum and
            // cannot recurse again, because its msg is not Disabled; this call then sets LastMsg
            // to Disabled and sends it. E.g. with LastMsg EnablePump and msg Disabled, frames go
            // out carrying 16 and then 0.
            if (Settings.Instance.Local.IsService && LastMsg != FTID_Status_Message.Disabled && msg == FTID_Status_Message.Disabled)
                GetStatus(FTID_Status_Message.EnableVacuum);

            LastMsg = msg;

            // The named values fit in a byte, and HiByte of a byte value is always 0; e.g.
            // EnableVacuumAndPump goes out as 0x30 0x00.
            byte msgB = (byte)msg;
            lock (locker)
            {
                if (Initiated)
                {
                    try
                    {
                        // A 34-byte frame: 12-byte header, zeros at offsets 8 to 31 and the
                        // message at 32-33. Total length 34 is sent as 0x22 0x00.
                        byte[] bytes = new byte[34];
                        bytes[0] = LoByte(startBytes);
                        bytes[1] = HiByte(startBytes);
                        bytes[2] = LoByte(12);
                        bytes[3] = HiByte(12);
                        bytes[4] = LoByte(bytes.Length);
                        bytes[5] = HiByte(bytes.Length);
                        bytes[6] = LoByte(2);
                        bytes[7] = HiByte(2);
                        for (int i = 8; i < bytes.Length - 2; i++)
                            bytes[i] = 0;
                        bytes[bytes.Length - 2] = LoByte(msgB);
                        bytes[bytes.Length - 1] = HiByte(msgB);
                        UInt32 numBytesWritten = 0;
                        BreakSequence();
                        ftdi.Write(bytes, bytes.Count(), ref numBytesWritten);
                        if (numBytesWritten == bytes.Length)
                        {
                            Stopwatch timeout = new Stopwatch();
                            timeout.Start();
                            Stopwatch loopWatch = new Stopwatch();
                            loopWatch.Start();
                            do
                            {
                                byte[] rxB = new byte[1];
                                UInt32 numBytesRead = 0;
                                ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                if (rxB[0] == 0x55)
                                {
                                    ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                    if (rxB[0] == 0xAA)
                                    {
                                        byte[] bytesRet = new byte[10];
                                        ftdi.Read(bytesRet, (UInt32)bytesRet.Length, ref numBytesRead);
                                        numBytesRead = 0;
                                        int bufLen = ((bytesRet[3] << 8) + bytesRet[2]) - ((bytesRet[1] << 8) + bytesRet[0]);
                                        byte[] bytesData = new byte[bufLen];
                                        for (int i = 0; i < bufLen; i++)
                                        {
                                            byte[] rxC = new byte[1];
                                            ftdi.Read(rxC, (UInt32)rxC.Length, ref numBytesRead);
                                            bytesData[i] = rxC[0];
                                        }
                                        if (((bytesRet[5] << 8) + bytesRet[4]) == 0xFF)
                                        {
                                            return new byte[0];
                                        }
                                        else
                                            if (((bytesRet[5] << 8) + bytesRet[4]) == 0x02)
                                            {
                                                // The operators group as (wdgCount == 0xFFF &&
                                                // counter < wdgCount) || counter > wdgCount, where
                                                // counter is payload bytes 4-5 little-endian. It
                                                // fires whenever the counter rises, e.g. stored 10
                                                // and reply 11. It also fires when the stored value
                                                // is 0xFFF and the reply is lower, e.g. 0; an equal
                                                // counter does nothing. A payload shorter than 6
                                                // bytes throws here and the catch returns an empty
                                                // array.
                                                if (wdgCount == (0xFFF) && (((bytesData[5] << 8) + bytesData[4]) < wdgCount) || (((bytesData[5] << 8) + bytesData[4]) > wdgCount))
                                                {
                                                    // The trace also prints payload bytes 2-3 as a
                                                    // little-endian 16-bit value before the stored count
                                                    // is updated.
                                                    Trace.WriteLine("WDG: " + ((bytesData[5] << 8) + bytesData[4]) + ", count: " + wdgCount + ", Time remaining " + ((bytesData[3] << 8) + bytesData[2]));
                                                    wdgCount = (bytesData[5] << 8) + bytesData[4];
                                                    // Called with locker still held; C# lock is
                                                    // reentrant on the same thread, so SetWatchdog runs
                                                    // its own break, write and reply wait inside this
                                                    // call. Its result is discarded, and the status
                                                    // payload is returned either way.
                                                    SetWatchdog();
                                                }

                                                return bytesData;
                                            }
                                    }
                                    else
                                    {
                                        return new byte[0];
                                    }
                                }
                                while (timeout.Elapsed.TotalMilliseconds < 5)
                                {
                                    Thread.Sleep(1);
                                }
                                timeout.Restart();
                            }
                            while (loopWatch.Elapsed.TotalMilliseconds < 40);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("FTDIOutputter GetStatus: " + ex, false);
                    }
                }
                return new byte[0];
            }
        }

        /// <summary>
        /// Sends command 3 with an all-zero body in the same 34-byte layout as GetStatus. On a code
        /// 3 reply, it stores payload bytes 4-5 as the baseline GetStatus compares against and
        /// returns the payload. Calling it before polling GetStatus keeps the first status reply
        /// from triggering SetWatchdog just because the baseline was still 0.
        /// </summary>
        public byte[] SetDefaultState()
        {
            lock (locker)
            {
                if (Initiated)
                {
                    try
                    {
                        byte[] bytes = new byte[34];
                        bytes[0] = LoByte(startBytes);
                        bytes[1] = HiByte(startBytes);
                        bytes[2] = LoByte(12);
                        bytes[3] = HiByte(12);
                        bytes[4] = LoByte(bytes.Length);
                        bytes[5] = HiByte(bytes.Length);
                        bytes[6] = LoByte(3);
                        bytes[7] = HiByte(3);
                        for (int i = 8; i < bytes.Length - 2; i++)
                            bytes[i] = 0;
                        bytes[bytes.Length - 2] = LoByte(0x00);
                        bytes[bytes.Length - 1] = HiByte(0x00);
                        UInt32 numBytesWritten = 0;
                        BreakSequence();
                        ftdi.Write(bytes, bytes.Count(), ref numBytesWritten);
                        if (numBytesWritten == bytes.Length)
                        {
                            Stopwatch timeout = new Stopwatch();
                            timeout.Start();
                            Stopwatch loopWatch = new Stopwatch();
                            loopWatch.Start();
                            do
                            {
                                byte[] rxB = new byte[1];
                                UInt32 numBytesRead = 0;
                                ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                if (rxB[0] == 0x55)
                                {
                                    ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                    if (rxB[0] == 0xAA)
                                    {
                                        byte[] bytesRet = new byte[10];
                                        ftdi.Read(bytesRet, (UInt32)bytesRet.Length, ref numBytesRead);
                                        numBytesRead = 0;
                                        int bufLen = ((bytesRet[3] << 8) + bytesRet[2]) - ((bytesRet[1] << 8) + bytesRet[0]);
                                        byte[] bytesData = new byte[bufLen];
                                        for (int i = 0; i < bufLen; i++)
                                        {
                                            byte[] rxC = new byte[1];
                                            ftdi.Read(rxC, (UInt32)rxC.Length, ref numBytesRead);
                                            bytesData[i] = rxC[0];
                                        }
                                        if (((bytesRet[5] << 8) + bytesRet[4]) == 0xFF)
                                        {
                                            return new byte[0];
                                        }
                                        else
                                            if (((bytesRet[5] << 8) + bytesRet[4]) == 0x03)
                                            {
                                                // Replaces the baseline even when the new value is
                                                // lower than the current wdgCount. A payload shorter
                                                // than 6 bytes throws here and yields an empty
                                                // array.
                                                wdgCount = (bytesData[5] << 8) + bytesData[4];
                                                return bytesData;
                                            }
                                    }
                                    else
                                    {
                                        return new byte[0];
                                    }
                                }
                                while (timeout.Elapsed.TotalMilliseconds < 5)
                                {
                                    Thread.Sleep(1);
                                }
                                timeout.Restart();
                            }
                            while (loopWatch.Elapsed.TotalMilliseconds < 40);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("FTDIOutputter SetDefaultState: " + ex, false);
                    }
                }
                return new byte[0];
            }
        }

        /// <summary>
        /// Sends command 1 in a 58-byte frame whose only nonzero body bytes hold 500 at offsets
        /// 12-13. It returns the payload of a code 1 reply, or an empty array on failure or
        /// timeout. When GetStatus calls it, locker is already held by the same thread; a direct
        /// call takes the lock itself.
        /// </summary>
        public byte[] SetWatchdog()
        {
            lock (locker)
            {
                if (Initiated)
                {
                    try
                    {
                        byte[] bytes = new byte[58];
                        bytes[0] = LoByte(startBytes);
                        bytes[1] = HiByte(startBytes);
                        bytes[2] = LoByte(12);
                        bytes[3] = HiByte(12);
                        // Total length 58 is sent as 0x3A 0x00.
                        bytes[4] = LoByte(bytes.Length);
                        bytes[5] = HiByte(bytes.Length);
                        bytes[6] = LoByte(1);
                        bytes[7] = HiByte(1);
                        for (int i = 8; i < bytes.Length; i++)
                            bytes[i] = 0;
                        // 500 is written little-endian as 0xF4 0x01 at the start of the payload;
                        // the remaining 44 body bytes stay zero.
                        bytes[12] = LoByte(500);
                        bytes[13] = HiByte(500);
                        UInt32 numBytesWritten = 0;
                        BreakSequence();
                        ftdi.Write(bytes, bytes.Count(), ref numBytesWritten);
                        if (numBytesWritten == bytes.Length)
                        {
                            Stopwatch timeout = new Stopwatch();
                            timeout.Start();
                            Stopwatch loopWatch = new Stopwatch();
                            loopWatch.Start();
                            do
                            {
                                byte[] rxB = new byte[1];
                                UInt32 numBytesRead = 0;
                                ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                if (rxB[0] == 0x55)
                                {
                                    ftdi.Read(rxB, (UInt32)rxB.Length, ref numBytesRead);
                                    if (rxB[0] == 0xAA)
                                    {
                                        byte[] bytesRet = new byte[10];
                                        ftdi.Read(bytesRet, (UInt32)bytesRet.Length, ref numBytesRead);
                                        numBytesRead = 0;
                                        int bufLen = ((bytesRet[3] << 8) + bytesRet[2]) - ((bytesRet[1] << 8) + bytesRet[0]);
                                        byte[] bytesData = new byte[bufLen];
                                        for (int i = 0; i < bufLen; i++)
                                        {
                                            byte[] rxC = new byte[1];
                                            ftdi.Read(rxC, (UInt32)rxC.Length, ref numBytesRead);
                                            bytesData[i] = rxC[0];
                                        }
                                        if (((bytesRet[5] << 8) + bytesRet[4]) == 0xFF)
                                        {
                                            return new byte[0];
                                        }
                                        else
                                            if (((bytesRet[5] << 8) + bytesRet[4]) == 0x01)
                                            {
                                                return bytesData;
                                            }
                                    }
                                    else
                                    {
                                        return new byte[0];
                                    }
                                }
                                // Same 5 ms pacing and 40 ms window as the other single-reply
                                // commands.
                                while (timeout.Elapsed.TotalMilliseconds < 5)
                                {
                                    Thread.Sleep(1);
                                }
                                timeout.Restart();
                            }
                            while (loopWatch.Elapsed.TotalMilliseconds < 40);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Instance.Log("FTDIOutputter SetWatchdog: " + ex, false);
                    }
                }
                return new byte[0];
            }
        }

        #endregion Read/Write
        #endregion Functions
    }
}
