using System;


/**
  * Each logger packet consists of (if of the TPKT type) of a variable number of sections,
  * each ones containing values of a given variable.
  * 
  * The first four bytes form the TPKT packet descriptor:
  * - packet type id
  * - reserved
  * - packet length
  * (Section numbering starts at 1,2,3,... but array index starts at 0)
  * 
  * Each section consists of three elemetns
  * - variable type id (1 ... 10 or 100...)
  * - variable type value
  * - defined end section id (== 255)
  * 
  *  ------------------------------------
  * | T P K T packet type id (one octet) |
  *  ------------------------------------
  * | Reserved field         (one octet) |
  *  ------------------------------------
  * | TPKT packet length (2 octets)      |
  *  ------------------------------------
  * | variable 1 type id    (one octet)  |
  *  ------------------------------------
  * | variable 1 value                   |
  *  ------------------------------------
  * | defined end section id             |
  *  ------------------------------------
  * | variable 1 type id    (one octet)  |
  * _____________________________________
  */



namespace Logger
{
    /// <summary>
    /// These are the type ids of the packet sections. 0 means no variable, and the ids from 1001 on
    /// are the WinApi message fields.
    /// </summary>
    public enum LogPacketVariable
    {
        Undefined                       = 0x00,
        Version							= 0x01,
        SessionId                       = 0x02,
        UserName                        = 0x03,
        Source                          = 0x04,
        TimeStamp                       = 0x05,
        SequenceNumber                  = 0x06,
        Level                           = 0x07,
        ContentType                     = 0x08,
        Trace                           = 0x09,
        Text                            = 10,
        Hwnd                            = 1001,
        Msg                             = 1002,
        Lparam                          = 1003,
        Wparam                          = 1004,
    };

    /// <summary>
    /// Lower nonzero values are more severe: Error is 1 and Information is 3.
    /// </summary>
    public enum MessageLevel
    {
        Undefined                        = 0x00,
        Error                            = 0x01,
        Warning                          = 0x02,
        Information                      = 0x03,
        ReservedInternal                 = 0xFF
    }

    /// <summary>
    /// Undefined is 0, which is also the value of an unset field of this type.
    /// </summary>
    public enum MessageContentType
    {
        Undefined                        = 0x00,
        Text                             = 0x01,
        WinApi                           = 0x02,
    }
    
}
