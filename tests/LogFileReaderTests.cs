/*
 * Tests for LogFileReader, run against small tab-separated log files that a LogFiles helper writes
 * into a temp folder. Each test opens one or more files, calls Refresh to load them, and then
 * checks the merged message list, the filters and the reader's lifetime. Until Refresh is called,
 * opening a file or setting a filter does not change the visible messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Rendario.Infra.LogReader.Tests
{
    public sealed class LogFileReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own temp folder,
        /// which Dispose deletes afterwards.
        /// </summary>
        private readonly LogFiles m_files = new LogFiles();

        public void Dispose()
        {
            m_files.Dispose();
        }

        [Fact]
        public void Refresh_MergesOpenFilesByTime_ReportingProgressPerFile()
        {
            // The lines of a.log are out of time order and one line does not parse, so this file
            // tests sorting and the skipping of lines that are not messages.
            string a = m_files.Write("a.log", "09:00:02 A 2 5 10 1 Engine a2", "09:00:00 A 1 1 10 1 Engine a0", "not a message");
            string b = m_files.Write("b.log", "09:00:01 I 1 1 _ _ Host b1", "09:00:02 I 1 1 _ _ Host b2");
            using (LogFileReader reader = new LogFileReader())
            {
                List<string> progress = new List<string>();
                // Progress is raised once before each file is read, so the count shows the files
                // done so far and not the current file's position.
                reader.RefreshProgress += (sender, e) => progress.Add(e.AlreadyProcessed + "/" + e.TotalFiles + " " + e.CurrentFileName);
                LogFile fileA = reader.OpenLogFile(a);
                // Opening the same path in a different letter case returns the same LogFile rather
                // than adding a second one.
                Assert.Same(fileA, reader.OpenLogFile(a.ToUpperInvariant()));
                reader.OpenLogFile(b);

                LogFileReader.RefreshResult result = reader.Refresh(0, 0);

                Assert.Equal(new[] { "0/2 " + a, "1/2 " + b }, progress);
                // Both files are merged by timestamp: b1 at 09:00:01 falls between a0 and a2, and
                // the unparsed line is dropped.
                Assert.Equal(new[] { "a0", "b1", "a2", "b2" }, LogFiles.Texts(reader));
                Assert.True(result.NewItemsAdded);
                Assert.True(result.HasChanges);
                LogMessage msg = reader.GetMessage(2);
                Assert.Same(fileA, msg.LogFile);
                Assert.Equal("2", msg.Severity);
                // Category field 5 is reported as its set bits: 5 = 0x1 + 0x4.
                Assert.Equal("0x1, 0x4", msg.Category);
                Assert.Equal(2, reader.MessageIdToIndex(msg.MessageID));
                // Asking for the same index again returns the identical object.
                Assert.Same(msg, reader.GetMessage(2));
            }
        }

        [Fact]
        public void OpenLogFile_OfAMissingFile_Throws()
        {
            using (LogFileReader reader = new LogFileReader())
            {
                Assert.Throws<LogReaderException>(() => reader.OpenLogFile(Path.Combine(Path.GetTempPath(), "no-such-dir", "x.log")));
            }
        }

        [Fact]
        public void SetFilter_ShowsOnlyThatFilesPassingMessagesOfThatKind_FromTheNextRefresh()
        {
            string a = m_files.Write("a.log", "09:00:00 A 1 1 10 1 Engine a job", "09:00:01 A 1 1 10 1 Engine a idle", "09:00:02 I 1 1 10 1 Host a host idle");
            string b = m_files.Write("b.log", "09:00:03 A 1 1 10 1 Engine b idle");
            using (LogFileReader reader = new LogFileReader())
            {
                LogFile fileA = reader.OpenLogFile(a);
                reader.OpenLogFile(b);
                reader.Refresh(0, 0);

                // Only the application side of fileA is filtered, so a host idle (kind I) and b
                // idle (another file) still show. The filter is also given "JOB" in upper case and
                // still matches "a job".
                reader.Filter[fileA].ApplicationMsgFilter = new MessageTextFilter("JOB", false, false, FilterType.Include);
                reader.SetFilter(reader.Filter);
                // SetFilter alone leaves the four loaded messages in place; they are filtered only
                // by the next Refresh.
                Assert.Equal(4, reader.NumOfMessages);
                reader.Refresh(0, 0);

                Assert.Equal(new[] { "a job", "a host idle", "b idle" }, LogFiles.Texts(reader));
            }
        }

        [Fact]
        public void TestFilter_UsesTheSideForTheMessageKind()
        {
            string a = m_files.Write("a.log", "09:00:00 A 1 1 10 1 Engine render", "09:00:01 I 1 1 10 1 Host render");
            using (LogFileReader reader = new LogFileReader())
            {
                reader.OpenLogFile(a);
                reader.Refresh(0, 0);
                LogFilter filter = new LogFilter();
                filter.ApplicationMsgFilter = new MessageTextFilter("other", false, false, FilterType.Include);

                // Message 0 is kind A, so it is tested against ApplicationMsgFilter and fails.
                // Message 1 is kind I, and with no infrastructure filter set it passes.
                Assert.False(reader.TestFilter(0, filter));
                Assert.True(reader.TestFilter(1, filter));
                filter.InfrastructureMsgFilter = new MessageTextFilter("", false, false, FilterType.Include);
                Assert.True(reader.GetMessage(1).TestFilter(filter));
                Assert.True(reader.GetMessage(0).TestFilter(new LogFilter()));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Refresh_PicksUpAppendedLinesOnlyWhenMemoryMapped(bool isMemoryMapped)
        {
            string a = m_files.Write("a.log", "09:00:03 A 1 1 10 1 Engine middle", "09:00:05 A 1 1 10 1 Engine last");
            using (LogFileReader reader = new LogFileReader())
            {
                reader.SetIsMemoryMapped(isMemoryMapped);
                reader.OpenLogFile(a);
                reader.Refresh(0, 0);
                Assert.Equal("last", reader.GetMessage(1).Message);

                // The appended line is earlier than both existing lines, so when it is picked up
                // it sorts to index 0.
                m_files.Append(a, "09:00:01 A 1 1 10 1 Engine first");
                LogFileReader.RefreshResult result = reader.Refresh(1, 0);

                Assert.Equal(isMemoryMapped, result.NewItemsAdded);
                Assert.Equal(isMemoryMapped, result.HasChanges);
                // The inserted line shifts the current index from 1 to 2 and the top index from 0
                // to 1, so they keep pointing at the same messages.
                Assert.Equal(isMemoryMapped ? 2 : 1, result.NewCurrentIndex);
                Assert.Equal(isMemoryMapped ? 1 : 0, result.NewTopIndex);
                Assert.Equal(isMemoryMapped ? new[] { "first", "middle", "last" } : new[] { "middle", "last" }, LogFiles.Texts(reader));
            }
        }

        [Fact]
        public void GetMessage_OfAnIndexWithoutMessage_IsTheEmptyMessage()
        {
            using (LogFileReader reader = new LogFileReader())
            {
                reader.OpenLogFile(m_files.Write("a.log", "09:00:00 A 1 1 10 1 Engine one"));
                reader.Refresh(0, 0);

                // Index 1 is past the only message, so the reader returns an empty message instead
                // of throwing.
                LogMessage msg = reader.GetMessage(1);

                Assert.True(msg.IsNull);
                Assert.Equal("", msg.Severity);
                Assert.Equal("", msg.Category);
                Assert.Empty(msg.Categories);
            }
        }

        [Fact]
        public void Dispose_ClosesTheFilesAndCanBeRepeated()
        {
            LogFileReader reader = new LogFileReader();
            reader.OpenLogFile(m_files.Write("a.log", "09:00:00 A 1 1 10 1 Engine one"));
            reader.Refresh(0, 0);

            reader.Dispose();
            reader.Dispose();
            new MessageTextFilter("one", false, false, FilterType.Include).Dispose();

            // After Dispose the reader reports no messages, and a second Dispose call does not
            // throw.
            Assert.Equal(0, reader.NumOfMessages);
        }
    }
}
