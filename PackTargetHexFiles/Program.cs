using System;
using PackHexFiles;

namespace PackHexFiles
{
    /// <summary>
    /// Command-line entry that merges when -out is given and splits when -in is given.
    /// </summary>
    class Program
    {
        #region Private Data

        private const string BootFileArgName = "boot";
        private const string AppFileArgName = "app";
        private const string OutputFileArgName = "out";
        private const string InputFileArgName = "in";
        private const string CommandLineFormatExample = "Incorrect command line.  Format is \"PackTargetHexFiles -boot [file1.hex] -app [file2.hex] -out [file1file2.hex]\" to merge two files or \n\"PackTargetHexFiles -boot [file1.hex] -app [file2.hex] -in [input.hex]\" to split a merged file";

        #endregion

        #region Private Functions

        static void Main(string[] args)
        {
            // Exactly three option/value pairs are accepted, e.g. "-boot a.hex -app b.hex -out
            // c.hex".
            if (args.Length != 6)
            {
                Console.WriteLine(CommandLineFormatExample);
                return;
            }

            string bootFileName = GetFileArgValue(args, BootFileArgName);
            string appFileName = GetFileArgValue(args, AppFileArgName);
            string outputFileName = GetFileArgValue(args, OutputFileArgName);
            string inputFileName = GetFileArgValue(args, InputFileArgName);          

            // No output file name was supplied, so we infer the user wants to split a file.
            if (string.IsNullOrEmpty(outputFileName))
            {
                // No input or output file was supplied.
                if (string.IsNullOrEmpty(inputFileName))
                {
                    Console.WriteLine(CommandLineFormatExample);
                    return;
                }

                PackHexFilesHelper.SplitFile(bootFileName, appFileName, inputFileName);
            }
            // An output file was supplied, so we infer the user wants to merge files.
            else
            {
                PackHexFilesHelper.MergeFiles(outputFileName, bootFileName, appFileName);
            }
        }

        /// <summary>
        /// Matches the first argument that is any one character followed by argName in any case, so
        /// "-app" and "/APP" both match. argName must stay lowercase.
        /// </summary>
        private static string GetFileArgValue(string[] args, string argName)
        {
            int i = 0;
            for (; i < args.Length; ++i)
            {
                // The option is the arg name with a one-character prefix.
                if (args[i].ToLowerInvariant().EndsWith(argName) && args[i].Length == argName.Length + 1)
                {
                    break;
                }
            }

            // Arg wasn't passed, or was passed as last command-line option.
            if (i >= args.Length - 1)
            {
                return string.Empty;
            }
            // Arg only had a file arg with it.
            else
            {
                return args[i + 1];
            }
        }

        #endregion
    }
}
