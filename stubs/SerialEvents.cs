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
    public static void Start(RARDTAQRScanner scanner)
    {
        if (Type.GetType("Mono.Runtime") == null)
        {
            return;
        }
        BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        FieldInfo portField = typeof(RARDTAQRScanner).GetField("port", hidden);
        MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", hidden, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
        object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), hidden, null, new object[] { SerialData.Chars }, null);
        Thread thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    SerialPort port = (SerialPort)portField.GetValue(scanner);
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        raise.Invoke(port, new object[] { args });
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
