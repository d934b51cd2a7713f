// Stand-in for the Bluetooth receipt printer at the far end of the phone's RFCOMM socket. It reads the ESC/POS
// stream as a printer does: it answers the identity query (1F 11 A0 B0 -> "SI-1") and each status query
// (DLE EOT n, e.g. 10 04 01 -> 0x16), and keeps every byte of each connection. The host reads the last job as
// text: the code page from ESC t n (as the app's Codepage maps it) or FS & (GBK), LF and tab kept, commands and
// their parameters skipped, each picture as one line "[bitmap WxH]" and each QR code as "[qr TEXT]".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace AndroidStub
{
    public static class PrinterHost
    {
        public const string Name = "SI Printer 1";
        public const string Address = "02:00:00:00:00:01";

        static readonly object _gate = new object();
        static readonly List<PrinterConnection> _jobs = new List<PrinterConnection>();
        static int _open;

        /// <summary>Whether the printer answers status queries; off, the app's "not ready" path runs.</summary>
        public static bool AnswersStatus { get; set; } = true;

        /// <summary>Whether the printer answers the identity query; off, the app finds it unsupported.</summary>
        public static bool AnswersIdentity { get; set; } = true;

        /// <summary>Every byte of each job printed so far (a connection that carried more than queries), oldest first.</summary>
        public static IReadOnlyList<byte[]> Jobs
        {
            get
            {
                lock (_gate)
                    return _jobs.Select(j => j.Bytes).ToList();
            }
        }

        /// <summary>Every byte the printer got over the connection of the last job, or null.</summary>
        public static byte[] LastJob
        {
            get
            {
                lock (_gate)
                    return _jobs.LastOrDefault()?.Bytes;
            }
        }

        /// <summary>The last job as text, or null when nothing was printed.</summary>
        public static string Printed()
        {
            byte[] job = LastJob;
            return job == null ? null : Decode(job);
        }

        /// <summary>Waits until no connection to the printer is open (the app ended its job).</summary>
        public static bool WaitIdle(int timeoutMs = 10000)
        {
            lock (_gate)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (_open > 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(_gate, left);
                }
                return true;
            }
        }

        internal static PrinterConnection Open()
        {
            lock (_gate)
                _open++;
            return new PrinterConnection();
        }

        internal static void Closed()
        {
            lock (_gate)
            {
                _open--;
                Monitor.PulseAll(_gate);
            }
        }

        internal static void AddJob(PrinterConnection connection)
        {
            lock (_gate)
                _jobs.Add(connection);
        }

        /// <summary>The printed text of an ESC/POS byte stream.</summary>
        public static string Decode(byte[] data)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var text = new StringBuilder();
            var pending = new List<byte>();
            Encoding encoding = Encoding.GetEncoding(437);
            bool gbk = false;
            int lineSpacing = 30, pictureWidth = 0, pictureHeight = 0;
            int i = 0;
            while (EscPos.TryRead(data, i, out EscPosUnit unit))
            {
                i += unit.Length;
                if (unit.Kind == EscPosKind.Text)
                {
                    pending.Add(data[unit.Start]);
                    continue;
                }
                if (pending.Count > 0)
                {
                    text.Append((gbk ? Encoding.GetEncoding(936) : encoding).GetString(pending.ToArray()));
                    pending.Clear();
                }
                // A picture is its bands, each ended by a line feed (and a stray control byte), under one spacing.
                bool inPicture = unit.Kind == EscPosKind.Band || unit.Kind == EscPosKind.LineSpacing
                    || pictureWidth > 0 && (unit.Kind == EscPosKind.LineFeed || unit.Kind == EscPosKind.Command && unit.Length == 1);
                if (!inPicture && pictureWidth > 0)
                {
                    AppendLine(text, "[bitmap " + pictureWidth + "x" + pictureHeight + "]");
                    pictureWidth = pictureHeight = 0;
                }
                switch (unit.Kind)
                {
                    case EscPosKind.LineFeed:
                        if (!inPicture)
                            text.Append('\n');
                        break;
                    case EscPosKind.Tab:
                        text.Append('\t');
                        break;
                    case EscPosKind.Reset:
                        encoding = Encoding.GetEncoding(437);
                        gbk = false;
                        lineSpacing = 30;
                        break;
                    case EscPosKind.CodeTable:
                        int codePage = CodePageOfTable(unit.Arg);
                        if (codePage != 0)
                            encoding = Encoding.GetEncoding(codePage);
                        break;
                    case EscPosKind.Gbk:
                        gbk = unit.Arg == 1;
                        break;
                    case EscPosKind.LineSpacing:
                        lineSpacing = unit.Arg;
                        break;
                    case EscPosKind.Band:
                        pictureWidth = unit.Arg;
                        pictureHeight += Math.Min(unit.Arg2, lineSpacing);
                        break;
                    case EscPosKind.Raster:
                        AppendLine(text, "[bitmap " + unit.Arg + "x" + unit.Arg2 + "]");
                        break;
                    case EscPosKind.Qr:
                        AppendLine(text, "[qr " + Encoding.ASCII.GetString(data, unit.Start + 7, unit.Arg) + "]");
                        break;
                }
            }
            if (pending.Count > 0)
                text.Append((gbk ? Encoding.GetEncoding(936) : encoding).GetString(pending.ToArray()));
            if (pictureWidth > 0)
                AppendLine(text, "[bitmap " + pictureWidth + "x" + pictureHeight + "]");
            return text.ToString();
        }

        /// <summary>A picture or QR code on a line of its own.</summary>
        static void AppendLine(StringBuilder text, string line)
        {
            if (text.Length > 0 && text[text.Length - 1] != '\n')
                text.Append('\n');
            text.Append(line).Append('\n');
        }

        /// <summary>The code page of an ESC t table: the tables of the app's Codepage, and the printer's own 437 and 850.</summary>
        static int CodePageOfTable(int table)
        {
            switch (table)
            {
                case 0: return 437;
                case 2: return 850;
                case 16: return 1252;
                case 72: return 1250;
                case 73: return 1251;
                case 90: return 1253;
                case 91: return 1254;
                case 32: return 1255;
                case 92: return 1256;
                case 25: return 1257;
                case 94: return 1258;
                default: return 0;
            }
        }
    }

    /// <summary>One connection to the printer: what it got, and its answers waiting to be read.</summary>
    internal sealed class PrinterConnection
    {
        static readonly byte[] IdentityAnswer = Encoding.ASCII.GetBytes("SI-1");

        readonly List<byte> _received = new List<byte>();
        readonly Queue<byte> _answers = new Queue<byte>();
        int _parsed;
        bool _isJob;
        bool _closed;

        internal byte[] Bytes
        {
            get
            {
                lock (_received)
                    return _received.ToArray();
            }
        }

        internal void Receive(byte[] buffer, int offset, int count)
        {
            bool newJob = false;
            lock (_received)
            {
                _received.AddRange(new ArraySegment<byte>(buffer, offset, count));
                while (EscPos.TryRead(_received, _parsed, out EscPosUnit unit))
                {
                    _parsed += unit.Length;
                    if (unit.Kind == EscPosKind.StatusQuery)
                    {
                        if (PrinterHost.AnswersStatus)
                            _answers.Enqueue(unit.Arg == 1 ? (byte)0x16 : (byte)0x12);
                    }
                    else if (unit.Kind == EscPosKind.Identity)
                    {
                        if (PrinterHost.AnswersIdentity && unit.Arg == 0xA0B0)
                            foreach (byte b in IdentityAnswer)
                                _answers.Enqueue(b);
                    }
                    else if (!_isJob)
                    {
                        _isJob = newJob = true;
                    }
                }
                Monitor.PulseAll(_received);
            }
            if (newJob)
                PrinterHost.AddJob(this);
        }

        /// <summary>Waits for answers; 0 once the connection is closed.</summary>
        internal int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                while (_answers.Count == 0 && !_closed)
                    Monitor.Wait(_received);
                int read = 0;
                while (read < count && _answers.Count > 0)
                    buffer[offset + read++] = _answers.Dequeue();
                return read;
            }
        }

        internal void Close()
        {
            lock (_received)
            {
                if (_closed)
                    return;
                _closed = true;
                Monitor.PulseAll(_received);
            }
            PrinterHost.Closed();
        }
    }

    internal enum EscPosKind
    {
        Text,
        LineFeed,
        Tab,
        Command,
        Reset,
        CodeTable,
        Gbk,
        LineSpacing,
        Band,
        Raster,
        Qr,
        StatusQuery,
        Identity,
    }

    internal struct EscPosUnit
    {
        internal EscPosKind Kind;
        internal int Start;
        internal int Length;
        internal int Arg;
        internal int Arg2;
    }

    /// <summary>Splits an ESC/POS stream into its units as the printer reads it.</summary>
    internal static class EscPos
    {
        const byte DLE = 0x10, ESC = 0x1B, FS = 0x1C, GS = 0x1D, US = 0x1F;

        /// <summary>The unit at data[i]; false at the end or when the unit is not complete yet.</summary>
        internal static bool TryRead(IReadOnlyList<byte> data, int i, out EscPosUnit unit)
        {
            unit = new EscPosUnit { Start = i, Kind = EscPosKind.Command };
            int left = data.Count - i;
            if (left <= 0)
                return false;
            byte b = data[i];
            switch (b)
            {
                case 0x0A:
                    unit.Kind = EscPosKind.LineFeed;
                    return Complete(ref unit, 1, left);
                case 0x09:
                    unit.Kind = EscPosKind.Tab;
                    return Complete(ref unit, 1, left);
                case DLE:
                    if (left < 2 || data[i + 1] != 0x04)
                        return Complete(ref unit, 1, left);
                    if (left < 3)
                        return false;
                    unit.Kind = EscPosKind.StatusQuery;
                    unit.Arg = data[i + 2];
                    return Complete(ref unit, 3, left);
                case US:
                    if (left < 2 || data[i + 1] != 0x11)
                        return Complete(ref unit, 1, left);
                    if (left < 4)
                        return false;
                    unit.Kind = EscPosKind.Identity;
                    unit.Arg = data[i + 2] << 8 | data[i + 3];
                    return Complete(ref unit, 4, left);
                case FS:
                    if (left < 2)
                        return false;
                    if (data[i + 1] == '&' || data[i + 1] == '.')
                    {
                        unit.Kind = EscPosKind.Gbk;
                        unit.Arg = data[i + 1] == '&' ? 1 : 0;
                    }
                    return Complete(ref unit, 2, left);
                case ESC:
                    return left >= 2 && ReadEsc(data, i, left, ref unit);
                case GS:
                    return left >= 2 && ReadGs(data, i, left, ref unit);
                default:
                    if (b >= 0x20)
                        unit.Kind = EscPosKind.Text;
                    return Complete(ref unit, 1, left);
            }
        }

        static bool ReadEsc(IReadOnlyList<byte> data, int i, int left, ref EscPosUnit unit)
        {
            switch ((char)data[i + 1])
            {
                case '@':
                    unit.Kind = EscPosKind.Reset;
                    return Complete(ref unit, 2, left);
                case '2':
                    return Complete(ref unit, 2, left);
                case 't':
                case '3':
                    if (left < 3)
                        return false;
                    unit.Kind = data[i + 1] == 't' ? EscPosKind.CodeTable : EscPosKind.LineSpacing;
                    unit.Arg = data[i + 2];
                    return Complete(ref unit, 3, left);
                case 'D':
                    // Tab stops, ended by NUL.
                    for (int end = i + 2; end < data.Count; end++)
                        if (data[end] == 0)
                            return Complete(ref unit, end - i + 1, left);
                    return false;
                case '*':
                    // ESC * m nL nH, then nL + nH * 256 columns of 1 byte (8 dots) or 3 bytes (24 dots).
                    if (left < 5)
                        return false;
                    int bytesPerColumn = data[i + 2] >= 32 ? 3 : 1;
                    unit.Kind = EscPosKind.Band;
                    unit.Arg = data[i + 3] | data[i + 4] << 8;
                    unit.Arg2 = bytesPerColumn * 8;
                    return Complete(ref unit, 5 + unit.Arg * bytesPerColumn, left);
                case 'Z':
                    // ESC Z m n k lL lH, then the QR code's text.
                    if (left < 7)
                        return false;
                    unit.Kind = EscPosKind.Qr;
                    unit.Arg = data[i + 5] | data[i + 6] << 8;
                    return Complete(ref unit, 7 + unit.Arg, left);
                case '!':
                case '-':
                case 'E':
                case 'G':
                case 'J':
                case 'M':
                case 'R':
                case 'V':
                case 'a':
                case 'd':
                case '{':
                    return Complete(ref unit, 3, left);
                default:
                    return Complete(ref unit, 2, left);
            }
        }

        static bool ReadGs(IReadOnlyList<byte> data, int i, int left, ref EscPosUnit unit)
        {
            switch ((char)data[i + 1])
            {
                case 'v':
                    // GS v 0 m xL xH yL yH, then x bytes for each of y rows.
                    if (left < 8)
                        return false;
                    int bytesPerRow = data[i + 4] | data[i + 5] << 8;
                    unit.Kind = EscPosKind.Raster;
                    unit.Arg = bytesPerRow * 8;
                    unit.Arg2 = data[i + 6] | data[i + 7] << 8;
                    return Complete(ref unit, 8 + bytesPerRow * unit.Arg2, left);
                case 'V':
                    if (left < 3)
                        return false;
                    return Complete(ref unit, data[i + 2] >= 65 ? 4 : 3, left);
                default:
                    return Complete(ref unit, 3, left);
            }
        }

        static bool Complete(ref EscPosUnit unit, int length, int left)
        {
            unit.Length = length;
            return length <= left;
        }
    }
}
