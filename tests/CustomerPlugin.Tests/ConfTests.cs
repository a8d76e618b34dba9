/*
 * Tests how GlobalConf collects settings. The sources are key:value lines appended to the end of
 * an executable and arguments from the command line or a -LaunchAppArgs string. Arguments are
 * looked up by name in any letter case.
 */
using System.IO;
using System.Text;
using CSharpUtils.ConfHandler;
using CustomerPlugin.Source;
using Xunit;

namespace CustomerPlugin.Tests
{
    /// <summary>
    /// Shares the install collection with InstallTests, so xUnit runs these tests one at a time
    /// with them over the same static configuration.
    /// </summary>
    [Collection("install")]
    public class ConfTests
    {
        [Fact]
        public void InjectedConfigIsReadFromExeTail()
        {
            string exe = Path.Combine(Path.GetTempPath(), "injected-installer.exe");
            File.WriteAllText(exe, "MZ" + new string('\0', 100) + "\nDC:in\ncxp_token:tok-7\nBytesToRead:45", Encoding.ASCII);

            Assert.True(GlobalConf.ReadExeInjectedConf(exe));

            Assert.Equal("in", CXPluginConf.GetInstance().GetDc());
            Assert.Equal("tok-7", CXPluginConf.GetInstance().GetCxpToken());
        }

        [Fact]
        public void CommandLineAndLaunchArgsAreFoundInAnyCase()
        {
            // With the name given twice, the later value ("2") is expected. A trailing switch with
            // no value is expected not to count as an argument.
            GlobalConf.InitConf(new[] { "-Install-Dir", @"C:\plugin", "-retry", "1", "-Retry", "2", "-Verbose" });

            Assert.Equal(@"C:\plugin", GlobalConf.GetArg("install-dir"));
            Assert.Equal("2", GlobalConf.GetArg("retry"));
            Assert.False(GlobalConf.HasArg("verbose"));

            // The test expects pairs split at & and each pair split at its first =, so Query keeps
            // "a=b", while the bare "Flag" is not an argument.
            GlobalConf.InitConf("-LaunchAppArgs=1&App_Type=UPDATE&Query=a=b&Flag&");

            Assert.Equal("UPDATE", GlobalConf.GetArg("app_type"));
            Assert.Equal("a=b", GlobalConf.GetArg("query"));
            Assert.False(GlobalConf.HasArg("flag"));
        }
    }
}
