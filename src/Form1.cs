/*
 * Flashes a LIN slave from an S-record text file through a neoVI interface reached via icsNeoDll,
 * with a Windows Forms window for control and progress. Opening the device starts funcRecv, which
 * keeps draining received frames, lists them and, for replies whose header byte is 0x7D, stores
 * the reply byte in RevCmdByte and turns a seed into Key. Picking a file fills listSendData with
 * its S1 to S3 records on a separate thread. The transmit button starts ThreadUpLoader, which
 * walks SendCmdList by step, sends each request through SendCmd, Send34 or Send36, and follows it
 * with the header frame from Send3d. The two threads share step, RevCmdByte and Key: a reply byte
 * 0x40 above the sent service byte moves to the next step, and during the data transfer each 0x76
 * moves on to the next record.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using log4net;
using System.Collections.Generic;
using System.Threading;
using neoCSNet2003.CRC;
using System.Configuration;

namespace neoCSNet2003
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        internal System.Windows.Forms.Button cmdTransmit;
        internal System.Windows.Forms.GroupBox GroupBox1;
        internal System.Windows.Forms.Label lblneoInfo;
        internal System.Windows.Forms.Button CmdOpenFirstDevice;
        internal System.Windows.Forms.GroupBox GroupBox4;
        internal System.Windows.Forms.ListBox lstMessage;
        internal System.Windows.Forms.Label Label21;
        internal System.Windows.Forms.Button cmd3GGetSettings;
        public System.Windows.Forms.Timer Timer1;
        private TextBox tb_FilePath;
        private GroupBox groupBox2;
        internal System.Windows.Forms.Button btnFileBrowser;
        internal System.Windows.Forms.Label lb_progress;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
     
        /// <summary>
        /// Configured from the application config in the constructor; each step description and
        /// every frame sent is written here, frames with a TX prefix.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(Form1));

        /// <summary>
        /// Filled by parserFile with one string per S1, S2 or S3 line, in file order. frameIndex
        /// indexes it during the transfer steps, and Send34 and Send36 parse the record text again
        /// on every send.
        /// </summary>
        private List<string> listSendData = new List<string>();

        /// <summary>
        /// Network id handed to icsneoSetBitRate and icsneoTxMessages; its low byte also goes into
        /// every outgoing frame's NetworkID.
        /// </summary>
        int lNetworkID = 0x10;
        /// <summary>
        /// First byte of every diagnostic request frame. The constructor replaces this value with
        /// the NodeID setting read as hex, so "16" there gives 0x16.
        /// </summary>
        byte NodeID = 0x16;
        string result = string.Empty;

        private Thread t;
        private Thread ThreadRecv;
        /// <summary>
        /// Index into SendCmdList and cmdDescrip for the request being sent. Only ThreadUpLoader
        /// and UpdateBootLoaderDataInitParam change it; cmdReceive_Click reads it to decide whether
        /// a reply carries a seed.
        /// </summary>
        int step = 0;
        /// <summary>
        /// Zero-based index of the record in listSendData being sent; on the bus it appears as the
        /// sequence number frameIndex + 1.
        /// </summary>
        int frameIndex = 0;
        /// <summary>
        /// delayTime is the gap in milliseconds between frames of one request; delayTime3d is the
        /// gap between a request and its Send3d header.
        /// </summary>
        int delayTime = 1; int delayTime3d = 20;
        /// <summary>
        /// receiveDelayTime is the pause between funcRecv polls; pollDelayTime is the pause between
        /// ThreadUpLoader passes, and every pass may resend the current request.
        /// </summary>
        int receiveDelayTime = 1; int pollDelayTime = 30;
        /// <summary>
        /// Reply service byte written by the receive thread. ThreadUpLoader compares it with
        /// SendCmdByte and then sets it to 0xFF, so one reply is judged in one pass only.
        /// </summary>
        byte RevCmdByte;
        /// <summary>
        /// Service byte of the request last built, set by SendCmd, Send34, Send36, Send22 and
        /// Send27.
        /// </summary>
        byte SendCmdByte;
        /// <summary>
        /// Keeps ThreadUpLoader looping; set by UpdateBootLoaderDataInitParam and cleared when the
        /// steps run out or a step throws.
        /// </summary>
        bool uploaderState = false;
        /// <summary>
        /// Four key bytes written by uds_calc_key from the last seed; SendCmd appends them to each
        /// key request.
        /// </summary>
        byte[] Key = new byte[4];
        /// <summary>
        /// Bit rate passed with every icsneoSetBitRate call; the constructor replaces it with the
        /// BaudRate setting.
        /// </summary>
        int BaudRate = 19200;


        /// <summary>
        /// One description per step, at the same index as its bytes in SendCmdList. ThreadUpLoader,
        /// SendCmd and cmdReceive_Click compare against these exact strings to pick special
        /// handling, so editing a string changes behaviour, not only the log. The two seed entries
        /// differ by one space; both still contain "seed", which is all cmdReceive_Click checks.
        /// </summary>
        List<string> cmdDescrip = new List<string>()
        {
            "LIN网络 Slave转入Extend会话模式",
            "对 Slave请求seed",
            "对 Slave发送key",
            "使 Slave转入Programming会话模式",
            "对Slave请求seed",
            "对 Slave发送key",
            "刷新数据零件号读取",
            "对 Slave请求下载Flash驱动",
            "对 Slave传输Flash驱动数据",
            "使 Slave退出Flash驱动传输",
            "触发 Slave擦除Flash",
            "查询 Slave状态，直到Flash擦除完成",
            "对 Slave请求下载刷新数据代码",
            "对 Slave传输刷新数据",
            "使 Slave退出刷新数据传输",
            "触发 Slave验证刷新数据有效性",
            "查询 Slave状态，直到验证过程完成",
            "发送ECU重启命令",
        };

        /// <summary>
        /// Request bytes per step, element 0 being the service byte the reply must exceed by 0x40.
        /// SendCmd copies the whole array after NodeID and length, so an entry may hold at most six
        /// bytes, or two for a key step. Steps 12 and 13 are not sent from here: ThreadUpLoader
        /// calls Send34 and Send36 instead.
        /// </summary>
        private List<byte[]> SendCmdList = new List<byte[]>()
        {
            new byte[]{ 0x10 ,0x03 },
            new byte[]{ 0x27 ,0x01 },
            new byte[]{ 0x27 ,0x02 },
            new byte[]{ 0x10 ,0x02 },
            new byte[]{ 0x27 ,0x01 },
            new byte[]{ 0x27 ,0x02 },
            new byte[]{ 0x22 ,0x01 ,0xC1 },
            new byte[]{ 0x34 ,0x01 },
            new byte[]{ 0x36  },
            new byte[]{ 0x37  },
            new byte[]{ 0x31 ,0x01 ,0xFF,0x00 },
            new byte[]{ 0x31 ,0x03 ,0xFF,0x00 },
            new byte[]{ 0x34 ,0x00 },
            new byte[]{ 0x36  },
            new byte[]{ 0x37  },
            new byte[]{ 0x31 ,0x01 ,0xFF,0x01 },
            new byte[]{ 0x31 ,0x03 ,0xFF,0x01 },
            new byte[]{ 0x10 ,0x81 },
        };

#region 内部变量

        /// <summary>
        /// Handle filled by icsneoOpenNeoDevice and passed to every later driver call.
        /// </summary>
        private int m_hObject;
        /// <summary>
        /// Set only after a successful open; cmdReceive_Click refuses to read while it is false.
        /// </summary>
        private bool m_bPortOpen;

        private int iOpenDeviceType;
        /// <summary>
        /// Receive buffer handed to icsneoGetMessages, which reports how many entries it filled.
        /// </summary>
        icsSpyMessage[] stMessages = new icsSpyMessage[1000 * 20];
        byte[] NetworkIDConvert = new byte[16];

#endregion 内部变量
        /// <summary>
        /// Logging is configured before anything logs. The four settings then replace the field
        /// defaults; Convert turns a missing key (null) into 0, so for example no pollDelayTime
        /// makes ThreadUpLoader run without pausing.
        /// </summary>
        public Form1()
        {
            log4net.Config.XmlConfigurator.Configure();

            _log.Info("program start");

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            this.MaximizeBox = false;

            pollDelayTime = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["pollDelayTime"]);
            delayTime3d = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["delayTime3d"]);
            // Parsed as hex and must fit one byte; a value of 100 hex or more throws
            // OverflowException out of the constructor.
            NodeID = Convert.ToByte( System.Configuration.ConfigurationManager.AppSettings["NodeID"] ,16);
            BaudRate = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BaudRate"]);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmdTransmit = new System.Windows.Forms.Button();
            this.GroupBox1 = new System.Windows.Forms.GroupBox();
            this.lblneoInfo = new System.Windows.Forms.Label();
            this.CmdOpenFirstDevice = new System.Windows.Forms.Button();
            this.GroupBox4 = new System.Windows.Forms.GroupBox();
            this.lb_progress = new System.Windows.Forms.Label();
            this.lstMessage = new System.Windows.Forms.ListBox();
            this.Label21 = new System.Windows.Forms.Label();
            this.cmd3GGetSettings = new System.Windows.Forms.Button();
            this.Timer1 = new System.Windows.Forms.Timer(this.components);
            this.tb_FilePath = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnFileBrowser = new System.Windows.Forms.Button();
            this.GroupBox1.SuspendLayout();
            this.GroupBox4.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmdTransmit
            // 
            this.cmdTransmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdTransmit.Location = new System.Drawing.Point(662, 13);
            this.cmdTransmit.Name = "cmdTransmit";
            this.cmdTransmit.Size = new System.Drawing.Size(84, 26);
            this.cmdTransmit.TabIndex = 18;
            this.cmdTransmit.Text = "开始升级";
            this.cmdTransmit.Click += new System.EventHandler(this.cmdTransmit_Click);
            // 
            // GroupBox1
            // 
            this.GroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.GroupBox1.Controls.Add(this.lblneoInfo);
            this.GroupBox1.Controls.Add(this.CmdOpenFirstDevice);
            this.GroupBox1.Location = new System.Drawing.Point(2, 0);
            this.GroupBox1.Name = "GroupBox1";
            this.GroupBox1.Size = new System.Drawing.Size(752, 56);
            this.GroupBox1.TabIndex = 45;
            this.GroupBox1.TabStop = false;
            this.GroupBox1.Text = "连接配置";
            // 
            // lblneoInfo
            // 
            this.lblneoInfo.Location = new System.Drawing.Point(125, 30);
            this.lblneoInfo.Name = "lblneoInfo";
            this.lblneoInfo.Size = new System.Drawing.Size(144, 17);
            this.lblneoInfo.TabIndex = 2;
            this.lblneoInfo.Text = "端口关闭";
            // 
            // CmdOpenFirstDevice
            // 
            this.CmdOpenFirstDevice.Location = new System.Drawing.Point(19, 26);
            this.CmdOpenFirstDevice.Name = "CmdOpenFirstDevice";
            this.CmdOpenFirstDevice.Size = new System.Drawing.Size(100, 25);
            this.CmdOpenFirstDevice.TabIndex = 0;
            this.CmdOpenFirstDevice.Text = "打开设备";
            this.CmdOpenFirstDevice.Click += new System.EventHandler(this.CmdOpenFirstDevice_Click);
            // 
            // GroupBox4
            // 
            this.GroupBox4.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.GroupBox4.Controls.Add(this.lb_progress);
            this.GroupBox4.Controls.Add(this.lstMessage);
            this.GroupBox4.Location = new System.Drawing.Point(0, 95);
            this.GroupBox4.Name = "GroupBox4";
            this.GroupBox4.Size = new System.Drawing.Size(754, 394);
            this.GroupBox4.TabIndex = 47;
            this.GroupBox4.TabStop = false;
            // 
            // lstMessage
            // 
            this.lstMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstMessage.ItemHeight = 12;
            this.lstMessage.Location = new System.Drawing.Point(2, 10);
            this.lstMessage.Name = "lstMessage";
            this.lstMessage.Size = new System.Drawing.Size(746, 352);
            this.lstMessage.TabIndex = 19;
            // 
            // Label21
            // 
            this.Label21.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Label21.Location = new System.Drawing.Point(8, 48);
            this.Label21.Name = "Label21";
            this.Label21.Size = new System.Drawing.Size(100, 16);
            this.Label21.TabIndex = 12;
            this.Label21.Text = "HS CAN 1";
            // 
            // cmd3GGetSettings
            // 
            this.cmd3GGetSettings.Location = new System.Drawing.Point(8, 8);
            this.cmd3GGetSettings.Name = "cmd3GGetSettings";
            this.cmd3GGetSettings.Size = new System.Drawing.Size(192, 32);
            this.cmd3GGetSettings.TabIndex = 11;
            this.cmd3GGetSettings.Text = "Get 3G Settings";
            // 
            // tb_FilePath
            // 
            this.tb_FilePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tb_FilePath.Location = new System.Drawing.Point(125, 13);
            this.tb_FilePath.Name = "tb_FilePath";
            this.tb_FilePath.Size = new System.Drawing.Size(531, 21);
            this.tb_FilePath.TabIndex = 48;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.btnFileBrowser);
            this.groupBox2.Controls.Add(this.cmdTransmit);
            this.groupBox2.Controls.Add(this.tb_FilePath);
            this.groupBox2.Location = new System.Drawing.Point(2, 59);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(752, 41);
            this.groupBox2.TabIndex = 49;
            this.groupBox2.TabStop = false;
            // 
            // btnFileBrowser
            // 
            this.btnFileBrowser.Location = new System.Drawing.Point(17, 10);
            this.btnFileBrowser.Name = "btnFileBrowser";
            this.btnFileBrowser.Size = new System.Drawing.Size(100, 25);
            this.btnFileBrowser.TabIndex = 49;
            this.btnFileBrowser.Text = "选择文件";
            this.btnFileBrowser.Click += new System.EventHandler(this.btnFileBrowser_Click);
            // 
            // lb_progress
            // 
            this.lb_progress.Location = new System.Drawing.Point(0, 372);
            this.lb_progress.Name = "lb_progress";
            this.lb_progress.Size = new System.Drawing.Size(494, 17);
            this.lb_progress.TabIndex = 20;
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(761, 493);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.GroupBox1);
            this.Controls.Add(this.GroupBox4);
            this.Name = "Form1";
            this.Text = "lin bootloader升级软件";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.GroupBox1.ResumeLayout(false);
            this.GroupBox4.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }

        /// <summary>
        /// Parses a hex string into an int. A value too large for 32 bits gives 0 instead of
        /// throwing, a value above int.MaxValue still throws at the final conversion, and text that
        /// is not hex throws FormatException to the caller. Callers pass two hex digits, so "C1"
        /// gives 193.
        /// </summary>
        private int ConvertFromHex(string num)
        {
            uint retval = 0;

            //This will throw an exception on integer overflow
            try
            {
                retval = Convert.ToUInt32(num, 16);
            }
            catch (OverflowException)
            {

            }
            return Convert.ToInt32(retval);
        }

        /// <summary>
        /// Toggles the device by the button's current text. Opening finds at most one device, opens
        /// it, sets the bit rate, starts funcRecv and shows the device type and serial number;
        /// closing aborts funcRecv, closes the port and clears the open flag.
        /// </summary>
        private void CmdOpenFirstDevice_Click(System.Object sender, System.EventArgs e)
        {
            int lStatus;
            if (CmdOpenFirstDevice.Text == "打开设备")
            {
                NeoDevice TGetPortInfo = new NeoDevice();
               
                // Network id table passed to the open call, holding 0 to 63.
                byte[] MyNetworkIDs = new byte[64];
                int lNumberOfDevices;

                if (m_bPortOpen == true) return; // already open

                for (int i = 0; i < 64; i++)
                {
                    MyNetworkIDs[i] = Convert.ToByte(i);
                }

                // In: room for one device; out: how many were found.
                lNumberOfDevices = 1;

                // 0xFFFF is passed as the device-type mask for the search; a return of 0 means the
                // search itself failed.
                lStatus = icsNeoDll.icsneoFindNeoDevices(0xFFFFu, ref TGetPortInfo, ref lNumberOfDevices);

                if (lStatus == 0)
                {
                    MessageBoxEx.Show(this, "设备发现异常");
                    return;
                }

                if (lNumberOfDevices < 1)
                {
                    MessageBoxEx.Show(this, "没有设备发现");
                    return;
                }
                // Open first Device, Bypass Scripting, Set GetMessages to Read NetID and Time Stamp

                lStatus = icsNeoDll.icsneoOpenNeoDevice(ref TGetPortInfo, ref m_hObject, ref MyNetworkIDs[0], 1, 0);

                // Only on 1 is the receive thread started, and it keeps polling until this button
                // closes the port or the form closes.
                if (lStatus == 1)
                {
                    icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);
                    MessageBoxEx.Show(this, "端口打开成功");
                    CmdOpenFirstDevice.Text = "关闭设备";
                    m_bPortOpen = true;
                    this.ThreadRecv = new Thread(new ParameterizedThreadStart(funcRecv));
                    this.ThreadRecv.Start();
                }
                else
                {
                    MessageBoxEx.Show(this, "端口打开异常");
                    return;
                }

                // Reached only after a successful open, since the failure branch returns.
                iOpenDeviceType = TGetPortInfo.DeviceType;

                switch (TGetPortInfo.DeviceType)
                {
                    case (int)eHardwareTypes.NEODEVICE_BLUE:
                        lblneoInfo.Text = "neoVI Blue SN " + Convert.ToString(TGetPortInfo.SerialNumber);
                        break;

                    case (int)eHardwareTypes.NEODEVICE_DW_VCAN:
                        lblneoInfo.Text = "Value CAN 2 SN " + Convert.ToString(TGetPortInfo.SerialNumber);
                        break;

                    case (int)eHardwareTypes.NEODEVICE_FIRE:
                        lblneoInfo.Text = "neoVI FIRE SN " + Convert.ToString(TGetPortInfo.SerialNumber);
                        break;

                    case (int)eHardwareTypes.NEODEVICE_VCAN3:
                        lblneoInfo.Text = "ValueCAN 3 SN " + Convert.ToString(TGetPortInfo.SerialNumber);
                        break;

                    default:
                        lblneoInfo.Text = "Unknown neoVI SN " + Convert.ToString(TGetPortInfo.SerialNumber);
                        break;
                }
            }
            else
            {
                // The open flag and label are reset even if icsneoClosePort fails; the button text
                // then stays as it is, so the next click tries to close again.
                int errorCnt = 0;
                // Polling stops with the port, so a later open starts one receive thread again.
                if (this.ThreadRecv != null)
                    ThreadRecv.Abort();
                lStatus = icsNeoDll.icsneoClosePort(m_hObject, ref errorCnt);

                if (lStatus == 1)
                {
                    MessageBoxEx.Show("端口关闭成功");
                    CmdOpenFirstDevice.Text = "打开设备";
                }
                else
                {
                    MessageBoxEx.Show("端口关闭异常");
                }
                lblneoInfo.Text = "端口关闭";
                iOpenDeviceType = 0;
                m_bPortOpen = false;
            }
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Sends a header with Header1 from LinCalcParity(0x3D) and NumberBytesData 0, the data
        /// fields set to 0xFF with the enhanced checksum. SendCmd, Send34 and Send36 each end with
        /// this call after delayTime3d, and the messages read back with header 0x7D are the ones
        /// cmdReceive_Click acts on.
        /// </summary>
        private void Send3d()
        {
            long lStatus;

            // CAN message definition
            icsSpyMessage TxCANMessage = new icsSpyMessage();

            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = CRC.CRC.LinCalcParity(0x3Du);
            TempMessageJ1850.NumberBytesData = 0;

            byte[] frameData = new byte[8];
            frameData[0] = 0xff;
            frameData[1] = 0xff;
            frameData[2] = 0xff;
            frameData[3] = 0xff;
            frameData[4] = 0xff;
            frameData[5] = 0xff;
            frameData[6] = 0xff;
            frameData[7] = 0xff;

            TempMessageJ1850.Data1 = frameData[0];
            TempMessageJ1850.Data2 = frameData[1];
            TempMessageJ1850.Data3 = frameData[2];
            TempMessageJ1850.Data4 = frameData[3];
            TempMessageJ1850.Data5 = frameData[4];
            TempMessageJ1850.Data6 = frameData[5];
            TempMessageJ1850.Data7 = frameData[6];
            TempMessageJ1850.Data8 = frameData[7];
            TempMessageJ1850.AckBytes1 = CRC.CRC.EnhancedLinCalcChecksum(frameData, CRC.CRC.LinCalcParity(0x3Du));

            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;

            // The J1850-style struct is filled field by field and then converted into the
            // icsSpyMessage that icsneoTxMessages takes; each send method in this form uses this
            // pattern.
            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);

            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
            _log.Info("TX 3D");

        }

        /// <summary>
        /// Sends the request-download (0x34) for one S-record as two frames: a first frame with
        /// 0x34, a zero byte and a three-byte start address, then a consecutive frame with the
        /// record's byte count less its address bytes. ThreadUpLoader calls this while frameIndex
        /// is still 0, so the address is the first record's.
        /// </summary>
        private void Send34(string frame)
        {
            printStep(this.step);
            SendCmdByte = 0x34;
            string S_index = frame.Substring(0, 2);
            // Characters 2 and 3 of the record are its count byte, covering address, data and the
            // record checksum: "S214..." gives 0x14 = 20.
            byte allByteCNT = Convert.ToByte(frame.Substring(2, 2), 16);
            byte index_number_of_address = 0;
            byte[] addrBuf = new byte[4];
            string str_addrBuf = string.Empty;
            // Bytes 5–7 of the first frame are addrBuf[0..2]: the low three bytes of the record's
            // address, most significant first. addrBuf[3] is never sent.
            switch (S_index)
            {
                case "S1":
                    index_number_of_address = 2;
                    str_addrBuf = frame.Substring(4, 4);
                    addrBuf[0] = 0x00;
                    addrBuf[1] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(0, 2)));
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    break;
                case "S2":
                    index_number_of_address = 3;
                    str_addrBuf = frame.Substring(4, 6);
                    addrBuf[0] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(0, 2)));
                    addrBuf[1] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(4, 2)));
                    break;
                case "S3":
                    index_number_of_address = 4;
                    str_addrBuf = frame.Substring(4, 8);
                    addrBuf[0] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    addrBuf[1] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(4, 2)));
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(6, 2)));
                    break;
            }
            // Count less the address bytes, that is data bytes plus the record checksum byte: for
            // an S2 record with count 20 this is 20 - 3 = 17 (0x11). The byte cast wraps if the
            // count is below the address size.
            byte readFLash = (byte)(allByteCNT - index_number_of_address);
            byte[] byteBuffing_1 = new byte[9]; byte[] byteBuffing_2 = new byte[9];

            long lStatus;

            // CAN message definition
            icsSpyMessage TxCANMessage = new icsSpyMessage();

            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = 0x3C;
            TempMessageJ1850.NumberBytesData = 9;

            // First frame: NodeID, 0x10, 0x08, 0x34, 0x00 and the three address bytes, with index
            // 8 going out as AckBytes1.
            byteBuffing_1[0] = this.NodeID;
            byteBuffing_1[1] = 0x10;
            byteBuffing_1[2] = 0x08;
            byteBuffing_1[3] = 0x34;
            byteBuffing_1[4] = 0x00;
            //第6,7,8个字节，已转换成16进制的字符串表示一个real address
            for (int i = 0; i < 3; i++)
                byteBuffing_1[5 + i] = addrBuf[i];
            // LinCalcChecksum gets all nine bytes, index 8 still being zero at this point.
            byteBuffing_1[8] = CRC.CRC.LinCalcChecksum(byteBuffing_1);

            TempMessageJ1850.Data1 = byteBuffing_1[0];
            TempMessageJ1850.Data2 = byteBuffing_1[1];
            TempMessageJ1850.Data3 = byteBuffing_1[2];
            TempMessageJ1850.Data4 = byteBuffing_1[3];
            TempMessageJ1850.Data5 = byteBuffing_1[4];
            TempMessageJ1850.Data6 = byteBuffing_1[5];
            TempMessageJ1850.Data7 = byteBuffing_1[6];
            TempMessageJ1850.Data8 = byteBuffing_1[7];
            TempMessageJ1850.AckBytes1 = byteBuffing_1[8];
            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;
            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);
            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
            _log.Info("TX " + this.ByteArrToHexStr(byteBuffing_1));

            Thread.Sleep(delayTime);

            //读取13个字节=1 (PID)+3 (Entry address)+1 (Length of Entry data) + 8 (Firmware ID）
            byteBuffing_2[0] = this.NodeID;
            // Consecutive frame 0x21: two zero bytes, the count from readFLash, then 0xFF padding.
            byteBuffing_2[1] = 0x21;
            byteBuffing_2[2] = 0x00;
            byteBuffing_2[3] = 0x00;
            byteBuffing_2[4] = readFLash;
            byteBuffing_2[5] = 0xFF;
            byteBuffing_2[6] = 0xFF;
            byteBuffing_2[7] = 0xFF;
            byteBuffing_2[8] = CRC.CRC.LinCalcChecksum(byteBuffing_2);

            TempMessageJ1850.Data1 = byteBuffing_2[0];
            TempMessageJ1850.Data2 = byteBuffing_2[1];
            TempMessageJ1850.Data3 = byteBuffing_2[2];
            TempMessageJ1850.Data4 = byteBuffing_2[3];
            TempMessageJ1850.Data5 = byteBuffing_2[4];
            TempMessageJ1850.Data6 = byteBuffing_2[5];
            TempMessageJ1850.Data7 = byteBuffing_2[6];
            TempMessageJ1850.Data8 = byteBuffing_2[7];
            TempMessageJ1850.AckBytes1 = byteBuffing_2[8];
            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;
            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);
            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
            _log.Info("TX " + this.ByteArrToHexStr(byteBuffing_2));

            // After delayTime3d the header goes out; the reply 0x74 (0x34 + 0x40) that moves the
            // step on is read by funcRecv.
            Thread.Sleep(delayTime3d);
            Send3d(); 
        }
        /// <summary>
        /// Sends one S-record's data as a 0x36 transfer. The payload is the sequence number
        /// frameIndex + 1 in two bytes, the record's data bytes without address and record
        /// checksum, and one extra byte cksum from LinCalcChecksum over sequence number and data. A
        /// length up to 6 fits one frame; longer ones use a first frame plus consecutive frames of
        /// six bytes each, padded with 0xFF.
        /// </summary>
        private void Send36(string frame)
        {
            printFrame(this.frameIndex + 1);
            byte cksum = 0xFF;
            SendCmdByte = 0x36;
            string S_index = frame.Substring(0, 2);
            byte allByteCNT = Convert.ToByte(frame.Substring(2, 2), 16);
            byte index_number_of_address = 0;
            byte[] addrBuf = new byte[4];
            string str_addrBuf = string.Empty;
            // Character offset of the first data byte: four characters of type and count plus two
            // per address byte, giving 8, 10 or 12.
            int startIndex = 8;
            switch (S_index)
            {
                case "S1":
                    index_number_of_address = 2;
                    str_addrBuf = frame.Substring(4, 4);
                    addrBuf[0] = 0x00;
                    addrBuf[1] = 0x00;
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(0, 2)));
                    addrBuf[3] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    startIndex = 8;
                    break;
                case "S2":
                    index_number_of_address = 3;
                    str_addrBuf = frame.Substring(4, 6);
                    addrBuf[0] = 0x00;
                    addrBuf[1] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(0, 2)));
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    addrBuf[3] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(4, 2)));
                    startIndex = 10;
                    break;
                case "S3":
                    index_number_of_address = 4;
                    str_addrBuf = frame.Substring(4, 8);
                    addrBuf[0] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(0, 2)));
                    addrBuf[1] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(2, 2)));
                    addrBuf[2] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(4, 2)));
                    addrBuf[3] = Convert.ToByte(ConvertFromHex(str_addrBuf.Substring(6, 2)));
                    startIndex = 12;
                    break;
            }
            //expect totla length, three bytes and the cmd and check.
            byte[] byteDatas = neoCSNet2003.Form1.HexStrToByteArr(frame.Substring(startIndex, frame.Length - startIndex - 2));
            // Length byte as sent: service byte, two sequence bytes, data and cksum. The count
            // already includes one checksum slot, so count - address bytes + 3 gives it: S2 with
            // count 20 gives 20 - 3 + 3 = 20 (0x14).
            byte length = (byte)(allByteCNT - index_number_of_address + 2 + 1);
            // Sequence number at [0] and [1], data from [2]; cksum covers this whole buffer.
            byte[] byteBuffing_1 = new byte[byteDatas.Length + 2];//two byte for sequene_number
            for (int i = 0; i < byteDatas.Length; i++)//byteBuffing from 3rd byte. 
                byteBuffing_1[2 + i] = byteDatas[i];

            long lStatus;
            icsSpyMessage TxCANMessage = new icsSpyMessage();
            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = 0x3C;
            TempMessageJ1850.NumberBytesData = 9;
            //长度<=6
            if (length <= 6)
            {
                byte[] byteBuffing_2 = new byte[9];
                byteBuffing_2[0] = this.NodeID;
                byteBuffing_2[1] = length;
                byteBuffing_2[2] = SendCmdByte;
                // frameIndex 299 is sent as 300 = 0x012C, bytes 0x01 and 0x2C.
                byteBuffing_2[3] = (byte)((this.frameIndex + 1) >> 8);
                byteBuffing_2[4] = (byte)((this.frameIndex + 1) & 0xFF);
                byteBuffing_1[0] = byteBuffing_2[3];
                byteBuffing_1[1] = byteBuffing_2[4];
                cksum = CRC.CRC.LinCalcChecksum(byteBuffing_1, byteBuffing_1.Length);

                for (int i = 0; i < 3; i++)
                {
                    if (i < byteDatas.Length) byteBuffing_2[i + 5] = byteDatas[i];
                    else if (i == byteDatas.Length) byteBuffing_2[i + 5] = cksum;
                    else
                        byteBuffing_2[i + 5] = 0xff;
                }

                byteBuffing_2[8] = CRC.CRC.LinCalcChecksum(byteBuffing_2);

                TempMessageJ1850.Data1 = byteBuffing_2[0];
                TempMessageJ1850.Data2 = byteBuffing_2[1];
                TempMessageJ1850.Data3 = byteBuffing_2[2];
                TempMessageJ1850.Data4 = byteBuffing_2[3];
                TempMessageJ1850.Data5 = byteBuffing_2[4];
                TempMessageJ1850.Data6 = byteBuffing_2[5];
                TempMessageJ1850.Data7 = byteBuffing_2[6];
                TempMessageJ1850.Data8 = byteBuffing_2[7];
                TempMessageJ1850.AckBytes1 = byteBuffing_2[8];
                TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
                TempMessageJ1850.StatusBitField2 = 0;
                TempMessageJ1850.NumberBytesHeader = 1;
                icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

                lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
                _log.Info("TX " + this.ByteArrToHexStr(byteBuffing_2));

                Thread.Sleep(delayTime);
            }
            //长度>6
            else
            {
                byte[] byteBuffing_2 = new byte[9];

                byteBuffing_2[0] = this.NodeID;
                // The first frame carries five of the length bytes (service byte, two sequence
                // bytes, two data bytes); the rest go six per consecutive frame. For length 20: 15
                // left, 15 / 6 = 2 full frames, remainder 3 adds one more, so 4 frames in all.
                int lastLeft = (length - 5) % 6;
                int totlaFrame = (length - 5) / 6 + 1 + (lastLeft == 0 ? 0 : 1);

                for (int j = 0; j < totlaFrame; j++)
                {
                    if (j == 0)
                    {
                        byteBuffing_2[1] = 0x10;
                        byteBuffing_2[2] = length;
                        byteBuffing_2[3] = this.SendCmdByte;
                        byteBuffing_2[4] = (byte)((this.frameIndex + 1) >> 8);
                        byteBuffing_2[5] = (byte)((this.frameIndex + 1) & 0xFF);
                        byteBuffing_1[0] = byteBuffing_2[4];
                        byteBuffing_1[1] = byteBuffing_2[5];
                        cksum = CRC.CRC.LinCalcChecksum(byteBuffing_1, byteBuffing_1.Length);

                        for (int i = 0; i < 2; i++)
                        {
                            // Takes two data bytes, which length above 6 guarantees since length
                            // is data count + 4.
                            byteBuffing_2[i + 6] = byteDatas[i];
                        }
                        byteBuffing_2[8] = CRC.CRC.LinCalcChecksum(byteBuffing_2);
                    }
                    else
                    {
                        // Consecutive frames are numbered 0x21, 0x22 and so on; frame j takes data
                        // from index 2 + (j - 1) * 6. In the length-20 example frame 3 holds data
                        // bytes 14 and 15, cksum where index 16 would be, then three 0xFF.
                        byteBuffing_2[1] = (byte)(0x20 + j);
                        for (int i = 0; i < 6; i++)
                        {
                            if (2 + (j - 1) * 6 + i < byteDatas.Length) byteBuffing_2[i + 2] = byteDatas[2 + (j - 1) * 6 + i];
                            else if ((2 + (j - 1) * 6 + i) == byteDatas.Length && j == totlaFrame - 1)
                                byteBuffing_2[i + 2] = cksum;
                            else
                                byteBuffing_2[i + 2] = 0xff;
                        }
                        byteBuffing_2[8] = CRC.CRC.LinCalcChecksum(byteBuffing_2);
                    }

                    TempMessageJ1850.Data1 = byteBuffing_2[0];
                    TempMessageJ1850.Data2 = byteBuffing_2[1];
                    TempMessageJ1850.Data3 = byteBuffing_2[2];
                    TempMessageJ1850.Data4 = byteBuffing_2[3];
                    TempMessageJ1850.Data5 = byteBuffing_2[4];
                    TempMessageJ1850.Data6 = byteBuffing_2[5];
                    TempMessageJ1850.Data7 = byteBuffing_2[6];
                    TempMessageJ1850.Data8 = byteBuffing_2[7];
                    TempMessageJ1850.AckBytes1 = byteBuffing_2[8];
                    TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
                    TempMessageJ1850.StatusBitField2 = 0;
                    TempMessageJ1850.NumberBytesHeader = 1;
                    icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

                    lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
                    _log.Info("TX " + this.ByteArrToHexStr(byteBuffing_2));

                    // delayTime separates the frames of one message.
                    Thread.Sleep(delayTime);
                }
            }

            Thread.Sleep(delayTime3d);
            Send3d();
        }

        /// <summary>
        /// Resets step, frameIndex and uploaderState, then starts ThreadUpLoader unless one is
        /// still alive. The reset happens either way, so clicking during a run sends the running
        /// thread back to step 0.
        /// </summary>
        private void cmdTransmit_Click(object sender, System.EventArgs e)
        {
            UpdateBootLoaderDataInitParam();
            if (t == null || !t.IsAlive)
            {
                t = new Thread(new ParameterizedThreadStart(ThreadUpLoader));
                t.Start();
            }
        }

        void UpdateBootLoaderDataInitParam()
        {
            step = 0;
            frameIndex = 0;
            uploaderState = true;
        }

        /// <summary>
        /// Each pass, about every pollDelayTime, first judges the reply byte left by funcRecv
        /// against the last request, then sends the request for the current step. Because every
        /// pass sends, a step with no matching reply is sent again on the next pass. A reply such
        /// as 0x7F, which is not 0x40 above any service byte sent here, leaves the step where it
        /// is.
        /// </summary>
        private void ThreadUpLoader(object o)
        {
            while (uploaderState)
            {
                try
                {
                    // Clearing the flag does not stop this pass; the loop ends at its next check.
                    if (step == SendCmdList.Count)
                        uploaderState = false;

                    // Checked before the general rule because 0x76 is also 0x40 above 0x36:
                    // without this branch the first positive transfer reply would move past the
                    // transfer after one record. Each 0x76 moves to the next record, and the reply
                    // for the last record advances the step.
                    if (RevCmdByte == 0x76 && this.cmdDescrip[step] == "对 Slave传输刷新数据")
                    {
                        if (frameIndex < (this.listSendData.Count-1))
                            frameIndex++;
                        else
                            step++;
                    }
                    else if (RevCmdByte - SendCmdByte == 0x40)
                    {
                        // Byte subtraction is done in int: for step 0 the reply 0x50 - 0x10 = 0x40
                        // advances; for the routine steps it is 0x71 - 0x31.
                        step++;
                    }

                    RevCmdByte = 0xFF;
                    // Steps 12 and 13 build their frames from the current record; every other
                    // step, including the flash driver transfer at step 8 with its bare 0x36, goes
                    // through SendCmd.
                    if (this.cmdDescrip[step] == "对 Slave请求下载刷新数据代码")
                    {
                        string frame = this.listSendData[frameIndex];
                        Send34(frame);
                    }

                    else if (this.cmdDescrip[step] == "对 Slave传输刷新数据")
                    {
                        // Each pass sends the current record again, with the same sequence number,
                        // until its 0x76 arrives.
                        string frame = this.listSendData[frameIndex];
                        Send36(frame);
                    }
                    else
                    {
                        SendCmd(step);
                    }
                }
                catch (Exception ex)
                {
                    // Past the last step the lookups above fail and the run ends by itself. Any
                    // other failure, such as no file loaded, ends the run and is shown.
                    if (step < SendCmdList.Count && !(ex is ThreadAbortException))
                    {
                        uploaderState = false;
                        MessageBoxEx.Show(ex.Message);
                    }
                }

                Thread.Sleep(pollDelayTime);
            }
        }

        /// <summary>
        /// Builds one single-frame request: NodeID, length, the step's bytes and 0xFF padding to
        /// eight bytes, with LinCalcChecksum over the eight in AckBytes1. Step 6 gives NodeID,
        /// 0x03, 0x22, 0x01, 0xC1, 0xFF, 0xFF, 0xFF. For the key steps the four Key bytes follow
        /// and the length grows by 4, so step 2 becomes NodeID, 0x06, 0x27, 0x02, Key[0..3]. Always
        /// returns an empty string.
        /// </summary>
        private string SendCmd(int step)
        {
            byte[] SendCmd = this.SendCmdList[step];

            // Kept so ThreadUpLoader can match the reply byte against it.
            SendCmdByte = SendCmd[0];
            // Declare all variables

            long lStatus;

            // CAN message definition
            icsSpyMessage TxCANMessage = new icsSpyMessage();

            // CAN Msg
            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = 0x3C;
            TempMessageJ1850.NumberBytesData = 9;

            byte[] frameData = new byte[8];

            frameData[0] = this.NodeID;

            int len = SendCmd.Length;
            frameData[1] =(byte)len;
            //信息位
            int i = 0;
            for (; i < len; i++)
                frameData[2 + i] = SendCmd[i];
            //如果发送key，把key之前发的seed拼上
            if (this.cmdDescrip[step] == "对 Slave发送key")
            {
                len += 4;
                frameData[1] = (byte)len;
                for (i = 0; i < 4; i++)
                    frameData[2 + SendCmd.Length + i] = this.Key[i];
            }

            //选其他算法如BSD自动加空闲位算法补满8位为FF
            for (i = 2 + len; i < 8; i++)
                frameData[i] = 0xFF;

            TempMessageJ1850.Data1 = frameData[0];
            TempMessageJ1850.Data2 = frameData[1];
            TempMessageJ1850.Data3 = frameData[2];
            TempMessageJ1850.Data4 = frameData[3];
            TempMessageJ1850.Data5 = frameData[4];
            TempMessageJ1850.Data6 = frameData[5];
            TempMessageJ1850.Data7 = frameData[6];
            TempMessageJ1850.Data8 = frameData[7];
            //同样计算也要加PID
            TempMessageJ1850.AckBytes1 = CRC.CRC.LinCalcChecksum(frameData);

            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;

            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);
            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);
            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);

            printStep(step);
            _log.Info("TX " + this.ByteArrToHexStr(frameData));

            // As in Send34, the header follows after delayTime3d.
            Thread.Sleep(delayTime3d);
            Send3d();

            return "";
        }


        /// <summary>
        /// Logs a step description and shows it in the list and the progress label; it is called on
        /// the uploader thread by SendCmd and Send34.
        /// </summary>
        void printStep(int step)
        {
            _log.Info(this.cmdDescrip[step]);
            // The list and the label change on the window's thread, without waiting for it.
            BeginInvoke((MethodInvoker)delegate {
            lstMessage.Items.Add(this.cmdDescrip[step]);
            // Scrolls so the newest rows show: at the designer's size 352 / 12 = 29 rows fit, so
            // with 40 items TopIndex becomes 11.
            lstMessage.TopIndex = lstMessage.Items.Count - (lstMessage.Height / lstMessage.ItemHeight);
            lb_progress.Text = this.cmdDescrip[step];
            });
        }

        /// <summary>
        /// Reports transfer progress as record index out of listSendData.Count, with two decimals:
        /// index 5 of 200 gives 2.50%.
        /// </summary>
        void printFrame(int index)
        {
            string result = string.Format("发送第{0}帧数据 一共{1}帧数据，进度{2}%", index, this.listSendData.Count,
                (index * 100.0 / this.listSendData.Count).ToString("f2"));
            _log.Info(result);
            BeginInvoke((MethodInvoker)delegate {
            lstMessage.Items.Add(result);
            lstMessage.TopIndex = lstMessage.Items.Count - (lstMessage.Height / lstMessage.ItemHeight);
            lb_progress.Text = result;
            });
        }

        /// <summary>
        /// Builds a fixed frame of NodeID, 0x03, NodeID, 0x01, 0xC1 and 0xFF padding, waits one
        /// second, then sends the 0x3D header. SendCmd builds step 6 from SendCmdList instead, with
        /// 0x22 as the third byte. Always returns an empty string.
        /// </summary>
        private string Send22()
        {
            SendCmdByte = 0x22;
            long lStatus;

            // CAN message definition
            icsSpyMessage TxCANMessage = new icsSpyMessage();

            // CAN Msg
            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = 0x3C;
            TempMessageJ1850.NumberBytesData = 9;

            byte[] frameData = new byte[8];

            frameData[0] = this.NodeID;
            frameData[1] = 0x03;
            frameData[2] = this.NodeID;
            frameData[3] = 0x01;
            frameData[4] = 0xC1;
            frameData[5] = 0xFF;
            frameData[6] = 0xFF;
            frameData[7] = 0xFF;

            TempMessageJ1850.Data1 = frameData[0];
            TempMessageJ1850.Data2 = frameData[1];
            TempMessageJ1850.Data3 = frameData[2];
            TempMessageJ1850.Data4 = frameData[3];
            TempMessageJ1850.Data5 = frameData[4];
            TempMessageJ1850.Data6 = frameData[5];
            TempMessageJ1850.Data7 = frameData[6];
            TempMessageJ1850.Data8 = frameData[7];
            TempMessageJ1850.AckBytes1 = CRC.CRC.LinCalcChecksum(frameData);

            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;

            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);

            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
            _log.Info("TX " + this.ByteArrToHexStr(frameData));
            Thread.Sleep(1000);
            Send3d();
            return "";
        }

        /// <summary>
        /// Sends a header with Header1 from LinCalcParity(0x27), NumberBytesData 0 and the enhanced
        /// checksum over 0xFF data, like Send3d but with no wait or header after it. Always returns
        /// an empty string.
        /// </summary>
        private string Send27()
        {
            SendCmdByte = 0x27;
            // Declare all variables
            long lStatus;

            // CAN message definition
            icsSpyMessage TxCANMessage = new icsSpyMessage();

            // CAN Msg
            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            TempMessageJ1850.NetworkID = (byte)(lNetworkID);
            TempMessageJ1850.NodeID = this.NodeID;
            TempMessageJ1850.Header1 = CRC.CRC.LinCalcParity(0x27u);
            TempMessageJ1850.NumberBytesData = 0;

            byte[] frameData = new byte[8];
            frameData[0] = 0xff;
            frameData[1] = 0xff;
            frameData[2] = 0xff;
            frameData[3] = 0xff;
            frameData[4] = 0xff;
            frameData[5] = 0xff;
            frameData[6] = 0xff;
            frameData[7] = 0xff;

            TempMessageJ1850.Data1 = frameData[0];
            TempMessageJ1850.Data2 = frameData[1];
            TempMessageJ1850.Data3 = frameData[2];
            TempMessageJ1850.Data4 = frameData[3];
            TempMessageJ1850.Data5 = frameData[4];
            TempMessageJ1850.Data6 = frameData[5];
            TempMessageJ1850.Data7 = frameData[6];
            TempMessageJ1850.Data8 = frameData[7];
            TempMessageJ1850.AckBytes1 = CRC.CRC.EnhancedLinCalcChecksum(frameData, CRC.CRC.LinCalcParity(0x27u));

            TempMessageJ1850.StatusBitField = (uint)eDATA_STATUS_BITFIELD_1.SPY_STATUS_USE_J1850_CHECKSUM;
            TempMessageJ1850.StatusBitField2 = 0;
            TempMessageJ1850.NumberBytesHeader = 1;

            icsNeoDll.ConvertJ1850toCAN(ref TxCANMessage, ref TempMessageJ1850);

            icsNeoDll.icsneoSetBitRate(m_hObject, this.BaudRate, this.lNetworkID);

            lStatus = icsNeoDll.icsneoTxMessages(m_hObject, ref TxCANMessage, Convert.ToInt32(lNetworkID), 1);
            _log.Info("TX " + this.ByteArrToHexStr(frameData));
            return "";
        }

        /// <summary>
        /// Handles pending window messages, then waits up to 5000 ms for the driver to report
        /// received messages and reads them with cmdReceive_Click; on timeout nothing is read.
        /// </summary>
        private void cmdWaitForMessageWithTimeOut_Click(System.Object sender, System.EventArgs e)
        {
            int lStatus;
            uint timeOut = 5000;

            Application.DoEvents();
            lStatus = icsNeoDll.icsneoWaitForRxMessagesWithTimeOut(m_hObject, timeOut);
            if (lStatus == 1)
            {
                this.cmdReceive_Click();
            }
        }

        /// <summary>
        /// Drains the driver's receive queue into stMessages, formats each message as one line
        /// (time, Tx or Rx, network, header and data bytes in hex) and posts it to lstMessage. For
        /// a message whose first header byte is 0x7D and whose Data1 is 0x50 or more, Data1 becomes
        /// RevCmdByte for ThreadUpLoader, and during a seed step the key is computed. It runs on
        /// the funcRecv thread.
        /// </summary>
        void cmdReceive_Click()
        {

            long lStatus;
            int lNoOfMessages = 0;
            int lNoOfErrorMsgs = 0;
            long i;
            string result;

            icsSpyMessageJ1850 TempMessageJ1850 = new icsSpyMessageJ1850();

            long lTempDataLen;

            double pctimestamp = 0;


            if (m_bPortOpen == false)
            {
                MessageBoxEx.Show("neoVI not opened");
                return;
            }
            else
            {
                // lNoOfMessages returns how many entries of stMessages were filled; the loop below
                // counts from 1, so entry i - 1 is read.
                lStatus = icsNeoDll.icsneoGetMessages(m_hObject, ref stMessages[0], ref lNoOfMessages, ref lNoOfErrorMsgs);

                if (lStatus == 1)
                {
                    for (i = 1; i <= lNoOfMessages; i++)
                    {
                        // pctimestamp receives the driver timestamp, but the line shows the PC
                        // clock at read time.
                        lStatus = icsNeoDll.icsneoGetTimeStampForMsg(m_hObject, ref stMessages[i - 1], ref pctimestamp);

                        DateTime now = DateTime.Now;
                        // Fields are not padded: 9:05:03.007 appears as 9:5:3:7.
                        result = now.Hour + ":" + now.Minute + ":" + now.Second + ":" + now.Millisecond;


                        // The status bit marks messages the device sent, so this form's own frames
                        // are listed as Tx.
                        if ((stMessages[i - 1].StatusBitField & Convert.ToInt32(eDATA_STATUS_BITFIELD_1.SPY_STATUS_TX_MSG)) > 0)
                        {
                            result += " Tx ";
                        }
                        else
                        {
                            result += " Rx ";
                        }

                        // The data count is read from the CAN form before conversion and then used
                        // to choose which converted J1850 data fields to print.
                        lTempDataLen = stMessages[i - 1].NumberBytesData;

                        icsNeoDll.ConvertCANtoJ1850Message(ref stMessages[i - 1], ref TempMessageJ1850);

                        result += "Network " + icsNeoDll.GetStringForNetworkID(TempMessageJ1850.NetworkID) + " Data : ";

                        // Up to three header bytes, then up to eight data bytes, each as
                        // upper-case hex followed by a space.
                        if (TempMessageJ1850.NumberBytesHeader >= 1)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Header1)).ToUpper() + " ";
                        }

                        if (TempMessageJ1850.NumberBytesHeader >= 2)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Header2)).ToUpper() + " ";
                        }

                        if (TempMessageJ1850.NumberBytesHeader >= 3)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Header3)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 1)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data1)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 2)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data2)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 3)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data3)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 4)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data4)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 5)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data5)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 6)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data6)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 7)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data7)).ToUpper() + " ";
                        }

                        if (lTempDataLen >= 8)
                        {
                            result += icsNeoDll.ConvertToHex(Convert.ToString(TempMessageJ1850.Data8)).ToUpper() + " ";
                        }

                        // result is passed as an argument, so each queued call shows its own line
                        // even though result is rebuilt for the next message.
                        BeginInvoke(new Action<string>(line => {
                        lstMessage.Items.Add(line);
                        lstMessage.TopIndex = lstMessage.Items.Count - (lstMessage.Height / lstMessage.ItemHeight);
                        }), result);

                        // Every listed message, sent or received, reaches this test; only header
                        // 0x7D with Data1 at 0x50 or above feeds the uploader.
                        if (TempMessageJ1850.Header1 == 0x7D)
                        {
                            if (TempMessageJ1850.Data1 >= 0x50)
                            {
                                if (this.cmdDescrip[step].Contains("seed"))
                                {
                                    // Data3 to Data6 are taken as the seed. What lands in
                                    // this.Key is the output of uds_calc_key, which SendCmd
                                    // appends unchanged to the next 27 02 request.
                                    byte[] seed = { TempMessageJ1850.Data3 , TempMessageJ1850.Data4,
                                                TempMessageJ1850.Data5 , TempMessageJ1850.Data6};
                                    CRC.CRC.uds_calc_key(seed, ref this.Key);
                                }



                                //当前case对应的返回值 
                                RevCmdByte = TempMessageJ1850.Data1;
                                // Only the part of the line from the first "7D" onward goes to the
                                // log.
                                int index = result.IndexOf("7D");
                                _log.Info(result.Substring(index, result.Length - index));
                            }
                        }

                    }
                }

                else
                {
                    MessageBoxEx.Show("Problem Reading Messages");
                    return;
                }

            }
        }
        /// <summary>
        /// Reads up to 600 pending error codes and looks each one up with icsneoGetErrorInfo. Every
        /// lookup writes into the same two builders, so after the loop they hold the text of the
        /// last code only, and nothing is shown.
        /// </summary>
        private void cmdGetErrors_Click(object sender, System.EventArgs e)
        {
            int lStatus = 0;
            int[] ErrorMessage = new int[600]; // Number of Errors to read
            int lNoOfErrors = 0;
            int lErrorContext = 0;
            int lErrorNumber = 0;
            int i2 = 0;
            int i3 = 0;
            StringBuilder szErrorMsg = new StringBuilder(256);
            StringBuilder szShortErrorMsg = new StringBuilder(256);

            i2 = 1;
            i3 = 1;
            lStatus = icsNeoDll.icsneoGetErrorMessages(m_hObject, ref ErrorMessage[0], ref lNoOfErrors);

            if (lStatus == 0)
            {
                MessageBoxEx.Show("Problem Reading Errors");
                return;
            }

            if (lNoOfErrors != 0)
            {
                for (int i = 0; i < lNoOfErrors; i++)
                {
                    lStatus = icsNeoDll.icsneoGetErrorInfo(ErrorMessage[i], szErrorMsg, szShortErrorMsg, ref i2, ref i3, ref lErrorContext, ref lErrorNumber);
                }
            }
        }

        /// <summary>
        /// Runs until aborted when the port closes or in Form1_FormClosed. An exception from one
        /// poll is dropped so that polling continues.
        /// </summary>
        private void funcRecv(object o)
        {
            while (true)
            {
                try
                {
                    // Catching Exception does not stop an abort: the runtime raises
                    // ThreadAbortException again at the end of the catch, so the loop still ends
                    // when the thread is aborted.
                    cmdReceive_Click();
                }
                catch (Exception) { }
                Thread.Sleep(receiveDelayTime);
            }
        }



        /// <summary>
        /// Opens a file dialog in the current directory with "All files" preselected, as
        /// FilterIndex 2 picks the second filter pair. On cancel the path box is cleared and the
        /// records already loaded stay.
        /// </summary>
        private void btnFileBrowser_Click(object sender, EventArgs e)
        {
            string filePath = string.Empty;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = System.Environment.CurrentDirectory; //获取或设置文件对话框显示的初始目录值
            openFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*"; //获取或设置当前文件名筛选器字符串，该字符串决定对话框的"另存为文件类型"或"文件类型"框中出现的选择内容
            openFileDialog.FilterIndex = 2;
            openFileDialog.RestoreDirectory = true; // 如果为 true，则在关闭对话框前还原当前目录；否则为 false（默认）
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                filePath = openFileDialog.FileName;
                // The new file's records replace the earlier ones. Parsing runs on its own thread,
                // so listSendData may still be filling after the dialog returns.
                listSendData.Clear();
                Thread ts = new Thread(new ParameterizedThreadStart(parserFile));
                ts.Start(filePath);
            }
            tb_FilePath.Text = filePath;
        }

        /// <summary>
        /// Reads the whole file with the system default encoding and keeps each S1, S2 or S3 line
        /// in order. A file under 10 characters adds nothing. A file with LF-only line ends stays
        /// one entry, and if it starts with S0 nothing is kept.
        /// </summary>
        private void parserFile(object o)
        {
            string textPath = (string)o;
            System.IO.StreamReader sr = new System.IO.StreamReader(textPath, Encoding.Default);
            String strAll = sr.ReadToEnd();
            sr.Close();
            if (strAll.Length < 10)
            {
                MessageBoxEx.Show("Empty file!");
            }
            else
            {
                // Lines are split on CR LF only.
                string[] dataStr = strAll.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in dataStr)
                {
                    // Only S1, S2 and S3 data records are kept; S0 headers and S7 to S9
                    // terminators are dropped.
                    if (str.StartsWith("S1") || str.StartsWith("S2") || str.StartsWith("S3"))
                        listSendData.Add(str);
                }
            }
        }

        /// <summary>
        /// Formats each byte as two upper-case hex digits plus a space, so {0x3C, 0x06} gives "3C
        /// 06 "; null gives an empty string.
        /// </summary>
        public string ByteArrToHexStr(byte[] byteArray)
        {
            string hexString = string.Empty;
            if (byteArray != null)
            {
                for (int i = 0; i < byteArray.Length; i++)
                {
                    hexString += byteArray[i].ToString("X2");
                    hexString += " ";
                }
            }
            return hexString;
        }

        /// <summary>
        /// Turns pairs of hex digits into bytes: "0A1B" gives {0x0A, 0x1B}, and an odd last digit
        /// is dropped, so "0A1" gives {0x0A}. A pair that is not hex ends the loop silently,
        /// leaving that byte and all later ones as zero.
        /// </summary>
        public static byte[] HexStrToByteArr(string hexString)
        {
            int count = hexString.Length / 2;
            byte[] byteArr = new byte[count];
            try
            {
                for (int i = 0; i < count; ++i)
                {
                    byteArr[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
                }
            }
            catch
            {
            }

            return byteArr;
        }

        /// <summary>
        /// Aborts the uploader and the receive thread when the window closes, so neither keeps
        /// sending or reading after the form is gone.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.t != null)
                t.Abort();

            if (this.ThreadRecv != null)
                ThreadRecv.Abort();
        }
    }
}
