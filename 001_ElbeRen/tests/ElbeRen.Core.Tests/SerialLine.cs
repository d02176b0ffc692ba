/*
 * Starts socat with two raw, non-echoing pseudo-terminals linked inside a fresh temporary folder,
 * waits for both links to appear, and exposes the pty paths they point to; disposing kills socat,
 * waits for it to exit, and deletes the folder.
 */
using System.Diagnostics;

namespace ElbeRen.Core.Tests
{
    /// <summary>
    /// A serial line for one test: a socat pty pair; the program opens HostPort, the device stand-in
    /// DevicePort.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("serial-line").FullName;
        private readonly Process socat;

        public string HostPort { get; }
        public string DevicePort { get; }

        public SerialLine()
        {
            string host = Path.Combine(folder, "host");
            string device = Path.Combine(folder, "device");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={host} pty,raw,echo=0,link={device}");
            // Polls at most 500 times 10 ms, about five seconds; if the links never appear the
            // loop just ends and the lines below run anyway.
            for (int i = 0; i < 500 && !(File.Exists(host) && File.Exists(device)); i++)
            {
                Thread.Sleep(10);
            }
            // Passing true follows the link chain to the final pty, so the ports are opened by
            // their real device names.
            HostPort = File.ResolveLinkTarget(host, true).FullName;
            DevicePort = File.ResolveLinkTarget(device, true).FullName;
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
