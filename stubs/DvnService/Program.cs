// Stand-in for the DVN service: see StandInService.cs.
using System;

namespace DvnService
{
    public static class Program
    {
        /// <summary>
        /// Options: --version V (1.0.0), --upgrade V (a downloaded upgrade waiting to be applied),
        /// --restart-seconds N (5), --user NAME (user), --password PW (Password-1).
        /// </summary>
        public static void Main(string[] args)
        {
            string version = "1.0.0", upgrade = "", user = "user", password = "Password-1";
            int restartSeconds = 5;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--version": version = args[i + 1]; break;
                    case "--upgrade": upgrade = args[i + 1]; break;
                    case "--restart-seconds": restartSeconds = int.Parse(args[i + 1]); break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            Console.WriteLine("DVN service stand-in " + version + ", serving the pipe " + StandInService.PIPE_NAME);
            new StandInService(version, upgrade, restartSeconds, user, password).Run();
        }
    }
}
