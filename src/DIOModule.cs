/*
 * Drives a digital input/output module over either a serial port or a USB HID device, with
 * baglanti choosing between them once IOTipi is 2. Settings come from DIOIP.dat in the startup
 * folder. OpenDIO loads them and creates the port or HID object. ConnectDIO opens that object,
 * queries it and binds the Pins delegates to the matching set and clear methods. CloseDIO and
 * ReconnectDIO tear that state down or rebuild it. Reads update readOld and readNew, which
 * DIChanged and GetPin use, while successful writes through WriteDio and the pin methods record
 * their byte in lastOutput, so pin changes are built on that byte rather than on a read-back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

///Altazo USB HID IO Controller için kontrol sınıfı

namespace PELVERIA
{

    public class DIOModule
    {
        /// <summary>
        /// Network address and port, like most public fields down to comport, are written by
        /// WriteValues and overwritten by ReadValues from DIOIP.dat.
        /// </summary>
        public string ip = "127.0.0.1";
        public short port = 80;
        short modulename = 1;
        /// <summary>
        /// Set by ConnectDIO and by OnDeviceChange; WriteHIDDio and WriteSerialDio refuse to write
        /// while it is false.
        /// </summary>
        public bool connected = false;
        public int delay = 4000;
        public int trigdelay = 500;
        public int waveDuration = 50;
        public int readMethod = 0;
        public string IOName = "IO Master";
        public byte[] InputBytes = new byte[15];
        public byte[] bydo = new byte[15];
        public bool Active = false;
        /// <summary>
        /// OpenDIO, ConnectDIO, ReadDio and WriteDio act only when this is 2, where baglanti 1
        /// picks the serial port and any other value the HID device; SetPin and ClearPin route 2 to
        /// the HID methods and 3 to the serial ones.
        /// </summary>
        public int IOTipi = 2;
        public byte triggerSignal = 0;
        public byte successCode = 0;
        public byte failCode = 0;
        public string Action = "";
        public string comport = "COM0";
        public int baglanti = 0;
        /// <summary>
        /// Handed to the USBDIO constructor when OpenDIO builds the HID object.
        /// </summary>
        public IntPtr winHandle;
        /// <summary>
        /// Cached pin states whose set and clear delegates are assigned in ConnectDIO according to
        /// the connection kind.
        /// </summary>
        public IOPins Pins = new IOPins();

        // DebugList private extensions
        private bool fSilent = true;
        /// <summary>
        /// Each of the five debug properties stores its value and, when the HID object exists,
        /// pushes all five to it together. Values set while hidUSB is null, as during the
        /// ReadValues call at the start of OpenDIO, reach the device when ConnectDIO calls
        /// SetPreferences.
        /// </summary>
        public bool Silent
        {
            get { return fSilent; }
            set
            {
                fSilent = value;
                if (hidUSB != null) hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
            }
        }
        private bool fDebug = true;
        public bool Debug
        {
            get { return fDebug; }
            set
            {
                fDebug = value;
                if (hidUSB != null) hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
            }
        }
        private bool fDebugInputs = false;
        public bool DebugInputs
        {
            get { return fDebugInputs; }
            set
            {
                fDebugInputs = value;
                if (hidUSB != null) hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
            }
        }
        private bool fDebugOutputs = false;
        public bool DebugOutputs
        {
            get { return fDebugOutputs; }
            set
            {
                fDebugOutputs = value;
                if (hidUSB != null) hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
            }
        }
        private int fDebugCount = 512;
        public int DebugCount
        {
            get { return fDebugCount; }
            set
            {
                fDebugCount = value;
                if (hidUSB != null) hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
            }
        }

        internal List<string> GetDebugList()
        {
            return Hid.DebugLines;
        }

        //USB Component 
        public delegate void dDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e);
        public dDataReceived ComDataReceived = null;

        public delegate bool dSetPinVal(byte pinNo);
        public delegate bool dClearPinVal(byte pinNo);

        private USBDIO hidUSB;
        DeviceManagement MyDeviceManagement = new DeviceManagement();

        /// <summary>
        /// Handles a device-change window message: on arrival of the device whose path matches the
        /// HID object, it drops and re-finds the handle; on removal, it marks the module
        /// disconnected. Any exception is written to the debug list instead of being thrown.
        /// </summary>
        internal void OnDeviceChange(Message m)
        {
            try
            {
                if (m.WParam.ToInt32() == DeviceManagement.DBT_DEVICEARRIVAL) //bir device bağlanıldı
                {
                    Hid.DebugInsert("Bilgisayara bir USB Device Bağlandı.");
                    // Other USB devices coming or going only produce the first log line.
                    if (MyDeviceManagement.DeviceNameMatch(m, hidUSB.myDevicePathName))
                    {
                        Hid.DebugInsert("Altazo USB / Serial IO Controller Bağlandı.");
                        // The old handle is closed before FindTheHid so the re-plugged device is
                        // opened fresh, and connected follows whether it was found.
                        hidUSB.CloseCommunications();
                        connected = hidUSB.FindTheHid();
                    }
                }
                else if (m.WParam.ToInt32() == DeviceManagement.DBT_DEVICEREMOVECOMPLETE) //bu modüle bağlı olan device düşürüldü
                {
                    Hid.DebugInsert("Bilgisayardan bir USB Device Çıkartıldı.");
                    if (MyDeviceManagement.DeviceNameMatch(m, hidUSB.myDevicePathName))
                    {
                        Hid.DebugInsert("Altazo USB / Serial IO Controller Çıkartıldı.");
                        hidUSB.myDeviceDetected = false;
                        connected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Hid.DebugInsert("OnDeviceChange Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Parses DIOIP.dat as key=value lines, matching keys case-insensitively; unknown keys are
        /// ignored and a missing file leaves every field unchanged. A value that fails to convert
        /// throws out of this method.
        /// </summary>
        public void ReadValues()
        {
            string fileStr = Application.StartupPath + @"\DIOIP.dat";
            if (File.Exists(fileStr))
            {
                StreamReader f = new StreamReader(fileStr);
                string str;
                string strVal = "";
                string strParam = "";
                while ((str = f.ReadLine()) != null)
                {
                    // Lines need a non-empty key before the first '='; lines without '=' are
                    // skipped, including the comment header WriteValues writes.
                    if (str != "" && str.IndexOf("=") > 0)
                    {
                        if (str.IndexOf(';') == 0) continue; //; ise komment satırı
                        // The value is the text after the first '='; anything after a second '='
                        // is dropped.
                        string[] strArr = str.Split('=');
                        strVal = strArr[1];
                        strParam = strArr[0].ToLowerInvariant();
                        switch (strParam)
                        {
                            case "ip":
                                ip = strVal;
                                break;
                            case "port":
                                port = Convert.ToInt16(strVal);
                                break;
                            case "modulename":
                                modulename = Convert.ToInt16(strVal);
                                break;
                            case "comport":
                                comport = strVal;
                                break;
                            case "iotipi":
                                IOTipi = Convert.ToByte(strVal);
                                break;
                            case "triggersignal":
                                triggerSignal = Convert.ToByte(strVal);
                                break;
                            case "active":
                                Active = Convert.ToBoolean(strVal);
                                break;
                            case "readperiod":
                                readPeriod = Convert.ToInt32(strVal);
                                break;
                            case "action":
                                Action = strVal;
                                break;
                            case "successcode":
                                successCode = Convert.ToByte(strVal);
                                break;
                            case "failcode":
                                failCode = Convert.ToByte(strVal);
                                break;
                            case "delay":
                                delay = Convert.ToInt32(strVal);
                                break;
                            case "trigdelay":
                                trigdelay = Convert.ToInt32(strVal);
                                break;
                            case "waveduration":
                                waveDuration = Convert.ToInt32(strVal);
                                break;
                            case "readmethod":
                                readMethod = Convert.ToInt32(strVal);
                                break;
                            case "connection":
                                baglanti = Convert.ToInt32(strVal);
                                break;

                            // Debug için parametrelerin set edildiği kısım
                            case "silent":
                                // These go through the properties, so they reach the HID object
                                // immediately if it already exists.
                                Silent = Convert.ToBoolean(strVal);
                                break;
                            case "debug":
                                Debug = Convert.ToBoolean(strVal);
                                break;
                            case "debuginputs":
                                DebugInputs = Convert.ToBoolean(strVal);
                                break;
                            case "debugoutputs":
                                DebugOutputs = Convert.ToBoolean(strVal);
                                break;
                            case "debugcount":
                                DebugCount = Convert.ToInt32(strVal);
                                break;
                        }
                    }
                }
                f.Close();
            }
        }

        /// <summary>
        /// Rewrites DIOIP.dat from scratch with every key ReadValues understands, so a save
        /// followed by a load restores the same values; booleans are written as True or False,
        /// which Convert.ToBoolean reads back.
        /// </summary>
        public void WriteValues()
        {
            string fileStr = Application.StartupPath + @"\DIOIP.dat";
            StreamWriter f = new StreamWriter(fileStr);
            // Header lines start with ';' and hold no '=', so ReadValues skips them.
            f.WriteLine(";Altazo Digital Input Output Modul Ayar Dosyasi");
            f.WriteLine(";Erişim Yazılım Versiyonu : 3.2");
            f.WriteLine(";Erişim Yazılımı Güncelleme : 1 Kasim 2011");
            f.WriteLine(";Kayit Tarihi : " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            f.WriteLine(";");
            f.WriteLine("ip=" + ip);
            f.WriteLine("port=" + port.ToString());
            f.WriteLine("modulename=" + modulename.ToString());
            f.WriteLine("iotipi=" + IOTipi.ToString());
            f.WriteLine("comport=" + comport.ToString());
            f.WriteLine("triggersignal=" + triggerSignal.ToString());
            f.WriteLine("active=" + Active.ToString());
            f.WriteLine("readperiod=" + readPeriod.ToString());
            f.WriteLine("action=" + Action);
            f.WriteLine("successcode=" + successCode.ToString());
            f.WriteLine("failcode=" + failCode.ToString());
            f.WriteLine("delay=" + delay.ToString());
            f.WriteLine("trigdelay=" + trigdelay.ToString());
            f.WriteLine("waveduration=" + waveDuration.ToString());
            f.WriteLine("readmethod=" + readMethod.ToString());
            f.WriteLine("connection=" + baglanti.ToString());

            //debug kısmı
            f.WriteLine("silent=" + Silent.ToString());
            f.WriteLine("debug=" + Debug.ToString());
            f.WriteLine("debuginputs=" + DebugInputs.ToString());
            f.WriteLine("debugoutputs=" + DebugOutputs.ToString());
            f.WriteLine("debugcount=" + DebugCount.ToString());

            f.Close();
        }

        // Seri Port Desing
        public void CreateSerialPort()
        {
            CreateSerialDevice();
        }

        /// <summary>
        /// serial device oluşturma
        /// </summary>
        /// <returns></returns>
        private int CreateSerialDevice()
        {
            try
            {
                if (serialPort != null) CloseSerialDevice();
                serialPort = new System.IO.Ports.SerialPort(comport, 19200);
                return 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Altazo Seri Aygıt Oluşturulamadı! Port Tanımını (" + comport + ") gözden geçiriniz \r\n\r\n" + ex.Message,
                                "Seri Aygıt Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }

        public void DebugInsert(string debugStr)
        {
            Hid.DebugInsert(debugStr);
        }

        /// <summary>
        /// Opens the serial port, creating it first if needed, then queries the module. Returns 1
        /// once Open succeeds, even if the name or version query gets no reply, and -1 after an
        /// error box when creation or opening throws.
        /// </summary>
        private int OpenSerialDevice()
        {
            try
            {
                if (serialPort == null)
                {
                    int res = CreateSerialDevice();
                    if (res < 0) return res;
                }
                // Closing first lets PortName be changed, since a SerialPort cannot be renamed
                // while open.
                if (serialPort.IsOpen) serialPort.Close();
                serialPort.PortName = comport;
                serialPort.Open();
                if (serialPort.IsOpen)
                {
                    Hid.DebugInsert(serialPort.PortName + "," + serialPort.BaudRate + " bps hızında açıldı.");
                    Hid.DebugInsert("IO Master Sorgulaması Yapılıyor...");
                    // The sleep gives the module time to answer before ReadExisting takes whatever
                    // has arrived as the module name.
                    serialPort.Write("dN"); System.Threading.Thread.Sleep(100);//cİHAZ Adı Sorusu
                    IOName = serialPort.ReadExisting();
                    Hid.DebugInsert("Bulunan : " + "[" + IOName + "]");

                    serialPort.Write("dV");
                    System.Threading.Thread.Sleep(20);
                    if (serialPort.BytesToRead > 0)
                    {
                        // The version is one byte shown as its decimal digits with a dot after the
                        // first: 23 gives 2.3, 5 gives 5.0, and 123 gives 1.2.
                        byte serialData = (byte)serialPort.ReadByte();
                        string strVer = Convert.ToString(serialData);
                        string ver = "0";
                        if (strVer.Length > 1) ver = strVer[0] + "." + strVer[1];
                        else ver = strVer[0] + ".0";
                        Hid.DebugInsert("Versiyon : " + ver);
                    }
                    else Hid.DebugInsert("Versiyon Belirlenemedi!");

                    // Discards leftover reply bytes so later single-byte input reads start clean.
                    if (serialPort.BytesToRead > 0) serialPort.ReadExisting();
                }
                return 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Altazo Seri Aygıt Açılamadı!\r\n" + comport + " Portunun var olduğundan ve modülün bu porta bağlandığından emin olun.\r\n\r\n" + ex.Message,
                                "Seri Aygıt Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }

        /// <summary>
        /// Attaches the handler to the current serialPort object; a port rebuilt by
        /// CreateSerialDevice is a new object and does not carry the handler over.
        /// </summary>
        public void SetReceived(SerialDataReceivedEventHandler eh)
        {
            if (eh != null) serialPort.DataReceived += eh;
        }

        /// <summary>
        /// Closes the port if open and drops the object, so the next open must create it again.
        /// </summary>
        private void CloseSerialDevice()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen) serialPort.Close();
                serialPort = null;
            }
        }

        /// <summary>
        /// First step of the call order: loads the settings, then, if Active, creates the serial
        /// port or HID object without opening it. Sets opened, which ConnectDIO requires. With
        /// IOTipi other than 2, openStatus stays 0, so opened still becomes true.
        /// </summary>
        public bool OpenDIO()
        {
            ReadValues();
            if (Active)
            {
                int openStatus = 0;
                if (IOTipi == 2)
                {
                    if (baglanti == 1) //Serial Port ise
                    {
                        openStatus = CreateSerialDevice();
                    }
                    else //hid port ise
                    {
                        hidUSB = new USBDIO(winHandle);
                        openStatus = 1;
                    }
                }
                opened = (openStatus >= 0);
                return opened;
            }
            else return false;
        }

        /// <summary>
        /// Releases the port or HID object and clears connected and opened, so OpenDIO must run
        /// again before ConnectDIO; always returns true.
        /// </summary>
        public bool CloseDIO()
        {
            if (IOTipi == 2)
            {
                if (baglanti == 1) CloseSerialDevice();
                else if (hidUSB != null)
                {
                    hidUSB.CloseCommunications();
                    hidUSB = null;
                }
            }
            connected = false;
            opened = false;
            return true;
        }

        /// <summary>
        /// Holds sixteen pin states; Byte1 maps pins 1 to 8 onto one byte, and the indexer forwards
        /// changes to the bound delegates.
        /// </summary>
        public class IOPins
        {
            public dSetPinVal SetPinVal;
            public dClearPinVal ClearPinVal;

            public void ResetPins()
            {
                // Only the cache is cleared; nothing is written to the device.
                for (int i = 0; i < 16; i++) pins[i] = 0;
            }

            private byte[] pins = new byte[16];
            /// <summary>
            /// Index is the pin number used directly into the 16-entry array, so 16 or above
            /// throws. Only 0 or 1 is accepted, anything else shows an error box. The cache changes
            /// only when the delegate reports success, and the delegates must be assigned first, as
            /// ConnectDIO does.
            /// </summary>
            public byte this[byte index]
            {
                get
                {
                    return pins[index];
                }
                set
                {
                    if (value == 0 || value == 1)
                    {
                        if (value == 1)
                        {
                            if (SetPinVal(index)) pins[index] = value;
                        }
                        else
                        {
                            if (ClearPinVal(index)) pins[index] = value;
                        }
                    }
                    else
                    {
                        MessageBox.Show(value.ToString() + " değeri lojik değil. Hatalı Pin Set Komutu! 0 veya 1 değerlerinden birini kullanmalısınız.", "Hatalı Pin Set", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            /// <summary>
            /// Pin i holds bit i-1, so pins 1 and 3 set give 1 + 4 = 5, and setting 5 marks pins 1
            /// and 3 and clears 2 and 4 to 8. Pin 0 and pins 9 to 15 take no part.
            /// </summary>
            public byte Byte1
            {
                get
                {
                    int val = 0;
                    for (int i = 1; i <= 8; i++)
                    {
                        if (pins[i] == 1)
                        {
                            val = val + (int)Math.Pow(2, i - 1);
                        }
                    }
                    return (byte)val;
                }
                set
                {
                    for (int i = 1; i <= 8; i++)
                    {
                        int v = (int)Math.Pow(2, i - 1);
                        pins[i] = (byte)((value & v) != 0 ? 1 : 0);
                    }
                }
            }
        }

        private bool opened = false;
        /// <summary>
        /// Second step of the call order: needs OpenDIO to have succeeded. Resets the read history
        /// and pin cache, binds the Pins delegates, and opens the serial port or re-finds the HID
        /// device. On failure it calls CloseDIO, which also clears opened.
        /// </summary>
        public bool ConnectDIO()
        {
            if (opened)
            {
                // 255 against 0 makes DIChanged report a change until the first successful read.
                readOld = 255;
                readNew = 0;
                Pins.ResetPins();
                int conStatus = -1;
                if (IOTipi == 2)
                {
                    if (baglanti == 1)
                    {
                        Pins.SetPinVal = SetSerialDio;
                        Pins.ClearPinVal = ClearSerialDio;
                        conStatus = OpenSerialDevice();
                    }
                    else
                    {
                        Pins.SetPinVal = SetPinHIDDio;
                        Pins.ClearPinVal = ClearPinHIDDio;
                        if (hidUSB != null)
                        {
                            hidUSB.CloseCommunications();
                            // conStatus stays -1 if the device is not found, which makes the
                            // connection fail.
                            if (hidUSB.FindTheHid())
                            {
                                conStatus = 1;
                                hidUSB.SetPreferences(Silent, Debug, DebugInputs, DebugOutputs, DebugCount);
                            }
                        }
                    }
                }
                // The output byte is assumed to be 0 after a connect, since pin changes build on
                // it.
                lastOutput = 0;
                connected = (conStatus >= 0);
                if (!connected) CloseDIO();
                return (conStatus >= 0);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves the port or HID object open and only resets connected, the pin cache and the
        /// recorded output, so writes are refused until ConnectDIO runs again.
        /// </summary>
        public bool DisconnectDIO()
        {
            Pins.ResetPins();
            connected = false;
            lastOutput = 0;
            return true;
        }

        /// <summary>
        /// readNew is the last input byte read, readOld the one before it; DIChanged compares them.
        /// </summary>
        private byte readOld = 255;
        private byte readNew = 0;
        public int readPeriod = 20;

        /// <summary>
        /// True when the last two reads differ, or after ForceDIChange or a fresh ConnectDIO.
        /// </summary>
        public bool DIChanged()
        {
            bool ret = false;
            if (readOld != readNew) ret = true;
            return ret;
        }

        /// <summary>
        /// Reads one input byte through the active connection and, on success, copies it into
        /// Pins.Byte1; b stays 0 on failure.
        /// </summary>
        public bool ReadDio(out byte b, bool msgShow)
        {
            bool readDIO = false;
            b = 0;

            if (IOTipi == 2)
            {
                if (baglanti == 1) readDIO = ReadSerialDio(out b, msgShow);
                else readDIO = ReadHIDDio(out b, msgShow);
            }
            else return false;

            if (readDIO)
            {
                Pins.Byte1 = b;
            }
            return readDIO;
        }

        /// <summary>
        /// Reads through the HID object only while the device is detected, and on success shifts
        /// the new byte into the read history.
        /// </summary>
        public bool ReadHIDDio(out byte bRead, bool msgShow)
        {
            bRead = 0;
            if (hidUSB == null) return false;
            if (!hidUSB.myDeviceDetected) return false;
            bool res = hidUSB.ReadByte(out bRead);
            if (res)
            {
                readOld = readNew;
                readNew = bRead;
                if (DebugInputs) if (readOld != readNew) Hid.DebugInsert("Okunan Değer : " + readNew.ToString() + ", Eski Değer : " + readOld.ToString());
            }
            return res;
        }

        /// <summary>
        /// Requests a fresh reading on the serial port. Two or more pending bytes are discarded;
        /// when nothing is pending, a two-byte request is sent and 10 ms is allowed for the reply.
        /// A single pending byte is used as it stands.
        /// </summary>
        public bool ReadActualCom(out byte bRead, bool msgShow)
        {
            bRead = 0;
            if (serialPort.IsOpen)
            {
                if (serialPort.BytesToRead > 1) serialPort.ReadExisting();
                if (serialPort.BytesToRead == 0)
                {
                    byte[] dInData = new byte[] { 100, 71 };
                    System.Threading.Thread.Sleep(10);
                    serialPort.Write(dInData, 0, 2);
                    System.Threading.Thread.Sleep(10);
                }
                return ReadSerialDio(out bRead, msgShow);
            }
            else return false;
        }

        /// <summary>
        /// Takes one pending byte from the serial port and stores it inverted, so a raw 254 becomes
        /// 1 and a raw 0 becomes 255. With nothing pending, readOld is set to readNew, so DIChanged
        /// then reports no change.
        /// </summary>
        public bool ReadSerialDio(out byte bRead, bool msgShow)
        {
            bRead = 0;
            if (opened)
            {
                if (serialPort.IsOpen)
                {
                    if (serialPort.BytesToRead > 0)
                    {
                        byte b = (byte)serialPort.ReadByte();
                        bRead = (byte)(255 - b);
                        readOld = readNew;
                        readNew = bRead;
                        if (DebugInputs) if (readOld != readNew) Hid.DebugInsert("Okunan Değer : " + readNew.ToString() + ", Eski Değer : " + readOld.ToString());
                        return true;
                    }
                    else
                    {
                        readOld = readNew;
                        if (msgShow) MessageBox.Show("Okuma Yapılamadı!\r\nGelen Data Yok", "Serial DIO Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Runs the full sequence CloseDIO, OpenDIO, ConnectDIO, which also reloads the settings
        /// file and resets the recorded output to 0.
        /// </summary>
        public bool ReconnectDIO()
        {
            bool connected = false;
            if (CloseDIO())
            {
                if (OpenDIO()) connected = ConnectDIO();
            }
            return connected;
        }

        /// <summary>
        /// Makes the read history differ without touching readNew: for readNew 0 readOld becomes 1,
        /// for readNew 5 it becomes 4.
        /// </summary>
        public void ForceDIChange()
        {
            if (readOld == readNew)
            {
                if (readNew == 0) readOld = 1;
                else readOld = (byte)(readNew - 1);
            }
        }
        /// <summary>
        /// Tries WriteDio once, then up to tryCount-1 more times 5 ms apart, then reconnects and
        /// tries once more. With tryCount 2 that is two plain attempts before the reconnect. Error
        /// boxes are suppressed, so msgShow has no effect here.
        /// </summary>
        public bool WriteDioForce(byte b, bool msgShow, int tryCount)
        {
            bool writed = false;
            writed = WriteDio(b, false);
            if (!writed)
            {
                for (int j = 1; j <= tryCount - 1; j++)
                {
                    writed = WriteDio(b, false);
                    if (writed) break;
                    System.Threading.Thread.Sleep(5);
                }
            }
            if (!writed)
            {
                writed = ReconnectDIO();
                if (writed) writed = WriteDio(b, false);
            }
            return writed;
        }

        public bool WriteDio(byte b, bool msgShow)
        {
            if (IOTipi == 2)
            {
                if (baglanti == 1) //Serial Port ise
                    return WriteSerialDio(b, msgShow);
                else return WriteHIDDio(b, msgShow);
            }
            else return false;
        }

        /// <summary>
        /// Tests bit pinNo-1 of the input byte: pin 3 uses mask 4, so state 6 gives 1 and state 3
        /// gives 0. Without readNow it uses the cached readNew; with it, a failed read returns 0.
        /// </summary>
        private byte _GetPin(byte pinNo, bool readNow)
        {
            byte IOPinsState = readNew;
            if (readNow)
            {
                if (!ReadDio(out IOPinsState, false)) return 0;
            }
            byte add = (byte)Math.Pow(2, (pinNo - 1));
            byte br = (byte)(add & IOPinsState);
            if (br == add)
                return 1;
            else return 0;
        }

        public byte GetPin(byte pinNo)
        {
            return _GetPin(pinNo, false);
        }

        public byte GetPin(byte pinNo, bool readNow)
        {
            return _GetPin(pinNo, readNow);
        }

        public bool SetPin(byte pinNo)
        {
            if (IOTipi == 2) return SetPinHIDDio(pinNo);
            else if (IOTipi == 3) return SetSerialDio(pinNo);
            else return false;
        }

        public bool SetPin(byte[] pins)
        {
            if (IOTipi == 2) return SetPinHIDDio(pins);
            else if (IOTipi == 3) return SetSerialDio(pins);
            else return false;
        }

        /// <summary>
        /// Builds on the last written output instead of reading the device: lastOutput 1 with pin 3
        /// gives 1 | 4 = 5.
        /// </summary>
        private bool SetPinHIDDio(byte pinNo)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = (byte)Math.Pow(2, (pinNo - 1));
            byte setByte = (byte)(add | hidPinState);

            return WriteDioForce(setByte, false, 2);
        }

        /// <summary>
        /// Pin bits are summed, so a repeated pin adds its bit twice: {3, 3} gives 8, which is pin
        /// 4.
        /// </summary>
        private bool SetPinHIDDio(byte[] pins)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = 0;
            for (int i = 0; i < pins.Length; i++)
            {
                byte pinNo = pins[i];
                byte addme = (byte)Math.Pow(2, (pinNo - 1));
                add = (byte)(add + addme);
            }
            byte setByte = (byte)(add | hidPinState);
            return WriteDioForce(setByte, false, 2);
        }

        public bool ClearPin(byte pinNo)
        {
            if (IOTipi == 2) return ClearPinHIDDio(pinNo);
            else if (IOTipi == 3) return ClearSerialDio(pinNo);
            else return false;
        }

        public bool ClearPin(byte[] pins)
        {
            if (IOTipi == 2) return ClearPinHIDDio(pins);
            else if (IOTipi == 3) return ClearSerialDio(pins);
            else return false;
        }

        /// <summary>
        /// The mask has every bit but the pin's: pin 3 gives 255 - 4 = 251, and lastOutput 5
        /// becomes 1.
        /// </summary>
        private bool ClearPinHIDDio(byte pinNo)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = (byte)(255 - Math.Pow(2, (pinNo - 1)));
            byte clearByte = (byte)(hidPinState & add);
            return WriteDioForce(clearByte, false, 2);
        }

        private bool ClearPinHIDDio(byte[] pins)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = 0;
            for (int i = 0; i < pins.Length; i++)
            {
                byte pinNo = pins[i];
                byte addme = (byte)Math.Pow(2, (pinNo - 1));
                add = (byte)(add + addme);
            }
            byte cadd = (byte)(255 - add);
            byte clearByte = (byte)(hidPinState & cadd);
            return WriteDioForce(clearByte, false, 2);
        }

        /// <summary>
        /// Works out the new output from lastOutput like the HID version, but sends it directly as
        /// a six-byte frame with the byte at index 4, without checking connected.
        /// </summary>
        private bool SetSerialDio(byte[] pins)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = 0;
            for (int i = 0; i < pins.Length; i++)
            {
                byte pinNo = pins[i];
                byte addme = (byte)Math.Pow(2, (pinNo - 1));
                add = (byte)(add + addme);
            }
            byte setByte = (byte)(add | hidPinState);
            byte[] serialData = new byte[] { 254, 253, 252, 0, 0, 0 };
            try
            {
                serialData[4] = setByte;
                serialData[5] = 0;
                serialPort.Write(serialData, 0, 6);
                lastOutput = setByte;
                return true;
            }
            catch
            {
                return false;
            }
        }
        private bool SetSerialDio(byte pinNo)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = (byte)Math.Pow(2, (pinNo - 1));
            byte setByte = (byte)(add | hidPinState);
            byte[] serialData = new byte[] { 254, 253, 252, 0, 0, 0 };
            try
            {
                serialData[4] = setByte;
                serialData[5] = 0;
                serialPort.Write(serialData, 0, 6);
                lastOutput = setByte;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool ClearSerialDio(byte pinNo)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = (byte)(255 - Math.Pow(2, (pinNo - 1)));
            byte clearByte = (byte)(hidPinState & add);
            byte[] serialData = new byte[] { 254, 253, 252, 0, 0, 0 };
            try
            {
                serialData[4] = clearByte;
                serialData[5] = 0;
                serialPort.Write(serialData, 0, 6);
                lastOutput = clearByte;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool ClearSerialDio(byte[] pins)
        {
            byte hidPinState = (byte)ReadHIDOutput();
            byte add = 0;
            for (int i = 0; i < pins.Length; i++)
            {
                byte pinNo = pins[i];
                byte addme = (byte)Math.Pow(2, (pinNo - 1));
                add = (byte)(add + addme);
            }
            byte cadd = (byte)(255 - add);
            byte clearByte = (byte)(hidPinState & cadd);
            byte[] serialData = new byte[] { 254, 253, 252, 0, 0, 0 };
            try
            {
                serialData[4] = clearByte;
                serialData[5] = 0;
                serialPort.Write(serialData, 0, 6);
                lastOutput = clearByte;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the whole output byte through the HID object only while connected; lastOutput
        /// changes only when the write succeeds.
        /// </summary>
        public bool WriteHIDDio(byte b, bool msgShow)
        {
            bool writed = false;
            if (connected)
            {
                writed = hidUSB.WriteByte(b);
                if (!writed)
                {
                    if (msgShow) MessageBox.Show("Yazma Yapılamadı!\n\nModül Bağlantısını kontrol ediniz.!", "HID DIO Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    lastOutput = b;
                }
            }
            else
            {
                if (msgShow) MessageBox.Show("Yazma Yapılamaz!\n\nModül Bağlantısı Gerçekleştirilmemiş!", "HID DIO Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return writed;
        }

        private int lastOutput = 0;
        /// <summary>
        /// Returns the last byte successfully written, not a value read from the device.
        /// </summary>
        public int ReadHIDOutput()
        {
            return lastOutput;
        }

        /// <summary>
        /// Writes through the HID object without the connected check and without recording
        /// lastOutput; exceptions become false, with an optional message box.
        /// </summary>
        public bool WriteUSBDio(byte wByte, bool msgShow)
        {
            try
            {
                return hidUSB.WriteByte(wByte);
            }
            catch (Exception ex)
            {
                if (msgShow) MessageBox.Show("USB IO modülün bilgisayara bağlı ve işletim sistemine tanıtılmış olduğundan emin olun.\n\nHata : " + ex.Message, "Data:" + wByte.ToString() + " USB Modüle Gönderilemedi!", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }
        }

        public System.IO.Ports.SerialPort serialPort = null;
        /// <summary>
        /// Sends a two-byte frame, a lead byte of 200 followed by the output, only while connected,
        /// and records lastOutput only if Write does not throw.
        /// </summary>
        public bool WriteSerialDio(byte b, bool msgShow)
        {
            bool writed = false;
            if (connected)
            {
                byte[] data = new byte[] { 200, b };
                try
                {
                    this.serialPort.Write(data, 0, 2);
                    writed = true;
                    lastOutput = b;
                }
                catch (Exception ex)
                {
                    writed = false;
                    if (msgShow) MessageBox.Show("Yazma Yapılamadı! " + b.ToString() + " değeri Seri Aygıta Yazılamadı!Modül Bağlantısını kontrol ediniz.!\r\n\r\n" + ex.Message, "Seri DIO Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                if (msgShow) MessageBox.Show("Yazma Yapılamaz!\n\nModül Bağlantısı Gerçekleştirilmemiş!", "Seri DIO Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return writed;
        }

    }
}
