/*
 * Opens a window with an input box above a read-only log, and echoes every scanner event to both
 * the console and the log. Text, card fields and errors come in on the serial port's thread and
 * are passed to the form with BeginInvoke. The Load handler picks a port, opens it and starts
 * SerialEvents polling, and closing the form closes the port.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NordeBex;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form { Text = "NordeBex" };
            TextBox input = new TextBox { Dock = DockStyle.Top };
            TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            // The log is added before the input box so the Fill box takes only the space left
            // below the Top box.
            form.Controls.Add(log);
            form.Controls.Add(input);
            Action<string> write = line =>
            {
                Console.WriteLine(line);
                log.AppendText(line + Environment.NewLine);
            };

            // Events come on the serial port's thread; the form writes them on its own.
            RARDTAQRScanner scanner = new RARDTAQRScanner();
            // TrimEnd drops the scan's trailing line break because write adds its own, so
            // "HELLO\r\n" is logged as one line.
            scanner.stringDataReceived += (sender, data) => form.BeginInvoke(write, "Du lieu: " + data.TrimEnd('\n', '\r'));
            scanner.objDataReceived += (sender, card) => form.BeginInvoke(write, "CCCD: " + String.Join(" | ", card.getIDNumber(), card.getOldIDNumber(),
                card.getFullName(), card.getDateOfBirth(), card.getSex(), card.getPermanentAddress(), card.getDateOfIssuance()));
            scanner.errorReceived += (sender, error) => form.BeginInvoke(write, "Loi: " + error);

            form.Load += (sender, e) =>
            {
                List<String> ports = scanner.AllComPortNames();
                write("Cac cong CYVITIX: " + String.Join(", ", ports));
                // A port given on the command line is used even if it is not listed; with no
                // argument and no listed port the name is null.
                String portName = args.Length > 0 ? args[0] : ports.Count > 0 ? ports[0] : null;
                if (portName == null)
                {
                    write("Khong co cong CYVITIX nao");
                    return;
                }
                write((scanner.OpenComPort(portName) ? "Da mo " : "Khong mo duoc ") + portName);
                // Polling starts even if the open failed; each round skips a port that is null or
                // not open.
                SerialEvents.Start(scanner);
            };
            form.Shown += (sender, e) => input.Focus();
            form.FormClosed += (sender, e) => scanner.CloseComPort();
            Application.Run(form);
        }
    }
}
