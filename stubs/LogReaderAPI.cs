// Stand-in for the native LogReader library (Rendario.Logging.LogReaderAPI), which is not available
// here. It does the reader's work in managed code on a plain text log format, one message a line,
// tab-separated:
//   time  kind  severity  category  pid  tid  originator  text
// time is ISO 8601 (invariant culture); kind is A (application) or I (infrastructure); severity and
// category are unsigned decimal, category a bit mask; pid and tid are decimal, or both empty for a
// message without them; text is the rest of the line. A line that does not parse is skipped.
// The native pointers it hands out carry GCHandles to its managed state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rendario.Infra.LogReader;
using ManagedExpression = Rendario.Infra.LogReader.FilterExpression;
using ProgressCallback = Rendario.Infra.LogReader.LogFileReader.ProgressManagedCallback;

namespace Rendario.Logging
{
    public static unsafe class LogReaderAPI
    {
        public struct LogFileReader { }
        public struct LogFile { }
        public struct FilterExpression { }

        private sealed class ReaderState
        {
            public bool IsMemoryMapped;
            public UInt16 LastFileId;
            public List<FileState> Files = new List<FileState>();
            /// <summary>The filtered messages of every open file, by index.</summary>
            public List<LogMessage> Messages = new List<LogMessage>();
            public Dictionary<UInt64, int> IdToIndex = new Dictionary<UInt64, int>();
        }

        private sealed class FileState
        {
            public ReaderState Reader;
            public String FileName;
            public UInt16 FileId;
            public bool IsRead;
            public long Position;
            public UInt32 LineNumber;
            /// <summary>Every message read from the file, unfiltered.</summary>
            public List<LogMessage> Messages = new List<LogMessage>();
            public ManagedExpression ApplicationMsgFilter;
            public ManagedExpression InfrastructureMsgFilter;
        }

        public static LogFileReader* LogFileReader_New()
        {
            return (LogFileReader*)Alloc(new ReaderState());
        }

        public static void LogFileReader_Free(IntPtr reader)
        {
            GCHandle.FromIntPtr(reader).Free();
        }

        public static void LogFileReader_SetIsMemoryMapped(LogFileReader* reader, bool isMemoryMapped)
        {
            Get<ReaderState>(reader).IsMemoryMapped = isMemoryMapped;
        }

        /// <summary>
        /// Opens a file into the reader; null when it cannot be read.
        /// </summary>
        public static LogFile* LogFileReader_OpenLogFile(LogFileReader* reader, String fileName, out UInt16 fileId)
        {
            fileId = 0;
            try
            {
                File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite).Dispose();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
            ReaderState state = Get<ReaderState>(reader);
            FileState file = new FileState { Reader = state, FileName = fileName, FileId = ++state.LastFileId };
            state.Files.Add(file);
            fileId = file.FileId;
            return (LogFile*)Alloc(file);
        }

        /// <summary>
        /// Reads the files (each once, or also what was appended when memory mapped), filters them
        /// and orders the messages by time, ties by file open order then line.
        /// </summary>
        /// <returns>the number of messages</returns>
        public static int LogFileReader_Refresh(LogFileReader* reader, ProgressCallback progress, out bool newItemsAdded, out bool hasChanges)
        {
            ReaderState state = Get<ReaderState>(reader);
            List<LogMessage> messages = new List<LogMessage>();
            newItemsAdded = false;
            for (int index = 0; index < state.Files.Count; ++index)
            {
                FileState file = state.Files[index];
                progress(index, state.Files.Count, file.FileName);
                if (!file.IsRead || state.IsMemoryMapped)
                    newItemsAdded |= ReadNewLines(file);
                file.IsRead = true;
                foreach (LogMessage msg in file.Messages)
                {
                    ManagedExpression filter = msg.IsApplicationMessage ? file.ApplicationMsgFilter : file.InfrastructureMsgFilter;
                    if (null == filter || filter.Evaluate(msg))
                        messages.Add(msg);
                }
            }
            // The file id stands in the high bits of the message id, the line number in the low.
            messages = messages.OrderBy(msg => msg.DateTime).ThenBy(msg => msg.MessageID).ToList();
            hasChanges = !messages.Select(msg => msg.MessageID).SequenceEqual(state.Messages.Select(msg => msg.MessageID));
            state.Messages = messages;
            state.IdToIndex = new Dictionary<UInt64, int>();
            for (int index = 0; index < messages.Count; ++index)
                state.IdToIndex[messages[index].MessageID] = index;
            return messages.Count;
        }

        public static bool LogFileReader_ValidateMessage(LogFileReader* reader, int index, UInt64 messageId)
        {
            List<LogMessage> messages = Get<ReaderState>(reader).Messages;
            return index >= 0 && index < messages.Count && messages[index].MessageID == messageId;
        }

        /// <summary>
        /// A new message for the index, or the empty message when the index is out of range.
        /// </summary>
        public static LogMessage LogFileReader_GetMessage(LogFileReader* reader, int index)
        {
            List<LogMessage> messages = Get<ReaderState>(reader).Messages;
            if (index < 0 || index >= messages.Count)
                return LogMessage_Get();
            return messages[index].AtIndex(index);
        }

        public static int LogFileReader_MessageIdToIndex(LogFileReader* reader, UInt64 messageId)
        {
            int index;
            return Get<ReaderState>(reader).IdToIndex.TryGetValue(messageId, out index) ? index : -1;
        }

        /// <summary>
        /// The empty message.
        /// </summary>
        public static LogMessage LogMessage_Get()
        {
            return NullLogMessage.NullInstance;
        }

        /// <summary>
        /// Sets the file's filters for application and infrastructure messages, used from the next
        /// refresh on; a null one filters nothing. The file takes over both native expressions.
        /// </summary>
        public static void LogFile_SetFilter(LogFile* file, FilterExpression* applicationMsgFilter, FilterExpression* infrastructureMsgFilter)
        {
            FileState state = Get<FileState>(file);
            state.ApplicationMsgFilter = Take(applicationMsgFilter);
            state.InfrastructureMsgFilter = Take(infrastructureMsgFilter);
        }

        public static void LogFile_Close(LogFile* file)
        {
            FileState state = Get<FileState>(file);
            state.Reader.Files.Remove(state);
            GCHandle.FromIntPtr((IntPtr)file).Free();
        }

        /// <summary>
        /// A native expression that filters as the managed one evaluates.
        /// </summary>
        public static FilterExpression* FilterExpression_New(ManagedExpression expr)
        {
            return (FilterExpression*)Alloc(expr);
        }

        private static IntPtr Alloc(Object target)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(target));
        }

        private static T Get<T>(void* pointer)
        {
            return (T)GCHandle.FromIntPtr((IntPtr)pointer).Target;
        }

        private static ManagedExpression Take(FilterExpression* expr)
        {
            if (null == expr)
                return null;
            ManagedExpression result = Get<ManagedExpression>(expr);
            GCHandle.FromIntPtr((IntPtr)expr).Free();
            return result;
        }

        /// <returns>whether a message was read</returns>
        private static bool ReadNewLines(FileState file)
        {
            bool added = false;
            using (FileStream stream = new FileStream(file.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                stream.Seek(file.Position, SeekOrigin.Begin);
                String line;
                while (null != (line = reader.ReadLine()))
                {
                    ++file.LineNumber;
                    LogMessage msg = Parse(line, file);
                    if (null != msg)
                    {
                        file.Messages.Add(msg);
                        added = true;
                    }
                }
                file.Position = stream.Position;
            }
            return added;
        }

        private static LogMessage Parse(String line, FileState file)
        {
            String[] fields = line.Split('\t', 8);
            DateTime time;
            UInt32 severity, category, pid = 0, tid = 0;
            if (fields.Length < 8
                || !DateTime.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)
                || (fields[1] != "A" && fields[1] != "I")
                || !UInt32.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out severity)
                || !UInt32.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out category))
                return null;
            bool hasProcessThreadIDs = fields[4].Length > 0 || fields[5].Length > 0;
            if (hasProcessThreadIDs
                && (!UInt32.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out pid)
                    || !UInt32.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out tid)))
                return null;
            UInt64 messageId = ((UInt64)file.FileId << 32) | file.LineNumber;
            return new LogMessage(messageId, file.FileId, time, fields[1] == "A", severity, category,
                                  hasProcessThreadIDs, pid, tid, fields[6], fields[7].TrimEnd('\r'));
        }
    }
}
