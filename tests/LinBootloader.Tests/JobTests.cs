/*
 * Runs Form1 the way a user would, through Ui: each test clicks buttons or calls private methods,
 * pumps the window until a condition holds, and then checks captions, message box texts, the list
 * of shown lines, private fields and the log. The stub interface stands in for the device and the
 * slave. The record constants are S-record lines that RuleTests also uses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace neoCSNet2003.Tests
{
    /// <summary>One test a job of the window, run on the stand-in as a user runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// S1 record with count 0x13 = 19: two address bytes (1000), 16 data bytes and one checksum
        /// byte.
        /// </summary>
        public const string Long = "S1131000000102030405060708090A0B0C0D0E0F64";
        /// <summary>
        /// S1 record with count 0x1F = 31: address 1010, 28 data bytes and a checksum.
        /// </summary>
        public const string Count1F = "S11F1010202122232425262728292A2B2C2D2E2F303132333435363738393A3BC6";
        /// <summary>
        /// S1 record with count 5: address 102C, data AA BB and a checksum.
        /// </summary>
        public const string Short = "S105102CAABB59";
        /// <summary>
        /// S2 record with count 0x0E = 14: three address bytes (012000), 10 data bytes and a
        /// checksum.
        /// </summary>
        public const string ThreeByteAddress = "S20E01200000010203040506070809A3";
        /// <summary>
        /// S3 record with count 8: four address bytes (00012000), three data bytes and a checksum.
        /// </summary>
        public const string FourByteAddress = "S3080001200011223370";

        [Fact]
        public void WindowStartsWithTheConfigValuesAndLogsTheStart()
        {
            using (Ui ui = new Ui())
            {
                Assert.Equal(30, Ui.Get(ui.Form, "pollDelayTime"));
                Assert.Equal(20, Ui.Get(ui.Form, "delayTime3d"));
                Assert.Equal((byte)0x16, Ui.Get(ui.Form, "NodeID"));
                Assert.Equal(19200, Ui.Get(ui.Form, "BaudRate"));
                Assert.Equal("打开设备", ui.Form.CmdOpenFirstDevice.Text);
            }
            Assert.Contains("program start", Ui.LogSince(0));
        }

        [Fact]
        public void OpeningShowsTheInterfaceAndClosingStopsPolling()
        {
            using (Ui ui = new Ui())
            {
                ui.Form.CmdOpenFirstDevice.PerformClick();
                Assert.Matches("^neoVI FIRE SN [0-9]+$", ui.Form.lblneoInfo.Text);
                Thread polling = (Thread)Ui.Get(ui.Form, "ThreadRecv");
                Assert.True(polling.IsAlive);

                ui.Form.CmdOpenFirstDevice.PerformClick();
                Assert.True(polling.Join(2000));
                // Keeps pumping so the timer in Ui can answer and record the box shown on closing.
                ui.Pump(() => false, 300);
                Assert.Equal(new[] { "端口打开成功", "端口关闭成功" }, ui.Boxes);
                Assert.Equal("端口关闭", ui.Form.lblneoInfo.Text);
                Assert.Equal("打开设备", ui.Form.CmdOpenFirstDevice.Text);
            }
        }

        [Fact]
        public void ChoosingAFileShowsItsPathAndKeepsTheDataRecords()
        {
            // Header (S0), count (S5) and end (S9) records are dropped. Only the S1, S2 and S3
            // data records reach listSendData, in file order.
            string file = Ui.Records("S00600004844521B", Long, "S5030001FB", ThreeByteAddress, FourByteAddress, "S9031000EC");
            using (Ui ui = new Ui { FileToPick = file })
            {
                ui.Form.btnFileBrowser.PerformClick();
                Assert.Equal(file, ((System.Windows.Forms.TextBox)Ui.Get(ui.Form, "tb_FilePath")).Text);
                List<string> records = (List<string>)Ui.Get(ui.Form, "listSendData");
                ui.Until(() => records.Count == 3);
                Assert.Equal(new[] { Long, ThreeByteAddress, FourByteAddress }, records);

                ui.FileToPick = Ui.Records(Short);
                ui.Form.btnFileBrowser.PerformClick();
                ui.Until(() => records.Count == 1);
                Assert.Equal(new[] { Short }, records);

                // A file holding only a cut-off end record yields no data records, so the window
                // reports "Empty file!".
                ui.FileToPick = Ui.Records("S9031");
                ui.Form.btnFileBrowser.PerformClick();
                ui.Until(() => ui.Boxes.Contains("Empty file!"));
            }
        }

        [Fact]
        public void UpgradeRunsEveryStepInOrderAndEndsAfterTheReset()
        {
            using (Ui ui = new Ui())
            {
                ui.Form.CmdOpenFirstDevice.PerformClick();
                Ui.Call(ui.Form, "parserFile", Ui.Records(Long, Short, ThreeByteAddress));
                ui.Form.cmdTransmit.PerformClick();
                Thread upload = (Thread)Ui.Get(ui.Form, "t");
                ui.Until(() => !upload.IsAlive, 60000);
                ui.Until(() => ui.Form.lb_progress.Text == "发送ECU重启命令");

                List<string> steps = (List<string>)Ui.Get(ui.Form, "cmdDescrip");
                List<string> expected = new List<string>();
                for (int i = 0; i < steps.Count; i++)
                {
                    // The transfer step is listed once per data record with its share of the
                    // total. With three records, n = 1, 2, 3 gives 33.33, 66.67 and 100.00
                    // percent.
                    if (steps[i] == "对 Slave传输刷新数据")
                        expected.AddRange(new[] { "33.33", "66.67", "100.00" }.Select((p, n) =>
                            string.Format("发送第{0}帧数据 一共3帧数据，进度{1}%", n + 1, p)));
                    else
                        expected.Add(steps[i]);
                }
                // Bus lines begin with the time; a step resent for a late reply shows twice.
                string[] shown = ui.Listed().Where(l => !char.IsDigit(l[0])).ToArray();
                // Adjacent repeats are collapsed so that a resent step counts once.
                Assert.Equal(expected, shown.Where((l, i) => i == 0 || shown[i - 1] != l));
                Assert.Equal(0, ui.Boxes.Count(b => b != "端口打开成功"));
            }
        }

        [Fact]
        public void BusMonitorListsEveryFrameAndLogsTheSlavesReply()
        {
            using (Ui ui = new Ui())
            {
                ui.Form.CmdOpenFirstDevice.PerformClick();
                long log = Ui.LogLength();
                // The first command, 10 03, goes out as a 3C request, then the 7D header is sent.
                // The slave answers 50 03: Header2 is the node 0x16, Header3 the length 2, and the
                // rest of the six data bytes is filled with FF.
                Ui.Call(ui.Form, "SendCmd", 0);
                const string time = @"^\d+:\d+:\d+:\d+ ";
                ui.Until(() => ui.Listed().Any(l => Regex.IsMatch(l, time + "Rx Network LIN Data : 7D 16 02 50 03 FF FF FF FF $")));
                string[] frames = ui.Listed().Where(l => Regex.IsMatch(l, time)).ToArray();
                Assert.Matches(time + "Tx Network LIN Data : 3C 16 02 10 03 FF FF FF FF $", frames[0]);
                Assert.Matches(time + "Tx Network LIN Data : 7D $", frames[1]);
                Assert.Equal(3, frames.Length);
                Assert.Contains("7D 16 02 50 03 FF FF FF FF ", Ui.LogSince(log));
            }
        }

        [Fact]
        public void ClosingTheWindowEndsBothThreads()
        {
            Thread upload, polling;
            using (Ui ui = new Ui())
            {
                ui.Form.CmdOpenFirstDevice.PerformClick();
                Ui.Call(ui.Form, "parserFile", Ui.Records(Long));
                ui.Form.cmdTransmit.PerformClick();
                upload = (Thread)Ui.Get(ui.Form, "t");
                polling = (Thread)Ui.Get(ui.Form, "ThreadRecv");
                // Leaves the window while the upload is still running, so disposing it must stop
                // both threads.
                ui.Until(() => ui.Listed().Length > 5);
            }
            Assert.True(upload.Join(2000));
            Assert.True(polling.Join(2000));
        }
    }
}
