// Stand-in for the GPU mining engine (Zalvitia-AMD.exe) that DesktopMiner starts from its own folder.
// The real engine is a separate AMD OpenCL program that is not in this repository and drives a device, so
// this one lists the processor as its only device and hashes on it, with no network and no pool.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

class Engine
{
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--list")
        {
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.OSArchitecture + " processor";
            Console.WriteLine("[0] " + cpu + " (" + Environment.ProcessorCount + " threads) | stand-in, no GPU");
            return 0;
        }
        string wallet = Arg(args, "--wallet"), worker = Arg(args, "--worker"), gpu = Arg(args, "--gpu");
        int duty = int.Parse(Arg(args, "--duty"), CultureInfo.InvariantCulture);
        Console.WriteLine("Mining on device " + gpu + " at " + duty + "% duty");
        SHA256 sha = SHA256.Create();
        long nonce = 0, accepted = 0;
        // A round is three seconds, each hashing for duty percent of the second and sleeping the rest.
        for (long round = 1; ; round++)
        {
            long hashes = 0;
            for (int second = 0; second < 3; second++)
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < duty * 10)
                {
                    byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(wallet + worker + nonce++));
                    hashes++;
                    if (hash[0] == 0 && hash[1] == 0) accepted++;
                }
                Thread.Sleep(1000 - (int)Math.Min(1000, clock.ElapsedMilliseconds));
            }
            Console.WriteLine("Block #" + round + "  " + (hashes / 3).ToString("#,0", CultureInfo.InvariantCulture) + " H/s  accepted=" + accepted);
        }
    }
    static string Arg(string[] args, string name) { return args[Array.IndexOf(args, name) + 1]; }
}
