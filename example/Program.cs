/*
 * Reads file names and an optional --text pattern from the arguments, then opens each file in one
 * LogFileReader. When a pattern is given, it sets a case-insensitive, verbatim include filter on
 * both the application side and the infrastructure side of every file. It then pushes the filters
 * to the files, refreshes once and prints every resulting message on a tab-separated line with its
 * index. An error while opening a file prints the error message and exits with 1.
 */
using System;
using System.Collections.Generic;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogReader.Example
{
    /// <summary>
    /// Prints the messages of log files, merged by time, optionally filtered by text:
    /// FILE... [--text PATTERN]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            List<string> fileNames = new List<string>();
            string pattern = null;
            for (int index = 0; index < args.Length; ++index)
            {
                // A trailing --text with no value falls through to the else branch and is taken as
                // a file name; if --text is repeated, the last pattern wins.
                if (args[index] == "--text" && index + 1 < args.Length)
                    pattern = args[++index];
                else
                    fileNames.Add(args[index]);
            }

            using (LogFileReader reader = new LogFileReader())
            {
                reader.RefreshProgress += (sender, e) =>
                    Console.WriteLine("Reading {0} of {1}: {2}", e.AlreadyProcessed + 1, e.TotalFiles, e.CurrentFileName);
                try
                {
                    foreach (string fileName in fileNames)
                    {
                        LogFile file = reader.OpenLogFile(fileName);
                        if (pattern != null)
                        {
                            LogFilter filter = reader.Filter[file];
                            filter.ApplicationMsgFilter = new MessageTextFilter(pattern, false, false, FilterType.Include);
                            filter.InfrastructureMsgFilter = new MessageTextFilter(pattern, false, false, FilterType.Include);
                        }
                    }
                }
                catch (LogReaderException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
                // Filters set through reader.Filter reach the files only here, and they take
                // effect at the refresh below.
                reader.SetFilter(reader.Filter);
                reader.Refresh(0, 0);

                for (int index = 0; index < reader.NumOfMessages; ++index)
                {
                    LogMessage msg = reader.GetMessage(index);
                    // Messages without process and thread ids print a dash in this column.
                    string ids = msg.HasProcessThreadIDs ? msg.ProcessID + "/" + msg.ThreadID : "-";
                    Console.WriteLine("{0}\t{1:s}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", index, msg.DateTime, msg.LogFile.FileName,
                                      msg.Severity, string.Join(",", msg.Categories), ids, msg.Originator, msg.Message);
                }
            }
            return 0;
        }
    }
}
