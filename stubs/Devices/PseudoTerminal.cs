/*
 * A linked pair of serial pseudo-terminals made by socat (Debian package), standing in for a USB
 * serial cable: the app opens AppPath with its UART port, a simulated device serves DevicePath.
 */
using System.Diagnostics;

namespace Devices
{
    public sealed class PseudoTerminal : IDisposable
    {
        private readonly Process socat;
        private readonly DirectoryInfo dir;

        public PseudoTerminal()
        {
            dir = Directory.CreateTempSubdirectory("pty");
            AppPath = Path.Combine(dir.FullName, "app");
            DevicePath = Path.Combine(dir.FullName, "device");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={AppPath} pty,raw,echo=0,link={DevicePath}");
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!(File.Exists(AppPath) && File.Exists(DevicePath)))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("socat made no pseudo-terminals");
                Thread.Sleep(20);
            }
        }

        public string AppPath { get; }
        public string DevicePath { get; }

        public void Dispose()
        {
            if (!socat.HasExited) socat.Kill();
            socat.Dispose();
            try { dir.Delete(true); } catch (IOException) { }
        }
    }
}
