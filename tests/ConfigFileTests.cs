/*
 * Checks that constructing an MBRTUMaster creates modbconf.xml beside the library assembly with
 * the default timeouts when the file is missing, and takes its three timeouts from the file when
 * it is present.
 */
using System.IO;
using Xunit;

namespace LannoRel.Modbus.Tests
{
    /// <summary>
    /// modbconf.xml beside the library: written with the defaults when missing, read when present.
    /// </summary>
    public class ConfigFileTests
    {
        [Fact]
        public void TimeoutsAreWrittenWhenMissingAndReadWhenPresent()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(MBMaster).Assembly.Location), "modbconf.xml");
            // Any existing file's text is kept so the finally block can put it back; null marks
            // that there was no file.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                File.Delete(file);
                // The constructor alone is expected to write the file; the instance is not used.
                new MBRTUMaster();
                string written = File.ReadAllText(file);
                Assert.Contains("TIME_OUT_CONFIG=\"2400\"", written);
                Assert.Contains("TIME_OUT_SEARCH=\"400\"", written);
                Assert.Contains("TIME_OUT_READ_WRITE=\"800\"", written);

                File.WriteAllText(file, "<MODBUS_LIB_CONFIG TIME_OUT_CONFIG=\"3000\" TIME_OUT_SEARCH=\"500\" TIME_OUT_READ_WRITE=\"900\" />");
                MBRTUMaster master = new MBRTUMaster();
                Assert.Equal(3000, master.ResponseTimeoutConfig);
                Assert.Equal(500, master.ResponseTimeoutSearch);
                Assert.Equal(900, master.ResponseTimeoutReadWrite);
                Assert.IsType<MBRTUTransport>(master.RtuTransport);
            }
            finally
            {
                // With no original file, the one the test made is removed; otherwise the saved
                // text is restored.
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            }
        }
    }
}
