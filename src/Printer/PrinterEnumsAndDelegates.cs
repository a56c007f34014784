using System;

namespace VELSATO.Printer
{
    /// <summary>
    /// Collecter mode
    /// </summary>
    public enum CollecterMode : int
    {
        /// <summary>
        /// The explicit values 0 and 1 matter if the mode is passed to the device as an int.
        /// Reordering the members would change what is sent.
        /// </summary>
        DROP_CARD = 0,
        STACK_CARD = 1
    };

    public delegate void ErrorMessageEventHandler(object sender, string e);

    public delegate void FatalErrorMessageEventHandler(object sender, string e);

    public delegate void InformationEventHandler(object sender, InformationEventArgs e);

    /// <summary>
    /// Magnet track
    /// </summary>
    public enum MagnetTrack : int
    {
        /// <summary>
        /// Explicit values 0 to 6 fix each track's number. New tracks should go at the end so
        /// existing numbers stay the same.
        /// </summary>
        ISO_Track1 = 0,
        ISO_Track2 = 1,
        ISO_Track3 = 2,
        JIS_I_Track1 = 3,
        JIS_I_Track2 = 4,
        JIS_I_Track3 = 5,
        JIS_II = 6
    };

    /// <summary>
    /// Printer fonts
    /// </summary>
    public enum PrinterFonts : int
    {
        /// <summary>
        /// No explicit values are given, so these run 0 to 11 by position. Inserting or reordering
        /// members renumbers every later font.
        /// </summary>
        Small,
        SmallDoubleWidth,
        SmallDoubleHeight,
        SmallDoubleAll,
        Medium,
        MediumDoubleWidth,
        MediumDoubleHeight,
        MediumDoubleAll,
        Large,
        LargeDoubleWidth,
        LargeDoubleHeight,
        LargeDoubleAll
    }

    // 0 : 상태 
    // 1 : 펌웨어 버전 문의
    // 2 : 상태
    // 3 : 픽업 방향 
    // 4 : RFID 확인
    // 5 : 카드로더
    // 6 : AD
    /// <summary>
    /// Use printer's function.
    /// </summary>
    public enum PrinterFunc : int
    {
        /// <summary>
        /// Status
        /// </summary>
        pfStatus = 0,

        /// <summary>
        /// Firmware version
        /// </summary>
        pfFirmwareversion = 1,

        /// <summary>
        /// Vertical Line Sensor
        /// </summary>
        pfVLSEvent = 2,

        /// <summary>
        /// Direction include change faceing card and card in box when card insert slot.
        /// Available board version 2.1.0
        /// </summary>
        pfDirectiondetection = 3,

        /// <summary>
        /// Check RFID's exsit sensor.
        /// Available board version 2.1.0 
        /// </summary>
        pfRFID = 4,

        /// <summary>
        /// Card loader modle.
        /// Available board version 2.2.0 
        /// </summary>
        pfLoader = 5,

        /// <summary>
        /// AD CONVERT VALUE.
        /// Available board version 2.2.0 
        /// </summary>
        pfADValue = 6
    }

    public delegate void PrinterMessageEventHandler(object sender, PrinterMessageEventArgs e);

    /// <summary>
    /// TRW material type
    /// </summary>
    [SerializableAttribute]
    public enum TrwMaterialType : int
    {
        /// <summary>
        /// Each value is an ASCII digit character, '0' to '5', so a single received byte can be
        /// cast straight to this enum.
        /// </summary>
        UNKNOWN_TYPE = 0x30,
        BLUE_TYPE_1 = 0x31,
        BLACK_TYPE_1 = 0x32,
        BLACK_TYPE_2 = 0x33,
        HIGH_QUALITY = 0x34,
        HIGH_QUALITY_BT1 = 0x35
    }
}
