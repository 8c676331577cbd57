using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace neoCSNet2003.Tests
{
    public class StartTests
    {
        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        [Fact]
        public void WindowStartsWithTheConfigValuesAndLogsTheStart()
        {
            using (Form1 form = new Form1())
            {
                Assert.Equal(30, Field(form, "pollDelayTime"));
                Assert.Equal(20, Field(form, "delayTime3d"));
                Assert.Equal((byte)0x16, Field(form, "NodeID"));
                Assert.Equal(19200, Field(form, "BaudRate"));
                Assert.Equal("打开设备", form.CmdOpenFirstDevice.Text);
            }
            string log = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "LinBootloader.log");
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("program start", reader.ReadToEnd());
        }
    }
}
