using System;
using System.Windows.Forms;

namespace PELVERIA
{

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
