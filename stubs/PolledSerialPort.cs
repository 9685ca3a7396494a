// Stand-in for the parts of System.IO.Ports.SerialPort that Mono 6.8 lacks: ReceivedBytesThreshold
// throws NotImplementedException and DataReceived is never raised. Compiled into the program as
// the type of mainForm.serialPort. Only on Mono it keeps the threshold itself and raises its own
// DataReceived by polling BytesToRead; on .NET Framework every member goes to the base class.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Sony.PelraVia.DWX.Updater
{
    public class PolledSerialPort : SerialPort
    {
        static readonly bool onMono = Type.GetType("Mono.Runtime") != null;
        int threshold = 1;
        Thread poller;
        volatile bool polling;
        SerialDataReceivedEventHandler handlers;

        public PolledSerialPort(System.ComponentModel.IContainer container) : base(container) { }

        public new int ReceivedBytesThreshold
        {
            get { return onMono ? threshold : base.ReceivedBytesThreshold; }
            set { if (onMono) threshold = value; else base.ReceivedBytesThreshold = value; }
        }

        public new event SerialDataReceivedEventHandler DataReceived
        {
            add { if (onMono) handlers += value; else base.DataReceived += value; }
            remove { if (onMono) handlers -= value; else base.DataReceived -= value; }
        }

        public new void Open()
        {
            base.Open();
            if (!onMono) return;
            polling = true;
            poller = new Thread(Poll) { IsBackground = true };
            poller.Start();
        }

        public new void Close()
        {
            polling = false;
            if (poller != null && poller != Thread.CurrentThread) poller.Join(500);
            poller = null;
            base.Close();
        }

        void Poll()
        {
            var args = (SerialDataReceivedEventArgs)Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            while (polling)
            {
                try
                {
                    if (IsOpen && BytesToRead >= threshold && handlers != null) handlers(this, args);
                }
                catch (Exception)
                {
                    // the port was closed while polling
                }
                Thread.Sleep(5);
            }
        }
    }
}
