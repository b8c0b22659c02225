// Stand-in for the programs the updater updates (the store client EVMETOR.Client.exe, and the
// same exe renamed EVMETOR.MakeOut.exe): it only notes that it ran and exits.
using System;
using System.IO;

namespace EVMETOR.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVMETOR.Client.log"),
                string.Format("{0:yyyy-MM-dd HH:mm:ss}  started{1}", DateTime.Now, Environment.NewLine));
        }
    }
}
