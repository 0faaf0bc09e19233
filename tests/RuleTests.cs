using System;
using System.Linq;
using Xunit;

namespace FileUnlock.Tests
{
    /// <summary>
    /// The rules that the scan, unlock and verify jobs rest on.
    /// </summary>
    public sealed class RuleTests
    {
        [Fact]
        public void NormalizePathStripsQuotesAndTrailingSeparatorsAndRejectsEmpty()
        {
            Assert.Equal("/tmp/a b", Scanner.NormalizePath("  \"/tmp/a b/\"  "));
            Assert.Equal("/tmp/a", Scanner.NormalizePath("/tmp/a//"));
            Assert.Equal("/", Scanner.NormalizePath("/"));
            Assert.Equal("路径为空", Assert.Throws<ArgumentException>(() => Scanner.NormalizePath(" \"\" ")).Message);
        }

        [Fact]
        public void PathMatchingKeepsSiblingsApartAndStripsDevicePrefixes()
        {
            Assert.True(Scanner.IsSameOrUnder(@"C:\Foo", @"c:\foo"));
            Assert.True(Scanner.IsSameOrUnder(@"C:\foo\bar", @"C:\foo"));
            Assert.False(Scanner.IsSameOrUnder(@"C:\foobar", @"C:\foo"));
            Assert.True(Scanner.IsSameOrUnder("/tmp/foo/bar", "/tmp/foo"));
            Assert.False(Scanner.IsSameOrUnder("/tmp/foobar", "/tmp/foo"));
            Assert.True(Scanner.IsSameOrUnder(@"C:\foo", @"C:\"));
            Assert.True(Scanner.IsSameOrUnder("/tmp", "/"));

            Assert.Equal(@"\\srv\share\a", Scanner.StripDevicePrefix(@"\\?\UNC\srv\share\a"));
            Assert.Equal(@"C:\a", Scanner.StripDevicePrefix(@"\\?\C:\a"));
            Assert.Equal(@"C:\a", Scanner.StripDevicePrefix(@"\??\C:\a"));
        }

        [Fact]
        public void HolderKeepsEightDistinctDetailsAndSummarisesThem()
        {
            var h = new Holder { Title = "窗口" };
            Assert.Equal("窗口", Report.DetailText(h));
            for (int i = 0; i < 10; i++)
            {
                h.AddDetail("d" + i);
                h.AddDetail("d" + i);
            }
            Assert.Equal(Enumerable.Range(0, 8).Select(i => "d" + i), h.Detail);
            Assert.Equal("d0 等 8 项", Report.DetailText(h));
        }

        [Fact]
        public void DeniedEntriesDoNotBlockModifyButUnknownOnesDo()
        {
            var r = new VerifyResult();
            r.Denied.Add("a");
            Assert.True(r.CanModify);
            r.Unknown.Add("b");
            Assert.False(r.CanModify);
        }

        [Fact]
        public void TextReportOfAFailedScanEndsAfterTheHeader()
        {
            var res = new ScanResult { Target = "x", Error = true, ErrorText = "坏了" };
            res.Holders.Add(new Holder { Name = "a.exe" });
            res.Notes.Add("备注");
            string text = Report.ToText(res);
            Assert.EndsWith(Environment.NewLine + "扫描失败：坏了" + Environment.NewLine, text);
            Assert.DoesNotContain("a.exe", text);
        }

        [Fact]
        public void JsonReportEscapesStrings()
        {
            var res = new ScanResult { Target = "a\"b\\c\nd\te\u0001", ErrorText = null };
            string json = Report.ToJson(res);
            Assert.Contains("\"target\":\"a\\\"b\\\\c\\nd\\te\\u0001\",", json);
            Assert.Contains("\"errorText\":\"\",", json);
        }
    }
}
