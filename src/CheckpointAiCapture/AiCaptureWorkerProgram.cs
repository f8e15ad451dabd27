/*
 * Checks four command-line arguments, returns exit code 2 if any is malformed, and otherwise
 * writes the serialized result of AiCapture.Worker to standard output and returns 0.
 */
using System;
using System.Globalization;
using System.Text;

namespace CheckpointDesktop
{
    internal static class AiCaptureWorkerProgram
    {
        [MTAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 4) return 2;
            long pid; int start; long hwnd;
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 5" fail to
            // parse.
            if (!long.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out start) || start <= 0 || !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out hwnd) || hwnd <= 0 || args[3].Length != 64) return 2;
            foreach (char ch in args[3])
            {
                // Only lowercase hex passes, so "A" through "F" are rejected.
                if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f')) return 2;
            }
            // Passing false leaves the byte-order mark off the output.
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.Write(AiCapture.Serialize(AiCapture.Worker(pid, start, hwnd, args[3])));
            return 0;
        }
    }
}
