/*
 * Defines the record types that make up a flight report, and part of the tracker's main form: its
 * layout, disposal, report writing, event logging, simulator date formatting and worker progress
 * handling. The BackgroundWorker FSUIPCread runs FSUIPCread_DoWork and reports back through
 * FSUIPCread_ProgressChanged. That handler copies message and connection codes into Module1 state
 * and then refreshes the interface text. Events are appended to a Json_record by record_event,
 * with Module1.iCntEvent as the shared count of filled slots. AES_Encrypt gzip-compresses a byte
 * buffer and writes it to a file as AES-encrypted data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using JSON;

namespace JSON
{
    public class Json_start_record
    {
        public string Clk_simu_Z = "\0";
        public string Acft = "\0";
        public string Tracker = "\0";
    }

    public class Json_end_record
    {
        public int FL100SpdTime;
        public int FL100SpdMax;

        public Json_end_record()
        {
            FL100SpdTime = 0; 
            FL100SpdMax = 0;
        }
    }

    public class Json_event_record
    {
        public long TS;
        public string @event;

        public Json_event_record()
        {
            TS = 0;
            @event = "\0";
        }
    }

    public class Json_metar
    {
        public string RawText = "\0";
    }

    public class Json_arpt_data
    {
        public Json_metar[] Metar;
        public int Baro;
        public int QNH;
        public int Visi;
        public int CldCeiling;
        public int OAT;
        public int WdDeg;
        public int WdKts;
        public int IAS;
        public int HDG;
        public int Fuel;
        public int ZFW;

        public Json_arpt_data()
        {
            Baro = 0;
            QNH = 0;
            Visi = 0;
            CldCeiling = 0;
            OAT = 0;
            WdDeg = 0;
            WdKts = 0;
            IAS = 0;
            HDG = 0;
            Fuel = 0;
            ZFW = 0;
        }
    }

    public class Json_track
    {
        public long TS;
        public double Lat;
        public double Lon;
        public int AltMSL;
        public int Altimeter;
        public int ias;
        public int baro;

        public Json_track()
        {
            TS = 0;
            Lat = 0;
            Lon = 0;
            AltMSL = 0;
            Altimeter = 0;
            ias = 0;
            baro = 0;
        }
    }

    public class Json_ldg_data
    {
        public long TS;
        public int RadioAlt;
        public int Vario;
        public int ias;

        public Json_ldg_data()
        {
            TS = 0;
            RadioAlt = 0;
            Vario = 0;
            ias = 0;
        }
    }

    /// <summary>
    /// Top-level report that groups the start, airport, landing-phase, end, track and event
    /// sections. Every reference starts as null until code assigns it.
    /// </summary>
    public class Json_record
    {
        public Json_start_record start_rec = null;
        public Json_arpt_data take_off = null;
        public Json_arpt_data landing = null;
        public Json_ldg_data lift_off = null;
        public Json_ldg_data fifty = null;
        public Json_ldg_data touch_down = null;
        public Json_end_record end_rec = null;
        public Json_track[] tracks = null;
        public Json_event_record[] @event = null;
    }
}


namespace SkillTracker
{
    public partial class MyForm : Form
    {
        private BackgroundWorker FSUIPCread;
        private TextBox trackerStatus;
        private Label version;
        private Label FSUIPC_con;
        private FolderBrowserDialog reportOutputFolder;
        private TextBox outputFolderSel;
        private Button setOuputFolder;
        private Label labelReport;
        private Button openOutputFolder;
        private Panel panelReport;
        private Panel panelConnect;
        private Panel panelLangue;
        private RadioButton english;
        private RadioButton francais;
        private Button about;
        private ToolTip toolTipFolder;
        private IContainer components;

        /// <summary>
        /// When disposing is true, DestroyComponents runs inside try and base.Dispose(true) runs in
        /// finally. The return therefore skips base.Dispose(false), so the base class is disposed
        /// exactly once on either path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DestroyComponents();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            base.Dispose(false);
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending for DoWork to poll; it does not stop the
        /// worker at once. It works here because InitializeComponent sets
        /// WorkerSupportsCancellation; without that flag it throws InvalidOperationException.
        /// </summary>
        private void DestroyComponents()
        {
            this.FSUIPCread.CancelAsync();
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        /// <summary>
        /// Builds the fixed-size form and its three panels, and hooks the worker and button
        /// handlers. It also leaves the French radio button checked as the starting language.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MyForm));
            this.FSUIPCread = new BackgroundWorker();
            this.trackerStatus = new TextBox();
            this.version = new Label();
            this.FSUIPC_con = new Label();
            this.reportOutputFolder = new FolderBrowserDialog();
            this.outputFolderSel = new TextBox();
            this.setOuputFolder = new Button();
            this.labelReport = new Label();
            this.openOutputFolder = new Button();
            this.panelReport = new Panel();
            this.panelConnect = new Panel();
            this.about = new Button();
            this.panelLangue = new Panel();
            this.english = new RadioButton();
            this.francais = new RadioButton();
            this.toolTipFolder = new ToolTip(this.components);
            this.panelReport.SuspendLayout();
            this.panelConnect.SuspendLayout();
            this.panelLangue.SuspendLayout();
            base.SuspendLayout();
            this.FSUIPCread.WorkerReportsProgress = true;
            this.FSUIPCread.WorkerSupportsCancellation = true;
            this.FSUIPCread.DoWork += new DoWorkEventHandler(this.FSUIPCread_DoWork);
            this.FSUIPCread.ProgressChanged += new ProgressChangedEventHandler(this.FSUIPCread_ProgressChanged);
            this.trackerStatus.BackColor = Color.White;
            this.trackerStatus.Cursor = Cursors.Default;
            this.trackerStatus.Font = new Font("Poppins", 9f);
            this.trackerStatus.ForeColor = Color.FromArgb(13, 44, 153);
            this.trackerStatus.ImeMode = ImeMode.NoControl;
            this.trackerStatus.Location = new Point(2, 2);
            this.trackerStatus.Multiline = true;
            this.trackerStatus.Name = "trackerStatus";
            this.trackerStatus.ReadOnly = true;
            this.trackerStatus.Size = new Size(278, 65);
            this.trackerStatus.TabIndex = 6;
            this.trackerStatus.Text = "DORSALIX France";
            this.version.Dock = DockStyle.Right;
            this.version.Font = new Font("Poppins", 8.25f);
            this.version.ForeColor = Color.FromArgb(215, 215, 220);
            this.version.Location = new Point(266, 0);
            this.version.Name = "version";
            this.version.Size = new Size(16, 33);
            this.version.TabIndex = 8;
            this.version.Text = "V";
            this.version.TextAlign = ContentAlignment.MiddleLeft;
            this.version.Visible = false;
            this.FSUIPC_con.Dock = DockStyle.Right;
            this.FSUIPC_con.Font = new Font("Poppins", 9.75f);
            this.FSUIPC_con.ForeColor = Color.FromArgb(233, 52, 52);
            this.FSUIPC_con.Location = new Point(84, 0);
            this.FSUIPC_con.Name = "FSUIPC_con";
            this.FSUIPC_con.Size = new Size(198, 33);
            this.FSUIPC_con.TabIndex = 9;
            this.FSUIPC_con.Text = "Not connected to SIM";
            this.FSUIPC_con.TextAlign = ContentAlignment.MiddleRight;
            this.reportOutputFolder.Description = "Select directory to store files to";
            this.reportOutputFolder.SelectedPath = "C:\\";
            this.outputFolderSel.BackColor = Color.White;
            this.outputFolderSel.Cursor = Cursors.Arrow;
            this.outputFolderSel.Font = new Font("Poppins", 9f);
            this.outputFolderSel.ForeColor = Color.FromArgb(13, 44, 153);
            this.outputFolderSel.ImeMode = ImeMode.NoControl;
            this.outputFolderSel.Location = new Point(3, 20);
            this.outputFolderSel.Name = "outputFolderSel";
            this.outputFolderSel.ReadOnly = true;
            this.outputFolderSel.Size = new Size(215, 25);
            this.outputFolderSel.TabIndex = 4;
            this.setOuputFolder.Image = (Image)resources.GetObject("setOuputFolder.Image");
            this.setOuputFolder.Location = new Point(224, 20);
            this.setOuputFolder.Name = "setOuputFolder";
            this.setOuputFolder.Size = new Size(25, 25);
            this.setOuputFolder.TabIndex = 5;
            this.toolTipFolder.SetToolTip(this.setOuputFolder, "Sélectionner un dossier");
            this.setOuputFolder.UseMnemonic = false;
            this.setOuputFolder.UseVisualStyleBackColor = true;
            this.setOuputFolder.Click += new EventHandler(this.setOuputFolder_Click);
            this.labelReport.AutoSize = true;
            this.labelReport.Font = new Font("Poppins", 9f);
            this.labelReport.ForeColor = Color.FromArgb(13, 44, 153);
            this.labelReport.Location = new Point(3, 3);
            this.labelReport.Name = "labelReport";
            this.labelReport.Size = new Size(91, 22);
            this.labelReport.TabIndex = 2;
            this.labelReport.Text = "Report output";
            this.openOutputFolder.Image = (Image)resources.GetObject("openOutputFolder.Image");
            this.openOutputFolder.ImeMode = ImeMode.NoControl;
            this.openOutputFolder.Location = new Point(253, 20);
            this.openOutputFolder.Name = "openOutputFolder";
            this.openOutputFolder.Size = new Size(25, 25);
            this.openOutputFolder.TabIndex = 3;
            this.toolTipFolder.SetToolTip(this.openOutputFolder, "Ouvrir le dossier");
            this.openOutputFolder.UseVisualStyleBackColor = true;
            this.openOutputFolder.Click += new EventHandler(this.openOutputFolder_Click);
            this.panelReport.Controls.AddRange(new Control[]
            {
                this.outputFolderSel,
                this.openOutputFolder,
                this.setOuputFolder,
                this.labelReport
            });
            this.panelReport.Location = new Point(2, 73);
            this.panelReport.Name = "panelReport";
            this.panelReport.Size = new Size(285, 47);
            this.panelReport.TabIndex = 1;
            this.panelConnect.Controls.AddRange(new Control[]
            {
                this.about,
                this.FSUIPC_con
            });
            this.panelConnect.Location = new Point(2, 158);
            this.panelConnect.Name = "panelConnect";
            this.panelConnect.Size = new Size(282, 33);
            this.panelConnect.TabIndex = 7;
            this.about.BackColor = Color.Transparent;
            this.about.FlatStyle = FlatStyle.Flat;
            this.about.Font = new Font("Poppins", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.about.ForeColor = Color.FromArgb(13, 44, 143);
            this.about.Location = new Point(3, 2);
            this.about.Name = "about";
            this.about.Size = new Size(75, 27);
            this.about.TabIndex = 54;
            this.about.Text = "About";
            this.about.UseVisualStyleBackColor = false;
            this.about.Click += new EventHandler(this.about_Click);
            this.panelLangue.Controls.AddRange(new Control[]
            {
                this.english,
                this.version,
                this.francais
            });
            this.panelLangue.Location = new Point(2, 123);
            this.panelLangue.Name = "panelLangue";
            this.panelLangue.Size = new Size(282, 33);
            this.panelLangue.TabIndex = 53;
            this.english.AutoSize = true;
            this.english.Font = new Font("Poppins", 9f);
            this.english.ForeColor = Color.FromArgb(13, 44, 153);
            this.english.Location = new Point(76, 3);
            this.english.Name = "english";
            this.english.Size = new Size(70, 26);
            this.english.TabIndex = 1;
            this.english.Text = "English";
            this.english.UseVisualStyleBackColor = true;
            this.english.CheckedChanged += new EventHandler(this.english_CheckedChanged);
            this.francais.AutoSize = true;
            this.francais.Checked = true;
            this.francais.Font = new Font("Poppins", 9f);
            this.francais.ForeColor = Color.FromArgb(13, 44, 153);
            this.francais.Location = new Point(3, 3);
            this.francais.Name = "francais";
            this.francais.Size = new Size(78, 26);
            this.francais.TabIndex = 0;
            this.francais.TabStop = true;
            this.francais.Text = "Français";
            this.francais.UseVisualStyleBackColor = true;
            this.francais.CheckedChanged += new EventHandler(this.francais_CheckedChanged);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            base.BackColor = Color.White;
            base.ClientSize = new Size(284, 193);
            base.Controls.AddRange(new Control[]
            {
                this.panelLangue,
                this.panelConnect,
                this.panelReport,
                this.trackerStatus
            });
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            base.Name = "MyForm";
            this.Text = "DORSALIX France Tracker";
            this.panelReport.ResumeLayout(false);
            this.panelReport.PerformLayout();
            this.panelConnect.ResumeLayout(false);
            this.panelLangue.ResumeLayout(false);
            this.panelLangue.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
        
        /// <summary>
        /// The file holds only ciphertext of the gzip bytes, with no header or IV prepended.
        /// Reading it back needs the same key, IV, CBC mode and the cipher's default padding,
        /// followed by gzip decompression.
        /// </summary>
        private void AES_Encrypt(string reportFilename, byte[] reportBytes)
        {
            byte[] AesKey = new byte[32];
            byte[] AesIV = new byte[16];
            MemoryStream gzipBuffer = new MemoryStream();
            MemoryStream reportStream = new MemoryStream(reportBytes);
            // leaveOpen is true so that closing gzipStream, which writes the gzip trailer, leaves
            // gzipBuffer open for the ToArray call below.
            GZipStream gzipStream = new GZipStream(gzipBuffer, CompressionMode.Compress, true);
            gzipStream.Write(reportStream.ToArray(), 0, (int)reportStream.Length);
            reportStream.Close();
            gzipStream.Close();
            byte[] compressedReport = gzipBuffer.ToArray();
            gzipBuffer.Close();
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.BlockSize = 128;
            rijndaelManaged.KeySize = 256;
            rijndaelManaged.Key = AesKey;
            rijndaelManaged.IV = AesIV;
            rijndaelManaged.Mode = CipherMode.CBC;
            ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor();
            MemoryStream compressedStream = new MemoryStream(compressedReport);
            FileStream fileStream = new FileStream(reportFilename, FileMode.Create, FileAccess.Write, FileShare.None);
            // FileMode.Create replaces any existing file at reportFilename.
            CryptoStream cryptoStream = new CryptoStream(fileStream, encryptor, CryptoStreamMode.Write);
            compressedStream.CopyTo(cryptoStream);
            // Closing the CryptoStream flushes the final padded block; closing fileStream first
            // would cut that block off.
            cryptoStream.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Appends one event at index Module1.iCntEvent and advances the counter. For example, with
        /// a count of 2 the array grows to 3, slot 2 is filled and the count becomes 3.
        /// </summary>
        private void record_event(ref Json_record report, long timestamp, string eventText)
        {
            // No resize happens at count 0, so report.@event must already hold at least one slot
            // before the first call, or the write below fails.
            if (Module1.iCntEvent > 0)
                Array.Resize(ref report.@event, Module1.iCntEvent + 1);
            report.@event[Module1.iCntEvent] = new Json_event_record();
            report.@event[Module1.iCntEvent].TS = timestamp;
            report.@event[Module1.iCntEvent].@event = eventText;
            Module1.iCntEvent++;
        }

        /// <summary>
        /// Turns a 1-based day of year into text such as "29 Feb. " followed by the year. Day 60
        /// gives 29 Feb. in a leap year and 1 Mar. in a common year.
        /// </summary>
        private string getDateSim(int iDayOfYear, int iYear)
        {
            int leapDay = 0;
            // Gregorian rule: a year divisible by 4 is a leap year unless it is divisible by 100
            // but not by 400.
            if (iYear % 4 == 0 && iYear % 100 != 0 || iYear % 400 == 0)
                leapDay = 1;
            string ret;
            // Each bound is the cumulative day count at the end of a month, moved by leapDay from
            // February onward. Days past 365 + leapDay fall through to "Ukn.".
            if (iDayOfYear <= 31)
                ret = iDayOfYear.ToString() + " Jan. ";
            else if (iDayOfYear <= leapDay + 59)
                ret = (iDayOfYear - 31).ToString() + " Feb. ";
            else if (iDayOfYear <= leapDay + 90)
                ret = (iDayOfYear - leapDay - 59).ToString() + " Mar. ";
            else if (iDayOfYear <= leapDay + 120)
                ret = (iDayOfYear - leapDay - 90).ToString() + " Apr. ";
            else if (iDayOfYear <= leapDay + 151)
                ret = (iDayOfYear - leapDay - 120).ToString() + " May ";
            else if (iDayOfYear <= leapDay + 181)
                ret = (iDayOfYear - leapDay - 151).ToString() + " Jun. ";
            else if (iDayOfYear <= leapDay + 212)
                ret = (iDayOfYear - leapDay - 181).ToString() + " Jul. ";
            else if (iDayOfYear <= leapDay + 243)
                ret = (iDayOfYear - leapDay - 212).ToString() + " Aug. ";
            else if (iDayOfYear <= leapDay + 273)
                ret = (iDayOfYear - leapDay - 243).ToString() + " Sep. ";
            else if (iDayOfYear <= leapDay + 304)
                ret = (iDayOfYear - leapDay - 273).ToString() + " Oct. ";
            else if (iDayOfYear <= leapDay + 334)
                ret = (iDayOfYear - leapDay - 304).ToString() + " Nov. ";
            else
                ret = iDayOfYear > leapDay + 365 ? (iDayOfYear - leapDay - 365).ToString() + " Ukn. " : (iDayOfYear - leapDay - 334).ToString() + " Dec. ";
            return ret + iYear.ToString();
        }

        /// <summary>
        /// A zero percentage leaves the last message code in place, so a report can update only the
        /// connection code through UserState.
        /// </summary>
        private void FSUIPCread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage != 0)
                Module1.iMsgSel = e.ProgressPercentage;
            // If UserState does not parse as an int, TryParse sets Module1.iConnSel to 0.
            if (e.UserState != null)
                int.TryParse(e.UserState.ToString(), out Module1.iConnSel);
            // Message codes 10 and 100 flash the tray icon before language_HMI refreshes the text.
            if (Module1.iMsgSel == 10 || Module1.iMsgSel == 100)
                flash_tray_icon(5, 0);
            language_HMI();
        }

        /// <summary>
        /// The path is wrapped in quotes so that a folder name containing spaces reaches
        /// explorer.exe as one argument.
        /// </summary>
        private void openOutputFolder_Click(object sender, EventArgs e)
        {
            Process.Start("explorer.exe", "\"" + outputFolderSel.Text + "\"");
        }
    }
}
