/*
 * Logs two distinct messages through the shared Logger, then reads the file back in UTF-8 to check
 * that each is its own INFO line, in call order.
 */
using System;
using System.IO;
using System.Text;
using BkLogger;
using Xunit;

namespace ArtikNetworkMode.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InfoAppendsEachMessageToTheLogFile()
        {
            // A fresh Guid keeps each message unique, because the appended file keeps lines from
            // earlier runs.
            string first = "Network Mode 로 동작중입니다. " + Guid.NewGuid();
            string second = "연결 실패 " + Guid.NewGuid();

            Logger.Instance.Info(first);
            Logger.Instance.Info(second);

            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArtikNetworkMode.log"), Encoding.UTF8);
            Assert.Contains(" INFO " + first + Environment.NewLine, log);
            Assert.Contains(" INFO " + second + Environment.NewLine, log);
            Assert.True(log.IndexOf(first) < log.IndexOf(second));
        }
    }
}
