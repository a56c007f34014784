using System;

namespace VELSATO.Printer
{
    /// <summary>
    /// One parsed record of an Intel HEX file; the header is one colon, two hex digits of byte
    /// count, four of address and two of record type.
    /// </summary>
    public class IntelHexFileLine
    {
        #region Members
        private bool _Is32BitAdress = false;
        private int _NumBytes = 0;
        private IntelHexFile.eRecordType _RecordType = IntelHexFile.eRecordType.DataRecord;
        private uint _Address = 0;
        /// <summary>
        /// Static, so the base address (the upper word of a linear address record, or a segment
        /// times 16) carries from line to line; the end-of-file record sets it back to 0, so the
        /// next file starts from 0.
        /// </summary>
        private static uint _HAddress = 0;
        /// <summary>
        /// Data starts at character 9: one for the colon plus eight hex digits of header.
        /// </summary>
        private const int DataOffset = 9;
        private byte[] _Data;
        private byte _Checksum;
        #endregion
        #region Properties

        public bool Is32BitAddress
        { get { return _Is32BitAdress; } }

        public int NumBytes
        { get { return _NumBytes; } }

        public IntelHexFile.eRecordType RecordType
        { get { return _RecordType; } }

        public uint Address
        { get { return _Address; } }

        public byte[] Data
        { get { return _Data; } }

        public byte Checksum
        { get { return _Checksum; } }
        #endregion

        public IntelHexFileLine(string vsLine)
        {
            // Only the header length is checked; a data record with fewer characters than its byte
            // count claims makes Substring throw.
            if (vsLine.Length < IntelHexFileLine.DataOffset)
                throw new Exception("HexZeile zu kurz");
            if (vsLine[0] != ':')
                throw new Exception("Zeilenbeginn != ':'");

            _NumBytes = System.Convert.ToByte(vsLine.Substring(1, 2), 16);
            // The base comes from the last extended linear or segment address record, e.g. upper
            // 0x0001 and offset 0x2000 give 0x00012000.
            _Address = System.Convert.ToUInt32(vsLine.Substring(3, 4), 16)+_HAddress;
            int recordtype = System.Convert.ToByte(vsLine.Substring(7, 2), 16);
            // Only record types 0 to 5 pass this check, so the default branch of the switch is
            // never reached.
            if (Enum.IsDefined(this._RecordType.GetType(), recordtype))
                _RecordType = (IntelHexFile.eRecordType)recordtype;
            else
                throw new Exception("Unbekannter Recordtype");

            switch (_RecordType)
            {
                case IntelHexFile.eRecordType.DataRecord:
                    {
                        _Data = new byte[_NumBytes];
                        for (int i = 0; i < _NumBytes; i++)
                            _Data[i] = System.Convert.ToByte(vsLine.Substring(IntelHexFileLine.DataOffset + i * 2, 2), 16);

                        // The checksum is read but not compared against the data bytes.
                        _Checksum = System.Convert.ToByte(vsLine.Substring(IntelHexFileLine.DataOffset + _NumBytes * 2, 2), 16);
                    }
                    break;
                case IntelHexFile.eRecordType.EndOfFileRecord:
                    {
                        _HAddress = 0;
                    }
                    break;
                case IntelHexFile.eRecordType.ExtendedSegmentAddressRecord:
                    {
                        // A segment base is the value times 16 and moves every following line.
                        _HAddress = (uint)System.Convert.ToUInt16(vsLine.Substring(IntelHexFileLine.DataOffset, 4), 16)*16;
                    }
                    break;
                case IntelHexFile.eRecordType.StartLinearAddressRecord:
                    {
                    }
                    break;
                case IntelHexFile.eRecordType.StartSegmentAddressRecord:
                    {
                    }
                    break;
                case IntelHexFile.eRecordType.ExtendedLinearAddressRecord:
                    {
                        // Sets the upper address word for every following line of this file.
                        _HAddress = System.Convert.ToUInt32(vsLine.Substring(IntelHexFileLine.DataOffset, 4), 16) << 16;
                        _Is32BitAdress = true;
                    }
                    break;
                default:
                    throw new Exception(string.Format("Recordtype '0X{0:X2}' nicht unterstützt", this._RecordType));
            }

            return;
        }
    }
}
