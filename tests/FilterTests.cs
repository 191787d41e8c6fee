/*
 * Tests filter expressions in two ways: by evaluating them on messages read through the LogFiles
 * helper, and by applying them through a LogFileReader, where the reader's filtered output is
 * compared with what direct evaluation passes. xUnit makes a new instance for each test and
 * disposes it afterwards, so the helper's files live for one test only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Rendario.Infra.LogReader.Tests
{
    public sealed class FilterTests : IDisposable
    {
        private readonly LogFiles m_files = new LogFiles();

        public void Dispose()
        {
            m_files.Dispose();
        }

        /// <summary>
        /// Builds a case-insensitive, verbatim message text filter.
        /// </summary>
        private static MessageTextFilter Text(string pattern, FilterType filterType = FilterType.Include)
        {
            return new MessageTextFilter(pattern, false, false, filterType);
        }

        [Fact]
        public void Evaluate_IncludeAndExclude_AndOrWithANullSide()
        {
            LogMessage msg = m_files.Read("09:00:00 A 1 1 10 1 Engine a job")[0];

            Assert.True(Text("job").Evaluate(msg));
            Assert.False(Text("job", FilterType.Exclude).Evaluate(msg));
            Assert.True(Text("idle", FilterType.Exclude).Evaluate(msg));
            Assert.False(new BinaryExpression(Text("job"), BinaryOperator.AndOperator, Text("idle"), FilterType.Include).Evaluate(msg));
            Assert.True(new BinaryExpression(Text("job"), BinaryOperator.OrOperator, Text("idle"), FilterType.Include).Evaluate(msg));
            // Exclude applies to the whole Or, so its true result is inverted to false.
            Assert.False(new BinaryExpression(Text("job"), BinaryOperator.OrOperator, Text("idle"), FilterType.Exclude).Evaluate(msg));
            // As asserted here, a null side joined by Or to a non-matching side does not pass,
            // while two null sides joined by And do pass.
            Assert.False(new BinaryExpression(null, BinaryOperator.OrOperator, Text("idle"), FilterType.Include).Evaluate(msg));
            Assert.True(new BinaryExpression(null, BinaryOperator.AndOperator, null, FilterType.Include).Evaluate(msg));
        }

        [Fact]
        public void SeverityCategoryFilter_MatchesBySeverityMask()
        {
            List<LogMessage> msgs = m_files.Read("09:00:00 A 1 1 10 1 E s1c1", "09:00:01 A 2 1 10 1 E s2c1",
                                                 "09:00:02 A 2 5 10 1 E s2c5", "09:00:03 A 3 7 10 1 E s3c7");
            SeverityCategoryFilter filter = new SeverityCategoryFilter(new uint[] { 1, 2 }, 0x7, 0x7, FilterType.Include);
            filter[2] = 0x4;

            // The expected results agree with a message passing when its severity is listed and
            // its category shares a bit with that severity's mask. Severity 2 now has 0x4, so
            // category 1 fails and category 5 passes, and the unlisted severity 3 fails.
            Assert.Equal(new[] { true, false, true, false }, msgs.Select(filter.Evaluate));
            Assert.Equal(0x4u, filter.Product);
            Assert.Equal(0x7u, filter.Sum);
            Assert.Equal(0x4u, filter[2]);
            // An unlisted severity reads back 0x7, even though a message with an unlisted severity
            // does not pass.
            Assert.Equal(0x7u, filter[9]);
        }

        /// <summary>
        /// Each row is checked against direct evaluation. For example, with 0x1 and 0x6 and
        /// Exclude, s1c1 and s2c4 match and are dropped, leaving two.
        /// </summary>
        [Theory]
        [InlineData(0x7u, 0x7u, FilterType.Include, 4)]
        [InlineData(0x7u, 0x7u, FilterType.Exclude, 0)]
        [InlineData(0x0u, 0x0u, FilterType.Include, 0)]
        [InlineData(0x0u, 0x0u, FilterType.Exclude, 4)]
        [InlineData(0x1u, 0x1u, FilterType.Include, 2)]
        [InlineData(0x1u, 0x6u, FilterType.Exclude, 2)]
        public void SeverityCategoryFilter_OnAReader_ShowsWhatTheFilterPasses(uint mask1, uint mask2, FilterType filterType, int count)
        {
            string a = m_files.Write("a.log", "09:00:00 A 1 1 10 1 E s1c1", "09:00:01 A 1 2 10 1 E s1c2",
                                     "09:00:02 A 2 1 10 1 E s2c1", "09:00:03 A 2 4 10 1 E s2c4");
            SeverityCategoryFilter filter = new SeverityCategoryFilter(new uint[] { 1, 2 }, 0x7, mask1, filterType);
            filter[2] = mask2;
            using (LogFileReader reader = new LogFileReader())
            {
                LogFile file = reader.OpenLogFile(a);
                // The first refresh runs without a filter, so the expected list is computed from
                // every message.
                reader.Refresh(0, 0);
                List<string> passing = Enumerable.Range(0, reader.NumOfMessages).Select(reader.GetMessage)
                    .Where(filter.Evaluate).Select(msg => msg.Message).ToList();

                reader.Filter[file].ApplicationMsgFilter = filter;
                // The filter assigned through reader.Filter reaches the file only through
                // SetFilter, and it takes effect at the next refresh.
                reader.SetFilter(reader.Filter);
                reader.Refresh(0, 0);

                Assert.Equal(count, reader.NumOfMessages);
                Assert.Equal(passing, LogFiles.Texts(reader));
            }
        }

        [Fact]
        public void DateTimeFilter_RangeIsHalfOpen()
        {
            List<LogMessage> msgs = m_files.Read("09:00:00 A 1 1 10 1 E before", "09:00:01 A 1 1 10 1 E start", "09:00:02 A 1 1 10 1 E end");
            DateTimeFilter filter = new DateTimeFilter(msgs[1].DateTime, msgs[2].DateTime, FilterType.Include);

            // Start is included and end is excluded: 09:00:01 passes, while 09:00:00 and 09:00:02
            // do not.
            Assert.Equal(new[] { false, true, false }, msgs.Select(filter.Evaluate));
        }

        [Fact]
        public void ProcessThreadFilter_MatchesListedProcessesAndPairs()
        {
            List<LogMessage> msgs = m_files.Read("09:00:00 A 1 1 10 1 E p10t1", "09:00:01 A 1 1 20 2 E p20t2",
                                                 "09:00:02 A 1 1 20 3 E p20t3", "09:00:03 A 1 1 _ _ E none");
            ProcessThreadFilter filter = new ProcessThreadFilter(FilterType.Include);
            filter.ProcessIDs = new HashSet<uint> { 10 };
            filter.AddProcessThreadIDs(new HashSet<Tuple<uint, uint>> { Tuple.Create(20u, 2u) });

            // Process 10 passes with any thread, only the pair 20/2 passes for process 20, and the
            // last message does not pass.
            Assert.Equal(new[] { true, true, false, false }, msgs.Select(filter.Evaluate));
            filter.AddProcessThreadIDs(new HashSet<Tuple<uint, uint>> { Tuple.Create(10u, 5u) });
            // Once a pair for process 10 is added, thread 1 of that process no longer passes.
            Assert.False(filter.Evaluate(msgs[0]));
        }

        [Fact]
        public void TextFilters_MatchByRegexOrVerbatim_AndCase()
        {
            List<LogMessage> msgs = m_files.Read("09:00:00 A 1 1 10 1 Engine Job 17 done", "09:00:01 A 1 1 10 1 _ job.1 x");

            // As a regular expression, job.1 matches "Job 17" when case is ignored, because the
            // dot matches the space.
            Assert.Equal(new[] { true, true }, msgs.Select(new MessageTextFilter("job.1", false, true, FilterType.Include).Evaluate));
            // Verbatim, the dot must appear literally, so only "job.1" matches.
            Assert.Equal(new[] { false, true }, msgs.Select(new MessageTextFilter("job.1", false, false, FilterType.Include).Evaluate));
            // With case sensitivity on, "Job" in the first message does not match.
            Assert.Equal(new[] { false, true }, msgs.Select(new MessageTextFilter("job", true, false, FilterType.Include).Evaluate));
            Assert.Equal(new[] { true, false }, msgs.Select(new OriginatorTextFilter("ENGINE", false, false, FilterType.Include).Evaluate));

            DataContractSerializer serializer = new DataContractSerializer(typeof(MessageTextFilter));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, new MessageTextFilter("job", true, false, FilterType.Include));
            stream.Position = 0;
            // The round-tripped filter keeps its pattern and case sensitivity, since it still
            // rejects the first message.
            using (MessageTextFilter restored = (MessageTextFilter)serializer.ReadObject(stream))
                Assert.Equal(new[] { false, true }, msgs.Select(restored.Evaluate));
        }

        private sealed class TaggedFilter : LogFilter
        {
        }

        [Fact]
        public void FilterSpec_KeysByFileNameIgnoringCase()
        {
            string lower = m_files.Write("a.log", "09:00:00 A 1 1 10 1 E one");
            string upper = m_files.Write("A.log", "09:00:00 A 1 1 10 1 E one");
            using (LogFileReader reader1 = new LogFileReader())
            using (LogFileReader reader2 = new LogFileReader())
            {
                LogFile fileA = reader1.OpenLogFile(lower);
                LogFile fileUpperA = reader2.OpenLogFile(upper);
                FilterSpec spec = new FilterSpec();

                LogFilter filter = spec[fileA];
                // Files from different readers whose names differ only in case share one entry.
                Assert.Same(filter, spec[fileUpperA]);
                TaggedFilter tagged = spec.GetLogFilterT<TaggedFilter>(fileA);
                // GetLogFilterT replaced the plain entry with a TaggedFilter, which the indexer
                // now returns.
                Assert.Same(tagged, spec[fileA]);
                spec[fileA] = null;
                // After the entry is set to null, the indexer hands out a different filter.
                Assert.NotSame(tagged, spec[fileA]);
                spec.Clear(fileUpperA);
                // A null file gives null rather than a new filter.
                Assert.Null(spec[(LogFile)null]);
            }
        }
    }
}
