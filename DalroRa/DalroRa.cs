/*
 * Runs as a Windows screen saver that shows a weather scene web page in a full-screen kiosk
 * browser. Main picks the mode from the first argument: /c opens a settings dialog that writes the
 * chosen place's URL to a config file, /p only reads that file, and /t or /s (the default) launch
 * Edge or Chrome in kiosk mode with a separate profile. The config file is the state shared
 * between runs: the dialog writes it and every browser run reads it through LeerUrl. A run ends on
 * new user input after a short grace period, or after 12 seconds in test mode, and then kills the
 * browser processes using that profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Protector de pantalla "El tiempo con Pehuén y Vilu".
// /c configura, /t prueba 12 s, /s el protector real.
// Idioma: se le pasa al Chrome el idioma de Windows (?lang=xx).
class DalroRa
{
    const string Sitio = "https://www.clima-local.example";
    const string UrlPorDefecto = Sitio + "/tiempo/escena/villarrica";
    const string Titulo = "El tiempo con Pehuén y Vilu";

    // Respaldo si el sitio no entrega lugares.txt.
    static readonly string[][] LugaresFijos = {
        new[] { "villarrica", "Villarrica" }, new[] { "pucon", "Pucón" },
        new[] { "lican-ray", "Licán Ray" }, new[] { "calafquen", "Calafquén" },
        new[] { "loncotraro", "Loncotraro" }, new[] { "huincacara", "Huincacara" },
        new[] { "conaripe", "Coñaripe" }, new[] { "caburgua", "Caburgua" },
        new[] { "curarrehue", "Curarrehue" }, new[] { "panguipulli", "Panguipulli" },
        new[] { "loncoche", "Loncoche" }, new[] { "temuco", "Temuco" }
    };

    /// <summary>
    /// Layout matches the Win32 LASTINPUTINFO structure; cbSize must hold the struct size before
    /// the call, and dwTime receives the tick count of the last input event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("kernel32.dll")]
    static extern uint GetTickCount();

    /// <summary>
    /// Creates the folder on every call, so callers can write the file without checking first.
    /// </summary>
    static string ArchivoConfig()
    {
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"DalroRa");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir,"config.txt");
    }

    /// <summary>
    /// On first use this writes the default URL to the file, then returns the value of the first
    /// trimmed line starting with "url="; the "#" header lines never match. Any I/O error, or a
    /// file with no url= line, yields the default URL.
    /// </summary>
    static string LeerUrl()
    {
        try
        {
            string ruta=ArchivoConfig();
            if (!File.Exists(ruta)) GuardarUrl(UrlPorDefecto);
            foreach (string linea in File.ReadAllLines(ruta))
            {
                string l=linea.Trim();
                if (l.StartsWith("url=")) return l.Substring(4).Trim();
            }
        }
        catch { }
        return UrlPorDefecto;
    }

    /// <summary>
    /// Overwrites the whole file; only the url= line is read back.
    /// </summary>
    static void GuardarUrl(string url)
    {
        File.WriteAllText(ArchivoConfig(),
            "# Protector de pantalla " + Titulo + "\r\n" +
            "# El lugar se elige con el botón Configuración del protector; también se puede editar aquí.\r\n" +
            "url=" + url + "\r\n", Encoding.UTF8);
    }

    // Idioma de Windows (Panel de control → Idioma y región); si no hay traducción, español.
    static string ConIdioma(string url)
    {
        // For example, "es-CL" gives "es", which is not listed, so the URL is returned unchanged;
        // "en-US" gives "en", and ".../villarrica" becomes ".../villarrica?lang=en".
        string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        string[] soportados = { "en", "pt", "fr", "de", "it", "ja", "zh" };
        if (Array.IndexOf(soportados, lang) < 0) return url;
        return url + (url.Contains("?") ? "&" : "?") + "lang=" + lang;
    }

    /// <summary>
    /// Keeps the text after the last slash and drops any query, so ".../escena/pucon?lang=en" gives
    /// "pucon"; the dialog uses this to preselect the saved place.
    /// </summary>
    static string SlugDeUrl(string url)
    {
        int corte = url.LastIndexOf('/');
        string s = corte >= 0 ? url.Substring(corte + 1) : url;
        int q = s.IndexOf('?');
        return q >= 0 ? s.Substring(0, q) : s;
    }

    // Lee los lugares publicados desde el servidor (Cartelera → Lugares del tiempo en
    // Odoo); si no hay conexión, usa la lista de respaldo.
    static List<string[]> Lugares()
    {
        var lista = new List<string[]>();
        try
        {
            // Sets TLS 1.2 process-wide before the HTTPS download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "DalroRa/2.0 (protector de pantalla)";
                string datos = wc.DownloadString(Sitio + "/tiempo/lugares.txt");
                foreach (string linea in datos.Split('\n'))
                {
                    // Each line must be "slug|name" with exactly one bar and a non-empty slug:
                    // "pucon|Pucón" is kept, while blank or malformed lines are skipped. Trim also
                    // removes the \r left by CRLF endings.
                    string[] pz = linea.Trim().Split('|');
                    if (pz.Length == 2 && pz[0].Length > 0) lista.Add(new[] { pz[0], pz[1] });
                }
            }
        }
        catch { }
        // The fallback list is also used when the download succeeds but contains no valid line, so
        // the result is never empty.
        if (lista.Count == 0) lista.AddRange(LugaresFijos);
        return lista;
    }

    static void Configurar()
    {
        Application.EnableVisualStyles();

        string actual = SlugDeUrl(LeerUrl());
        var lugares = Lugares();

        var f = new Form();
        f.Text = Titulo + " — Configuración";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ClientSize = new Size(420, 190);
        f.Font = new Font("Segoe UI", 10f);

        var lbl = new Label();
        lbl.Text = "Lugar que muestra el protector:";
        lbl.AutoSize = true;
        lbl.Location = new Point(16, 16);

        var combo = new ComboBox();
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.Location = new Point(16, 42);
        combo.Width = 388;
        // If the saved slug matches no place, the first entry stays selected; index 0 is valid
        // because Lugares never returns an empty list.
        int seleccion = 0;
        for (int i = 0; i < lugares.Count; i++)
        {
            combo.Items.Add(lugares[i][1]);
            if (lugares[i][0] == actual) seleccion = i;
        }
        combo.SelectedIndex = seleccion;

        var info = new Label();
        info.Text = "Los lugares son los de Cartelera → Lugares del tiempo en Odoo.\nEl protector se cierra al mover el mouse o tocar una tecla.";
        info.AutoSize = true;
        info.Location = new Point(16, 76);
        info.ForeColor = Color.FromArgb(90, 90, 90);
        info.Font = new Font("Segoe UI", 8.5f);

        var prueba = new Button();
        prueba.Text = "Probar 12 s";
        prueba.Location = new Point(16, 140);
        prueba.Size = new Size(110, 32);

        var ok = new Button();
        ok.Text = "Guardar";
        ok.Location = new Point(214, 140);
        ok.Size = new Size(92, 32);
        ok.DialogResult = DialogResult.OK;

        var cancel = new Button();
        cancel.Text = "Cancelar";
        cancel.Location = new Point(312, 140);
        cancel.Size = new Size(92, 32);
        cancel.DialogResult = DialogResult.Cancel;

        f.AcceptButton = ok;
        f.CancelButton = cancel;

        Func<string> urlElegida = delegate
        {
            // Builds the URL from the selected slug only; the language parameter is not saved and
            // is added at run time by ConIdioma.
            return Sitio + "/tiempo/escena/" + lugares[combo.SelectedIndex][0];
        };

        byte[] anterior = null;
        prueba.Click += delegate
        {
            // Saved first because the test process reads the place from the config file; the file
            // as it was before the first test is kept so that Cancel can put it back.
            if (anterior == null) anterior = File.ReadAllBytes(ArchivoConfig());
            GuardarUrl(urlElegida());
            try
            {
                // The running executable is copied to the temp folder, overwriting any earlier
                // copy, and that copy is started with /t.
                string temporal = Path.Combine(Path.GetTempPath(), "DalroRaPrueba.exe");
                File.Copy(Application.ExecutablePath, temporal, true);
                Process.Start(temporal, "/t");
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo probar: " + ex.Message, Titulo);
            }
        };

        f.Controls.AddRange(new Control[] { lbl, combo, info, prueba, ok, cancel });
        // Guardar saves the selection. Cancel or closing the window restores the snapshot, but
        // only if a test run changed the file.
        if (f.ShowDialog() == DialogResult.OK) GuardarUrl(urlElegida());
        else if (anterior != null) File.WriteAllBytes(ArchivoConfig(), anterior);
    }

    /// <summary>
    /// Returns the first path that exists, in this fixed order, so Edge is preferred over Chrome;
    /// null makes Main exit with code 1.
    /// </summary>
    static string Navegador()
    {
        string[] rutas = {
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
        };
        foreach (string r in rutas)
            if (File.Exists(r)) return r;
        return null;
    }

    /// <summary>
    /// The value is a system tick count and is comparable with GetTickCount.
    /// </summary>
    static uint UltimaEntrada()
    {
        var lii = new LASTINPUTINFO();
        lii.cbSize = (uint)Marshal.SizeOf(lii);
        GetLastInputInfo(ref lii);
        return lii.dwTime;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Lowercases the argument, turns dashes into slashes and keeps two characters, so
        // "/c:1234" and "-C" both give "/c"; with no argument the mode is "/s".
        string modo = args.Length > 0 ? args[0].ToLowerInvariant().Replace('-', '/').Substring(0, Math.Min(2, args[0].Length)) : "/s";
        if (modo == "/c") { Configurar(); return 0; }
        // Preview mode only reads the config (creating it if needed) and exits without drawing
        // anything.
        if (modo == "/p") { LeerUrl(); return 0; }
        bool prueba = modo == "/t";

        string navegador = Navegador();
        if (navegador == null) return 1;

        string url = ConIdioma(LeerUrl());
        // Perfil propio: sin sesiones ni mensajes de Chrome.
        string perfil = Path.Combine(Path.GetTempPath(), "DalroRaPerfil");
        bool edge = navegador.IndexOf("msedge", StringComparison.OrdinalIgnoreCase) >= 0;
        // The URL and profile path are quoted. The Edge-only kiosk flag is added only when the
        // browser path contains "msedge".
        string argumentos = "--kiosk \"" + url + "\" " + (edge ? "--edge-kiosk-type=fullscreen " : "") +
                "--user-data-dir=\"" + perfil + "\" --no-first-run " +
                "--disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required " +
                "--disable-features=TranslateUI,msEdgeSidebar";

        // The input baseline is taken after a short pause and before the browser starts, so only
        // later input can differ from it.
        Thread.Sleep(400);
        uint entrada = UltimaEntrada();
        var chrome = Process.Start(new ProcessStartInfo(navegador, argumentos) { UseShellExecute = false });
        // t0 is the start time for both the test timer and the grace period.
        uint t0 = GetTickCount();

        while (!chrome.HasExited)
        {
            Thread.Sleep(150);
            uint ahora = GetTickCount();
            // Unsigned subtraction keeps the elapsed time correct even if GetTickCount wraps
            // around.
            if (prueba && ahora - t0 > 12000) break;
            // Input ends the run only after 1.5 s have passed, and only when the last-input time
            // differs from the baseline and is later than t0 + 1500. This means input from the
            // first 1.5 seconds is ignored.
            if (ahora - t0 > 1500 && UltimaEntrada() != entrada && UltimaEntrada() > t0 + 1500) break;
        }

        // El protector de pantalla se cierra de golpe: también el Chrome
        // (incluido el navegador de prueba de la configuración).
        try { if (!chrome.HasExited) chrome.Kill(); } catch { }
        // Kills every process of the same browser executable that was started with the
        // DalroRaPerfil profile. This includes child processes the Kill above leaves behind and a
        // test run started from the settings dialog.
        try
        {
            // Matches processes by the browser executable's file name, for example "msedge".
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(navegador)))
                try
                {
                    string cmd = LineaDeComando(p.Id);
                    // Kills only processes whose command line contains the profile folder name;
                    // processes whose command line cannot be read are skipped.
                    if (cmd != null && cmd.IndexOf("DalroRaPerfil", StringComparison.OrdinalIgnoreCase) >= 0) p.Kill();
                }
                catch { }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Asks WMI for the process command line and returns the first row. It returns null when there
    /// is no row or the query fails, and a row's CommandLine can itself be null.
    /// </summary>
    static string LineaDeComando(int pid)
    {
        try
        {
            using (var q = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            using (var lista = q.Get())
                foreach (ManagementObject o in lista)
                    using (o) return o["CommandLine"] as string;
        }
        catch { }
        return null;
    }
}
