/*
 * Unpacks the zip archive rsc/sampleData.snz into a temporary folder and checks that its cfg.yml
 * and data.csv agree.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BranoNia;
using Xunit;

public class SampleDataTests
{
    [Fact]
    public void SampleArchiveConfigurationMatchesItsCsvColumns()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        ZipFile.ExtractToDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rsc", "sampleData.snz"), dir);
        try
        {
            var cfg = new ChannelCfgYamlFile(Path.Combine(dir, "cfg.yml")).Load();
            var lines = File.ReadAllLines(Path.Combine(dir, "data.csv"));
            var header = lines[0].Split(',');

            Assert.Equal("Time(us)", header[0]);
            // After Time(us), each header name must match the channel in the same place, with IDs
            // running from 0 upward.
            Assert.Equal(header.Skip(1), cfg.ChannelList.Select(c => c.Name));
            Assert.Equal(Enumerable.Range(0, header.Length - 1), cfg.ChannelList.Select(c => c.ID));
            Assert.Equal("0.4.0", cfg.SoftwareVersion);
            // Each row must have as many fields as the header, and long.Parse throws on any
            // non-integer field.
            Assert.All(lines.Skip(1), line => Assert.Equal(header.Length, line.Split(',').Select(long.Parse).Count()));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
