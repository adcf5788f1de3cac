using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Keystone.Tests
{
    /// <summary>
    /// The meter stand-in on a pseudo-terminal of its own, joined by socat; Port is the serial
    /// port name the library opens.
    /// </summary>
    public sealed class MeterLink : IDisposable
    {
        private readonly Process _socat;

        public MeterLink()
        {
            Port = Path.Combine(Path.GetTempPath(), "mc603-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo start = new ProcessStartInfo("socat");
            start.ArgumentList.Add("pty,raw,echo=0,link=" + Port);
            start.ArgumentList.Add("EXEC:dotnet " + Path.Combine(AppContext.BaseDirectory, "MeterStandIn.dll"));
            _socat = Process.Start(start);
            for (int i = 0; i < 100 && !File.Exists(Port); i++)
            {
                Thread.Sleep(50);
            }
            // The first answer waits for the stand-in to start.
            Module(10000).GetType(out System.Collections.Generic.List<byte> type);
        }

        public string Port { get; }

        public KeystoneBaseModule Module(int timeout = 2000, uint retries = 0)
        {
            KeystoneBaseModule module = new KeystoneBaseModule(Port, 1200, retries, timeout, System.IO.Ports.StopBits.Two);
            module.SetBasicAddress(63);
            return module;
        }

        public void Dispose()
        {
            _socat.Kill(true);
            _socat.WaitForExit();
            File.Delete(Port);
        }
    }
}
