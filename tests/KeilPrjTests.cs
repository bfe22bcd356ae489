using System;
using System.IO;
using BranoNia;
using Xunit;

public class KeilPrjTests
{
    [Fact]
    public void GenPrjRefusesMissingOrNonEmptyFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Assert.False(new KeilPrj().GenPrj(dir));

        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "main.c"), "int main(void) { return 0; }");
            Assert.False(new KeilPrj().GenPrj(dir));
            Assert.Single(Directory.GetFileSystemEntries(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
