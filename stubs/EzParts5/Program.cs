/*
 * Stand-in for EzParts5 and for its update program, which can't be had here: a plain program that
 * installs itself as InstallDir's EzParts5.exe and sets InstallDir under
 * HKLM\SOFTWARE\Systems Online, Inc.\EzParts. The folder is the first argument, else the InstallDir
 * already set. Its file version is what the updater compares with init.xml's.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Systems Online, Inc.\\EzParts"))
        {
            string dir = args.Length > 0 ? args[0] : (string)key.GetValue("InstallDir");
            if (string.IsNullOrEmpty(dir))
            {
                Console.Error.WriteLine("usage: EzParts5.exe <install folder>");
                return 1;
            }
            Directory.CreateDirectory(dir);
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "EzParts5.exe"), true);
            key.SetValue("InstallDir", dir);
        }
        return 0;
    }
}
