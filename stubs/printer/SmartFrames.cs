// STAND-IN: SMART printer framing of the card printer stand-in (see Program.cs).
// Frame: STX, id, 0x81, ten serial bytes, 0x21, five length digits, payload, XOR LRC of the
// payload, ETX. A frame not addressed to this printer's serial is answered with the serial.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrinterStandIn
{
    public partial class Device
    {
        private const string SMART_SERIAL = "SM00004711";
        private const string SMART_FIRMWARE = "SMART01.07";
        private bool _SmartCard = false;        // a card is in the printer
        private int _SmartDirection = 0;        // cards fed since the direction detection reset
        private string _SmartJob = null;        // print job waiting for the 0x06 acknowledge

        /// <summary>
        /// One SMART frame (STX ... ETX) at the start of _In; returns the bytes it took, 0 when it
        /// is not complete yet.
        /// </summary>
        private int SmartFrame()
        {
            if (_In.Count < 19)
                return 0;
            int len = 0;
            for (int i = 14; i < 19; i++)
            {
                if (_In[i] < '0' || _In[i] > '9' || _In[2] != 0x81 || _In[13] != 0x21)
                    return 1;   // no header: drop the STX
                len = len * 10 + _In[i] - '0';
            }
            if (_In.Count < 21 + len)
                return 0;
            byte[] payload = _In.GetRange(19, len).ToArray();
            byte lrc = 0;
            foreach (byte b in payload)
                lrc ^= b;
            string serial = SmartLatin1(_In.GetRange(3, 10).ToArray());
            int id = _In[1];
            if (serial != SMART_SERIAL)
                SmartReply(id, SMART_SERIAL);
            else if (_In[20 + len] != 0x03)
                SmartStatus(id, 0x15, 0, 0x01);
            else if (_In[19 + len] != lrc)
                SmartStatus(id, 0x15, 0, 0x02);
            else
                SmartCommand(id, SmartLatin1(payload));
            return 21 + len;
        }

        /// <summary>
        /// Answers one payload: status, firmware, feed/exit, direction detection, resets, print
        /// job (answered 0x07; printed when the 0x06 acknowledge comes).
        /// </summary>
        private void SmartCommand(int id, string cmd)
        {
            string esc = "\x1b";
            byte cardFlag = (byte)(_SmartCard ? 0x10 : 0);
            if (cmd == "\x06" && _SmartJob != null)
            {
                File.AppendAllText(Path.Combine(_OutDir, "smart-print.txt"), _SmartJob);
                _SmartJob = null;
                SmartStatus(id, 0x06, (byte)(0x02 | cardFlag), 0);
            }
            else if (cmd.EndsWith("\x0c"))
            {
                if (!_SmartCard)
                    SmartStatus(id, 0x15, 0, 0x08);
                else
                {
                    _SmartJob = SmartJobText(cmd);
                    SmartStatus(id, 0x07, cardFlag, 0);
                }
            }
            else if (cmd == "\x1a")
                SmartStatus(id, 0x06, cardFlag, 0);
            else if (cmd == esc + "a")
                SmartReply(id, SMART_FIRMWARE);
            else if (cmd == esc + "1")
            {
                _SmartCard = true;
                _SmartDirection++;
                SmartStatus(id, 0x06, 0x11, 0);
            }
            else if (cmd == esc + "c")
                SmartStatus(id, 0x15, cardFlag, 0x0E);  // this printer has no feeder
            else if (cmd == esc + "3")
            {
                _SmartCard = false;
                SmartStatus(id, 0x06, 0x08, 0);
            }
            else if (cmd == esc + "%f3")
                SmartReply(id, _SmartDirection.ToString("D9"));
            else if (cmd == esc + "%f5")
            {
                _SmartDirection = 0;
                SmartStatus(id, 0x06, cardFlag, 0);
            }
            else if (cmd == esc + "r1" || cmd == esc + "r3" || cmd == esc + "$R")
            {
                _SmartJob = null;
                SmartReply(id, "+");
            }
            else
                SmartStatus(id, 0x15, cardFlag, 0x09);
        }

        /// <summary>
        /// Print area and texts of a job, one line each: "area START END", "text X Y TEXT".
        /// Raster rows (ESC G n, n bytes) are counted.
        /// </summary>
        private string SmartJobText(string cmd)
        {
            StringBuilder job = new StringBuilder();
            string text = "";
            string x = "00", y = "000";
            int rows = 0;
            for (int i = 0; i < cmd.Length - 1; i++)
            {
                if (cmd[i] != 0x1b)
                {
                    text += cmd[i];
                    continue;
                }
                if (text != "")
                    job.Append("text " + x + " " + y + " " + text + "\n");
                text = "";
                char c = cmd[++i];
                int arg = c == 'd' ? 6 : c == 'L' ? 11 : c == 'x' ? 2 : c == 'y' ? 3 : c == 'G' ? 1 + cmd[i + 1] : c == 'b' || c == 'w' || c == 'J' ? 1 : 0;
                if (c == 'd')
                    job.Append("area " + cmd.Substring(i + 1, 3) + " " + cmd.Substring(i + 4, 3) + "\n");
                if (c == 'x')
                    x = cmd.Substring(i + 1, 2);
                if (c == 'y')
                    y = cmd.Substring(i + 1, 3);
                if (c == 'G')
                    rows++;
                i += arg;
            }
            if (text != "")
                job.Append("text " + x + " " + y + " " + text + "\n");
            job.Append("rows " + rows + "\n");
            return job.ToString();
        }

        private void SmartStatus(int id, byte result, byte flags, byte error)
        {
            SmartReply(id, "" + (char)result + (char)flags + (char)0 + (char)error);
        }

        private void SmartReply(int id, string payload)
        {
            string len = payload.Length.ToString("D5");
            List<byte> frame = new List<byte>();
            frame.Add(0x02);
            frame.Add((byte)id);
            frame.Add(0x81);
            frame.AddRange(Encoding.ASCII.GetBytes(SMART_SERIAL + "!" + len));
            byte lrc = 0;
            foreach (char c in payload)
            {
                frame.Add((byte)c);
                lrc ^= (byte)c;
            }
            frame.Add(lrc);
            frame.Add(0x03);
            Reply(frame.ToArray());
        }

        private static string SmartLatin1(byte[] data)
        {
            return Encoding.GetEncoding(28591).GetString(data);
        }
    }
}
