// Stand-in for the upgrade service: starts UpgradeServer on 127.0.0.1.
using System;
using System.Threading;

namespace EVMETOR.Stubs
{
    static class Program
    {
        /// <summary>
        /// UpgradeService.exe 发布目录 端口
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpgradeService.exe <releases folder> <port>");
                return 2;
            }
            UpgradeServer server = new UpgradeServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine("UpgradeService: http://127.0.0.1:{0}/ serving {1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
