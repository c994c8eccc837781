/*
 * Checks Convertor.Convert end to end. Progress is reported in four stages, convert, link,
 * arrangement and save, each with a Start and an End step. The diagram XML is written to the given
 * path. A cancellation check that throws ends the run before any file exists.
 */
using System.Xml.Linq;
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.Tests;

public class SaveProgressTests
{
    /// <summary>
    /// Every Check throws, so the first cancellation check inside Convert ends the run.
    /// </summary>
    private sealed class ClassCancelled : Helpers.ICancellationCheck
    {
        public void Check() => throw new OperationCanceledException("stop");
    }

    /// <summary>
    /// A GUID in the name gives each test its own temporary file.
    /// </summary>
    private static string TempPath() => Path.Combine(Path.GetTempPath(), $"Process{Guid.NewGuid():N}.xml");

    [Fact]
    public void Saving_writes_the_diagram_named_after_the_file_and_reports_every_step()
    {
        var path = TempPath();
        // The file already exists with other text, so the test shows that Convert replaces it.
        File.WriteAllText(path, "old content");
        var logger = new ClassLogger();
        var progress = new ClassRecordingProgress();
        try
        {
            var result = new Convertor(ClassDiagram.Palette).Convert("return\n$x.A()", path, new ConvertSettings(), logger,
                new ClassNoCancellation(), progress, new ClassNoStatistics());

            Assert.Equal(path, result.SherpaProjectFilePath);
            var root = XElement.Parse(File.ReadAllText(path));
            // Code after return is still converted, so there are two ReturnOrStop items and the
            // graph has two parts that are not linked to each other.
            Assert.Equal(["Start", "ReturnOrStop", "InvokeExpression", "ReturnOrStop"],
                root.Element("DesignerItems")!.Elements().Select(i => i.Attribute("InternalName")!.Value));
            // The process name in the message is the file name without its extension.
            Assert.Contains(logger.Messages, m => m.Message == $"The '{Path.GetFileNameWithoutExtension(path)} process': detected 2 unlinked clasters.");
            Assert.Equal(["Convert.Start", "Convert.End", "Link.Start", "Link.End", "Arrangement.Start", "Arrangement.End", "Save.Start", "Save.End"],
                progress.Steps);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void A_cancellation_check_that_throws_stops_before_anything_is_written()
    {
        var path = TempPath();

        var exception = Assert.Throws<OperationCanceledException>(() => new Convertor(ClassDiagram.Palette).Convert(
            "$x.A()", path, new ConvertSettings(), new ClassLogger(), new ClassCancelled(), new ClassRecordingProgress(), new ClassNoStatistics()));

        Assert.Equal("stop", exception.Message);
        // The exception passes through unchanged, and the target file is never created.
        Assert.False(File.Exists(path));
    }
}
