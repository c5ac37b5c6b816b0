using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SkillTracker
{
    public partial class MyForm
    {
        private const uint FLASHW_TRAY = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public MyForm()
        {
            InitializeComponent();
            outputFolderSel.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            reportOutputFolder.SelectedPath = outputFolderSel.Text;
            version.Text = "V" + Application.ProductVersion;
            language_HMI();
            FSUIPCread.RunWorkerAsync();
        }

        private string lang_text(string fr, string en)
        {
            return francais.Checked ? fr : en;
        }

        private void language_HMI()
        {
            labelReport.Text = lang_text("Dossier des rapports", "Report output");
            about.Text = lang_text("À propos", "About");
            toolTipFolder.SetToolTip(setOuputFolder, lang_text("Sélectionner un dossier", "Select a folder"));
            toolTipFolder.SetToolTip(openOutputFolder, lang_text("Ouvrir le dossier", "Open the folder"));
            reportOutputFolder.Description = lang_text("Sélectionner le dossier des rapports", "Select directory to store files to");
            if (Module1.iConnSel == 1)
            {
                FSUIPC_con.Text = lang_text("Connecté au SIM", "Connected to SIM");
                FSUIPC_con.ForeColor = Color.FromArgb(13, 44, 153);
            }
            else
            {
                FSUIPC_con.Text = lang_text("Non connecté au SIM", "Not connected to SIM");
                FSUIPC_con.ForeColor = Color.FromArgb(233, 52, 52);
            }
            switch (Module1.iMsgSel)
            {
                case 1:
                    trackerStatus.Text = lang_text("Enregistrement du vol démarré", "Flight recording started");
                    break;
                case 2:
                    trackerStatus.Text = lang_text("Décollage enregistré", "Take-off recorded");
                    break;
                case 3:
                    trackerStatus.Text = lang_text("Atterrissage enregistré", "Landing recorded");
                    break;
                case 10:
                    trackerStatus.Text = lang_text("Connexion au simulateur perdue avant la fin du vol : pas de rapport", "Connection to the simulator lost before the end of the flight: no report");
                    break;
                case 100:
                    trackerStatus.Text = lang_text("Rapport enregistré dans le dossier des rapports", "Report saved in the report folder");
                    break;
            }
        }

        private void francais_CheckedChanged(object sender, EventArgs e)
        {
            language_HMI();
        }

        private void english_CheckedChanged(object sender, EventArgs e)
        {
            language_HMI();
        }

        private void about_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Text + "\n" + "Version " + Application.ProductVersion, lang_text("À propos", "About"));
        }

        private void setOuputFolder_Click(object sender, EventArgs e)
        {
            reportOutputFolder.SelectedPath = outputFolderSel.Text;
            if (reportOutputFolder.ShowDialog() == DialogResult.OK)
                outputFolderSel.Text = reportOutputFolder.SelectedPath;
        }

        private void flash_tray_icon(int count, int timeout)
        {
            FLASHWINFO info = new FLASHWINFO();
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.hwnd = Handle;
            info.dwFlags = FLASHW_TRAY;
            info.uCount = (uint)count;
            info.dwTimeout = (uint)timeout;
            FlashWindowEx(ref info);
        }

        private void FSUIPCread_DoWork(object sender, DoWorkEventArgs e)
        {
        }
    }
}
