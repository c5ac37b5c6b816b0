/*
 * Runs MyForm on an STA main thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace SkillTracker
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MyForm());
        }
    }
}
