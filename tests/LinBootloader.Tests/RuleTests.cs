/*
 * Checks the CRC helpers against values worked by hand, and checks the frames that Send36 and
 * Send34 write to the log for given S-records. It also checks that a step is resent while no reply
 * comes, and the edge cases of the hex helpers.
 */
using System;
using System.Linq;
using Xunit;
using LinCrc = neoCSNet2003.CRC.CRC;

namespace neoCSNet2003.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void LinChecksumsFoldTheCarryAndTheEnhancedOneAddsTheId()
        {
            // 0xF0 + 0x20 = 0x110; folding the carry gives 0x10 + 1 = 0x11, and inverting that
            // gives 0xEE.
            byte[] carry = { 0xF0, 0x20, 0, 0, 0, 0, 0, 0 };
            Assert.Equal(0xEE, LinCrc.LinCalcChecksum(carry));
            Assert.Equal(0xEE, LinCrc.LinCalcChecksum(carry, 2));
            // With 0, nothing is summed, so the result is the inverse of zero, 0xFF.
            Assert.Equal(0xFF, LinCrc.LinCalcChecksum(carry, 0));
            // 0x4A + 0x55 = 0x9F; + 0x93 = 0x132, folded to 0x33; + 0xE5 = 0x118, folded to 0x19;
            // inverted, 0xE6.
            Assert.Equal(0xE6, LinCrc.EnhancedLinCalcChecksum(new byte[] { 0x55, 0x93, 0xE5, 0, 0, 0, 0, 0 }, 0x4A));
            byte[] poll = Enumerable.Repeat((byte)0xFF, 8).ToArray();
            Assert.Equal(0x00, LinCrc.LinCalcChecksum(poll));
            // Adding 0xFF with the carry folded leaves any sum unchanged. So the eight FF bytes
            // give the inverse of 0 (0x00) for the plain checksum and the inverse of 0x7D (0x82)
            // for the enhanced one.
            Assert.Equal(0x82, LinCrc.EnhancedLinCalcChecksum(poll, 0x7D));
        }

        [Fact]
        public void ParityMakesTheProtectedIdentifiers()
        {
            // LIN parity: bit 6 = id0^id1^id2^id4 and bit 7 = NOT(id1^id3^id4^id5). For 0x00 only
            // bit 7 is set (0x80), and for 0x01 bit 6 is set as well (0xC1).
            Assert.Equal(0x80, LinCrc.LinCalcParity(0x00));
            Assert.Equal(0xC1, LinCrc.LinCalcParity(0x01));
            Assert.Equal(0x3C, LinCrc.LinCalcParity(0x3Cu));
            // For 0x3D, id0 sets bit 6 (0x40), and bit 7 stays clear, as it does for 0x3C; so 0x3D
            // gives 0x7D.
            Assert.Equal(0x7D, LinCrc.LinCalcParity(0x3Du));
        }

        [Fact]
        public void KeyIsTheSeedShiftedThroughThePolynomialMostSignificantByteFirst()
        {
            byte[] key = new byte[4];
            LinCrc.uds_calc_key(new byte[] { 0xA5, 0xA5, 0xA5, 0xA5 }, ref key);
            Assert.Equal(new byte[] { 0x1C, 0x8C, 0x78, 0xBC }, key);
            LinCrc.uds_calc_key(new byte[] { 0x12, 0x34, 0x56, 0x78 }, ref key);
            Assert.Equal(new byte[] { 0xED, 0x13, 0xE4, 0xA0 }, key);
        }

        [Fact]
        public void TransferSendsShortRecordsInOneFrameAndLongOnesInFirstAndConsecutiveFrames()
        {
            using (Ui ui = new Ui())
            {
                long log = Ui.LogLength();
                Ui.Call(ui.Form, "Send36", JobTests.Short);
                Ui.Set(ui.Form, "frameIndex", 1);
                // The two bytes after 0x36 follow frameIndex: 00 01 at first, and 00 02 once it is
                // set to 1. The long record's 0x14 = 20 bytes go into a first frame and three
                // consecutive frames (21 to 23), and the last one is padded with FF.
                Ui.Call(ui.Form, "Send36", JobTests.Long);
                Assert.Equal(new[]
                {
                    "TX 16 06 36 00 01 AA BB 98 AD ",
                    "TX 16 10 14 36 00 02 00 01 8C ",
                    "TX 16 21 02 03 04 05 06 07 AD ",
                    "TX 16 22 08 09 0A 0B 0C 0D 88 ",
                    "TX 16 23 0E 0F 85 FF FF FF 24 ",
                }, Ui.LogSince(log).Where(l => l.StartsWith("TX 16")));
            }
        }

        [Fact]
        public void DownloadRequestCarriesTheRecordAddressAndItsHexCount()
        {
            using (Ui ui = new Ui())
            {
                long log = Ui.LogLength();
                // After the four address bytes comes the record count minus its address bytes.
                // 0x1F − 2 = 0x1D, 0x0E − 3 = 0x0B and 8 − 4 = 4.
                Ui.Call(ui.Form, "Send34", JobTests.Count1F);
                Ui.Call(ui.Form, "Send34", JobTests.ThreeByteAddress);
                Ui.Call(ui.Form, "Send34", JobTests.FourByteAddress);
                Assert.Equal(new[]
                {
                    "TX 16 10 08 34 00 00 10 10 7D ", "TX 16 21 00 00 1D FF FF FF AB ",
                    "TX 16 10 08 34 00 01 20 00 7C ", "TX 16 21 00 00 0B FF FF FF BD ",
                    "TX 16 10 08 34 00 01 20 00 7C ", "TX 16 21 00 00 04 FF FF FF C4 ",
                }, Ui.LogSince(log).Where(l => l.StartsWith("TX 16")));
            }
        }

        [Fact]
        public void StepIsSentAgainWhileNoReplyComes()
        {
            using (Ui ui = new Ui())
            {
                long log = Ui.LogLength();
                // No port is open here, so no reply comes, and the first command is resent while
                // step stays at 0.
                ui.Form.cmdTransmit.PerformClick();
                ui.Until(() => Ui.LogSince(log).Count(l => l == "TX 16 02 10 03 FF FF FF FF ") >= 3);
                Assert.Equal(0, Ui.Get(ui.Form, "step"));
            }
        }

        [Fact]
        public void HexHelpersKeepTheirDocumentedEdges()
        {
            using (Form1 form = new Form1())
            {
                // A value that does not fit gives 0, while a bad hex digit throws.
                Assert.Equal(0, Ui.Call(form, "ConvertFromHex", "1FFFFFFFF"));
                Assert.Throws<FormatException>(() => Ui.Call(form, "ConvertFromHex", "G1"));
                // The odd trailing nibble is dropped.
                Assert.Equal(new byte[] { 0x0A }, Form1.HexStrToByteArr("0A1"));
                // The bad pair and the pair after it both come out as 0, and the length stays
                // three.
                Assert.Equal(new byte[] { 0x0A, 0, 0 }, Form1.HexStrToByteArr("0AZZ01"));
                Assert.Equal("", form.ByteArrToHexStr(null));
                Assert.Equal("01 FF ", form.ByteArrToHexStr(new byte[] { 0x01, 0xFF }));
            }
        }
    }
}
