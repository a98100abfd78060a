using System;
using System.Collections.Generic;
using System.Windows.Forms;

///Altazo IO Controller penceresi: girişleri gösterir, çıkışları değiştirir, debug listesini gösterir

namespace PELVERIA
{

    public class MainForm : Form
    {
        const int WM_DEVICECHANGE = 0x0219;

        DIOModule dio = new DIOModule();
        Label inputsLabel = new Label();
        CheckBox[] outputBoxes = new CheckBox[8];
        ListBox debugList = new ListBox();
        Timer readTimer = new Timer();

        public MainForm()
        {
            Text = "PELVERIA - Altazo IO Controller";
            ClientSize = new System.Drawing.Size(700, 420);
            inputsLabel.SetBounds(10, 10, 680, 20);
            Controls.Add(inputsLabel);
            for (int i = 0; i < 8; i++)
            {
                outputBoxes[i] = new CheckBox();
                outputBoxes[i].Text = "Çıkış " + (i + 1);
                outputBoxes[i].Tag = (byte)(i + 1);
                outputBoxes[i].SetBounds(10 + i * 85, 40, 80, 20);
                outputBoxes[i].CheckedChanged += OutputChanged;
                Controls.Add(outputBoxes[i]);
            }
            debugList.SetBounds(10, 70, 680, 340);
            Controls.Add(debugList);
            readTimer.Tick += ReadInputs;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            dio.winHandle = Handle;
            if (dio.OpenDIO()) dio.ConnectDIO();
            readTimer.Interval = dio.readPeriod;
            readTimer.Start();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE) dio.OnDeviceChange(m);
            base.WndProc(ref m);
        }

        void ReadInputs(object sender, EventArgs e)
        {
            byte b;
            if (!dio.connected) inputsLabel.Text = "Altazo IO Controller Bağlı Değil";
            else if (dio.ReadDio(out b, false))
            {
                string text = "Girişler (1..8) :";
                for (byte pinNo = 1; pinNo <= 8; pinNo++) text += " " + dio.GetPin(pinNo);
                inputsLabel.Text = text;
            }

            List<string> lines = dio.GetDebugList();
            if (lines.Count > 0 && (debugList.Items.Count != lines.Count || (string)debugList.Items[lines.Count - 1] != OneLine(lines[lines.Count - 1])))
            {
                debugList.Items.Clear();
                debugList.Items.AddRange(lines.ConvertAll(OneLine).ToArray());
                debugList.TopIndex = lines.Count - 1;
            }
        }

        // API sonuçları satır sonları içerir: listede tek satır gösterilir
        static string OneLine(string debugLine)
        {
            return debugLine.Replace("\r\n", " ");
        }

        void OutputChanged(object sender, EventArgs e)
        {
            CheckBox box = (CheckBox)sender;
            if (box.Checked) dio.SetPin((byte)box.Tag);
            else dio.ClearPin((byte)box.Tag);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            readTimer.Stop();
            dio.CloseDIO();
            base.OnFormClosed(e);
        }
    }
}
