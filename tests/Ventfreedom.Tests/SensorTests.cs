using System;
using System.Net;
using System.Text;
using System.Threading;
using Ventfreedom.Core;
using Xunit;

namespace Ventfreedom.Tests
{
    public class SensorTests
    {
        static string Node(string text, string value, string id, string type = "Temperature") =>
            "{\"id\":1,\"Text\":\"" + text + "\",\"Min\":\"30,0 °C\",\"Value\":\"" + value + "\",\"Max\":\"99,0 °C\"," +
            "\"SensorId\":\"" + id + "\",\"Type\":\"" + type + "\",\"ImageURL\":\"images/transparent.png\",\"Children\":[]}";

        // A LibreHardwareMonitor data.json: a CPU with a hotter core than its package, a GPU and a board.
        static readonly string DataJson =
            "{\"id\":0,\"Text\":\"Sensor\",\"Children\":[{\"id\":2,\"Text\":\"Intel Core i7\",\"Children\":[" +
            Node("CPU Core #1", "81,0 °C", "/intelcpu/0/temperature/0") + "," +
            Node("CPU Package", "64,5 °C", "/intelcpu/0/temperature/8") + "," +
            Node("CPU Total", "97,0 %", "/intelcpu/0/load/0", "Load") + "]}," +
            Node("GPU Core", "95,0 °C", "/gpu-nvidia/0/temperature/0") + "," +
            Node("Temperature #1", "99,0 °C", "/lpc/nct6798d/0/temperature/0") + "]}";

        [Fact]
        public void DataJsonPicksThePackageAndLeavesGpuAndBoardOut()
        {
            var r = CoreSensors.DoJson(DataJson, "LibreHardwareMonitor");
            Assert.Equal(64.5, r.Celsius);
            Assert.Equal("CPU · CPU Package", r.Name);
            Assert.True(r.Verified);
            Assert.Null(CoreSensors.DoJson(Node("GPU Core", "95,0 °C", "/gpu-nvidia/0/temperature/0"), "LibreHardwareMonitor"));
        }

        [Fact]
        public void HwInfoBlockGivesTheHottestCoreWhenThereIsNoPackage()
        {
            const int first = 64, size = 300;
            var entries = new (uint type, string original, string user, double value)[]
            {
                (1, "Core 0", "", 70),
                (1, "Core 1", "Core 1", 76.5),
                (1, "GPU Temperature", "", 90),
                (2, "CPU Core Voltage", "", 1.2),
            };
            var mem = new byte[first + size * entries.Length];
            BitConverter.GetBytes(0x48576953u).CopyTo(mem, 0);
            BitConverter.GetBytes((uint)first).CopyTo(mem, 32);
            BitConverter.GetBytes((uint)size).CopyTo(mem, 36);
            BitConverter.GetBytes((uint)entries.Length).CopyTo(mem, 40);
            for (int i = 0; i < entries.Length; i++)
            {
                int p = first + i * size;
                BitConverter.GetBytes(entries[i].type).CopyTo(mem, p);
                Encoding.ASCII.GetBytes(entries[i].original).CopyTo(mem, p + 12);
                Encoding.ASCII.GetBytes(entries[i].user).CopyTo(mem, p + 140);
                BitConverter.GetBytes(entries[i].value).CopyTo(mem, p + 284);
            }

            var r = CoreSensors.DoHwInfo(mem);
            Assert.Equal(76.5, r.Celsius);
            Assert.Equal("CPU · Core 1", r.Name);
            Assert.Equal("HWiNFO", r.Source);

            mem[0] = 0;   // not HWiNFO's header
            Assert.Null(CoreSensors.DoHwInfo(mem));
        }

        [Fact]
        public void CelsiusRefusesWhatIsNotATemperature()
        {
            Assert.Equal(45.5, CoreSensors.Celsius("45,5 °C"));
            Assert.Equal(98, CoreSensors.Celsius("98&deg;C"));
            Assert.Null(CoreSensors.Celsius("113 °F"));
            Assert.Null(CoreSensors.Celsius("45 % C"));
            Assert.Null(CoreSensors.Celsius("35 W C"));
            Assert.Null(CoreSensors.Celsius("3600 MHz C"));
            Assert.Null(CoreSensors.Celsius("250 °C"));
        }

        [Fact]
        public void FirmwareCodesReadTenthsAndStatusBits()
        {
            Assert.Equal(45, BiosSensors.AtkValor(0x00010000 | 45));
            Assert.Equal(45.5, BiosSensors.AtkValor(455));
            Assert.Null(BiosSensors.AtkValor(0));
            Assert.Null(BiosSensors.AtkValor(0xFFFFFFFF));

            Assert.Equal(31.3, BiosSensors.Graus(313, 0));
            Assert.Equal(45, BiosSensors.Graus(4500, -2));
            Assert.Null(BiosSensors.Graus(2, 0));
        }

        [Fact]
        public void ReadFindsLibreHardwareMonitorOnLoopbackAfterForget()
        {
            CoreSensors.Forget();
            Assert.Null(CoreSensors.Read());   // nothing serves: every source fails and pauses

            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:8085/");
                server.Start();
                var serving = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var c = server.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes(DataJson);
                            c.Response.ContentType = "application/json";
                            c.Response.OutputStream.Write(body, 0, body.Length);
                            c.Response.Close();
                        }
                    }
                    catch { }   // stopped
                }) { IsBackground = true };
                serving.Start();

                Assert.Null(CoreSensors.Read());   // the web source still waits its pause
                CoreSensors.Forget();
                var r = CoreSensors.Read();
                Assert.Equal(64.5, r.Celsius);
                Assert.Equal("LibreHardwareMonitor", r.Source);
                server.Stop();
            }
        }

        [Fact]
        public void TrustWatchRefusesLowAndStuckReadingsAndTrustsThemAgainWhenTheyMove()
        {
            var low = new TrustWatch();
            low.Observe(20, 10);
            low.Observe(21, 10);
            Assert.Equal(SensorTrust.Checking, low.State);
            low.Observe(20, 10);
            Assert.Equal(SensorTrust.TooLow, low.State);

            var busy = new TrustWatch();
            for (int i = 0; i < TrustWatch.Window; i++) busy.Observe(30, 90);
            Assert.Equal(SensorTrust.TooLow, busy.State);

            var stuck = new TrustWatch();
            for (int i = 0; i < TrustWatch.Window; i++) stuck.Observe(50, i % 2 == 0 ? 10 : 60);
            Assert.Equal(SensorTrust.Stuck, stuck.State);
            Assert.False(stuck.Trusted);
            stuck.Observe(55, 60);
            Assert.Equal(SensorTrust.Ok, stuck.State);
        }
    }
}
