/*
 * Runs MainWindow on an STA thread against the local server on port 4000, keeping WebView2 data
 * under per-user local application data.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CampusMealDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainWindow("http://127.0.0.1:4000/", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CampusMeal", "WebView2")));
    }
}
