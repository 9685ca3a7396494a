using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>A pair of joined pseudo-terminals made by socat: A for the program, B for the other end.</summary>
    sealed class Pty : IDisposable
    {
        public readonly string A, B;
        readonly Process socat;

        public Pty()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            A = Path.Combine(dir, "A");
            B = Path.Combine(dir, "B");
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            if (!socat.HasExited) socat.Kill();
        }
    }
}
