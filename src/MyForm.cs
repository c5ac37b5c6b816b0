/*
 * Polls the flight simulator once a second on a background worker, follows each flight from engine
 * start through take-off and landing to engine stop, and writes one encrypted report per completed
 * flight. FSUIPCread_DoWork keeps the flight in local variables and builds its parts with
 * ldg_data, arpt_data and track, which read the offsets only after FSUIPCConnection.Process.
 * Progress goes back as a message code and a connection flag that land in Module1, and
 * language_HMI shows them in French or English.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FSUIPC;
using JSON;
using Newtonsoft.Json;

namespace SkillTracker
{
    public partial class MyForm
    {
        private const uint FLASHW_TRAY = 2;
        private const double FT_PER_M = 3.28084;
        private const double KG_PER_LB = 0.45359237;

        /// <summary>
        /// Each Offset reads one simulator value by address, and its Value gives the data from the
        /// latest FSUIPCConnection.Process, so values read in the same tick belong to the same
        /// frame.
        /// </summary>
        private readonly Offset<byte> zuluHour = new Offset<byte>(0x023B);
        private readonly Offset<byte> zuluMinute = new Offset<byte>(0x023C);
        private readonly Offset<byte> zuluSecond = new Offset<byte>(0x023A);
        private readonly Offset<short> zuluDayOfYear = new Offset<short>(0x023E);
        private readonly Offset<short> zuluYear = new Offset<short>(0x0240);
        private readonly Offset<short> onGround = new Offset<short>(0x0366);
        private readonly Offset<short> engine1Running = new Offset<short>(0x0894);
        private readonly Offset<string> aircraftTitle = new Offset<string>(0x3D00, 256);
        private readonly Offset<string> metarAtAircraft = new Offset<string>(0xB000, 2048);
        private readonly Offset<int> radioAltitude = new Offset<int>(0x31E4);
        private readonly Offset<int> verticalSpeed = new Offset<int>(0x02C8);
        private readonly Offset<int> touchDownVerticalSpeed = new Offset<int>(0x030C);
        private readonly Offset<int> indicatedAirspeed = new Offset<int>(0x02BC);
        private readonly Offset<ushort> altimeterSetting = new Offset<ushort>(0x0330);
        private readonly Offset<ushort> qnh = new Offset<ushort>(0x0EC6);
        private readonly Offset<ushort> visibility = new Offset<ushort>(0x0E8A);
        private readonly Offset<short> outsideAirTemperature = new Offset<short>(0x0E8C);
        private readonly Offset<ushort> windDirection = new Offset<ushort>(0x0E92);
        private readonly Offset<ushort> windSpeed = new Offset<ushort>(0x0E90);
        private readonly Offset<uint> heading = new Offset<uint>(0x0580);
        private readonly Offset<int> fuelWeight = new Offset<int>(0x126C);
        private readonly Offset<int> zeroFuelWeight = new Offset<int>(0x3BFC);
        private readonly Offset<long> latitude = new Offset<long>(0x0560);
        private readonly Offset<long> longitude = new Offset<long>(0x0568);
        private readonly Offset<long> altitude = new Offset<long>(0x0570);
        private readonly Offset<int> indicatedAltitude = new Offset<int>(0x3324);

        /// <summary>
        /// Sequential layout keeps the fields in the order the Win32 FLASHWINFO structure expects
        /// when marshalled.
        /// </summary>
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

        /// <summary>
        /// The report folder defaults to My Documents, and the worker is started last, after the
        /// labels already hold their texts for the current language and status.
        /// </summary>
        public MyForm()
        {
            InitializeComponent();
            outputFolderSel.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            version.Text = "V" + Application.ProductVersion;
            language_HMI();
            FSUIPCread.RunWorkerAsync();
        }

        /// <summary>
        /// Picks the French text whenever the francais button is checked, so both radio handlers
        /// can call the same refresh.
        /// </summary>
        private string lang_text(string fr, string en)
        {
            return francais.Checked ? fr : en;
        }

        /// <summary>
        /// Rewrites every language-dependent text from the radio choice and the shared connection
        /// and message state, so it must be rerun after either changes.
        /// </summary>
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
            // Only codes 1, 2, 3, 10 and 100 have texts; any other code, such as 0 sent on
            // connection, leaves the status box as it was.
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
            MessageBox.Show(Text + "\nVersion " + Application.ProductVersion, lang_text("À propos", "About"));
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
            // Win32 requires cbSize to hold the structure's own size.
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.hwnd = Handle;
            info.dwFlags = FLASHW_TRAY;
            // uCount is the number of flashes and dwTimeout the interval in milliseconds, zero
            // meaning the cursor blink rate.
            info.uCount = (uint)count;
            info.dwTimeout = (uint)timeout;
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// Polls once a second until cancelled; report is null between flights, tracks collects
        /// points for the current flight, and lastTime and lastRadioAlt hold the previous tick's
        /// values for the speed timer and the 50 ft crossing.
        /// </summary>
        private void FSUIPCread_DoWork(object sender, DoWorkEventArgs e)
        {
            bool connected = false;
            Json_record report = null;
            List<Json_track> tracks = new List<Json_track>();
            long startTime = 0, lastTime = 0, lastTrackTime = 0;
            int lastRadioAlt = 0;
            while (!FSUIPCread.CancellationPending)
            {
                try
                {
                    // Open is retried every tick until it succeeds; code 0 with flag 1 reports the
                    // connection without a status message.
                    if (!connected)
                    {
                        FSUIPCConnection.Open();
                        connected = true;
                        FSUIPCread.ReportProgress(0, 1);
                    }
                    FSUIPCConnection.Process();
                    long time = sim_time();
                    Json_ldg_data frame = ldg_data(time);
                    // The branches are exclusive, so at most one transition happens per tick:
                    // start needs ground and engine 1 running, take-off needs no lift_off and
                    // leaving the ground, landing needs lift_off and ground contact, stop needs
                    // touch_down and engine 1 stopped.
                    if (report == null && onGround.Value != 0 && engine1Running.Value != 0)
                    {
                        report = new Json_record();
                        report.start_rec = new Json_start_record();
                        report.start_rec.Clk_simu_Z = string.Format("{0:00}:{1:00}:{2:00}Z ", zuluHour.Value, zuluMinute.Value, zuluSecond.Value) + getDateSim(zuluDayOfYear.Value, zuluYear.Value);
                        report.start_rec.Acft = aircraftTitle.Value;
                        report.start_rec.Tracker = Application.ProductVersion;
                        report.end_rec = new Json_end_record();
                        report.@event = new Json_event_record[1];
                        Module1.iCntEvent = 0;
                        tracks.Clear();
                        // Setting lastTrackTime to the start time puts the first track point 60
                        // simulator seconds after engine start.
                        startTime = lastTrackTime = time;
                        record_event(ref report, time, "Engine start");
                        FSUIPCread.ReportProgress(1, 1);
                    }
                    else if (report != null && report.lift_off == null && onGround.Value == 0)
                    {
                        report.lift_off = frame;
                        report.take_off = arpt_data(frame);
                        record_event(ref report, time, "Take-off");
                        FSUIPCread.ReportProgress(2, 1);
                    }
                    else if (report != null && report.lift_off != null && report.touch_down == null && onGround.Value != 0)
                    {
                        // The recorded touch-down rate replaces the current one with the same
                        // scaling as ldg_data: raw -512 gives -2 × 60 × 3.28084 = -393.7, rounded
                        // to -394.
                        frame.Vario = (int)Math.Round(touchDownVerticalSpeed.Value / 256.0 * 60 * FT_PER_M);
                        report.touch_down = frame;
                        report.landing = arpt_data(frame);
                        record_event(ref report, time, "Landing");
                        FSUIPCread.ReportProgress(3, 1);
                    }
                    else if (report != null && report.touch_down != null && engine1Running.Value == 0)
                    {
                        record_event(ref report, time, "Engine stop");
                        report.tracks = tracks.ToArray();
                        // A flight started at 10:00:00 UTC on 1 Aug. 2026 gives
                        // 2026-08-01_100000Z.report.
                        string name = DateTimeOffset.FromUnixTimeSeconds(startTime).UtcDateTime.ToString("yyyy-MM-dd_HHmmss") + "Z.report";
                        AES_Encrypt(Path.Combine(outputFolderSel.Text, name), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(report)));
                        report = null;
                        FSUIPCread.ReportProgress(100, 1);
                    }
                    // Runs only between lift-off and touch-down, including the take-off tick
                    // itself, since lift_off was just set above.
                    if (report != null && report.lift_off != null && report.touch_down == null)
                    {
                        // Below 10000 ft indicated, the highest IAS is kept and simulator seconds
                        // above 250 kt are summed; a tick at 280 kt coming 60 s after the previous
                        // one adds 60.
                        if (indicatedAltitude.Value < 10000)
                        {
                            report.end_rec.FL100SpdMax = Math.Max(report.end_rec.FL100SpdMax, frame.ias);
                            if (frame.ias > 250)
                                report.end_rec.FL100SpdTime += (int)(time - lastTime);
                        }
                        // Catches radio altitude dropping below 50 ft from 50 or more; a later
                        // descent through 50 ft overwrites it.
                        if (lastRadioAlt >= 50 && frame.RadioAlt < 50)
                            report.fifty = frame;
                    }
                    // A point is added once 60 or more simulator seconds have passed since the
                    // last one, so a gap in frames still adds only one point.
                    if (report != null && time - lastTrackTime >= 60)
                    {
                        tracks.Add(track(frame));
                        lastTrackTime = time;
                    }
                    lastTime = time;
                    lastRadioAlt = frame.RadioAlt;
                }
                catch (FSUIPCException)
                {
                    FSUIPCConnection.Close();
                    if (connected)
                        FSUIPCread.ReportProgress(report == null ? 0 : 10, 0);
                    connected = false;
                    report = null;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Starts from 1 January and adds the day of year, so DateTime handles leap years: 2026,
        /// day 213, 10:00:00 gives 1 Aug. 2026 10:00:00Z, returned as Unix seconds.
        /// </summary>
        private long sim_time()
        {
            DateTime zulu = new DateTime(zuluYear.Value, 1, 1, zuluHour.Value, zuluMinute.Value, zuluSecond.Value, DateTimeKind.Utc);
            return new DateTimeOffset(zulu.AddDays(zuluDayOfYear.Value - 1)).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Each value is rounded: radio altitude raw / 65536 × 3.28084, vertical speed raw / 256 ×
        /// 60 × 3.28084 (raw 1280 gives 984), IAS raw / 128 (raw 10240 gives 80).
        /// </summary>
        private Json_ldg_data ldg_data(long time)
        {
            Json_ldg_data data = new Json_ldg_data();
            data.TS = time;
            data.RadioAlt = (int)Math.Round(radioAltitude.Value / 65536.0 * FT_PER_M);
            data.Vario = (int)Math.Round(verticalSpeed.Value / 256.0 * 60 * FT_PER_M);
            data.ias = (int)Math.Round(indicatedAirspeed.Value / 128.0);
            return data;
        }

        private Json_arpt_data arpt_data(Json_ldg_data frame)
        {
            Json_arpt_data data = new Json_arpt_data();
            data.Metar = new Json_metar[] { new Json_metar() };
            data.Metar[0].RawText = metarAtAircraft.Value;
            // Ceiling is the first BKN, OVC or VV layer in hundreds of feet: BKN035 gives 3500,
            // and no such layer gives 0.
            Match ceiling = Regex.Match(metarAtAircraft.Value, @"\b(BKN|OVC|VV)(\d{3})");
            data.CldCeiling = ceiling.Success ? int.Parse(ceiling.Groups[2].Value) * 100 : 0;
            data.Baro = (int)Math.Round(altimeterSetting.Value / 16.0);
            data.QNH = (int)Math.Round(qnh.Value / 16.0);
            // Visibility is raw / 100 × 1609.344, wind direction raw × 360 / 65536, so raw 49152
            // gives 270.
            data.Visi = (int)Math.Round(visibility.Value / 100.0 * 1609.344);
            data.OAT = (int)Math.Round(outsideAirTemperature.Value / 256.0);
            data.WdDeg = (int)Math.Round(windDirection.Value * 360.0 / 65536);
            data.WdKts = windSpeed.Value;
            data.IAS = frame.ias;
            // Heading scales the full 32-bit range to 360 degrees; fuel is raw × 0.45359237, while
            // zero-fuel weight is first divided by 256.
            data.HDG = (int)Math.Round(heading.Value * 360.0 / 4294967296.0);
            data.Fuel = (int)Math.Round(fuelWeight.Value * KG_PER_LB);
            data.ZFW = (int)Math.Round(zeroFuelWeight.Value / 256.0 * KG_PER_LB);
            return data;
        }

        private Json_track track(Json_ldg_data frame)
        {
            Json_track point = new Json_track();
            point.TS = frame.TS;
            // Latitude is raw × 90 / (10001750 × 2^32) and longitude raw × 360 / 2^64, kept
            // unrounded.
            point.Lat = latitude.Value * 90.0 / (10001750.0 * 65536.0 * 65536.0);
            point.Lon = longitude.Value * 360.0 / (65536.0 * 65536.0 * 65536.0 * 65536.0);
            // Altitude is raw / 2^32 × 3.28084, rounded; the indicated altitude below is stored
            // unscaled.
            point.AltMSL = (int)Math.Round(altitude.Value / 4294967296.0 * FT_PER_M);
            point.Altimeter = indicatedAltitude.Value;
            point.ias = frame.ias;
            point.baro = (int)Math.Round(altimeterSetting.Value / 16.0);
            return point;
        }
    }
}
