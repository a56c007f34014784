// STAND-IN: AVR boot loader side of the card printer stand-in (see Program.cs).
// It answers what AVRBootLoaderTask sends: ESC > < 1 (start), Q (sync), V (version), B / A (high /
// low address word), C (data line), E (exit: writes the flashed bytes to OUTDIR/flash.bin, 0xFF where
// nothing was written) and X (cancel: the bytes are dropped). Version 2 and 3 expect an XOR checksum
// after the address bytes and after the data bytes. If OUTDIR/boot.txt exists when the loader starts,
// its lines "version N" (default 2) and "refuse N" (the N-th data line is refused once) apply.
using System;
using System.Collections.Generic;
using System.IO;

namespace PrinterStandIn
{
    public partial class Device
    {
        private bool _BootMode = false;
        private int _BootVersion = 2;
        private int _RefuseLine = 0;
        private int _DataLines = 0;
        private uint _BootAddress = 0;
        private readonly Dictionary<uint, byte> _Flash = new Dictionary<uint, byte>();
        private static readonly byte[] BootOk = new byte[] { 0x0D };

        /// <summary>
        /// One boot loader command at the start of _In; returns the bytes it took, 0 when it is not
        /// complete yet.
        /// </summary>
        private int BootCommand()
        {
            int chk = _BootVersion == 1 ? 0 : 1;
            switch ((char)_In[0])
            {
                case (char)0x1B:
                    if (_In.Count < 4)
                        return 0;
                    if (!_BootMode)
                        BootStart();
                    Reply("DRALEFEN-UBOOT");
                    return 4;
                case 'Q':
                    Reply("Q");
                    return 1;
                case 'V':
                    Reply("0" + _BootVersion);
                    return 1;
                case 'A':
                case 'B':
                    if (_In.Count < 3 + chk)
                        return 0;
                    if (chk == 1 && (_In[1] ^ _In[2]) != _In[3])
                        Reply("?");
                    else
                    {
                        if (_In[0] == 'B')
                            _BootAddress = (uint)(_In[1] << 24 | _In[2] << 16) | (_BootAddress & 0xffff);
                        else
                            _BootAddress = (uint)(_In[1] << 8 | _In[2]) | (_BootAddress & 0xffff0000);
                        Reply(BootOk);
                    }
                    return 3 + chk;
                case 'C':
                    if (_In.Count < 2 || _In.Count < 2 + _In[1] + chk)
                        return 0;
                    int len = _In[1];
                    byte sum = 0;
                    for (int i = 0; i < len; i++)
                        sum ^= _In[2 + i];
                    _DataLines++;
                    if ((chk == 1 && sum != _In[2 + len]) || _DataLines == _RefuseLine)
                    {
                        if (_DataLines == _RefuseLine)
                            _RefuseLine = 0;
                        Reply("?");
                        return 2 + len + chk;
                    }
                    for (int i = 0; i < len; i++)
                        _Flash[_BootAddress++] = _In[2 + i];
                    Reply(BootOk);
                    return 2 + len + chk;
                case 'E':
                    uint size = 0;
                    foreach (uint a in _Flash.Keys)
                        size = Math.Max(size, a + 1);
                    byte[] image = new byte[size];
                    for (int i = 0; i < image.Length; i++)
                        image[i] = 0xFF;
                    foreach (KeyValuePair<uint, byte> b in _Flash)
                        image[b.Key] = b.Value;
                    File.WriteAllBytes(Path.Combine(_OutDir, "flash.bin"), image);
                    _BootMode = false;
                    Reply(BootOk);
                    return 1;
                case 'X':
                    _BootMode = false;
                    Reply(BootOk);
                    return 1;
                default:
                    Reply("?");
                    return 1;
            }
        }

        /// <summary>
        /// Enters the boot loader with an empty flash and the options of OUTDIR/boot.txt.
        /// </summary>
        private void BootStart()
        {
            _BootMode = true;
            _BootVersion = 2;
            _RefuseLine = 0;
            _DataLines = 0;
            _Flash.Clear();
            string options = Path.Combine(_OutDir, "boot.txt");
            if (File.Exists(options))
                foreach (string line in File.ReadAllLines(options))
                {
                    string[] kv = line.Split(' ');
                    if (kv[0] == "version")
                        _BootVersion = int.Parse(kv[1]);
                    else if (kv[0] == "refuse")
                        _RefuseLine = int.Parse(kv[1]);
                }
        }
    }
}
