/*
 * Opens a web app in a chromeless Edge or Chrome window with its own profile folder. Main first
 * resolves the address through ManzilniOl: the command-line argument, then the first accepted line
 * of suvsotar.txt beside the executable, then the built-in constant. It then asks BrauzerniTop for
 * a browser executable. If none is found, the address goes to the shell's default handler.
 * Otherwise the browser starts with --app and a separate user-data directory. An exception while
 * starting shows the address in a message box so it can be opened by hand.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

static class Suvsotar
{
    const string MANZIL = "https://app-host.example/desk/";

    [STAThread]
    static void Main(string[] args)
    {
        string manzil = ManzilniOl(args);

        try
        {
            string brauzer = BrauzerniTop();
            if (brauzer == null)
            {
                // Браузер топилмаса — стандарт усулда очамиз
                Process.Start(manzil);
                return;
            }

            // Илова — алоҳида, русумсиз ойнада очилсин
            string profil = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Suvsotar", "profil");
            Directory.CreateDirectory(profil);

            // Quotes in the address become %22 so they cannot end the quoted --app value early.
            // The dedicated --user-data-dir keeps this window apart from the user's normal browser
            // session.
            ProcessStartInfo psi = new ProcessStartInfo(brauzer,
                "--app=\"" + manzil.Replace("\"", "%22") + "\" --user-data-dir=\"" + profil
                + "\" --no-first-run --no-default-browser-check --start-maximized");
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Suvsotar очилмади:\n" + ex.Message +
                "\n\nБраузерда шу манзилни очинг:\n" + manzil,
                "Suvsotar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Манзилни аниқлаш: 1) командадаги argument, 2) suvsotar.txt файлидаги,
    // 3) ўрнатилган қиймат
    static string ManzilniOl(string[] args)
    {
        if (args.Length > 0 && HttpMi(args[0]))
            return args[0].Trim();

        // Any error while reading the file drops through to the built-in address.
        try
        {
            string fayl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "suvsotar.txt");
            if (File.Exists(fayl))
                foreach (string satr in File.ReadAllLines(fayl))
                    if (HttpMi(satr))
                        return satr.Trim();
        }
        catch (Exception) { }

        return MANZIL;
    }

    static bool HttpMi(string s)
    {
        s = (s ?? "").Trim();
        return s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
    }

    // Энг аввал Edge, топилмаса Chrome
    static string BrauzerniTop()
    {
        string[] nomlar = { "msedge.exe", "chrome.exe" };
        foreach (string exe in nomlar)
        {
            // Each name checks the machine hive, then the user hive, so Edge in either hive wins
            // over Chrome.
            string yol = Reyestrdan(Registry.LocalMachine, exe)
                      ?? Reyestrdan(Registry.CurrentUser, exe);
            if (yol != null) return yol;
        }

        string pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
        string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "";
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string[] odatiy = {
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        foreach (string y in odatiy)
            if (File.Exists(y)) return y;

        return null;
    }

    static string Reyestrdan(RegistryKey ildiz, string exe)
    {
        try
        {
            using (RegistryKey k = ildiz.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
            {
                // The App Paths key's default value holds the path. Surrounding quotes are
                // trimmed, and the file must exist.
                string yol = k == null ? null : k.GetValue(null) as string;
                if (!string.IsNullOrEmpty(yol))
                {
                    yol = yol.Trim('"');
                    if (File.Exists(yol)) return yol;
                }
            }
        }
        catch (Exception) { }
        // Reached on a missing key, an empty value, a missing file or a registry error.
        return null;
    }
}
