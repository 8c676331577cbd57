// Stand-in for the neoVI interface driver and for the LIN slave ECU on its bus. Neither the
// interface nor the ECU is on this machine: this file plays one attached interface, hands every
// frame sent back as a received message, and lets a simulated slave answer the window's LIN
// diagnostic requests. It holds only the members that the window calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace neoCSNet2003
{
    // Settings blocks of other networks; only field types of the settings structures.
    public struct CAN_SETTINGS { }
    public struct SWCAN_SETTINGS { }
    public struct ISO9141_KEYWORD2000_SETTINGS { }

    /// <summary>
    /// A frame as the driver keeps it: the up to three header bytes are packed into
    /// ArbIDOrHeader, Header1 in the low byte.
    /// </summary>
    public struct icsSpyMessage
    {
        public uint StatusBitField;
        public uint StatusBitField2;
        public double TimeStamp;
        public int ArbIDOrHeader;
        public byte NetworkID;
        public byte NodeID;
        public byte NumberBytesHeader;
        public byte NumberBytesData;
        public byte Data1, Data2, Data3, Data4, Data5, Data6, Data7, Data8;
        public byte AckBytes1;
    }

    /// <summary>
    /// The same frame with its header bytes apart, as the window builds and reads it.
    /// </summary>
    public struct icsSpyMessageJ1850
    {
        public uint StatusBitField;
        public uint StatusBitField2;
        public byte Header1, Header2, Header3;
        public byte NetworkID;
        public byte NodeID;
        public byte NumberBytesHeader;
        public byte NumberBytesData;
        public byte Data1, Data2, Data3, Data4, Data5, Data6, Data7, Data8;
        public byte AckBytes1;
    }

    public static class icsNeoDll
    {
        const int LinNetwork = 0x10;
        const int ErrorNoSuchNetwork = 1;
        /// <summary>Size of the window's receive buffer.</summary>
        const int MaxMessages = 1000 * 20;

        static readonly object sync = new object();
        static readonly Queue<icsSpyMessage> received = new Queue<icsSpyMessage>();
        static readonly List<int> errors = new List<int>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly LinSlave slave = new LinSlave();
        static int lastHandle;
        static int openHandle;
        static int bitRate;

        /// <summary>Reports the one interface attached: a neoVI FIRE.</summary>
        public static int icsneoFindNeoDevices(uint deviceTypes, ref NeoDevice device, ref int numberOfDevices)
        {
            // Unlike the real driver, which reports the interfaces it actually finds, this stub
            // reports one FIRE with a fixed serial number whenever the type mask asks for FIRE,
            // and it returns 1 either way.
            numberOfDevices = 0;
            if ((deviceTypes & (uint)eHardwareTypes.NEODEVICE_FIRE) == 0)
                return 1;
            device.DeviceType = (int)eHardwareTypes.NEODEVICE_FIRE;
            device.SerialNumber = 53127;
            numberOfDevices = 1;
            return 1;
        }

        public static int icsneoOpenNeoDevice(ref NeoDevice device, ref int handle, ref byte networkIDs, int bConfigRead, int options)
        {
            lock (sync)
            {
                if (openHandle != 0 || device.DeviceType != (int)eHardwareTypes.NEODEVICE_FIRE)
                    return 0;
                openHandle = handle = ++lastHandle;
                received.Clear();
                errors.Clear();
                return 1;
            }
        }

        public static int icsneoClosePort(int handle, ref int numberOfErrors)
        {
            lock (sync)
            {
                if (!IsOpen(handle))
                    return 0;
                numberOfErrors = errors.Count;
                openHandle = 0;
                return 1;
            }
        }

        public static int icsneoSetBitRate(int handle, int rate, int networkID)
        {
            lock (sync)
            {
                if (!IsOpen(handle))
                    return 0;
                // The rate is only stored here, and networkID is ignored; the real driver applies
                // the rate to the network of the interface.
                bitRate = rate;
                return 1;
            }
        }

        /// <summary>
        /// Puts count frames on the bus: each comes back as a received message marked as sent,
        /// and goes to the slave, whose answer follows it.
        /// </summary>
        public static unsafe int icsneoTxMessages(int handle, ref icsSpyMessage messages, int networkID, int count)
        {
            lock (sync)
            {
                if (!IsOpen(handle))
                    return 0;
                // Only LinNetwork is accepted here: a frame for any other network is refused and
                // recorded as error 1, which icsneoGetErrorInfo below describes. The real driver
                // sends on each network the device has.
                if (networkID != LinNetwork)
                {
                    errors.Add(ErrorNoSuchNetwork);
                    return 0;
                }
                fixed (icsSpyMessage* first = &messages)
                {
                    for (int i = 0; i < count; i++)
                    {
                        icsSpyMessage sent = first[i];
                        sent.StatusBitField |= (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_TX_MSG;
                        Receive(sent);

                        icsSpyMessageJ1850 frame = new icsSpyMessageJ1850();
                        ConvertCANtoJ1850Message(ref sent, ref frame);
                        // No ECU is on a bus here. The simulated slave's answer is queued right
                        // after the looped-back frame, within this same call, so it is already
                        // waiting when the window next reads.
                        icsSpyMessageJ1850? answer = slave.Take(frame);
                        if (answer.HasValue)
                        {
                            icsSpyMessageJ1850 reply = answer.Value;
                            icsSpyMessage message = new icsSpyMessage();
                            ConvertJ1850toCAN(ref message, ref reply);
                            Receive(message);
                        }
                    }
                }
                return 1;
            }
        }

        static bool IsOpen(int handle)
        {
            return handle != 0 && handle == openHandle;
        }

        static void Receive(icsSpyMessage message)
        {
            message.TimeStamp = clock.Elapsed.TotalSeconds;
            received.Enqueue(message);
            Monitor.PulseAll(sync);
        }

        /// <summary>Moves every pending message into the caller's buffer, oldest first.</summary>
        public static unsafe int icsneoGetMessages(int handle, ref icsSpyMessage messages, ref int numberOfMessages, ref int numberOfErrors)
        {
            lock (sync)
            {
                if (!IsOpen(handle))
                    return 0;
                numberOfMessages = 0;
                fixed (icsSpyMessage* first = &messages)
                {
                    while (received.Count > 0 && numberOfMessages < MaxMessages)
                        first[numberOfMessages++] = received.Dequeue();
                }
                numberOfErrors = errors.Count;
                return 1;
            }
        }

        public static int icsneoGetTimeStampForMsg(int handle, ref icsSpyMessage message, ref double timeStamp)
        {
            if (!IsOpen(handle))
                return 0;
            timeStamp = message.TimeStamp;
            return 1;
        }

        /// <summary>Returns 1 as soon as a message is waiting, 0 when the time runs out first.</summary>
        public static int icsneoWaitForRxMessagesWithTimeOut(int handle, uint timeOutMs)
        {
            lock (sync)
            {
                Stopwatch waited = Stopwatch.StartNew();
                while (IsOpen(handle) && received.Count == 0 && waited.ElapsedMilliseconds < timeOutMs)
                    Monitor.Wait(sync, (int)Math.Max(1, timeOutMs - waited.ElapsedMilliseconds));
                return IsOpen(handle) && received.Count > 0 ? 1 : 0;
            }
        }

        /// <summary>Hands over the errors recorded since the port opened and forgets them.</summary>
        public static int icsneoGetErrorMessages(int handle, ref int errorMessages, ref int numberOfErrors)
        {
            lock (sync)
            {
                if (!IsOpen(handle))
                    return 0;
                numberOfErrors = 0;
                unsafe
                {
                    fixed (int* first = &errorMessages)
                    {
                        foreach (int error in errors)
                            first[numberOfErrors++] = error;
                    }
                }
                errors.Clear();
                return 1;
            }
        }

        public static int icsneoGetErrorInfo(int errorNumber, StringBuilder description, StringBuilder shortDescription,
            ref int maxLengthDescription, ref int maxLengthShort, ref int errorSeverity, ref int restartNeeded)
        {
            if (errorNumber != ErrorNoSuchNetwork)
                return 0;
            description.Append("A frame was sent on a network that the interface does not have.");
            shortDescription.Append("No such network");
            maxLengthDescription = description.Length;
            maxLengthShort = shortDescription.Length;
            errorSeverity = 0;
            restartNeeded = 0;
            return 1;
        }

        public static void ConvertJ1850toCAN(ref icsSpyMessage message, ref icsSpyMessageJ1850 frame)
        {
            message.StatusBitField = frame.StatusBitField;
            message.StatusBitField2 = frame.StatusBitField2;
            message.ArbIDOrHeader = frame.Header1 | frame.Header2 << 8 | frame.Header3 << 16;
            message.NetworkID = frame.NetworkID;
            message.NodeID = frame.NodeID;
            message.NumberBytesHeader = frame.NumberBytesHeader;
            message.NumberBytesData = frame.NumberBytesData;
            message.Data1 = frame.Data1; message.Data2 = frame.Data2;
            message.Data3 = frame.Data3; message.Data4 = frame.Data4;
            message.Data5 = frame.Data5; message.Data6 = frame.Data6;
            message.Data7 = frame.Data7; message.Data8 = frame.Data8;
            message.AckBytes1 = frame.AckBytes1;
        }

        public static void ConvertCANtoJ1850Message(ref icsSpyMessage message, ref icsSpyMessageJ1850 frame)
        {
            frame.StatusBitField = message.StatusBitField;
            frame.StatusBitField2 = message.StatusBitField2;
            frame.Header1 = (byte)message.ArbIDOrHeader;
            frame.Header2 = (byte)(message.ArbIDOrHeader >> 8);
            frame.Header3 = (byte)(message.ArbIDOrHeader >> 16);
            frame.NetworkID = message.NetworkID;
            frame.NodeID = message.NodeID;
            frame.NumberBytesHeader = message.NumberBytesHeader;
            frame.NumberBytesData = message.NumberBytesData;
            frame.Data1 = message.Data1; frame.Data2 = message.Data2;
            frame.Data3 = message.Data3; frame.Data4 = message.Data4;
            frame.Data5 = message.Data5; frame.Data6 = message.Data6;
            frame.Data7 = message.Data7; frame.Data8 = message.Data8;
            frame.AckBytes1 = message.AckBytes1;
        }

        public static string GetStringForNetworkID(int networkID)
        {
            return networkID == LinNetwork ? "LIN" : "Network " + networkID;
        }

        /// <summary>"125" gives "7D".</summary>
        public static string ConvertToHex(string decimalText)
        {
            return Convert.ToByte(decimalText).ToString("X2");
        }
    }

    /// <summary>
    /// The LIN slave ECU: puts together the diagnostic requests of the master (frame 0x3C,
    /// single, first and consecutive frames), prepares a positive response to each, and sends it
    /// when the master sends the 0x3D header (protected id 0x7D).
    /// </summary>
    class LinSlave
    {
        const byte MasterRequest = 0x3C;
        const byte SlaveResponse = 0x7D;

        readonly Random random = new Random();
        readonly List<byte> request = new List<byte>();
        int requestLength;
        byte nextConsecutive;
        byte nad;
        byte[] response;

        /// <summary>Takes one frame of the bus and returns the slave's answer, if it gives one.</summary>
        public icsSpyMessageJ1850? Take(icsSpyMessageJ1850 frame)
        {
            if (frame.Header1 == MasterRequest)
            {
                TakeRequest(frame);
                return null;
            }
            if (frame.Header1 != SlaveResponse || frame.NumberBytesData != 0 || response == null)
                return null;

            byte[] data = new byte[6];
            for (int i = 0; i < data.Length; i++)
                data[i] = i < response.Length ? response[i] : (byte)0xFF;
            icsSpyMessageJ1850 answer = new icsSpyMessageJ1850
            {
                NetworkID = frame.NetworkID,
                Header1 = SlaveResponse,
                Header2 = nad,
                Header3 = (byte)response.Length,
                NumberBytesHeader = 3,
                NumberBytesData = 6,
                Data1 = data[0], Data2 = data[1], Data3 = data[2],
                Data4 = data[3], Data5 = data[4], Data6 = data[5],
            };
            answer.AckBytes1 = CRC.CRC.LinCalcChecksum(new byte[] { nad, answer.Header3, data[0], data[1], data[2], data[3], data[4], data[5] });
            response = null;
            return answer;
        }

        void TakeRequest(icsSpyMessageJ1850 frame)
        {
            byte[] data = { frame.Data3, frame.Data4, frame.Data5, frame.Data6, frame.Data7, frame.Data8 };
            int pci = frame.Data2;
            int skip = 0;
            if (pci >> 4 == 0)
            {
                request.Clear();
                requestLength = pci & 0x0F;
            }
            else if (pci >> 4 == 1)
            {
                request.Clear();
                requestLength = (pci & 0x0F) << 8 | frame.Data3;
                skip = 1;
                nextConsecutive = 0x21;
            }
            else if (pci == nextConsecutive && request.Count < requestLength)
            {
                nextConsecutive = (byte)(nextConsecutive == 0x2F ? 0x20 : nextConsecutive + 1);
            }
            else
            {
                return;
            }
            nad = frame.Data1;
            for (int i = skip; i < data.Length && request.Count < requestLength; i++)
                request.Add(data[i]);
            if (request.Count == requestLength && requestLength > 0)
                Respond();
        }

        void Respond()
        {
            List<byte> positive = new List<byte> { (byte)(request[0] + 0x40) };
            if (request.Count > 1)
                positive.Add(request[1]);
            if (request[0] == 0x27 && request.Count > 1 && request[1] == 0x01)
            {
                byte[] seed = new byte[4];
                random.NextBytes(seed);
                positive.AddRange(seed);
            }
            response = positive.ToArray();
            request.Clear();
            requestLength = 0;
        }
    }
}
