/*
 * Creates the WPF application and blocks in its message loop, showing the uninstall window, until
 * the application shuts down.
 */
using System;
using System.Windows;
using TalvaLor;

internal static class Prog
{
    /// <summary>
    /// WPF requires its UI thread to be a single-threaded apartment, or creating the window throws.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application app = new();
        app.Run(new UninstallWindow(args));
    }
}

internal record Choice(int No, string Icon, string Title, string Sub, bool Server, bool Console, bool Streamer, bool Backup, bool DeleteData, bool Danger);
