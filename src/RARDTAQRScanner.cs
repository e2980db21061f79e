using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace NordeBex
{
    public class RARDTAQRScanner
    {
        public delegate void DataReceivedEventHandler(object sender, string data);
        public delegate void ObjDataReceivedEventHandler(object sender, InfoCCCD data);

        private SerialPort port;

        public event ObjDataReceivedEventHandler objDataReceived;
        public event DataReceivedEventHandler stringDataReceived;
        public event DataReceivedEventHandler errorReceived;
        private const String RAR_DTA_PID = "1904";
        private const String RAR_DTA_VID = "DA23";

        public bool isEnabledKeyboard = true;

        public List<String> AllComPortNames()
        {

            List<String> matchedPortNames = new List<string>();
            foreach (string friendlyName in SerialPort.GetPortNames()) {

                if (IsVidPidMatchFound(friendlyName, RARDTAQRScanner.RAR_DTA_VID, RARDTAQRScanner.RAR_DTA_PID))
                {
                    matchedPortNames.Add(friendlyName);
                }
            }
            return matchedPortNames;
        }

        private bool IsVidPidMatchFound(string szFriendlyComPortName, string szVid, string szPid)
        {
            // This function determines if a match is found for the passed in VID/PID and port name.  It does this
            // by querying the registry and examining all the fields under the USB key.
            // Returns:
            //        true     - if a match is found
            //        false    - match not found or an error was encountered
            try
            {
                // The pattern is anchored at the start and the dot matches any one character,
                // usually the '&' in a name such as "VID_DA23&PID_1904". The match ignores case.
                string szPattern = string.Format(@"^VID_{0}.PID_{1}", szVid, szPid);
                Regex RxPattern = new Regex(szPattern, RegexOptions.IgnoreCase);
                // Get array of all the USB devices which has previously been installed on the host

                using RegistryKey rkEnum = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");

                foreach (string device in rkEnum.GetSubKeyNames())
                {
                    using RegistryKey rkDevice = rkEnum.OpenSubKey(device);

                    foreach (string instance in rkDevice.GetSubKeyNames())
                    {
                        if (RxPattern.Match(instance).Success)
                        {
                            using RegistryKey rkInstance = rkDevice.OpenSubKey(instance);
                            foreach (string key in rkInstance.GetSubKeyNames())
                            {
                                using RegistryKey rkFinal = rkInstance.OpenSubKey(key);
                                using RegistryKey rkPortName = rkFinal.OpenSubKey("Device Parameters");
                                // A port counts as a match only when some instance of a device
                                // with this VID/PID has this exact PortName under "Device
                                // Parameters"; an instance without that subkey is passed over.
                                if (szFriendlyComPortName.Equals((string)rkPortName?.GetValue("PortName")))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while walking the registry, such as a missing Enum key, is
                // reported here and the method returns false.
                onErrorReceived("Co loi khi check PID/VID" + ex.Message);
            }

            return false;    // No match found.
        }

        private void GetProductId(SerialPort deviceSession)
        {
            try
            {
                String productIdCommand = "04 A3 04 00 FF 55";
                byte[] productIdInByte = StringToByteArray(productIdCommand);
                deviceSession.Write(productIdInByte, 0, productIdInByte.Length);
            }
            catch (Exception ex)
            {
                onErrorReceived("Khong nhan dien duoc ID: " + ex.Message);
            }
        }

        public void CloseComPort()
        {
            try
            {
                if (port != null)
                {
                    // Detach the handler first so that no event arrives while the port is being
                    // torn down.
                    port.DataReceived -= Port_DataReceived;
                    port.Dispose();
                    port.Close();
                }
            }
            catch (System.IO.IOException ex)
            {
                onErrorReceived("Khong the dong thiet bi: " +ex.Message);
            }
            // The field is cleared even if closing failed, so a later open always starts with a
            // new port.
            port = null;
        }

        public bool isValidCYVITIX(String portName)
        {
            // Check PID/ VID 
            return IsVidPidMatchFound(portName, RAR_DTA_VID, RAR_DTA_PID);
        }


        public bool OpenComPort(String portName)
        {
            // Check PID/ VID 
            if (!isValidCYVITIX(portName))
            {
                onErrorReceived(portName + " khong phai CYVITIX");
                return false;
            }


            try
            {
                port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
                port.DataReceived += Port_DataReceived;
                // Timeouts are set after Open, so they do not apply to the open call itself.
                port.Open();
                port.WriteTimeout = 1000;
                port.ReadTimeout = 3000;
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                onErrorReceived("Khong the khoi dong thiet bi: " + ex.Message);
                return false;
            }
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The short wait lets the rest of the scan arrive, so one code is usually read in
                // a single event rather than in fragments.
                Thread.Sleep(100);
                SerialPort sp = (SerialPort)sender;
                // Reads only what is buffered at this moment. Bytes that arrive later raise a new
                // event and are delivered as a separate string; an event that finds nothing
                // buffered, because an earlier one has read it, delivers nothing.
                byte[] data = new byte[sp.BytesToRead];
                if (data.Length == 0)
                {
                    return;
                }
                sp.Read(data, 0, data.Length);
                // A multi-byte UTF-8 character split across two reads decodes as replacement
                // characters.
                var allDataString = Encoding.UTF8.GetString(data);
                onStringDataReceived(allDataString);
                String[] fields = allDataString.TrimEnd('\n').TrimEnd('\r').Split('|');
                if (fields.Length == 7)
                {
                    onObjDataReceived(new InfoCCCD(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6]));
                }
            }
            catch(System.Exception ex) {
                onErrorReceived("Khong doc duoc QR code: " + ex.Message);
            }
        }

        private static String Decrypt(String encrypted, String key)
        {
            char[] decrypted = new char[encrypted.Length];
            for (int i = 0; i < encrypted.Length; i++)
            {
                // Subtracts the key character at the same position, wrapping the key when it is
                // shorter than the input, then takes the remainder modulo 128. C# keeps the sign
                // of the dividend, so a negative difference stays negative and casts to a high
                // char value.
                char decryptedChar = (char)((encrypted[i] - key[i % key.Length]) % 128); // encrypted - key % 128
                decrypted[i] = decryptedChar;
            }
            return new String(decrypted);
        }

        private byte[] StringToByteArray(string hex)
        {
            // Spaces are only separators. The remaining text must be pairs of hex digits; an odd
            // trailing digit is dropped, and a non-hex pair throws FormatException.
            hex = hex.Replace(" ", "");
            int NumberChars = hex.Length / 2;
            byte[] bytes = new byte[NumberChars];
            for (int i = 0; i < NumberChars; i++)
            {
                // Example: "04 A3 04 00 FF 55" becomes the 6 bytes 0x04, 0xA3, 0x04, 0x00, 0xFF,
                // 0x55.
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        protected virtual void onObjDataReceived(InfoCCCD data)
        {
            objDataReceived?.Invoke(this, data);
        }

        protected virtual void onStringDataReceived(String data)
        {
            // Subscribers are notified before any keyboard output, and both run on the serial
            // port's event thread.
            stringDataReceived?.Invoke(this, data);

            if (isEnabledKeyboard)
            {
                // Removes trailing '\n' characters first, then '\r'. A "\r\n" ending is fully
                // stripped, but "\n\r" keeps the '\n'.
                String dataKeyboard = data.TrimEnd('\n').TrimEnd('\r');
                // The Clipboard requires an STA thread, and the port event thread is not
                // guaranteed to be one, so the paste runs on a dedicated thread.
                Thread thread = new Thread(() =>
                {
                    Clipboard.Clear();
                    Clipboard.SetText(dataKeyboard);
                    SendKeys.SendWait("^v");
                    SendKeys.SendWait("{ENTER}");
                    // The clipboard's previous contents are not restored; it is left empty after
                    // each paste.
                    Clipboard.Clear();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Join blocks the port event until the paste and Enter have been sent, so codes
                // are pasted one at a time.
                thread.Join();
            }
        }

        protected virtual void onErrorReceived(String error)
        {
            errorReceived?.Invoke(this, error);
        }
    }
}
