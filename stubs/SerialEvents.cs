// Stand-in for the DataReceived signal that a serial driver gives on Windows: Mono never raises
// SerialPort.DataReceived on Linux. Started once for a scanner, it polls the scanner's open port
// and, while bytes wait, calls SerialPort's internal OnDataReceived. Used by the tests and the
// example on Mono, never by src/.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using NordeBex;

public static class SerialEvents
{
    const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly FieldInfo portField = typeof(RARDTAQRScanner).GetField("port", hidden);
    static readonly MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", hidden, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
    static readonly object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), hidden, null, new object[] { SerialData.Chars }, null);

    // Raises DataReceived once on the scanner's port, whatever waits there: a driver does so too
    // for bytes that an earlier event has already read.
    public static void Raise(RARDTAQRScanner scanner)
    {
        raise.Invoke(portField.GetValue(scanner), new object[] { args });
    }

    public static void Start(RARDTAQRScanner scanner)
    {
        if (Type.GetType("Mono.Runtime") == null)
        {
            return;
        }
        Thread thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    SerialPort port = (SerialPort)portField.GetValue(scanner);
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        Raise(scanner);
                    }
                }
                catch (Exception)
                {
                    // The port was closed while it was polled: the next round finds it gone.
                }
                Thread.Sleep(20);
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }
}
