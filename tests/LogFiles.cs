using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rendario.Infra.LogReader.Tests
{
    /// <summary>
    /// Small log files in a temp folder, in the line format the reader stand-in reads.
    /// </summary>
    public sealed class LogFiles : IDisposable
    {
        private readonly string m_folder = Directory.CreateTempSubdirectory("logreader").FullName;

        /// <summary>
        /// "09:00:00 A 1 1 10 1 Engine the text": time of day, kind, severity, category, pid, tid
        /// ("_" for none), originator, text.
        /// </summary>
        public static string Line(string spaced)
        {
            string[] fields = spaced.Split(' ', 8).Select(field => field == "_" ? "" : field).ToArray();
            fields[0] = "2026-12-01T" + fields[0];
            return string.Join("\t", fields);
        }

        public string Write(string name, params string[] lines)
        {
            string path = Path.Combine(m_folder, name);
            File.WriteAllLines(path, lines.Select(Line));
            return path;
        }

        public void Append(string path, params string[] lines)
        {
            File.AppendAllLines(path, lines.Select(Line));
        }

        public static List<string> Texts(LogFileReader reader)
        {
            return Enumerable.Range(0, reader.NumOfMessages).Select(index => reader.GetMessage(index).Message).ToList();
        }

        /// <summary>
        /// The messages a reader shows of one file with these lines.
        /// </summary>
        public List<LogMessage> Read(params string[] lines)
        {
            using (LogFileReader reader = new LogFileReader())
            {
                reader.OpenLogFile(Write("read.log", lines));
                reader.Refresh(0, 0);
                return Enumerable.Range(0, reader.NumOfMessages).Select(reader.GetMessage).ToList();
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }
    }
}
