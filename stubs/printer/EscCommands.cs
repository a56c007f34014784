// STAND-IN: ESC command set of the card printer stand-in (see Program.cs). It answers what the CXone
// and Easy drivers (BasicPrinter, CXoneComm, EasyPrinterComm) send, with the answer lengths they wait
// for, keeps what the set-commands set, and records each print job as a text file and a PNG image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterStandIn
{
    public partial class Device
    {
        #region Declarations
        /// <summary>
        /// "cxone" (default) or "easy": the drivers differ in field widths and some answer lengths.
        /// </summary>
        public string Model = "cxone";

        private class Incomplete : Exception { }

        private class TextItem
        {
            public int X, Y;
            public string Text, Font, Turn, Orient;
            public bool Wide, High;
        }

        private const string AUX_OFF = "\x1b%EPS3_AUX_MODE_OFF";
        private const string UID = "04A23B1C5D6E80";
        private int _Pos;                   // read position in _In while one command is parsed
        private string _Pending = "";       // answers of commands sent together go out in one write
        private bool _Transparent = false;
        private bool _Card = false;         // a card is in the printer
        private byte _State = 0;            // CXM_ bits besides the card bits: printed, error
        private string _TempEnergy = null;  // ESC $OT, lost at the next reset
        private DateTime _MeasureStart = DateTime.MinValue;
        private int _Printed = 0, _HeadCount = 0, _CleanCount = 0;
        private int _AuthSector = -1;
        private readonly Dictionary<int, byte[]> _Blocks = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, string> _Set = new Dictionary<string, string>()
        {
            { "%oc", "+031" }, { "%or", "+000" }, { "%oP", "+000" }, { "%op", "+000" }, { "%oB", "+000" },
            { "$op", "+000" }, { "$oP", "+000" }, { "$oe", "+000" }, { "$oH", "+012" },
            { "%oC", "\x01" }, { "%oL", "\x00" }, { "%ol", "\x00" },
            { "%oS", "SJ15u00123" }, { "%oM", "0050C2E94001" },
            { "%oI", "\xC0\xA8\x00\x01" }, { "%oG", "\xC0\xA8\x00\xFE" }, { "%oN", "\xFF\xFF\xFF\x00" },
            { "%m", "1" }, { "L3", "0000000961400" }, { "$D", "auto" }
        };

        // the print job being received
        private int _JobNr = 0;
        private readonly List<string> _Job = new List<string>();
        private readonly List<KeyValuePair<int, byte[]>> _Rows = new List<KeyValuePair<int, byte[]>>();
        private readonly List<byte[]> _Band = new List<byte[]>();
        private readonly List<TextItem> _Texts = new List<TextItem>();
        private int _BandY, _X, _Y;
        private int[] _Area = null;         // print area x1, y1, x2, y2
        private string _Font = "C", _Turn = "U", _Orient = "O";
        private bool _Wide, _High;
        #endregion

        #region Reading
        private bool Easy
        {
            get { return Model == "easy"; }
        }

        /// <summary>
        /// Digits of a Y field: 4 for the Easy printer, 3 for the others.
        /// </summary>
        private int YW
        {
            get { return Easy ? 4 : 3; }
        }

        private byte Byte()
        {
            if (_Pos >= _In.Count)
                throw new Incomplete();
            return _In[_Pos++];
        }

        private string Take(int n)
        {
            if (_Pos + n > _In.Count)
                throw new Incomplete();
            char[] c = new char[n];
            for (int i = 0; i < n; i++)
                c[i] = (char)_In[_Pos++];
            return new string(c);
        }

        private int Num(int n)
        {
            return int.Parse(Take(n));
        }

        /// <summary>
        /// Printable text up to the next ESC or form feed.
        /// </summary>
        private string TakeText()
        {
            int end = _Pos;
            while (end < _In.Count && _In[end] != 0x1B && _In[end] != 0x0C)
                end++;
            if (end >= _In.Count)
                throw new Incomplete();
            return Take(end - _Pos);
        }
        #endregion

        /// <summary>
        /// One ESC command (or the state query 0x1A, or the form feed that prints) at the start of
        /// _In: answers it and returns the bytes it took, 0 when it is not complete yet. Answers to
        /// commands that arrived together are sent in one write, as the driver reads them at once.
        /// </summary>
        private int EscCommand()
        {
            _Pos = 0;
            string answer = null;
            try
            {
                if (_Transparent)
                    return Transparent();
                answer = Command();
            }
            catch (Incomplete)
            {
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("bad command: " + Hex(_Pos) + "(" + e.Message + ")");
            }
            if (answer != null)
                _Pending += answer;
            if (_Pending.Length > 0 && _Pos >= _In.Count)
            {
                Reply(_Pending);
                _Pending = "";
            }
            return Math.Max(_Pos, 1);
        }

        private string Hex(int n)
        {
            string s = "";
            for (int i = 0; i < n && i < _In.Count; i++)
                s += _In[i].ToString("X2") + " ";
            return s;
        }

        /// <summary>
        /// In transparent mode every byte goes to the head (and is dropped here) until the off
        /// string arrives.
        /// </summary>
        private int Transparent()
        {
            int i = 0;
            while (i < AUX_OFF.Length && i < _In.Count && _In[i] == AUX_OFF[i])
                i++;
            if (i == AUX_OFF.Length)
            {
                _Transparent = false;
                Console.WriteLine("transparent mode off");
                return i;
            }
            return (i == _In.Count) ? 0 : 1;
        }

        #region Commands
        private string Command()
        {
            byte first = Byte();
            if (first == 0x1A)
                return ((char)(_State | (_Card ? 0x09 : 0))).ToString();
            if (first == 0x0C)
            {
                EndJob();
                return null;
            }
            char c = (char)Byte();
            switch (c)
            {
                case 'a': return Easy ? "EP00000412" : "CX01.05.12";
                case '*': return "EP0412 build 2015-03-18 10:22\r";
                case '#': return (_Card ? "DIR:FRNT" : "DIR:NONE") + (Easy ? "\r" : "");
                case '1':
                case 'c': _Card = true; _State = 0; Log("card fed"); return null;
                case '2': Log("feed aborted"); return null;
                case '3': _Card = false; _State = 0; Log("card ejected"); return null;
                case 'B': Log("card peripheral position toggled"); return null;
                case 'r': Num(1); Reset(); return null;
                case 'j':
                case 'k': Log("card moved " + (c == 'j' ? "forward " : "backward ") + Steps()); return null;
                case 'd': Area(Num(YW), Num(YW)); return null;
                case 'e': _Job.Add("erase area y " + Num(3) + "-" + Num(3)); return null;
                case 'L': return Erase();
                case 'P': _Job.Add("print without erase"); return null;
                case 'T': case 'U': _Turn = c.ToString(); return null;
                case 'N': case 'O': _Orient = c.ToString(); return null;
                case 'C': case 'D': case 'E': _Font = c.ToString(); return null;
                case 'b': _Wide = Num(1) == 1; return null;
                case 'w': _High = Num(1) == 1; return null;
                case 'x': _X = Num(2); return null;
                case 'y': Position(Num(3)); return null;
                case 'G': _Rows.Add(new KeyValuePair<int, byte[]>(_Y, Bytes(Byte()))); return null;
                case 'J': _Y += Byte(); return null;
                case 'Q': _Band.Add(Bytes(Byte())); return null;
                case '|': return Compressed();
                case 'A': return Measure(Num(1));
                case '\xA7': return RfidNumber();
                case '+': return UID + "\r";
                case '\xF6': Num(1); _Set["\xF6"] = Take(3); return null;
                case '$': return Dollar();
                case '%': return Percent();
            }
            Console.WriteLine("unknown command: ESC " + c);
            return null;
        }

        /// <summary>
        /// ESC $ ...: energies, error number, reboot, magnet track, partial erase, display, RFID
        /// data and Mifare.
        /// </summary>
        private string Dollar()
        {
            char c = (char)Byte();
            switch (c)
            {
                case 'E': return ((_State & 0x80) != 0 ? "E003" : "0000") + "\r";
                case 'R': Reset(); return null;
                case 'O':
                    char v = (char)Byte();
                    string val = Signed();
                    if (v == 'T')
                        _TempEnergy = val;
                    else
                        _Set["$o" + v] = val;
                    return null;
                case 'o':
                    string key = "$o" + (char)Byte();
                    if (key == "$oH")
                        return _Set[key];
                    return (key == "$op" && _TempEnergy != null ? _TempEnergy : _Set[key]) + "\r";
                case 'M': Take(2); return Magnet();
                case 'a':
                    int flag = Num(1);
                    int x1 = Num(2), y1 = Num(3), x2 = Num(2), y2 = Num(3);
                    if (flag != 0)
                        _Job.Add("partial erase x " + x1 + "-" + x2 + " y " + y1 + "-" + y2);
                    return null;
                case 'D':
                    _Set["$D"] = Num(1) == 0 ? "auto" : Take(80).TrimEnd();
                    Console.WriteLine("display: " + _Set["$D"]);
                    return null;
                case '\xA7': return RfidData((char)Byte());
                case '$': return Mifare((char)Byte());
            }
            Console.WriteLine("unknown command: ESC $" + c);
            return null;
        }

        /// <summary>
        /// ESC % ...: configuration set/get, AD values, material, counters, sensors, Easy print
        /// stream positions, collector and transparent mode.
        /// </summary>
        private string Percent()
        {
            char c = (char)Byte();
            switch (c)
            {
                case 'O':
                    char v = (char)Byte();
                    string val;
                    if (v == 'C' || v == 'L' || v == 'l')
                        val = Take(1);
                    else if (v == 'S')
                        val = Take(10);
                    else if (v == 'M')
                        val = Take(12);
                    else if (v == 'I' || v == 'G' || v == 'N')
                        val = Take(4);
                    else
                        val = Signed();
                    _Set["%o" + v] = val;
                    return null;
                case 'o':
                    string key = "%o" + (char)Byte();
                    string s = _Set[key];
                    return "CLlSMIGN".IndexOf(key[2]) >= 0 ? s : s + "\r";
                case 'A':
                    int ch = 0;
                    while (_Pos < _In.Count && _In[_Pos] >= '0' && _In[_Pos] <= '9')
                        ch = ch * 10 + (Byte() - '0');
                    return (480 + (ch * 97) % 400).ToString("D5");
                case 'M': _Set["%m"] = Num(1).ToString(); return null;
                case 'm': return _Set["%m"];
                case 'd': Area(Num(4), Num(4)); return null;
                case 'x': _X = Num(2); return null;
                case 'y': Position(Num(4)); return null;
                case 'K': Log("collector mode " + Num(1)); return null;
                case 'T': _Transparent = true; Console.WriteLine("transparent mode on"); return null;
                case 'C': return Counter((char)Byte());
                case 'S': return Sensor((char)Byte());
            }
            Console.WriteLine("unknown command: ESC %" + c);
            return null;
        }

        /// <summary>
        /// A sign and three digits, stored in the same form.
        /// </summary>
        private string Signed()
        {
            int v = int.Parse(Take(4));
            return (v < 0 ? "-" : "+") + Math.Abs(v).ToString("D3");
        }

        private byte[] Bytes(int n)
        {
            if (_Pos + n > _In.Count)
                throw new Incomplete();
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++)
                b[i] = Byte();
            return b;
        }

        private int Steps()
        {
            int n = 0;
            for (int i = Easy ? 2 : 3; i > 0; i--)
                n = (n << 8) | Byte();
            return n;
        }

        private void Reset()
        {
            _State = 0;
            _TempEnergy = null;
            Log("reset");
        }

        private void Log(string s)
        {
            Console.WriteLine(s);
        }
        #endregion

        #region Answers
        /// <summary>
        /// JIS II track: three digits of length, then, a moment later as the stripe is read, the
        /// data. Without a card the length is 000.
        /// </summary>
        private string Magnet()
        {
            string data = _Card ? "940123456789" : "";
            Reply(_Pending + data.Length.ToString("D3"));
            _Pending = "";
            if (data.Length > 0)
            {
                Thread.Sleep(100);
                Reply(data);
            }
            return null;
        }

        /// <summary>
        /// ESC L type X Y X Y: erase area (1 non-permanent, 2 permanent, 4 card edge, 0 none);
        /// type 3 asks for the last one as flag, XX, Y, XX, Y.
        /// </summary>
        private string Erase()
        {
            char type = (char)Byte();
            string f = Take(4 + 2 * YW);
            if (type == '3')
                return _Set["L3"];
            _Set["L3"] = (type == '2' ? "1" : "0") + (type == '0' ? new string('0', f.Length) : f);
            string[] names = { "no erase", "erase", "permanent erase", "", "edge erase" };
            _Job.Add(names[type - '0'] + " x " + f.Substring(0, 2) + "-" + f.Substring(2 + YW, 2) +
                " y " + f.Substring(2, YW) + "-" + f.Substring(4 + YW));
            return null;
        }

        /// <summary>
        /// ESC A0 starts the printhead measurement, ESC A1 polls it: '*' while it runs.
        /// </summary>
        private string Measure(int step)
        {
            if (step == 0)
                _MeasureStart = DateTime.Now;
            if ((DateTime.Now - _MeasureStart).TotalMilliseconds < 300)
                return "MEASURE * ";
            return "R=1853 OHM";
        }

        private string RfidNumber()
        {
            return Convert.ToUInt32(UID.Substring(0, 8), 16).ToString("D10");
        }

        /// <summary>
        /// One field of the RFID card data: type, number, block, extra, hardware, key, checksum.
        /// </summary>
        private string RfidData(char field)
        {
            switch (field)
            {
                case 'T': return "MF\r";
                case 'N': return RfidNumber() + "\r";
                case 'B': return "00000040\r";
                case 'X': return UID.Substring(6, 8) + "\r";
                case 'H': return "HW 2.1.0\r";
                case 'K': return "KEYA OK \r";
            }
            return "CS3F7A12\r";
        }

        /// <summary>
        /// ESC $$ A/R/W/U: authenticate a sector with its key, read and write 16-byte blocks of
        /// an authenticated sector, the UID. Answers start with S (done) or E (refused).
        /// </summary>
        private string Mifare(char c)
        {
            if (c == 'U')
                return "S\x0E" + UID + "\r";
            int block = Byte();
            if (c == 'A')
            {
                Byte();
                bool ok = Take(6) == "\xFF\xFF\xFF\xFF\xFF\xFF";
                _AuthSector = ok ? block / 4 : -1;
                return ok ? "S\r" : "E\r";
            }
            byte[] data = (c == 'W') ? Bytes(16) : null;
            if (block / 4 != _AuthSector)
                return c == 'W' ? "E\r" : "E".PadRight(33);
            if (c == 'W')
            {
                _Blocks[block] = data;
                return "S\r";
            }
            if (!_Blocks.TryGetValue(block, out data))
                data = new byte[16];
            return "S" + BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// ESC %C G/p/h read the cleaning, printed-card and printhead counters, A resets all, H
        /// the printhead counter.
        /// </summary>
        private string Counter(char c)
        {
            if (c == 'A')
                _Printed = _HeadCount = _CleanCount = 0;
            if (c == 'A' || c == 'H')
            {
                _HeadCount = 0;
                return null;
            }
            int n = c == 'G' ? _CleanCount : (c == 'p' ? _Printed : _HeadCount);
            return n.ToString("D10") + "\r";
        }

        /// <summary>
        /// ESC %S A: current value, B: 400 values of the last card pass, D: 8 area values, C: 2
        /// border values; each value five digits.
        /// </summary>
        private string Sensor(char c)
        {
            int n = c == 'A' ? 1 : (c == 'B' ? 400 : (c == 'D' ? 8 : 2));
            string s = "";
            for (int i = 0; i < n; i++)
                s += (c == 'C' ? 150 + 700 * i : (i > 120 && i < 330 ? 870 : 95) + i % 7).ToString("D5");
            return (c == 'D' || c == 'C') ? s + "\r" : s;
        }
        #endregion

        #region Print job
        private void Area(int from, int to)
        {
            _Area = new int[] { 0, from, Easy ? 96 : 72, to };
            _Job.Add("print area y " + from + "-" + to);
        }

        /// <summary>
        /// ESC y / ESC %y: the row where raster rows or the text that follows start.
        /// </summary>
        private void Position(int y)
        {
            string text = TakeText();
            FlushBand();
            _Y = _BandY = y;
            if (text.Length == 0)
                return;
            TextItem t = new TextItem();
            t.X = _X; t.Y = y; t.Text = text; t.Font = _Font; t.Wide = _Wide; t.High = _High;
            t.Turn = _Turn; t.Orient = _Orient;
            _Texts.Add(t);
            _Job.Add("text x " + _X + " y " + y + " font " + _Font + (_Wide ? " wide" : "") + (_High ? " high" : "") +
                (_Turn == "T" ? " turned" : "") + (_Orient == "N" ? " landscape" : "") + " \"" + text + "\"");
        }

        /// <summary>
        /// ESC |U and four length bytes: the Easy printer's compressed raster, rows of 96 bytes in
        /// which a run of zeros is sent as 00 and the run length - 1 in two bytes. Every 00 starts
        /// a run; a block whose last run is cut off or that does not decode to whole rows is
        /// refused (logged, not printed).
        /// </summary>
        private string Compressed()
        {
            if (Byte() != 'U')
                return null;
            byte[] z = Bytes((Byte() << 24) | (Byte() << 16) | (Byte() << 8) | Byte());
            List<byte> raw = new List<byte>();
            for (int i = 0; i < z.Length; i++)
            {
                if (z[i] != 0)
                    raw.Add(z[i]);
                else if (i + 2 < z.Length)
                {
                    raw.AddRange(new byte[((z[i + 1] << 8) | z[i + 2]) + 1]);
                    i += 2;
                }
                else
                {
                    Log("refused |U block: zero run cut off at byte " + i + " of " + z.Length);
                    return null;
                }
            }
            if (raw.Count % 96 != 0)
            {
                Log("refused |U block: " + raw.Count + " bytes are not whole rows of 96");
                return null;
            }
            for (int i = 0; i < raw.Count; i += 96)
                _Band.Add(raw.GetRange(i, 96).ToArray());
            return null;
        }

        /// <summary>
        /// The Easy printer gets its rows bottom-up from the start row on.
        /// </summary>
        private void FlushBand()
        {
            for (int k = 0; k < _Band.Count; k++)
                _Rows.Add(new KeyValuePair<int, byte[]>(_BandY + _Band.Count - 1 - k, _Band[k]));
            _Band.Clear();
        }

        /// <summary>
        /// Form feed: the card is printed. Writes card-N.txt (what the job held) and card-N.png
        /// (raster and texts), then prints "printed card N: PNG-PATH".
        /// </summary>
        private void EndJob()
        {
            FlushBand();
            _JobNr++;
            _Printed++; _HeadCount++; _CleanCount++;
            _State |= (byte)(_Card ? 0x20 : 0x80);
            if (_Rows.Count > 0)
                _Job.Add("raster " + _Rows.Count + " rows y " + _Rows[0].Key + "-" + _Rows[_Rows.Count - 1].Key);
            if (!_Card)
                _Job.Add("error: no card");
            string name = Path.Combine(Path.GetFullPath(_OutDir), "card-" + _JobNr);
            File.WriteAllLines(name + ".txt", _Job.ToArray());
            Render(name + ".png");
            foreach (string line in _Job)
                Console.WriteLine("  " + line);
            Console.WriteLine("printed card " + _JobNr + ": " + name + ".png");
            _Job.Clear(); _Rows.Clear(); _Texts.Clear();
            _Area = null;
            _X = _Y = 0;
        }

        private void Render(string file)
        {
            int unit = Easy ? 7 : 8;
            Bitmap bmp = new Bitmap(Easy ? 768 : 672, Easy ? 1400 : 1000, PixelFormat.Format24bppRgb);
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            if (_Area != null)
                g.DrawRectangle(Pens.Silver, _Area[0] * unit, _Area[1], (_Area[2] - _Area[0]) * unit - 1, _Area[3] - _Area[1]);
            g.Dispose();

            Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = bmp.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte[] px = new byte[bd.Stride * bmp.Height];
            Marshal.Copy(bd.Scan0, px, 0, px.Length);
            foreach (KeyValuePair<int, byte[]> row in _Rows)
            {
                for (int x = 0; row.Key >= 0 && row.Key < bmp.Height && x < row.Value.Length * 8 && x < bmp.Width; x++)
                {
                    if ((row.Value[x / 8] & (0x80 >> (x % 8))) != 0)
                        Array.Clear(px, row.Key * bd.Stride + x * 3, 3);
                }
            }
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bmp.UnlockBits(bd);

            g = Graphics.FromImage(bmp);
            foreach (TextItem t in _Texts)
            {
                try
                {
                    Font font = new Font(FontFamily.GenericSansSerif, t.Font == "C" ? 12 : (t.Font == "D" ? 18 : 26), GraphicsUnit.Pixel);
                    g.ResetTransform();
                    g.TranslateTransform(t.X * unit, t.Y);
                    g.RotateTransform((t.Turn == "T" ? 180 : 0) + (t.Orient == "N" ? 90 : 0));
                    g.ScaleTransform(t.Wide ? 2 : 1, t.High ? 2 : 1);
                    g.DrawString(t.Text, font, Brushes.Black, 0, 0);
                    font.Dispose();
                }
                catch (Exception e)
                {
                    Console.WriteLine("text not drawn: " + e.Message);
                }
            }
            g.Dispose();
            bmp.Save(file, ImageFormat.Png);
            bmp.Dispose();
        }
        #endregion
    }
}
