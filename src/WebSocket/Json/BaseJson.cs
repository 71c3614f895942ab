/*
 * Declares numeric codes for commands (1 to 8), one module (100), the sixteen RFC 6455 frame
 * opcodes and states (1 to 21). Every member has an explicit value, so reordering members keeps
 * each number fixed.
 */
namespace WebSocket.Json
{
    /// <summary>
    /// Commands
    /// </summary>
    public enum JSON_COMMAND
    {
        SET_INTERFACE = 1,
        START_READ_IDENTIFIER = 2,
        START_READER_INFO = 3,
        START_DOWNLOAD = 4,
        STOP_INTERFACE = 5,
        STATE = 6,
        GET_SW_VERSION = 7,
        CONNECTED = 8,
    }

    /// <summary>
    /// Modules that report states on their own
    /// </summary>
    public enum MODLOAD
    {
        /// <summary>
        /// The value 100 lies outside both the command range 1 to 8 and the state range 1 to 21, so
        /// it never equals either.
        /// </summary>
        MOD_WEBSVR = 100,
    }

    /// <summary>
    /// Codigos de operacao conforme RFC 6455
    /// </summary>
    public enum Opcode : byte
    {
        /// <summary>
        /// Under RFC 6455 the opcode is a four-bit field, so members cover all sixteen values; 0x3
        /// to 0x7 are reserved for further data frames.
        /// </summary>
        ContinuationFrame = 0x0,
        TextFrame = 0x1,
        BinaryFrame = 0x2,
        Reserved_03 = 0x3,
        Reserved_04 = 0x4,
        Reserved_05 = 0x5,
        Reserved_06 = 0x6,
        Reserved_07 = 0x7,
        /// <summary>
        /// Opcodes from 0x8 upward, with the top bit set, are control frames under RFC 6455; 0xB to
        /// 0xF are reserved.
        /// </summary>
        ConnectionClose = 0x8,
        Ping = 0x9,
        Pong = 0xA,
        Reserved_0B = 0xB,
        Reserved_0C = 0xC,
        Reserved_0D = 0xD,
        Reserved_0E = 0xE,
        Reserved_0F = 0xF,
    }

    /// <summary>
    /// State
    /// </summary>
    public enum STATE
    {
        START_COMMUNICATION = 1,
        COULD_NOT_START_COMMUNICATION_INTERFACE = 2,
        TRYING_HANDSHAKE = 3,
        FINALIZED_COMMUNICATION = 4,
        RECEIVING_DATA_SERVER = 5,
        SENDING_DATA_READER = 6,
        SENDING_DATA_SERVER = 7,
        CONNECTED_TO_SERVER = 8,
        COULD_NOT_CONNECT_SERVER = 9,
        CONNECTING_SERVER = 10,
        END_COMMUNICATION_DOWNLOAD_OK = 11,
        INTERRUPTED_DOWNLOAD_SERVER_NOT_RESPOND = 12,
        PROBLEMS_LOCAL_COMMUNICATION = 13,
        FAILURE_DOWNLOAD = 14,
        HANDSHAKE_CONFIRMED = 15,
        WAITING_READ_IDENTIFIER = 16,
        IDENTIFIER_READ = 17,
        READER_OUT_INTERFACE = 18,
        READER_INFO = 19,
        IDLE = 20,
        OUT_NODEVICE = 21,
    }
}
