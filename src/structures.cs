using System;
using System.Linq;
using System.Runtime.InteropServices;
using neoCSNet2003.CRC;


namespace neoCSNet2003
{
    /// <summary>
    /// Per-device record; each field is a plain int.
    /// </summary>
    public struct NeoDevice
    {
        public int DeviceType;
        public int Handle;
        public int NumberOfClients;
        public int SerialNumber;
        public int MaxAllowedClients;
    };

    /// <summary>
    /// Configuration addresses for each CAN channel's CNF1-CNF3 registers; within each channel,
    /// CNF1 sits at the highest address, one above CNF2 and two above CNF3.
    /// </summary>
    public enum icsConfigSetup : short
    {
        NEO_CFG_MPIC_HS_CAN_CNF1 = 0x020A,
        NEO_CFG_MPIC_HS_CAN_CNF2 = 0x0209,
        NEO_CFG_MPIC_HS_CAN_CNF3 = 0x0208,
        NEO_CFG_MPIC_HS_CAN_MODE = 0x0236,

        NEO_CFG_MPIC_MS_CAN_CNF1 = 0x0216,
        NEO_CFG_MPIC_MS_CAN_CNF2 = 0x0215,
        NEO_CFG_MPIC_MS_CAN_CNF3 = 0x0214,

        NEO_CFG_MPIC_SW_CAN_CNF1 = 0x0222,
        NEO_CFG_MPIC_SW_CAN_CNF2 = 0x0221,
        NEO_CFG_MPIC_SW_CAN_CNF3 = 0x0220,

        NEO_CFG_MPIC_LSFT_CAN_CNF1 = 0x022E,
        NEO_CFG_MPIC_LSFT_CAN_CNF2 = 0x022D,
        NEO_CFG_MPIC_LSFT_CAN_CNF3 = 0x022C,
    };

    /// <summary>
    /// Storage location for a script; the values are not contiguous, so they cannot be treated as
    /// an index.
    /// </summary>
    public enum eScriptLocation : int
    {
        SCRIPT_LOCATION_FLASH_MEM = 0x0, //The script will be located/loaded in the devices file system (flash filesystem)
        SCRIPT_LOCATION_SDCARD = 0x1, //The script will be located/loaded from the SD card.
        SCRIPT_LOCATION_VCAN3_MEM = 0x4	//The script will stribe the script on the currently connected neoVI device.
    };

    public enum eDRIVER_TYPE : short
    {
        ELROREN_DRIVER_STANDARD = 0,
        ELROREN_DRIVER_TEST = 1
    };

    public enum eScriptStatus : int
    {
        SCRIPT_STATUS_STOPPED = 0,
        SCRIPT_STATUS_RUNNING = 1
    };

    /// <summary>
    /// Each device type is a single bit so types can be ORed into a mask; NEODEVICE_ALL sets every
    /// bit to match any type.
    /// </summary>
    public enum eHardwareTypes : uint
    {
        NEODEVICE_BLUE = 0x00000001,
        NEODEVICE_DW_VCAN = 0x00000004,
        NEODEVICE_FIRE = 0x00000008,
        NEODEVICE_VCAN3 = 0x00000010,
        NEODEVICE_YELLOW = 0x00000020,
        NEODEVICE_RED = 0x00000040,
        NEODEVICE_ECU = 0x00000080,
        NEODEVICE_IEVB = 0x00000100,
        NEODEVICE_PENDANT = 0x00000200,

        NEODEVICE_ALL = 0xffffffff
    };

    /// <summary>
    /// Pack = 2 fixes field offsets for marshalling to the device, so field order and types must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct ISO9141_KEYWORD2000__INIT_STEP
    {
        public ushort time_500us;   // Time in 0.5mS resolution
        /// <summary>
        /// The low byte selects de-assert, assert or don't care, and on Fire the high byte selects
        /// the 12V mode.
        /// </summary>
        public ushort k;            // Values: 0x0000 (de-assert), 0x0101 (assert), 0xffff (don't care)  On Fire: 0xXX00 (de-assert), 0xXX01 (assert), 0xXXff (don't care).  The upper byte specifies 12V mode.  0x00 specifies 12V mode 0 and 0x01 specifies 12V mode 1.
        public ushort l;            // Values: 0x0000 (de-assert), 0x0101 (assert), 0xffff (don't care).  On Fire: Values: 0xXX00 (de-assert), 0xXX01 (assert), 0xXXff (don't care).  The upper byte specifies 12V mode.  0x00 specifies 12V mode 0 and 0x01 specifies 12V mode 1.
    };

    /// <summary>
    /// Status flags are single bits and may be combined; the comment-type entries are each
    /// exclusive with a long message.
    /// </summary>
    public enum eDATA_STATUS_BITFIELD_1 : int
    {
        SPY_STATUS_GLOBAL_ERR = 0x00000001,         // Set if an error flag is set in semantics
        SPY_STATUS_TX_MSG = 0x00000002,        // Set if messages is transmit enabled
        SPY_STATUS_XTD_FRAME = 0x00000004,        // Set if message has 32 bit ID
        SPY_STATUS_REMOTE_FRAME = 0x00000008,        // Set if message is a remote request
        SPY_STATUS_CRC_ERROR = 0x00000010,
        SPY_STATUS_CAN_ERROR_PASSIVE = 0x00000020,
        SPY_STATUS_INCOMPLETE_FRAME = 0x00000040,
        SPY_STATUS_LOST_ARBITRATION = 0x00000080,
        SPY_STATUS_UNDEFINED_ERROR = 0x00000100,
        SPY_STATUS_CAN_BUS_OFF = 0x00000200,
        SPY_STATUS_CAN_ERROR_WARNING = 0x00000400,
        SPY_STATUS_BUS_SHORTED_PLUS = 0x00000800,
        SPY_STATUS_BUS_SHORTED_GND = 0x00001000,
        SPY_STATUS_CHECKSUM_ERROR = 0x00002000,    // Set if the message contained a bad checksum
        SPY_STATUS_USE_J1850_CHECKSUM = 0x00002000,    // On a transmitted frame: AckBytes1 holds the frame's checksum. Only received frames report checksum errors, so the two share a bit
        SPY_STATUS_BAD_MESSAGE_BIT_TIME_ERROR = 0x00004000,    // Set if the message contained a bad bit time. If set, no additional data is available.
        SPY_STATUS_IFR_DATA = 0x00008000,    // Set if the message contains volt status data
        SPY_STATUS_HARDWARE_COMM_ERROR = 0x00010000,
        SPY_STATUS_EXPECTED_LEN_ERROR = 0x00020000,    // Set when you enable ISO9141 with a max response len > 0 and it receives a response len != the response length
        SPY_STATUS_INCOMING_NO_MATCH = 0x00040000,    // Set when it receives an incoming message and doesnt match any predefined responses.
        SPY_STATUS_BREAK = 0x00080000,    // This is a special info only status, that notifies the application a break (SYNC/start bit) is detected
        SPY_STATUS_AVSI_REC_OVERFLOW = 0x00100000,    // AVSI Only, set when the VSIRx trigger receive buffer overflows
        SPY_STATUS_TEST_TRIGGER = 0x00200000,    // AVSI Only, this message is a TEST event trigger
        SPY_STATUS_AUDIO_COMMENT = 0x00400000,    // This is mutual exclusive with SPY_STATUS_LONG_MSG
        SPY_STATUS_GPS_DATA = 0x00800000,    // This is mutual exclusive with SPY_STATUS_LONG_MSG
        SPY_STATUS_ANALOG_DIGITAL_INPUT = 0x01000000,    // This is mutual exclusive with SPY_STATUS_LONG_MSG (neoVI Blue reserve bit: Newer firmware has this also)
        SPY_STATUS_TEXT_COMMENT = 0x02000000,    // This is mutual exclusive with SPY_STATUS_LONG_MSG
        SPY_STATUS_NETWORK_MESSAGE_TYPE = 0x04000000,    // This is mutual exclusive with SPY_STATUS_LONG_MSG
        SPY_STATUS_VSI_TX_UNDERRUN = 0x08000000,    // AVSI Only, set if a message was sent to soon.  Messages should be queued up with a 100uS delay, otherwise messages cannot be sent
        SPY_STATUS_VSI_IFR_CRC_Bit = 0x10000000,    // ... this flag will be set on received data from VSI
        SPY_STATUS_INIT_MESSAGE = 0x20000000,    // This message is the result of an actual initialization message sent on the network
        SPY_STATUS_HIGH_SPEED_MESSAGE = 0x40000000,    // This message is a High Speed Interface message
    };

    public enum eDATA_STATUS_BITFIELD_2 : int
    {
        SPY_STATUS2_HAS_VALUE = 0x00000001,     // message has a value that can be extracted from the byte field
        SPY_STATUS2_VALUE_IS_BOOLEAN = 0x00000002,    // message value is boolean type
        SPY_STATUS2_HIGH_VOLTAGE = 0x00000004,    // message contains 200V data (neoVI FIRE Only)
        SPY_STATUS2_LONG_MESSAGE = 0x00000008,    // This message contains more than 8 bytes, check the i_extra16[0] to see the number of bytes written in this message frame, the actual data will be stored in in consecutive messages.
    };

    public enum ePORT_TYPE : short
    {
        NEOVI_COMMTYPE_RS232 = 0,
        NEOVI_COMMTYPE_USB_BULK = 1,
        NEOVI_COMMTYPE_USB_ISO_Do_Not_Use = 2, //Do Not Use
        NEOVI_COMMTYPE_USB_BULK_SN = 3 //Used to compress the Serial Number
    };

    /// <summary>
    /// Marshalled layout with Pack = 2; with a 4-byte baudrate, a 2-byte spbrg and four single
    /// bytes, it packs to 10 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct LIN_SETTINGS
    {
        public uint Baudrate;   //baudrate in bps
        public ushort spbrg;        //Set this to 0 for most users
        public byte brgh;        //Set this to 0 for most users
        public byte NumBitsDelay;
        public byte MasterResistor;
        public byte Mode;
    };

    /// <summary>
    /// The reserved byte keeps bOptions at an even offset under Pack = 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct UART_SETTINGS
    {
        public ushort Baudrate; //Fire, vcan3, neovi blue
        public ushort spbrg;    //Fire only.
        public ushort brgh;     //Fire only.
        public ushort parity;   //Fire, vcan3, neovi blue
        public ushort stop_bits;    //Fire, vcan3, neovi blue
        public byte flow_control;  //Vcan3 only.
        public byte reserved_1;
        public uint bOptions;
    };

    /// <summary>
    /// Marshalled layout; the reserved ints keep the block its full size and must stay in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct STextAPISettings
    {
        public uint can1_tx_id;
        public uint can1_rx_id;
        public uint can1_options;

        public uint can2_tx_id;
        public uint can2_rx_id;
        public uint can2_options;

        /// <summary>
        /// Bit 27 selects whether CAN transmits are echoed to the DB9.
        /// </summary>
        public uint network_enables;  //bit 27 of this data field: 1=echo CAN Tx messages to DB9, 0=normal no echo.

        public uint can3_tx_id3;
        public uint can3_rx_id3;
        public uint can3_options;

        public uint can4_tx_id4;
        public uint can4_rx_id4;
        public uint can4_options;

        public Int32 Reserved0;
        public Int32 Reserved1;
        public Int32 Reserved2;
        public Int32 Reserved3;
        public Int32 Reserved4;
    }

    /// <summary>
    /// Whole-device settings block sent as one marshalled image, so every nested struct and field
    /// must keep its order and size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct SFireSettings
    {
        public CAN_SETTINGS can1;
        public CAN_SETTINGS can2;
        public CAN_SETTINGS can3;
        public CAN_SETTINGS can4;

        public SWCAN_SETTINGS swcan;
        public CAN_SETTINGS lsftcan;

        public LIN_SETTINGS lin1;
        public LIN_SETTINGS lin2;
        public LIN_SETTINGS lin3;
        public LIN_SETTINGS lin4;
        /******************* 2008 Settings **********************/
        public ushort cgi_enable;
        public ushort cgi_baud;
        public ushort cgi_tx_ifs_bit_times;
        public ushort cgi_rx_ifs_bit_times;
        public ushort cgi_chksum_enable;
        /*start new fire2 settings on 12/24/2008 */
        public ushort network_enables;
        public ushort network_enabled_on_boot;

        /* PWM Manual Control */
        public uint pwm_man_timeout; //in ms

        /* Power Management */
        public ushort pwr_man_enable;

        //Misc IO config
        public ushort misc_io_initial_ddr;        //initial data directional register states (1=output, 0=input)
        public ushort misc_io_initial_latch;      //initial output latch states
        public ushort misc_io_analog_enable;      //bit-field that enables the A/D output reporting
        public ushort misc_io_report_period;      //analog input sampling period in ms, digital input sampling is at the message frequency of the device
        public ushort misc_io_on_report_events;   //bit-field that enables the A/D events (periodic, on-change, etc.)
        public ushort ain_sample_period;  //The ADC sample speed
        public ushort ain_threshold;      //The ADC analog threshold value

        /* ISO15765-2 Specific Fields */
        public ushort iso15765_separation_time_offset;

        /* Which port is enabled for the ISO 9141 Physical INTERFACE, and which port is enabled for K line version */
        public ushort iso9141_kwp_enable_reserved;

        /* ISO 9141 and ISO 14230 Specific Fields */
        public ISO9141_KEYWORD2000_SETTINGS iso9141_kwp_settings;
        public ushort perf_en;
        public ushort iso_parity;
        public ushort iso_msg_termination;
        public ushort iso_tester_pullup_enable;

        /* data structure starting with Firmware 121's */
        public ushort network_enables_2;  //network_enables_2[0-15]=network 65-80;.. [14] = ms_can;, [15] = sw;

        public ISO9141_KEYWORD2000_SETTINGS iso9141_kwp_settings_2;
        public ushort iso_parity_2;
        public ushort iso_msg_termination_2;

        public ISO9141_KEYWORD2000_SETTINGS iso9141_kwp_settings_3;
        public ushort iso_parity_3;
        public ushort iso_msg_termination_3;

        public ISO9141_KEYWORD2000_SETTINGS iso9141_kwp_settings_4;
        public ushort iso_parity_4;
        public ushort iso_msg_termination_4;

        public ushort fast_init_network_enables_1;
        public ushort fast_init_network_enables_2;

        /* Device Specific Settings */
        public UART_SETTINGS uart;
        public UART_SETTINGS uart2;

        /* Text API Data Structure */
        public STextAPISettings text_api;
    };

    /// <summary>
    /// No StructLayout attribute is given, so this uses the default sequential layout rather than
    /// Pack = 2.
    /// </summary>
    public struct SVCAN3Settings
    {
        public CAN_SETTINGS Can1;
        public CAN_SETTINGS Can2;

        public ushort Network_enables;
        public ushort Network_enabled_on_boot;
        public ushort Iso15765_separation_time_offset;
        public ushort Perf_en;
        //Misc IO config
        public ushort Misc_io_initial_ddr;        //initial data directional register states (1=output, 0=input)
        public ushort Misc_io_initial_latch;      //initial output latch states
        public ushort Misc_io_report_period;      //analog input sampling period in ms, digital input sampling is at the message frequency of the device
        public ushort Misc_io_on_report_events;   //bit-field that enables the A/D events (periodic, on-change, etc.)
    };

    /// <summary>
    /// With no explicit packing, the padding byte after vs_netid does not by itself align id;
    /// default alignment decides the offsets.
    /// </summary>
    public struct stCM_ISO157652_RxMessage
    {
        public ushort vs_netid; // SEE extensions USB call protocol SUPPORTED_NETWORKID
        public byte padding;
        public uint id; // identifier for a received response
        public uint id_mask; // Mask for RX id, leave =0 for RX id's 
        public uint fc_id; // flow control identifier.  If = 0 then a flow control message will not be transmitted.  
        public byte flowControlExtendedAddress; // Additional byte for transmitting flow control messages.  
        public byte extendedAddress; // Additional byte for receiving messages.  
        public byte blockSize; // Block Size/Flow Status: 0 - Continue to Send, 1 - Wait, 2,3.. - Overflow
        /// <summary>
        /// stMin 0x00-0x7F is milliseconds and 0xF1-0xF9 is 100-900 microseconds, e.g. 0x7F is 127
        /// ms and 0xF3 is 300 us.
        /// </summary>
        public byte stMin; // Separation Time: 0-127 7F = 127ms, F1-F9 = 100-900us
        public ushort cf_timeout; // in ms, the time between a Receive request 1st frame and a consecutive frame or the 
        // time between consecutive frames being received.

        public uint flags; // reserved1 = 1 (pad message frame to 8 bytes), reserved2 = 1 (frame padding is on), reserved3 = 1 (does not send flow control after 1st frame)
        public uint reserved0;
        public uint reserved1;
        public uint reserved2;
        public uint reserved3;
    };

    public struct stCM_ISO157652_TxMessage
    {
        public ushort vs_netid; // SEE extensions USB call protocol SUPPORTED_NETWORKID
        public byte padding;
        public byte reserved2; // future use
        public uint id; // id for a transmitted message 
        public uint fc_id; // flow control identifier. This could be useful to recognize type of flow control communication if using mixed addressing or normal fixed addressing.  
        // To respond to any flow control frame id, use 0x00000000.  To respond to a specific flow control identifier, use that fc_id.
        public uint fc_id_mask; // bit's set to 1 must match the received flow control id to transmit the response after receiving the first frame.  
        public byte stMin; // Separation Time: 0-127 7F = 127ms, F1-F9 = 100-900us
        public byte blockSize; // block size override, responds with this block size
        public byte flowControlExtendedAddress; // Additional byte for transmitting flow control messages.
        public byte extendedAddress; // Additional byte for transmitting messages.
        public ushort fs_timeout; // in ms, the time between a 1st frame and a consecutive frame being received.
        public ushort fs_wait; // in ms, the time between a consecutive frame and a flow control response.
        // If 0 then the previously requested block size will be used.

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
        public byte[] data;

        public uint num_bytes; // length of the data to be transmitted
        public uint flags; // reserved1 = 1 (pad message frame to 8 bytes), reserved2 = 1 (frame padding is on)
        // Enhanced Message support bit (Used when sending large messages): 22=4 bit network id (ndi[2])
        // 23=Store Return PIC Timestamp
        // 24=Enable Timeout 
        // 25=4 bit network id (ndi[3])
    };
}
