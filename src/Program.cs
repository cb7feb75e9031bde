/*
 * Starts the Windows Forms message loop on the main data window.
 */
using System;
using System.Windows.Forms;

namespace GUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new DataGUI());
        }
    }
}
