/*
 * Checks three OperationConfig.ParseCommandLineArgs rules: /d inserts today's date before the
 * extension, and the temporary name appends .part; an ais-prefixed dbid parses into a Guid; an ais
 * argument with no dbid after it throws.
 */
using System;
using altetro;
using Xunit;

namespace tests
{
    public class OperationConfigTests
    {
        [Fact]
        public void Command_line_rules_date_in_name_ais_prefixed_dbid_and_required_dbid()
        {
            OperationConfig dated = OperationConfig.ParseCommandLineArgs(new[] { "/backup/x.7z", "/d" });
            // ais00000002000000000000000000000002 becomes Guid
            // 00000002-0000-0000-0000-000000000002.
            OperationConfig prefixed = OperationConfig.ParseCommandLineArgs(new[] { "x.7z", "G3AIS", "http://g2.local/", "ais00000002000000000000000000000002" });

            Assert.Equal("/backup/x." + DateTime.Today.ToString("yyyy-MM-dd") + ".7z", dated.ArchivePath);
            Assert.Equal(dated.ArchivePath + ".part", dated.TemporaryArchiveName);
            Assert.Equal(Guid.Parse("00000002-0000-0000-0000-000000000002"), prefixed.DbId);
            Assert.Throws<ArgumentException>(() => OperationConfig.ParseCommandLineArgs(new[] { "x.7z", "ais" }));
        }
    }
}
