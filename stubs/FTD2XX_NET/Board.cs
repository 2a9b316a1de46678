// Stand-in for the station's IO board behind an FTDI adapter (part of the FTD2XX_NET stand-in).
// It reads the frames written to it: start word 0xAA55 low byte first, header length, total
// length, command, four zero bytes, payload; all words little-endian. Bytes before a start word
// (the break byte) are skipped. Each frame is answered with a frame of the same format:
//   1 feed the watchdog with the time (ms) in payload [0..1]   -> status
//   2 set the outputs to the last two payload bytes            -> status
//   3 switch the outputs off                                   -> status
//   4 store the payload in flash (at most FlashSize bytes)     -> the payload
//   5 read flash                                               -> what flash holds
//   anything else, or too much for flash                       -> command 0xFF, no payload
// Status payload: [0] outputs, [1] outputs before this command, [2..3] watchdog time remaining
// (ms), [4..5] watchdog counter, which advances every 100 ms and wraps after 0xFFF. When the
// watchdog time runs out the outputs go off. Flash lives as long as the process.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FTD2XX_NET
{
    internal class Board
    {
        public const int FlashSize = 2048;

        private static readonly Dictionary<string, Board> boards = new Dictionary<string, Board>();

        private readonly List<byte> received = new List<byte>();
        private readonly Queue<byte> replies = new Queue<byte>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private byte[] flash = new byte[0];
        private int outputs;
        private int watchdogTime;
        private long fedAt;
        private int openCount;

        public static Board Open(string serial)
        {
            lock (boards)
            {
                Board board;
                if (!boards.TryGetValue(serial, out board))
                    boards[serial] = board = new Board();
                board.openCount++;
                return board;
            }
        }

        public static void Close(Board board)
        {
            lock (boards)
                board.openCount--;
        }

        public static bool IsOpen(string serial)
        {
            lock (boards)
            {
                Board board;
                return boards.TryGetValue(serial, out board) && board.openCount > 0;
            }
        }

        public void ClearReplies()
        {
            lock (this)
                replies.Clear();
        }

        public int Send(byte[] buffer, int count)
        {
            lock (this)
            {
                int n = 0;
                while (n < count && n < buffer.Length && replies.Count > 0)
                    buffer[n++] = replies.Dequeue();
                return n;
            }
        }

        public void Receive(IEnumerable<byte> bytes)
        {
            lock (this)
            {
                received.AddRange(bytes);
                while (true)
                {
                    int start = 0;
                    while (start + 1 < received.Count && !(received[start] == 0x55 && received[start + 1] == 0xAA))
                        start++;
                    received.RemoveRange(0, start);
                    if (received.Count < 12 || received.Count < Word(received, 4))
                        return;

                    int headerLength = Word(received, 2);
                    int totalLength = Word(received, 4);
                    int command = Word(received, 6);
                    byte[] payload = received.GetRange(headerLength, totalLength - headerLength).ToArray();
                    received.RemoveRange(0, totalLength);
                    Answer(command, payload);
                }
            }
        }

        private static int Word(IList<byte> bytes, int at)
        {
            return bytes[at] | (bytes[at + 1] << 8);
        }

        private void Answer(int command, byte[] payload)
        {
            long now = clock.ElapsedMilliseconds;
            if (watchdogTime > 0 && now - fedAt >= watchdogTime)
            {
                outputs = 0;
                watchdogTime = 0;
            }

            int before = outputs;
            switch (command)
            {
                case 1:
                    watchdogTime = Word(payload, 0);
                    fedAt = now;
                    break;
                case 2:
                    outputs = Word(payload, payload.Length - 2);
                    break;
                case 3:
                    outputs = 0;
                    break;
                case 4:
                    if (payload.Length > FlashSize)
                    {
                        Reply(0xFF, new byte[0]);
                        return;
                    }
                    flash = payload;
                    Reply(command, flash);
                    return;
                case 5:
                    Reply(command, flash);
                    return;
                default:
                    Reply(0xFF, new byte[0]);
                    return;
            }

            int remaining = watchdogTime > 0 ? (int)Math.Max(0, watchdogTime - (now - fedAt)) : 0;
            int counter = (int)(now / 100 % 0x1000);
            byte[] status = new byte[6];
            status[0] = (byte)outputs;
            status[1] = (byte)before;
            status[2] = (byte)remaining;
            status[3] = (byte)(remaining >> 8);
            status[4] = (byte)counter;
            status[5] = (byte)(counter >> 8);
            Reply(command, status);
        }

        private void Reply(int command, byte[] payload)
        {
            int total = 12 + payload.Length;
            byte[] header = { 0x55, 0xAA, 12, 0, (byte)total, (byte)(total >> 8), (byte)command, (byte)(command >> 8), 0, 0, 0, 0 };
            foreach (byte b in header)
                replies.Enqueue(b);
            foreach (byte b in payload)
                replies.Enqueue(b);
        }
    }
}
