/*
 * Holds bytes in a fixed-size circular array that AddData fills and the Read methods drain in
 * first-in, first-out order. _InIdx is the next write slot and _OutIdx the next read slot, and
 * both wrap to 0 at _BufferSize. The two indices are equal both when the buffer is empty and when
 * it is full, so only _Count tells those states apart. Non-blocking reads return negative codes
 * instead of waiting, while blocking reads poll _Count with short sleeps.
 */
using System;
using System.Threading;

namespace VELSATO
{
    public class DataRingBuffer
    {
        #region Private Declarations
        private int _BufferSize;
        private Byte[] Data;
        private int _Count;
        private int _InIdx;
        private int _OutIdx;
        /// <summary>
        /// _Busy is checked and set under _Lock, so only one thread at a time changes the buffer.
        /// </summary>
        private bool _Busy;
        private readonly object _Lock = new object();
        #endregion
        #region Public Properties
        public int DataCount
        {
            get
            {
                return _Count;
            }
        }
        #endregion
        #region Public Methods
        public DataRingBuffer()
        {
            // Without a size the buffer holds 4096 bytes. A size of 0 makes every AddData call
            // return -1, and a negative size throws when the array is created.
            InitBuffer(4096);
            _Busy = false;
        }
        public DataRingBuffer(int SizeInBytes)
        {
            InitBuffer(SizeInBytes);
            _Busy = false;
        }
        ~DataRingBuffer()
        {
            Data = null;
        }
        void InitBuffer(int SizeInBytes)
        {
            _Count = 0;
            _InIdx = 0;
            _OutIdx = 0;

            _BufferSize = SizeInBytes;
            Data = new Byte[_BufferSize];
        }
        public void FlushBuffer()
        {
            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }
                _Busy = true;

                _Count = 0;
                _InIdx = 0;
                _OutIdx = 0;

                _Busy = false;
            }
        }


        public int AddData(byte InData)
        {
            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }

                _Busy = true;
                // When the buffer is full the byte is dropped and -1 is returned, with _Count and
                // both indices unchanged.
                if (_Count < _BufferSize)
                {
                    Data[_InIdx++] = InData;
                    _Count++;

                    if (_InIdx >= _BufferSize)
                        _InIdx = 0;
                }
                else
                {
                    _Busy = false;
                    return -1;
                }
                _Busy = false;
                return 0;
            }
        }
        /// <summary>
        /// Bytes are stored one at a time, so an overflow part way through keeps those already
        /// written. For example, with 3 free slots and Count 5, three bytes go in and -1 is
        /// returned. Count must not exceed InData.Length.
        /// </summary>
        public int AddData(byte[] InData, int Count)
        {
            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }

                _Busy = true;
                for (int i = 0; i < Count; i++)
                {
                    if (_Count < _BufferSize)
                    {
                        Data[_InIdx++] = InData[i];
                        _Count++;

                        if (_InIdx >= _BufferSize)
                            _InIdx = 0;
                    }
                    else
                    {
                        _Busy = false;
                        return -1;
                    }
                }
                _Busy = false;
                return 0;
            }
        }

        /// <summary>
        /// Reads the data up to and including the first separator.
        /// </summary>
        /// <returns>size of the data chunk</returns>
        public int ReadDataUntilSeperator(ref Byte[] OutData, Byte Seperator)
        {
            int ret = 0;

            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }

                int s;
                // The scan starts at _OutIdx without moving it, so nothing is consumed unless a
                // separator is found. s ends as the separator's distance from the oldest byte.
                int idx = _OutIdx;
                // Scans under _Lock, so no other thread changes the buffer during the scan.
                for (s = 0; s < _Count; s++)
                {
                    if (Data[idx++] == Seperator)
                        break;
                    if (idx >= _BufferSize)
                        idx = 0;    
                }

                // Example: with "AB\nC" stored and '\n' as separator, the scan stops at s = 2 and
                // ReadData moves the three bytes "AB\n" into OutData, so 3 is returned and "C"
                // stays stored. With no separator stored, -1 is returned and nothing is read.
                if (s < _Count)
                {
                    // ReadData takes _Lock again on the same thread, which C# allows. _Busy is
                    // still false here because this method never sets it, so ReadData does not
                    // wait on itself. OutData must hold at least s + 1 bytes.
                    if (ReadData(ref OutData, s + 1) == 0)
                    {
                        // finally the chunck size;
                        ret = (s + 1);
                    }
                    else
                    {
                        ret = -2; ;
                    }        
                }
                else
                {
                    ret = -1;
                }
            }

            return ret;
        }
        public int ReadData(ref Byte[] OutData, int Count)
        {
            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }

                _Busy = true;

                // Asking for more bytes than are stored returns -2 before anything is copied.
                // Count 0 copies nothing and returns 0.
                if (_Count < Count)
                {
                    _Busy = false;
                    return -2;
                }

                for (int i = 0; i < Count; i++)
                {
                    if (_Count > 0)
                    {
                        OutData[i] = Data[_OutIdx++];
                        _Count--;

                        if (_OutIdx >= _BufferSize)
                            _OutIdx = 0;
                    }
                    else
                    {
                        _Busy = false;
                        return -1;
                    }
                }
                _Busy = false;
                return 0;
            }
        }
        /// <summary>
        /// Waits with no time limit until at least Count bytes are stored, then copies them under
        /// _Lock.
        /// </summary>
        public int ReadDataBlocking(ref Byte[] OutData, int Count)
        {
            while (_Busy)
            {
                Thread.Sleep(5);
            }
            while (_Count < Count)
            {
                Thread.Sleep(10);
            }
            lock (_Lock)
            {
                _Busy = true;
                for (int i = 0; i < Count; i++)
                {
                    if (_Count > 0)
                    {
                        OutData[i] = Data[_OutIdx++];
                        _Count--;

                        if (_OutIdx >= _BufferSize)
                            _OutIdx = 0;
                    }
                    else
                    {
                        _Busy = false;
                        return -1;
                    }
                }
                _Busy = false;
                return 0;
            }
        }
        public int ReadDataBlocking(ref Byte[] OutData, int Count, int Timeout)
        {
            while (_Busy)
            {
                Thread.Sleep(5);
            }

            // Timeout drops by 10 per sleep, so Timeout 25 sleeps three times (at 25, 15 and 5)
            // before the copy starts. Timeout 0 does not wait at all.
            while ((_Count < Count) && (Timeout > 0))
            {
                Thread.Sleep(10);
                Timeout -= 10;
            }
            lock (_Lock)
            {
                _Busy = true;
                // After a timeout fewer than Count bytes may be stored; all of them are still
                // copied and removed before -1 is returned. For example, Count 5 with 3 bytes
                // stored fills OutData[0..2], empties the buffer and returns -1.
                for (int i = 0; i < Count; i++)
                {
                    if (_Count > 0)
                    {
                        OutData[i] = Data[_OutIdx++];
                        _Count--;

                        if (_OutIdx >= _BufferSize)
                            _OutIdx = 0;
                    }
                    else
                    {
                        _Busy = false;
                        return -1;
                    }
                }
                _Busy = false;
                return 0;
            }
        }
        public int ReadByte(ref Byte OutData)
        {
            lock (_Lock)
            {
                while (_Busy)
                {
                    Thread.Sleep(5);
                }
                _Busy = true;
                if (_Count > 0)
                {
                    OutData = Data[_OutIdx++];
                    _Count--; ;

                    if (_OutIdx >= _BufferSize)
                        _OutIdx = 0;
                }
                else
                {
                    // On an empty buffer OutData becomes 0xFF and -2 is returned. 0xFF alone does
                    // not signal empty, since it is also a valid stored byte.
                    OutData = 0xFF;
                    _Busy = false;
                    return -2;
                }
                _Busy = false;
                return 0;
            }
        }
        public int ReadByteBlocking(ref Byte OutData)
        {
            while (_Busy)
            {
                Thread.Sleep(10);
            }
            // Polls every 10 ms with no time limit until a byte is stored.
            while (_Count == 0)
            {
                Thread.Sleep(10);
            }
            lock (_Lock)
            {
                _Busy = true;
                OutData = Data[_OutIdx++];
                _Count--; ;

                if (_OutIdx >= _BufferSize)
                    _OutIdx = 0;
                _Busy = false;
                return 0;
            }
        }
        #endregion
    }
}
