// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET), which no registry serves, with the
// station's IO board ("ELVABEX IO TOOL") behind it, which can't be had here. Only the members
// FTDIController and FTDIOutputter call are here.
// Attached adapters: the serials in the environment variable FTD2XX_ATTACHED (comma separated),
// read at each scan and each open. The board answers the frames written to it (see Board.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public FT_DEVICE Type;
            public IntPtr ftHandle;
            public string SerialNumber;
        }

        public const string AttachedVariable = "FTD2XX_ATTACHED";

        private Board board;

        private static string[] Attached()
        {
            return (Environment.GetEnvironmentVariable(AttachedVariable) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Attached().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] attached = Attached();
            for (int i = 0; i < devicelist.Length && i < attached.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Description = "ELVABEX IO TOOL",
                    Type = FT_DEVICE.FT_DEVICE_232R,
                    ftHandle = Board.IsOpen(attached[i]) ? new IntPtr(i + 1) : IntPtr.Zero,
                    SerialNumber = attached[i],
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (!Attached().Contains(serialnumber))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;

            board = Board.Open(serialnumber);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            Board.Close(board);
            board = null;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Opened()
        {
            return board != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return Opened();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return Opened();
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return Opened();
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return Opened();
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            return Opened();
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            return Opened();
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return Opened();
        }

        /// <summary>
        /// Bit 1 of the mask drops what the board has queued for reading.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if (board != null && (purgemask & 1) != 0)
                board.ClearReplies();
            return Opened();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            board.Receive(dataBuffer.Take(numBytesToWrite));
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Never waits: with nothing queued it reads 0 bytes.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (board == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            numBytesRead = (uint)board.Send(dataBuffer, (int)numBytesToRead);
            return FT_STATUS.FT_OK;
        }
    }
}
