/*
 * Reads the port, baud rate, target, plug-in path and file from the first five arguments, then any
 * options after them, and builds a StandAloneProgrammer from them. It starts one of three
 * programming calls, then polls the programmer's progress until it reports the run finished,
 * printing each changed message. InOrderContext is installed as the thread's synchronization
 * context before the programmer is created. The exit code is 2 for too few arguments, 1 for a bad
 * range, an exception or a reported error, and 0 otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using SPFlashPlugIn;

namespace ProgramTarget
{
    /// <summary>
    /// Example of the SPFlashPlugIn library: programs a target through StandAloneProgrammer
    /// ProgramTarget port baudrate target plugin file [/erase] [/range:start-end] [/code:hex] [/codetable:slave,module] [/verbose]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: ProgramTarget port baudrate target plugin file [/erase] [/range:start-end] [/code:hex] [/codetable:slave,module] [/verbose]");
                return 2;
            }

            bool erase = false, verbose = false;
            int start = 0, end = 0;
            string code = null, codeTable = null;
            // Options are compared in lower case, and unknown options are ignored. A later option
            // of the same kind overrides an earlier one.
            for (int i = 5; i < args.Length; i++)
            {
                string option = args[i].ToLowerInvariant();
                if (option == "/erase") erase = true;
                else if (option == "/verbose") verbose = true;
                else if (option.StartsWith("/range:"))
                {
                    // Example: "/range:1000-1fff" gives start 0x1000 (4096) and end 0x1FFF (8191).
                    // Without /range, both stay 0.
                    string[] range = option.Substring(7).Split('-');
                    if (range.Length != 2 || !int.TryParse(range[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out start)
                        || !int.TryParse(range[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out end))
                    {
                        Console.WriteLine("The range must be two hexadecimal addresses: /range:start-end");
                        return 1;
                    }
                }
                else if (option.StartsWith("/code:")) code = option.Substring(6);
                else if (option.StartsWith("/codetable:")) codeTable = option.Substring(11);
            }

            try
            {
                SynchronizationContext.SetSynchronizationContext(new InOrderContext());
                var programmer = new StandAloneProgrammer(args[0], args[1], args[2], Path.GetFullPath(args[3]), erase, start, end, verbose);
                // When both /codetable and /code are given, /codetable wins.
                if (codeTable != null)
                {
                    string[] numbers = codeTable.Split(',');
                    // The two numbers are decimal: "/codetable:3,2" gives slave 3 and module 2. A
                    // missing or non-numeric part throws, and the catch below turns that into exit
                    // code 1.
                    programmer.ProgramCodeTable(args[4], int.Parse(numbers[0]), int.Parse(numbers[1]));
                }
                else if (code != null)
                {
                    // Each byte takes two hex digits: "0a1b" gives {0x0A, 0x1B}. With an odd count
                    // of digits, the last one is dropped by the integer division.
                    var codeBytes = new byte[code.Length / 2];
                    for (int i = 0; i < codeBytes.Length; i++)
                    {
                        codeBytes[i] = byte.Parse(code.Substring(i * 2, 2), NumberStyles.HexNumber);
                    }
                    programmer.ProgramTarget(args[4], codeBytes);
                }
                else
                {
                    programmer.ProgramTarget(args[4]);
                }

                // Print each new message until the run ends
                string lastMessage = string.Empty;
                ProgrammingProgressInfo progress;
                do
                {
                    // Only the message current at each 20 ms poll is seen, so a message replaced
                    // between two polls is never printed.
                    Thread.Sleep(20);
                    progress = programmer.GetProgress();
                    if (progress.Message != lastMessage)
                    {
                        lastMessage = progress.Message;
                        Console.WriteLine("{0,3}% {1}", progress.ProgressPercent, lastMessage);
                    }
                } while (!progress.ProgrammingFinished);

                Console.WriteLine(progress.ErrorOccurred ? "Programming failed" : "Programming finished");
                return progress.ErrorOccurred ? 1 : 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs the programmer's progress and completion events in their order, on the thread that raises them
        /// (a console host otherwise gets them on thread-pool threads, where the completion can overtake the last message)
        /// </summary>
        private sealed class InOrderContext : SynchronizationContext
        {
            /// <summary>
            /// The callback runs at once on the posting thread instead of being queued, so posts
            /// complete in the order they are made.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }
    }
}
