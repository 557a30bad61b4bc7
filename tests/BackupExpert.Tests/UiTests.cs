using System.Collections.Generic;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared.FileSystem;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
    /// <summary>
    /// The rows of the restore panel (UI/FileData): the non-WPF part of the restore screen.
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void ArchiveEntryRow_NamesItselfBelowItsListedFolder()
        {
            // A zip entry listed while "docs" is the open folder, as FilePanel builds it.
            var row = new FileData(@"C:\backup\set.zip", "docs/sub/report.txt", "docs", "report.txt", "1,024", "2020-01-01 10:00:00", null, false);

            Assert.Equal("docs/sub/report.txt", row.FullPath);
            Assert.Equal("sub/report.txt", row.SubPath);
            Assert.Equal("report.txt", row.PropName);
            Assert.Equal("1,024", row.PropSize);
            Assert.False(row.IsFolder);

            // A folder entry ends with a separator and is named by its last segment.
            var folder = new FileData(@"C:\backup\set.zip", "docs/sub/", string.Empty, true);
            Assert.Equal("sub", folder.Name);
        }

        [Fact]
        public void Rows_SortFoldersFirstThenByNameIgnoringCase()
        {
            var rows = new List<FileData> {
                new FileData(@"C:\b.zip", "b.txt", string.Empty, false),
                new FileData(@"C:\b.zip", "Z", string.Empty, true),
                new FileData(@"C:\b.zip", "A.txt", string.Empty, false),
                new FileData(@"C:\b.zip", "m", string.Empty, true),
            };

            rows.Sort((r1, r2) => r1.CompareTo(r2));

            Assert.Equal(new[] { "m", "Z", "A.txt", "b.txt" }, rows.ConvertAll(r => r.Name));
            // A folder has no size of its own: the grid shows the placeholder.
            Assert.Equal(FileData.default_Size, rows[0].PropSize);
        }

        [Fact]
        public void ArchivePath_TakesForwardSlashesAndDropsRepeatsAndEnds()
        {
            Assert.Equal("a/b/c", FileData.FixArchivePath(@"a\b//c/", PathUtils.ZipWindows));
            Assert.Equal("a/b", FileData.FixArchivePath(@"/a\\\b/", PathUtils.ZipWindows));
        }
    }
}
