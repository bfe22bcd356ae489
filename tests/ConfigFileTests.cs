/*
 * Tests the YAML channel configuration file. A save followed by a load keeps every field and
 * stamps the software and file versions. A load of an absent file yields defaults. GetChannelCfg
 * reads a fixed project file and sorts its channels by ID. SafeToDouble turns bad text into zero.
 */
using System;
using System.IO;
using System.Linq;
using BranoNia;
using Xunit;

public class ConfigFileTests
{
    [Fact]
    public void SaveThenLoadKeepsSettingsAndStampsVersions()
    {
        // GetTempFileName creates the file, so the finally block removes it even when an assertion
        // fails.
        var file = Path.GetTempFileName();
        try
        {
            var cfg = new ChannelCfg { FrameHead = "AA 55", FrameTail = 1, XAsChannel = 1 };
            cfg.SerialCfg.PortName = "COM3";
            cfg.SerialCfg.BaudRate = 115200;
            cfg.ChannelList.Add(new Channel { ID = 0, Name = "Ia", NumByte = 2, HasSign = true, Scale = 0.5, Color = "#FF0000" });
            cfg.ChannelList.Add(new Channel { ID = 1, Name = "Ib", NumByte = 4, BigEndian = true, Shift = -3 });

            new ChannelCfgYamlFile(file).Save(cfg);
            var loaded = new ChannelCfgYamlFile(file).Load();

            // Neither version was set on cfg, so these values come from Save or Load.
            Assert.Equal("0.4.0", loaded.SoftwareVersion);
            Assert.Equal("0.1", loaded.CfgFileVersion);
            Assert.Equal("AA 55", loaded.FrameHead);
            Assert.Equal(1, loaded.FrameTail);
            Assert.Equal(1, loaded.XAsChannel);
            Assert.Equal("COM3", loaded.SerialCfg.PortName);
            Assert.Equal(115200, loaded.SerialCfg.BaudRate);
            Assert.Equal(new[] { "Ia", "Ib" }, loaded.ChannelList.Select(c => c.Name));
            Assert.Equal(0.5, loaded.ChannelList[0].Scale);
            Assert.True(loaded.ChannelList[0].HasSign);
            Assert.True(loaded.ChannelList[1].BigEndian);
            Assert.Equal(4, loaded.ChannelList[1].NumByte);
            Assert.Equal(-3, loaded.ChannelList[1].Shift);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void LoadOfMissingFileGivesUsableDefaults()
    {
        // A fresh GUID name means no file exists at that path.
        var cfg = new ChannelCfgYamlFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".yml")).Load();

        Assert.Empty(cfg.ChannelList);
        Assert.Equal(8, cfg.SerialCfg.DataBits);
        Assert.Equal(1, cfg.SerialCfg.StopBits);
        Assert.Equal(-1, cfg.XAsChannel);
    }

    [Fact]
    public void GetChannelCfgOrdersProjectChannelsById()
    {
        // GetChannelCfg takes no path, so the test writes motorCfg.yml next to the test binaries
        // and deletes it afterwards.
        var projectFile = AppDomain.CurrentDomain.BaseDirectory + "motorCfg.yml";
        var cfg = new ChannelCfg();
        // Channels are saved out of ID order so that the sort done by GetChannelCfg shows.
        cfg.ChannelList.Add(new Channel { ID = 2, Name = "c" });
        cfg.ChannelList.Add(new Channel { ID = 0, Name = "a" });
        cfg.ChannelList.Add(new Channel { ID = 1, Name = "b" });
        new ChannelCfgYamlFile(projectFile).Save(cfg);
        try
        {
            Assert.Equal(new[] { 0, 1, 2 }, ChannelCfgYamlFile.GetChannelCfg().ChannelList.Select(c => c.ID));
        }
        finally
        {
            File.Delete(projectFile);
        }
    }

    [Fact]
    public void SafeToDoubleGivesZeroForBadTextAndRounds()
    {
        Assert.Equal(0, ChannelCfgYamlFile.SafeToDouble("", 2));
        Assert.Equal(0, ChannelCfgYamlFile.SafeToDouble(null, 2));
        Assert.Equal(0, ChannelCfgYamlFile.SafeToDouble("abc", 2));
        // The text is built with ToString so its decimal separator matches the current culture.
        // With 2 as the second argument, 3.14159 becomes 3.14.
        Assert.Equal(3.14, ChannelCfgYamlFile.SafeToDouble((3.14159).ToString(), 2));
        Assert.Equal(3.14159, ChannelCfgYamlFile.SafeToDouble((3.14159).ToString(), 100));
    }
}
