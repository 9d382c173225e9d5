/*
 * Packs a boot hex file and an application hex file into one text file, and splits such a file
 * back apart, using marker lines that must match a whole line exactly. MergeFiles writes the boot
 * marker and the boot lines, then the app marker and the app lines. The app marker is written only
 * when a boot section was written, so an app-only merge produces just the plain app lines.
 * SplitFile reverses this by sending each line to whichever output file the most recent marker
 * opened. When no lines get sent anywhere, it treats the input as a raw app file, so an app-only
 * merge splits back into only the app file.
 */
namespace PackHexFiles
{
    using System;
    using System.IO;

    public static class PackHexFilesHelper
    {
        /// <summary>
        /// Header for boot programs in a combined file.
        /// </summary>
        private const string BootProgramSectionHeader = "--BootSectionStart--";

        /// <summary>
        /// Header for application programs in a combined file.
        /// </summary>
        private const string AppProgramSectionHeader = "--AppSectionStart--";

        /// <summary>
        /// Splits a combined file into a boot section and application section.
        /// </summary>
        /// <param name="bootFile">Output boot section file.</param>
        /// <param name="appFile">Output application file.</param>
        /// <param name="inputFile">Input combined file.</param>
        public static void SplitFile(string bootFile, string appFile, string inputFile)
        {
            if (!File.Exists(inputFile))
            {
                Console.WriteLine("Couldn't find input file {0}", inputFile);
                return;
            }

            using (var reader = new StreamReader(inputFile))
            {
                // Set only when a line is actually written to an output file; the finally block
                // uses it to decide whether to treat the input as a raw app file.
                bool hasParsedAnyContent = false;
                // Holds the output for the current section and stays null until the first marker,
                // so any lines before that marker are dropped.
                StreamWriter writer = null;
                try
                {
                    string readerLine;
                    while ((readerLine = reader.ReadLine()) != null)
                    {
                        if (readerLine == PackHexFilesHelper.BootProgramSectionHeader)
                        {
                            if (writer != null)
                            {
                                writer.Close();
                            }

                            // Closing the previous writer first flushes its section before
                            // switching. StreamWriter replaces any existing contents, so a
                            // repeated boot marker overwrites what the earlier boot section wrote.
                            writer = new StreamWriter(bootFile);
                        }
                        else if (readerLine == PackHexFilesHelper.AppProgramSectionHeader)
                        {
                            if (writer != null)
                            {
                                writer.Close();
                            }

                            writer = new StreamWriter(appFile);
                        }
                        else
                        {
                            if (writer != null)
                            {
                                writer.WriteLine(readerLine);
                                hasParsedAnyContent = true;
                            }
                        }
                    }
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Close();
                    }

                    // Example: a plain hex file with no marker lines never opens a writer, so the
                    // flag stays false and the whole input is copied to the app file.
                    if (!hasParsedAnyContent)
                    {
                        // We didn't have any existing boot/app markers, which means
                        // we have a raw hex file to be flashed to the app section.
                        if (File.Exists(appFile))
                        {
                            // File.Copy without the overwrite flag throws if the destination
                            // already exists, so any existing file is deleted first.
                            File.Delete(appFile);
                        }

                        File.Copy(inputFile, appFile);
                    }
                }
            }
        }

        /// <summary>
        /// Merges a boot and app file to a combined file.
        /// </summary>
        /// <param name="outputFile">Output combined file.</param>
        /// <param name="bootFile">Input boot section file.</param>
        /// <param name="appFile">Input app section file.</param>
        public static void MergeFiles(string outputFile, string bootFile, string appFile)
        {
            // An empty or null path is allowed and skips that section, but a path to a file that
            // doesn't exist stops the merge before the output file is created.
            if (String.IsNullOrEmpty(bootFile))
            {
                Console.WriteLine("Boot file not specified - section will remain empty");
            }
            else if (!File.Exists(bootFile))
            {
                Console.WriteLine("Boot file not found - unable to continue with merge");
                return;
            }

            if (String.IsNullOrEmpty(appFile))
            {
                Console.WriteLine("Application file not specified - section will remain empty");
            }
            else if (!File.Exists(appFile))
            {
                Console.WriteLine("Application file not found - unable to continue with merge");
                return;
            }

            // Creates or truncates the output file even when both sections are skipped, which
            // leaves it empty in that case.
            using (var writer = new StreamWriter(outputFile))
            {
                bool writtenBootSection = false;
                if (!String.IsNullOrEmpty(bootFile))
                {
                    writtenBootSection = true;
                    writer.WriteLine(PackHexFilesHelper.BootProgramSectionHeader);
                    using (var reader = new StreamReader(bootFile))
                    {
                        string readerLine;
                        while ((readerLine = reader.ReadLine()) != null)
                        {
                            writer.WriteLine(readerLine);
                        }
                    }
                }

                if (!String.IsNullOrEmpty(appFile))
                {
                    // Without a boot section the app lines are written with no marker, and
                    // SplitFile later reads such a file as a raw app file.
                    if (writtenBootSection)
                    {
                        writer.WriteLine(PackHexFilesHelper.AppProgramSectionHeader);
                    }

                    using (var reader = new StreamReader(appFile))
                    {
                        string readerLine;
                        while ((readerLine = reader.ReadLine()) != null)
                        {
                            writer.WriteLine(readerLine);
                        }
                    }
                }
            }
        }
    }
}
