/*
 * Tests KeilPrj.GenPrj. It must copy the template in rsc/Project1 beside the binaries into an
 * empty folder. It must return false, writing nothing, when the folder is missing or already has
 * entries.
 */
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
            // The folder still holds only main.c, so the refused call added nothing.
            Assert.Single(Directory.GetFileSystemEntries(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void GenPrjCopiesTheTemplateIntoAnEmptyFolder()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        try
        {
            Assert.True(new KeilPrj().GenPrj(dir));
            var template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rsc", "Project1");
            // Only these two template files are compared, by their text.
            foreach (var file in new[] { "Project1.uvprojx", "main.c" })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(template, file)), File.ReadAllText(Path.Combine(dir, file)));
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
