/*
 * Tests a real scanner: each test opens the port named by SCANNER_PORT, writes codes to the path
 * named by SCANNER_LINE, and expects them to come back as events. xUnit builds a new instance for
 * every test, so each test gets its own scanner, with text and error events queued in blocking
 * collections. Next waits up to five seconds for the next item, and Dispose closes the port
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NordeBex;
using Xunit;

public class ScannerTests : IDisposable
{
    /// <summary>
    /// These defaults apply when the variables are unset: Port is what the scanner opens, and Line
    /// is where Scan writes.
    /// </summary>
    static readonly string Port = Environment.GetEnvironmentVariable("SCANNER_PORT") ?? "/dev/ttyACM0";
    static readonly string Line = Environment.GetEnvironmentVariable("SCANNER_LINE") ?? "/tmp/scanner";

    readonly RARDTAQRScanner scanner = new RARDTAQRScanner();
    /// <summary>
    /// These queues carry events from the port's thread to the test thread, where Next blocks on
    /// them.
    /// </summary>
    readonly BlockingCollection<string> texts = new BlockingCollection<string>();
    readonly BlockingCollection<string> errors = new BlockingCollection<string>();

    public ScannerTests()
    {
        scanner.stringDataReceived += (sender, data) => texts.Add(data);
        scanner.errorReceived += (sender, error) => errors.Add(error);
        // Start returns without polling unless the runtime is Mono.
        SerialEvents.Start(scanner);
    }

    public void Dispose()
    {
        scanner.CloseComPort();
    }

    static void Scan(string code)
    {
        // The CRLF added here is the ending the tests expect on received text, and UTF-8 lets
        // "Nguyễn Văn A" come back unchanged.
        byte[] bytes = Encoding.UTF8.GetBytes(code + "\r\n");
        // The stream is opened and disposed for each scan, so the bytes are written out before the
        // caller waits on Next.
        using (FileStream line = new FileStream(Line, FileMode.Open, FileAccess.Write))
        {
            line.Write(bytes, 0, bytes.Length);
        }
    }

    static T Next<T>(BlockingCollection<T> events)
    {
        T item;
        Assert.True(events.TryTake(out item, 5000), "no event");
        return item;
    }

    [Fact]
    public void NonScannerPortIsRefused()
    {
        // A refused port is expected to be reported through errorReceived, not thrown.
        Assert.False(scanner.OpenComPort("COM9"));
        Assert.Equal("COM9 khong phai CYVITIX", Next(errors));

        // Giving /dev/ttyACM7 a PortName under this USB key leads the next refusal to report a
        // different error than COM9 did.
        using (RegistryKey absent = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_DA23&PID_1904\\ABSENT\\Device Parameters"))
        {
            absent.SetValue("PortName", "/dev/ttyACM7");
        }
        Assert.False(scanner.OpenComPort("/dev/ttyACM7"));
        Assert.StartsWith("Khong the khoi dong thiet bi: ", Next(errors));
    }

    [Fact]
    public void OnlyTheScannerPortIsListed()
    {
        // The listing and isValidCYVITIX are expected to agree: the scanner port is in both, and
        // /dev/ttyS0 is in neither.
        Assert.Contains(Port, scanner.AllComPortNames());
        Assert.True(scanner.isValidCYVITIX(Port));
        Assert.DoesNotContain("/dev/ttyS0", scanner.AllComPortNames());
        Assert.False(scanner.isValidCYVITIX("/dev/ttyS0"));
    }

    [Fact]
    public void ScansArriveAsTextUntilClosed()
    {
        Assert.True(scanner.OpenComPort(Port));
        Scan("HELLO");
        Assert.Equal("HELLO\r\n", Next(texts));
        Scan("Nguyễn Văn A");
        Assert.Equal("Nguyễn Văn A\r\n", Next(texts));

        scanner.CloseComPort();
        // After CloseComPort, a scan must produce no text within 500 ms.
        Scan("LATE");
        string late;
        Assert.False(texts.TryTake(out late, 500));

        Assert.True(scanner.OpenComPort(Port));
        Scan("AGAIN");
        // EndsWith rather than Equal lets the text pass even if something comes before AGAIN in
        // the same event.
        Assert.EndsWith("AGAIN\r\n", Next(texts));
        Assert.Empty(errors);
    }

    [Fact]
    public void KeyboardWedgeTypesIntoTheFocusedWindow()
    {
        Form form = new Form();
        TextBox box = new TextBox();
        BlockingCollection<Keys> keys = new BlockingCollection<Keys>();
        ManualResetEvent shown = new ManualResetEvent(false);
        // The window runs its own STA thread with a message loop, because the test thread blocks;
        // shown is set only after the box has focus.
        Thread window = new Thread(() =>
        {
            form.Controls.Add(box);
            box.KeyDown += (sender, e) => keys.Add(e.KeyCode);
            form.Shown += (sender, e) => { box.Focus(); shown.Set(); };
            Application.Run(form);
        });
        window.SetApartmentState(ApartmentState.STA);
        window.Start();
        Assert.True(shown.WaitOne(5000));
        Assert.True(scanner.OpenComPort(Port));

        Scan("HELLO");
        Next(texts);
        // Keys are drained until Enter, which the test expects at the end of each typed scan.
        while (Next(keys) != Keys.Enter)
        {
        }
        // Outside Mono the box is expected to hold "HELLO"; on Mono it is expected to stay empty.
        // Invoke reads it on the window's thread.
        Assert.Equal(Type.GetType("Mono.Runtime") == null ? "HELLO" : "", (string)form.Invoke(new Func<string>(() => box.Text)));
        Assert.False((bool)form.Invoke(new Func<bool>(Clipboard.ContainsText)));

        // An event that finds nothing buffered, as when an earlier one has read it all.
        new Thread(() => SerialEvents.Raise(scanner)).Start();
        Thread.Sleep(500);
        // With the keyboard off, text still arrives but no key may follow within 500 ms.
        scanner.isEnabledKeyboard = false;
        Scan("QUIET");
        Assert.Equal("QUIET\r\n", Next(texts));
        Keys typed;
        Assert.False(keys.TryTake(out typed, 500));
        form.Invoke(new Action(form.Close));
    }

    [Fact]
    public void IdCardCodeArrivesAsInfoCCCD()
    {
        BlockingCollection<InfoCCCD> cards = new BlockingCollection<InfoCCCD>();
        scanner.objDataReceived += (sender, data) => cards.Add(data);
        Assert.True(scanner.OpenComPort(Port));

        // The seven fields are ID, old ID, name, birth date, sex, address and issue date; the
        // empty second field becomes an old ID of "".
        Scan("079201001234||Nguyễn Văn A|01011990|Nam|12 Lê Lợi, Huế|15082021");
        Assert.Equal("079201001234||Nguyễn Văn A|01011990|Nam|12 Lê Lợi, Huế|15082021\r\n", Next(texts));
        InfoCCCD card = Next(cards);
        Assert.Equal("079201001234", card.getIDNumber());
        Assert.Equal("", card.getOldIDNumber());
        Assert.Equal("Nguyễn Văn A", card.getFullName());
        Assert.Equal("01011990", card.getDateOfBirth());
        Assert.Equal("Nam", card.getSex());
        Assert.Equal("12 Lê Lợi, Huế", card.getPermanentAddress());
        Assert.Equal("15082021", card.getDateOfIssuance());

        // Text without that layout raises only a text event, and no card may arrive within 500 ms.
        Scan("HELLO");
        Next(texts);
        Assert.False(cards.TryTake(out card, 500));
    }
}
