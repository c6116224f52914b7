/*
 * Installs or removes a per-user Windows screensaver. With a first argument of /u, it clears the
 * screensaver registry value, turns the screensaver off and deletes the copied file. Otherwise,
 * after the user confirms, it copies the embedded DalroRa.scr into LocalApplicationData\DalroRa
 * and registers it with a 300-second timeout. It then opens the Windows settings window. The exit
 * code is 1 only when installation fails, and 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

class InstalarDalroRa {
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
    /// <summary>
    /// The SystemParametersInfo actions for the screensaver timeout and active flag; every call saves
    /// the change to the profile and broadcasts it.
    /// </summary>
    const uint SPI_SETSCREENSAVETIMEOUT = 15, SPI_SETSCREENSAVEACTIVE = 17, SPIF_UPDATEINIFILE = 1, SPIF_SENDCHANGE = 2;
    const string Titulo = "El tiempo con Pehuén y Vilu";

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalroRa");
        string scr = Path.Combine(dir, "DalroRa.scr");

        // Dashes become slashes and case is ignored, so "-U" and "/u" both uninstall; only the
        // first argument is checked.
        if (args.Length > 0 && args[0].Replace('-', '/').ToLowerInvariant() == "/u") {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                if (k != null) k.DeleteValue("SCRNSAVE.EXE", false);
            SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            // A delete failure, for example a locked file, is ignored, so the success message
            // still shows.
            try { if (File.Exists(scr)) File.Delete(scr); } catch {}
            MessageBox.Show("Protector quitado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        DialogResult r = MessageBox.Show(
            "Se instalará el protector de pantalla \"" + Titulo + "\" para este usuario,\n" +
            "activo a los 5 minutos sin usar el PC (lugar inicial: Villarrica).\n\n" +
            "Después puedes cambiar el tiempo de espera, y elegir el lugar de una lista con el botón Configuración.\n\n" +
            "¿Instalar?",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return 0;

        try {
            Directory.CreateDirectory(dir);
            // If the resource is missing, s is null and CopyTo throws; the outer catch reports it
            // and returns 1. File.Create truncates any earlier copy, so reinstalling overwrites
            // it.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalroRa.scr"))
            using (FileStream f = File.Create(scr))
                s.CopyTo(f);

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true)) {
                k.SetValue("SCRNSAVE.EXE", scr, RegistryValueKind.String);
                k.SetValue("ScreenSaveActive", "1", RegistryValueKind.String);
                // 300 seconds is the 5 minutes the dialogs promise; the SystemParametersInfo calls
                // below apply the same timeout and active flag.
                k.SetValue("ScreenSaveTimeOut", "300", RegistryValueKind.String);
            }
            SystemParametersInfo(SPI_SETSCREENSAVETIMEOUT, 300, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);

            // The screensaver is started with "/p 0" and waited on for at most 3 seconds; any
            // failure here is ignored and does not undo the installation.
            try {
                ProcessStartInfo p = new ProcessStartInfo(scr, "/p 0");
                p.UseShellExecute = false;
                Process.Start(p).WaitForExit(3000);
            } catch {}
        } catch (Exception ex) {
            MessageBox.Show("No se pudo instalar:\n" + ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        MessageBox.Show(
            "Listo. El protector se activará a los 5 minutos sin usar el PC.\n\n" +
            "Se abrirá la ventana de Windows: ahí puedes cambiar los minutos, y con el botón\n" +
            "\"Configuración\" elegir el lugar de una lista (Villarrica, Pucón, Licán Ray...).",
            Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // This opens desk.cpl at page index 1, the window the message above sends the user to.
        try { Process.Start("rundll32.exe", "shell32.dll,Control_RunDLL desk.cpl,,1"); } catch {}
        return 0;
    }
}
