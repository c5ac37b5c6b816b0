/*
 * Drives flights through the form's real worker by writing a flight file for FSUIPCConnection to
 * play and waiting for a given status code, then checks the report file or its absence; the theory
 * calls getDateSim by reflection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using JSON;
using Newtonsoft.Json;
using Xunit;

namespace SkillTracker.Tests
{
    public class FlightTests
    {
        // Plays the first frames of stubs/flight.txt through the real form and its worker, until the given message;
        // an older, longer file may be left first under the report's name.
        private static string fly(int frames, int message, string older = null)
        {
            // A fresh folder per run also gives a fresh flight path, since FSUIPCConnection.Open
            // refuses a path it has already played.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            if (older != null)
                File.WriteAllBytes(Path.Combine(folder, older), new byte[65536]);
            string flight = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/flight.txt");
            // Taking only the first frames makes Process throw after the last one, as if the
            // simulator closed there.
            File.WriteAllLines(folder + ".txt", File.ReadAllLines(flight).Take(frames));
            Environment.SetEnvironmentVariable("FSUIPC_FLIGHT", folder + ".txt");
            using (MyForm form = MyFormTests.new_form())
            {
                MyFormTests.field<TextBox>(form, "outputFolderSel").Text = folder;
                // DoEvents lets the worker's progress reports run on this thread, which is what
                // updates Module1.iMsgSel; the loop gives up after 60 s.
                DateTime limit = DateTime.Now.AddSeconds(60);
                while (Module1.iMsgSel != message && DateTime.Now < limit)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal(message, Module1.iMsgSel);
            }
            return folder;
        }

        [Fact]
        public void Complete_flight_leaves_an_encrypted_report()
        {
            // The older 64 KiB file under the same name must be replaced, so the folder ends with
            // a single file that decrypts cleanly.
            string folder = fly(int.MaxValue, 100, "2026-08-01_100000Z.report");
            Json_record report;
            using (Aes aes = Aes.Create())
            {
                aes.Key = new byte[32];
                aes.IV = new byte[16];
                Stream file = File.OpenRead(Directory.GetFiles(folder).Single());
                // The report is AES-decrypted, then gunzipped, then read as JSON.
                using (StreamReader reader = new StreamReader(new GZipStream(new CryptoStream(file, aes.CreateDecryptor(), CryptoStreamMode.Read), CompressionMode.Decompress)))
                    report = JsonConvert.DeserializeObject<Json_record>(reader.ReadToEnd());
            }
            Assert.Equal("10:00:00Z 1 Aug. 2026", report.start_rec.Clk_simu_Z);
            Assert.Equal("Cessna 172 Skyhawk", report.start_rec.Acft);
            Assert.Equal(new[] { 3500, 1015, 270, 80 }, new[] { report.take_off.CldCeiling, report.take_off.Baro, report.take_off.HDG, report.take_off.IAS });
            Assert.Equal(new[] { 33, 984, 80 }, new[] { report.lift_off.RadioAlt, report.lift_off.Vario, report.lift_off.ias });
            // fifty is the frame where radio altitude fell below 50 ft, here 33 ft at 70 kt.
            Assert.Equal(new[] { 33, 70 }, new[] { report.fifty.RadioAlt, report.fifty.ias });
            Assert.Equal(new[] { -394, 60 }, new[] { report.touch_down.Vario, report.touch_down.ias });
            Assert.Equal(new[] { 1200, 1012 }, new[] { report.landing.CldCeiling, report.landing.Baro });
            Assert.Equal(48.75, report.tracks[0].Lat, 6);
            Assert.Equal(2.1, report.tracks[0].Lon, 6);
            Assert.Equal(3000, report.tracks[2].Altimeter);
            Assert.Equal(new[] { "Engine start", "Take-off", "Landing", "Engine stop" }, report.@event.Select(e => e.@event));
            // Only airborne ticks below 10000 ft indicated count; 240 is simulator seconds above
            // 250 kt.
            Assert.Equal(280, report.end_rec.FL100SpdMax);
            Assert.Equal(240, report.end_rec.FL100SpdTime);
        }

        [Fact]
        public void Simulator_lost_in_flight_leaves_no_report()
        {
            // Five frames end the file during the flight, so the loss reports code 10 with flag 0
            // and writes no file.
            string folder = fly(5, 10);
            Assert.Equal(0, Module1.iConnSel);
            Assert.Empty(Directory.GetFiles(folder));
        }

        /// <summary>
        /// Day 60 is 29 February only in leap years; by the century rule 1900 is not one and 2000
        /// is.
        /// </summary>
        [Theory]
        [InlineData(60, 2024, "29 Feb. 2024")]
        [InlineData(60, 2023, "1 Mar. 2023")]
        [InlineData(60, 1900, "1 Mar. 1900")]
        [InlineData(60, 2000, "29 Feb. 2000")]
        public void Sim_date_counts_february_of_leap_years(int day, int year, string date)
        {
            using (MyForm form = MyFormTests.new_form())
                Assert.Equal(date, MyFormTests.call(form, "getDateSim", day, year));
        }
    }
}
