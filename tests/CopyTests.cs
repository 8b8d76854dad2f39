/*
 * Checks, through xUnit, how a project's tree reaches a container copy and a burned medium. The
 * Media helper writes source files into a working folder, builds a project from them and burns it,
 * and the tests then find nodes by name and read their data back through ExtractorTests.Read. One
 * test follows the copy's mapping from copied node ids back to source ids, one checks that a
 * compressible file shrinks on a medium whose project carries a DEM type, and one checks how zips
 * are expanded into folders.
 */
#region Using directives

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Example;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;
using Xunit;

#endregion

namespace Obrabex.Sdx.Project.Tests
{
    public class CopyTests
    {
        [Fact]
        public void CopyContainer_CopiesTheTree_MapsItsNodes_AndRemovesOne()
        {
            using (Media media = new Media())
            {
                media.Write(Path.Combine("sub", "b.txt"), "beta");
                media.Write("a.txt", "alpha");
                SDXProject project = media.NewProject();
                INode a = Media.Find(project, "a.txt");
                a.Attributes = FileAttributes.Hidden;

                // The copy is made after the attribute change, so the Hidden flag set on the
                // source node is expected on the copy, along with the time in Media.Written and
                // the same Extra bytes.
                ContainerCopy copy = project.CopyContainer(false, false);
                INode copied = copy.Container.Root.Entries.Single(n => n.Name == "a.txt");

                Assert.Equal(Media.Written, copied.ModificationTimeUtc);
                Assert.Equal(FileAttributes.Hidden, copied.Attributes);
                Assert.Equal(a.Extra, copied.Extra);
                Assert.Equal("b.txt", Assert.Single(copy.Container.Root.Entries.Single(n => n.Name == "sub").ToDirectory().Entries).Name);
                // Expects three counted nodes: a.txt, sub and sub\b.txt, with the copy's root left
                // out of the count.
                Assert.Equal(3, copy.NodeCount);
                Assert.Equal(a.NodeId, copy.GetSourceNodeId(copied.NodeId));

                // RemoveNode takes the source node's id, yet the copy's node is the one that is
                // expected to disappear, and GetSourceNodeId then gives 0 for its old id.
                copy.RemoveNode(a.NodeId);

                Assert.Null(copy.Container.Find(copied.NodeId));
                Assert.Equal(0u, copy.GetSourceNodeId(copied.NodeId));
            }
        }

        [Fact]
        public void CopyContainer_WithDem_DeflatesACompressibleFile()
        {
            using (Media media = new Media())
            {
                // 19 characters repeated 1000 times give 19000, so the whole container file must
                // stay under 4750 bytes, which a copy without compression could not reach.
                string text = string.Concat(Enumerable.Repeat("compressible line\r\n", 1000));
                media.Write("big.txt", text);
                SDXProject project = new SDXProject();
                // The project is loaded from a MediaInfo that names a DEM type and id, and
                // Program.AddFolder fills its root from the input folder instead of
                // Media.NewProject.
                project.Load(new MediaInfo { Properties = new MediaProperties(), Contents = new MediaContents(), DEMType = "CD", DEMId = Guid.NewGuid() });
                Program.AddFolder(project.Container.Root, new DirectoryInfo(media.In));

                SDXProject medium = media.Burn(project, false, null);

                Assert.True(new FileInfo(medium.ContainerPath).Length < text.Length / 4);
                Assert.Equal(text, ExtractorTests.Read(medium, "big.txt"));
            }
        }

        [Fact]
        public void CopyContainer_ExpandZips_TurnsAZipIntoFolders_AndLeavesAFakeZipAFile()
        {
            using (Media media = new Media())
            {
                // Entry a/b/c.txt holds the six bytes of "inside", which is the LengthUncompressed
                // expected on its node.
                using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(media.In, "x.zip")), ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("a/b/c.txt").Open()))
                    {
                        writer.Write("inside");
                    }

                    // An entry named from the root lands in the zip's folder too
                    zip.CreateEntry("/d.txt").Open().Close();
                }

                // Named like a zip but holding plain text; it is expected to stay a file node with
                // its text intact.
                media.Write("fake.zip", "no zip at all");

                // Burn gets true here, where the other tests pass false. The asserts expect x.zip
                // to become a folder holding a\b\c.txt and d.txt.
                SDXProject medium = media.Burn(media.NewProject(), true, null);
                IFileNode c = Media.Find(medium, "c.txt").ToFile();

                Assert.Equal(@"x.zip\a\b", c.Parent.Parent.Parent.Name + @"\" + c.Parent.Parent.Name + @"\" + c.Parent.Name);
                Assert.Equal("INTERNALZIP", SourceFileInfo.Load(c.Extra).FileType);
                Assert.Equal(6, c.LengthUncompressed);
                Assert.Equal("inside", ExtractorTests.Read(medium, "c.txt"));
                Assert.NotNull(Media.Find(medium, "fake.zip").ToFile());
                Assert.Equal("no zip at all", ExtractorTests.Read(medium, "fake.zip"));
                Assert.Equal("x.zip", Media.Find(medium, "d.txt").Parent.Name);
            }
        }
    }
}
