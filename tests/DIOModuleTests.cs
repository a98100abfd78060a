using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PELVERIA
{

    /// DIOModule, programın kullandığı gibi: DIOIP.dat, OpenDIO, ConnectDIO; aygıtlar stubs/ stand-in'leri
    public class DIOModuleTests : IDisposable
    {
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        readonly string folder = Path.Combine(Path.GetTempPath(), "pelveria-" + Guid.NewGuid().ToString("N"));
        readonly string device;
        readonly string serialState;
        readonly CultureInfo culture = CultureInfo.CurrentCulture;
        Process serial;
        DIOModule dio;

        public DIOModuleTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "hid"));
            device = Path.Combine(folder, "hid", "vid_04d8_pid_003f");
            serialState = Path.Combine(folder, "serial.state");
            Environment.SetEnvironmentVariable("HID_DEVICES", Path.Combine(folder, "hid"));
        }

        public void Dispose()
        {
            if (dio != null) dio.CloseDIO();
            if (serial != null)
            {
                serial.Kill();
                serial.WaitForExit();
            }
            Hid.DebugCount = 512;
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(folder, true);
        }

        bool Connect(int connection)
        {
            dio = new DIOModule();
            dio.Active = true;
            dio.baglanti = connection;
            dio.comport = Path.Combine(folder, "COM1");
            dio.WriteValues();
            return dio.OpenDIO() && dio.ConnectDIO();
        }

        // HID aygıtı: byte 0 girişler, byte 1 son çıkış raporu
        void SetDevice(byte inputs)
        {
            File.WriteAllBytes(device, new byte[] { inputs, 0 });
        }

        void StartSerial(byte inputs)
        {
            File.WriteAllBytes(serialState, new byte[] { inputs, 0 });
            serial = Process.Start(new ProcessStartInfo("python3", "\"" + stubs + "/altazo_serial.py\" \"" + Path.Combine(folder, "COM1") + "\" \"" + serialState + "\"") { UseShellExecute = false });
            for (int i = 0; i < 500 && !File.Exists(Path.Combine(folder, "COM1")); i++) Thread.Sleep(10);
        }

        static byte Outputs(string file)
        {
            Thread.Sleep(100);
            return File.ReadAllBytes(file)[1];
        }

        static object[] Settings(DIOModule d)
        {
            return new object[] { d.ip, d.port, d.IOTipi, d.comport, d.triggerSignal, d.Active, d.readPeriod, d.Action, d.successCode, d.failCode,
                d.delay, d.trigdelay, d.waveDuration, d.readMethod, d.baglanti, d.Silent, d.Debug, d.DebugInputs, d.DebugOutputs, d.DebugCount };
        }

        // WM_DEVICECHANGE: lParam bir DEV_BROADCAST_DEVICEINTERFACE, aygıt yolu ile
        static Message DeviceChange(int wParam, string devicePath)
        {
            byte[] name = Encoding.Unicode.GetBytes(devicePath + "\0");
            byte[] broadcast = new byte[28 + name.Length];
            BitConverter.GetBytes(broadcast.Length).CopyTo(broadcast, 0);
            BitConverter.GetBytes(DeviceManagement.DBT_DEVTYP_DEVICEINTERFACE).CopyTo(broadcast, 4);
            name.CopyTo(broadcast, 28);
            IntPtr lParam = Marshal.AllocHGlobal(broadcast.Length);
            Marshal.Copy(broadcast, 0, lParam, broadcast.Length);
            return Message.Create(IntPtr.Zero, 0x0219, new IntPtr(wParam), lParam);
        }

        [Fact]
        public void SettingsFileKeepsEveryKeySkipsCommentsAndActiveOpens()
        {
            DIOModule written = new DIOModule();
            written.ip = "iomaster"; written.port = 81; written.IOTipi = 3; written.comport = "COM7"; written.triggerSignal = 4;
            written.Active = true; written.readPeriod = 30; written.Action = "kaydet"; written.successCode = 5; written.failCode = 6;
            written.delay = 7; written.trigdelay = 8; written.waveDuration = 9; written.readMethod = 1; written.baglanti = 1;
            written.Silent = false; written.Debug = false; written.DebugInputs = true; written.DebugOutputs = true; written.DebugCount = 99;
            written.WriteValues();
            File.AppendAllText(Path.Combine(Application.StartupPath, "DIOIP.dat"), ";comport=COM9\n");
            DIOModule read = new DIOModule();
            read.ReadValues();
            Assert.Equal(Settings(written), Settings(read));
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            File.AppendAllText(Path.Combine(Application.StartupPath, "DIOIP.dat"), "IOTIPI=1\n");
            read.ReadValues();
            Assert.Equal(1, read.IOTipi);

            written.Active = false;
            written.WriteValues();
            Assert.False(new DIOModule().OpenDIO());
        }

        [Fact]
        public void UsbConnectFindsOnlyTheAltazoDevice()
        {
            File.WriteAllBytes(Path.Combine(folder, "hid", "vid_046d_pid_c077"), new byte[2]);
            Assert.False(Connect(0));
            Assert.False(dio.connected);
            SetDevice(0);
            Assert.True(Connect(0));
            Assert.True(dio.connected);
        }

        [Fact]
        public void SerialConnectAsksTheName()
        {
            StartSerial(0);
            Assert.True(Connect(1));
            Assert.Equal("Altazo IO Master", dio.IOName);
        }

        [Fact]
        public void ReadDioReadsTheHidInputs()
        {
            SetDevice(0x81);
            Assert.True(Connect(0));
            byte b;
            Assert.True(dio.ReadDio(out b, false));
            Assert.Equal(0x81, b);
            Assert.Equal(0x81, dio.Pins.Byte1);
            Assert.True(dio.DIChanged());
            Assert.Equal(1, dio.GetPin(8));
            Assert.Equal(0, dio.GetPin(2));
            SetDevice(0x02);
            Assert.Equal(1, dio.GetPin(2, true));
            Assert.True(dio.ReadDio(out b, false));
            Assert.False(dio.DIChanged());
            dio.ForceDIChange();
            Assert.True(dio.DIChanged());
        }

        [Fact]
        public void SerialInputsArePolledAndSentOnChange()
        {
            StartSerial(0x05);
            Assert.True(Connect(1));
            byte b;
            Assert.True(dio.ReadActualCom(out b, false));
            Assert.Equal(0x05, b);
            Assert.True(dio.SetPin(4));
            Assert.Equal(0x08, Outputs(serialState));
            File.WriteAllBytes(serialState, new byte[] { 0x40, 0x08 });
            Thread.Sleep(100);
            Assert.True(dio.ReadDio(out b, false));
            Assert.Equal(0x40, b);
        }

        [Fact]
        public void WriteDioSendsTheHidOutputReport()
        {
            SetDevice(0);
            Assert.False(new DIOModule().WriteUSBDio(7, false));
            Assert.True(Connect(0));
            Assert.True(dio.WriteDio(0x42, false));
            Assert.Equal(0x42, Outputs(device));
            Assert.Equal(0x42, dio.ReadHIDOutput());
            Assert.True(dio.WriteUSBDio(0x24, false));
            Assert.Equal(0x24, Outputs(device));
            dio.DisconnectDIO();
            Assert.False(dio.WriteDio(0x01, false));
        }

        [Fact]
        public void WriteDioForceReconnectsAfterTheDeviceCameBack()
        {
            SetDevice(0);
            Assert.True(Connect(0));
            File.Delete(device);
            Assert.False(dio.WriteDio(0x01, false));
            SetDevice(0);
            Assert.True(dio.WriteDioForce(0x11, false, 2));
            Assert.Equal(0x11, Outputs(device));
        }

        [Fact]
        public void SetPinAndClearPinKeepTheOtherOutputs()
        {
            SetDevice(0);
            Assert.True(Connect(0));
            Assert.True(dio.WriteDio(0x01, false));
            Assert.True(dio.SetPin(3));
            Assert.Equal(0x05, Outputs(device));
            Assert.True(dio.SetPin(new byte[] { 2, 8 }));
            Assert.Equal(0x87, Outputs(device));
            Assert.True(dio.ClearPin(1));
            Assert.Equal(0x86, Outputs(device));
            Assert.True(dio.ClearPin(new byte[] { 2, 3 }));
            Assert.Equal(0x80, Outputs(device));
        }

        [Fact]
        public void SerialWriteDioAndPinsSwitchTheOutputs()
        {
            StartSerial(0);
            Assert.True(Connect(1));
            Assert.True(dio.WriteDio(0x30, false));
            Assert.Equal(0x30, Outputs(serialState));
            dio.Pins[1] = 1;
            Assert.Equal(0x31, Outputs(serialState));
            dio.Pins[5] = 0;
            Assert.Equal(0x21, Outputs(serialState));
        }

        [Fact]
        public void DeviceChangeOfTheConnectedDeviceFollowsThePlug()
        {
            SetDevice(0);
            Assert.True(Connect(0));
            dio.OnDeviceChange(DeviceChange(DeviceManagement.DBT_DEVICEREMOVECOMPLETE, Path.Combine(folder, "hid", "vid_046d_pid_c077")));
            Assert.True(dio.connected);
            File.Delete(device);
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            dio.OnDeviceChange(DeviceChange(DeviceManagement.DBT_DEVICEREMOVECOMPLETE, device.ToUpperInvariant()));
            Assert.False(dio.connected);
            SetDevice(0);
            dio.OnDeviceChange(DeviceChange(DeviceManagement.DBT_DEVICEARRIVAL, device));
            Assert.True(dio.connected);
            Assert.True(dio.WriteDio(0x03, false));
        }

        [Fact]
        public void DebugPreferencesReachTheHidDevice()
        {
            SetDevice(0);
            Assert.True(Connect(0));
            dio.DebugOutputs = true;
            dio.DebugCount = 3;
            for (byte b = 1; b <= 5; b++) dio.WriteDio(b, false);
            Assert.Equal(3, dio.GetDebugList().Count);
            Assert.EndsWith("Yazılan Değer : 5", dio.GetDebugList()[2]);
        }

        [Fact]
        public void DebugLogsTheWindowsErrorOfAFailedCall()
        {
            SetDevice(0);
            Assert.True(Connect(0));
            File.Delete(device);
            byte b;
            Assert.False(dio.ReadDio(out b, false));
            Assert.EndsWith("HidD_GetInputReport\r\nResult = The device is not connected.\r\n", dio.GetDebugList()[dio.GetDebugList().Count - 1], StringComparison.Ordinal);

            dio.Debug = false;
            int count = dio.GetDebugList().Count;
            Assert.False(dio.ReadDio(out b, false));
            Assert.Equal(count, dio.GetDebugList().Count);
        }
    }
}
