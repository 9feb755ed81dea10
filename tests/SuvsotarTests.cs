/*
 * Integration tests that copy the built launcher into a fresh temporary home, register fake
 * browsers in Mono's file-backed CurrentUser registry and run the launcher under mono. Each fake
 * browser is a shell script that records its arguments, so a test checks the exact command line
 * the launcher built. Run waits for the launcher to exit, then polls for the arguments file,
 * because the browser may still be running. Each test gets its own home from the constructor, and
 * Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests run mono, sh and xdotool, so Linux only
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

// Runs the built Suvsotar.exe with mono and a folder of its own as HOME,
// where Mono's CurrentUser registry and the profile folder then land.
public class SuvsotarTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("suvsotar").FullName;

    public SuvsotarTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/desktop-launcher/bin/Debug/net48/Suvsotar.exe"), home + "/Suvsotar.exe");
    }

    public void Dispose() { Directory.Delete(home, true); }

    void Register(string exe, string path)
    {
        string dir = home + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/" + exe;
        Directory.CreateDirectory(dir);
        // The value with the empty name is the key's default value, which holds the browser's
        // path.
        File.WriteAllText(dir + "/values.xml", "<values><value name=\"\" type=\"string\">" + path + "</value></values>");
    }

    // A browser that writes its arguments, one a line, to <name>.args
    string Browser(string name)
    {
        string p = home + "/" + name;
        // The arguments go to a .tmp file and are then renamed, so the .args file only appears
        // complete; otherwise Run's existence check could read a partial file.
        File.WriteAllText(p, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > {p}.tmp && mv {p}.tmp {p}.args\n");
        File.SetUnixFileMode(p, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return p;
    }

    Process Start(params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", [home + "/Suvsotar.exe", .. args]);
        psi.Environment["HOME"] = home;
        // Without XDG_DATA_HOME, the profile folder falls under HOME/.local/share, which is the
        // path that OpensTheAddressInAnAppWindow expects.
        psi.Environment.Remove("XDG_DATA_HOME");
        return Process.Start(psi);
    }

    static void Ends(Process p)
    {
        // Kills the whole process tree after 30 s, so a hung launcher fails the test instead of
        // blocking it.
        if (!p.WaitForExit(30000)) { p.Kill(true); Assert.Fail(p.StartInfo.FileName + " did not end"); }
    }

    string[] Run(string name, params string[] args)
    {
        string f = home + "/" + name + ".args";
        // Clears a file left by an earlier run, which would otherwise pass the existence check
        // below.
        File.Delete(f);
        using (Process p = Start(args)) Ends(p);
        // Polls up to 100 times at 100 ms, about 10 s in all.
        for (int i = 0; i < 100 && !File.Exists(f); i++) Thread.Sleep(100);
        Assert.True(File.Exists(f), name + " was not started");
        return File.ReadAllLines(f);
    }

    [Fact]
    public void OpensTheAddressInAnAppWindow()
    {
        Register("chrome.exe", Browser("chrome"));
        string profil = home + "/.local/share/Suvsotar/profil";
        // The quotes in the query arrive percent-encoded as %22.
        Assert.Equal(new[] { "--app=http://localhost:8080/desk/?q=%22a%22", "--user-data-dir=" + profil,
            "--no-first-run", "--no-default-browser-check", "--start-maximized" },
            Run("chrome", "http://localhost:8080/desk/?q=\"a\""));
        Assert.True(Directory.Exists(profil));
    }

    [Fact]
    public void ChoosesTheAddress()
    {
        Register("chrome.exe", Browser("chrome"));
        Assert.Equal("--app=https://app-host.example/desk/", Run("chrome", "http://example.org/")[0]);
        File.WriteAllText(home + "/suvsotar.txt", "# manzil\nhttp://example.org/\n  http://localhost:9000/x  \nhttps://b.example/\n");
        Assert.Equal("--app=http://localhost:9000/x", Run("chrome")[0]);
        Assert.Equal("--app=https://a.example/", Run("chrome", "https://a.example/")[0]);
    }

    [Fact]
    public void ChoosesTheBrowser()
    {
        // A quoted registry path must still resolve, and Edge is preferred when both browsers are
        // registered.
        Register("msedge.exe", "\"" + Browser("edge") + "\"");
        Register("chrome.exe", Browser("chrome"));
        Assert.Equal("--app=https://a.example/", Run("edge", "https://a.example/")[0]);
        // An Edge path that does not exist falls back to Chrome.
        Register("msedge.exe", home + "/missing");
        Assert.Equal("--app=https://a.example/", Run("chrome", "https://a.example/")[0]);
    }

    [Fact]
    public void TellsTheUserWhenOpeningFails()
    {
        // An empty file without execute permission, so starting it fails.
        File.WriteAllText(home + "/bad", "");
        Register("chrome.exe", home + "/bad");
        using (Process p = Start())
        using (Process x = Process.Start("xdotool", "search --sync --name ^Suvsotar$ key Return"))
        {
            Ends(x);
            Ends(p);
        }
    }
}
