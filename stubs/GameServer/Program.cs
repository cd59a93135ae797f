// Stand-in for the game server (not the real server): answers the client's packets on this machine.
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        /// <summary>
        /// Options: --port N (game protocol, default 6001), --http N (web calls, default 6080),
        /// --min-version V (the client version servers.ini asks for, default 1.0),
        /// --data PATH (file the accounts and characters are kept in across restarts, default
        /// prefs/gameserver.json under the current folder; "none" keeps them in memory only),
        /// --ls signup,cap,level,countdown,fight,result (the last survivor's timing, see Options),
        /// --sw signup,fight,result,level (the school war's), --cti wait,fight,result (capture
        /// island's), --cdm open,fight,result (club death match's),
        /// --club-vote-days N (days a club master must be away before the members may vote, default 1).
        /// Runs until standard input closes or reads "quit", or the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "--port" && int.TryParse(next, out int port)) { options.Port = port; i++; }
                else if (a == "--http" && int.TryParse(next, out int http)) { options.HttpPort = http; i++; }
                else if (a == "--min-version" && next != null) { options.MinVersion = next; i++; }
                else if (a == "--data" && next != null) { options.DataPath = next == "none" ? null : next; i++; }
                else if (a == "--club-vote-days" && int.TryParse(next, out int voteDays)) { options.ClubVoteDays = voteDays; i++; }
                else if (a == "--ls" && Counts(next, 6) is int[] ls)
                {
                    // --ls signup,cap,level,countdown,fight,result (seconds and counts, see Options).
                    (options.LsSignupSeconds, options.LsCap, options.LsMinLevel, options.LsCountdownSeconds, options.LsFightSeconds, options.LsResultSeconds) = (ls[0], ls[1], ls[2], ls[3], ls[4], ls[5]);
                    i++;
                }
                else if (a == "--sw" && Counts(next, 4) is int[] sw) { (options.SwSignupSeconds, options.SwFightSeconds, options.SwResultSeconds, options.SwMinLevel) = (sw[0], sw[1], sw[2], sw[3]); i++; }
                else if (a == "--cti" && Counts(next, 3) is int[] cti) { (options.CtiWaitSeconds, options.CtiFightSeconds, options.CtiResultSeconds) = (cti[0], cti[1], cti[2]); i++; }
                else if (a == "--cdm" && Counts(next, 3) is int[] cdm) { (options.CdmOpenSeconds, options.CdmFightSeconds, options.CdmResultSeconds) = (cdm[0], cdm[1], cdm[2]); i++; }
                else
                {
                    Console.Error.WriteLine("usage: GameServer [--port N] [--http N] [--min-version V] [--data PATH|none] [--ls signup,cap,level,countdown,fight,result]"
                        + " [--sw signup,fight,result,level] [--cti wait,fight,result] [--cdm open,fight,result] [--club-vote-days N]");
                    return 2;
                }
            }

            var server = new Server(options);
            server.Start();
            Console.WriteLine($"[server] game protocol on 127.0.0.1:{options.Port}, http on 127.0.0.1:{options.HttpPort}");

            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            var input = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                        if (line.Trim() == "quit") break;
                    // With no console attached (stdin closed at once) the server keeps running.
                    if (line != null) stop.Set();
                }
                catch (Exception) { }
            }) { IsBackground = true };
            input.Start();

            stop.Wait();
            server.Stop();
            return 0;
        }

        /// <summary>An option's comma-separated whole numbers, when there are n of them; otherwise null.</summary>
        private static int[] Counts(string value, int n) =>
            value?.Split(',') is string[] parts && parts.Length == n ? Array.ConvertAll(parts, int.Parse) : null;
    }

    public sealed class Options
    {
        public int Port = 6001;
        public int HttpPort = 6080;
        public string MinVersion = "1.0";
        public string DataPath = "prefs/gameserver.json";
        /// <summary>
        /// Last survivor: seconds the sign-up stays open from the start and again after each event
        /// (0: the clock's schedule, the half hour before each even hour), the sign-ups that start
        /// it at once, the level it asks, and the seconds of a round's countdown, fight and result.
        /// </summary>
        public int LsSignupSeconds = 0;
        public int LsCap = 50;
        public int LsMinLevel = 50;
        public int LsCountdownSeconds = 10;
        public int LsFightSeconds = 300;
        public int LsResultSeconds = 5;
        /// <summary>
        /// School war: seconds of sign-up, battle and result, one after the other from the start
        /// (signup 0: the clock's schedule, the card's times with sign-up the 15 minutes before and
        /// 45 minutes of battle), and the level it asks.
        /// </summary>
        public int SwSignupSeconds = 0;
        public int SwFightSeconds = 2700;
        public int SwResultSeconds = 30;
        public int SwMinLevel = 200;
        /// <summary>Capture island: seconds of waiting, battle and result, one after the other from the start (fight 0: Saturdays 21:00 for an hour).</summary>
        public int CtiWaitSeconds = 0;
        public int CtiFightSeconds = 0;
        public int CtiResultSeconds = 30;
        /// <summary>Club death match: seconds the arena is open, fights and shows its result, one after the other from the start (open 0: Mondays 18:00).</summary>
        public int CdmOpenSeconds = 0;
        public int CdmFightSeconds = 3600;
        public int CdmResultSeconds = 30;
        /// <summary>Days a club master must be away before the members may vote for a new one.</summary>
        public int ClubVoteDays = 1;
    }
}
