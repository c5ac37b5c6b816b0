/*
 * Tests the form's texts in both languages and its progress handler, reaching non-public members
 * by reflection; the helpers here are shared with FlightTests.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SkillTracker.Tests
{
    public class MyFormTests
    {
        /// <summary>
        /// Reads a non-public instance field, such as a designer control, by its exact name.
        /// </summary>
        internal static T field<T>(MyForm form, string name)
        {
            return (T)typeof(MyForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Invokes a non-public instance method by name with the given arguments and returns its
        /// result.
        /// </summary>
        internal static object call(MyForm form, string name, params object[] args)
        {
            return typeof(MyForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        /// <summary>
        /// Module1's fields are static and outlive each form, so they are cleared before the
        /// constructor runs language_HMI and starts the worker.
        /// </summary>
        internal static MyForm new_form()
        {
            Module1.iMsgSel = 0;
            Module1.iConnSel = 0;
            return new MyForm();
        }

        [Fact]
        public void Opens_in_french_and_not_connected()
        {
            using (MyForm form = new_form())
            {
                // The French button is checked when the form opens, so lang_text returns the
                // French texts.
                Assert.True(field<RadioButton>(form, "francais").Checked);
                Assert.Equal("Dossier des rapports", field<Label>(form, "labelReport").Text);
                Assert.Equal("À propos", field<Button>(form, "about").Text);
                Assert.Equal("Non connecté au SIM", field<Label>(form, "FSUIPC_con").Text);
            }
        }

        [Fact]
        public void English_switches_every_text()
        {
            using (MyForm form = new_form())
            {
                // Set before switching so that the refresh triggered by the English button also
                // shows the landing message.
                Module1.iMsgSel = 3;
                field<RadioButton>(form, "english").Checked = true;
                ToolTip tips = field<ToolTip>(form, "toolTipFolder");
                Assert.Equal("Report output", field<Label>(form, "labelReport").Text);
                Assert.Equal("About", field<Button>(form, "about").Text);
                Assert.Equal("Select a folder", tips.GetToolTip(field<Button>(form, "setOuputFolder")));
                Assert.Equal("Open the folder", tips.GetToolTip(field<Button>(form, "openOutputFolder")));
                Assert.Equal("Select directory to store files to", field<FolderBrowserDialog>(form, "reportOutputFolder").Description);
                Assert.Equal("Not connected to SIM", field<Label>(form, "FSUIPC_con").Text);
                Assert.Equal("Landing recorded", field<TextBox>(form, "trackerStatus").Text);
            }
        }

        [Fact]
        public void Report_saved_progress_shows_its_message_and_connected()
        {
            using (MyForm form = new_form())
            {
                // Calls the progress handler directly as the worker would, with code 100 and flag
                // "1".
                call(form, "FSUIPCread_ProgressChanged", form, new ProgressChangedEventArgs(100, "1"));
                Assert.Equal("Rapport enregistré dans le dossier des rapports", field<TextBox>(form, "trackerStatus").Text);
                Assert.Equal("Connecté au SIM", field<Label>(form, "FSUIPC_con").Text);
            }
        }
    }
}
