// Stand-in for the toolbox's backend server: starts BackendStub on loopback.
// Usage: ElsaNex.Stub.exe <port> <toolbox password> <tools folder> <cloud folder>
using System;
using System.Globalization;
using System.Threading;

namespace ElsaNex.Stub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("用法：ElsaNex.Stub.exe <端口> <工具箱口令> <工具目录> <云盘目录>");
                return 2;
            }
            BackendStub stub = new BackendStub(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args[2], args[3]);
            stub.Start();
            Console.WriteLine("后台替身已启动：http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
