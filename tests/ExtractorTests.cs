/*
 * Tests SDXExtractor against media burned by the Media helper. BurnTree writes a three-file tree,
 * and the tests extract whole trees, single nodes or temporary copies from it. The Progress class
 * records every progress report and answers the extractor's conflict and IO callbacks with
 * whatever each test sets. The tests cover the order of progress reports, overwrite choices,
 * cancelling with rollback, IO retries, a node name that climbs out of the target folder,
 * read-only temporary files, and AES-256 keys.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Project.Container;
using Xunit;

#endregion

namespace Obrabex.Sdx.Project.Tests
{
    public class ExtractorTests
    {
        /// <summary>The bytes of a medium's file, as GetFileBuffer gives them</summary>
        internal static string Read(SDXProject medium, string name)
        {
            // A fresh extractor is built for each read. StreamReader decodes the whole buffer with
            // its default encoding detection, and the texts written in these tests are plain
            // ASCII, so they compare equal to the strings written.
            SDXExtractor extractor = new SDXExtractor { Files = medium.Files };

            return new StreamReader(extractor.GetFileBuffer(Media.Find(medium, name).ToFile())).ReadToEnd();
        }

        // a.txt, d1\b.txt and d1\d2\c.txt: 14 bytes in all
        private static SDXProject BurnTree(Media media, params string[] climbing)
        {
            string a = media.Write("a.txt", "alpha");
            media.Write(Path.Combine("d1", "b.txt"), "beta");
            media.Write(Path.Combine("d1", "d2", "c.txt"), "gamma");
            SDXProject project = media.NewProject();

            // Each climbing name becomes an extra file node at the root. Its Extra points, as a
            // FILE source, at the path of a.txt, so its data is "alpha".
            foreach (string name in climbing)
            {
                project.Container.Root.CreateFile(name).Extra = new SourceFileInfo { FileType = "FILE", SourceLocation = a }.ToArray();
            }

            return media.Burn(project, false, null);
        }

        [Fact]
        public void ExtractNodes_WritesTheTreeAndTimes_WithProgressTotalsThroughout()
        {
            using (Media media = new Media())
            {
                SDXProject medium = BurnTree(media);
                Progress progress = new Progress();

                // The root is passed as the only node, so the whole tree is laid out under
                // media.Out.
                new SDXExtractor { Files = medium.Files }.ExtractNodes(new[] { medium.Container.Root }, media.Out, progress);
                string c = Path.Combine(media.Out, "d1", "d2", "c.txt");

                Assert.Equal("alpha", File.ReadAllText(Path.Combine(media.Out, "a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(media.Out, "d1", "b.txt")));
                Assert.Equal("gamma", File.ReadAllText(c));
                Assert.Equal(Media.Written, File.GetLastWriteTimeUtc(c));
                // One Init, one Start, one InProgress per file (three here) and one End. Skip(1)
                // leaves Init out, so the totals of 3 files and 5 + 4 + 5 = 14 bytes are required
                // from Start onward.
                Assert.Equal(new[] { ExtractOperation.Init, ExtractOperation.Start, ExtractOperation.InProgress, ExtractOperation.InProgress, ExtractOperation.InProgress, ExtractOperation.End },
                    progress.Infos.Select(i => i.Operation).ToArray());
                Assert.All(progress.Infos.Skip(1), i => Assert.Equal(3, i.TotalFiles));
                Assert.All(progress.Infos.Skip(1), i => Assert.Equal(14, i.TotalBytes));
                Assert.Equal(14, progress.Infos.Last().BytesDone);
            }
        }

        [Fact]
        public void ExtractNodes_ExistingFile_IgnoreKeepsIt_OverwriteReplacesIt()
        {
            using (Media media = new Media())
            {
                SDXProject medium = BurnTree(media);
                INode[] a = { Media.Find(medium, "a.txt") };
                // The target folder is created first, so a file holding "old" already stands where
                // a.txt will be extracted. FileExists then answers with ExistsAnswer.
                string target = Path.Combine(Directory.CreateDirectory(media.Out).FullName, "a.txt");
                File.WriteAllText(target, "old");
                SDXExtractor extractor = new SDXExtractor { Files = medium.Files };

                extractor.ExtractNodes(a, media.Out, new Progress { ExistsAnswer = FileConflictResult.Ignore });

                Assert.Equal("old", File.ReadAllText(target));

                extractor.ExtractNodes(a, media.Out, new Progress { ExistsAnswer = FileConflictResult.Overwrite });

                Assert.Equal("alpha", File.ReadAllText(target));
            }
        }

        [Fact]
        public void ExtractNodes_CancelRollsBack_AndACancelledBeginFileExtractSkipsTheFile()
        {
            using (Media media = new Media())
            {
                SDXProject medium = BurnTree(media);
                INode[] d1 = { Media.Find(medium, "d1") };

                // d1 holds b.txt and d2\c.txt, so CancelAtInProgress = 2 cancels on the report for
                // the second file. The whole d1 folder is expected to be gone afterward, not just
                // the unfinished file.
                new SDXExtractor { Files = medium.Files }.ExtractNodes(d1, media.Out, new Progress { CancelAtInProgress = 2 });

                Assert.False(Directory.Exists(Path.Combine(media.Out, "d1")));

                SDXExtractor skipping = new SDXExtractor { Files = medium.Files };
                // The handler cancels b.txt alone, and progress is null, so extraction has to go
                // on without progress reports and still write c.txt.
                skipping.BeginFileExtract += (sender, e) => e.Cancel = e.Node.Name == "b.txt";
                skipping.ExtractNodes(d1, media.Out, null);

                Assert.False(File.Exists(Path.Combine(media.Out, "d1", "b.txt")));
                Assert.True(File.Exists(Path.Combine(media.Out, "d1", "d2", "c.txt")));
            }
        }

        [Fact]
        public void ExtractNodes_RetriesAnIOError_AndKeepsAClimbingNameInside()
        {
            using (Media media = new Media())
            {
                SDXProject medium = BurnTree(media, @"..\up.txt");
                string blocked = Path.Combine(media.Out, "a.txt");
                Directory.CreateDirectory(blocked);
                Progress progress = new Progress
                {
                    IOAnswer = () =>
                    {
                        // The first IO error removes the blocking directory and asks for Retry, so
                        // the next attempt can write a.txt.
                        Directory.Delete(blocked);
                        return FileConflictResult.Retry;
                    }
                };

                new SDXExtractor { Files = medium.Files }.ExtractNodes(new[] { medium.Container.Root }, media.Out, progress);

                Assert.Equal("alpha", File.ReadAllText(blocked));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(media.Out, "_up.txt")));
                Assert.False(File.Exists(Path.Combine(media.Folder, "up.txt")));
            }
        }

        [Fact]
        public void ExtractNodesTemporary_LandsReadOnlyInTheNodesFolders_UntilDeleted()
        {
            using (Media media = new Media())
            {
                SDXProject medium = BurnTree(media);
                INode c = Media.Find(medium, "c.txt");
                SDXExtractor extractor = new SDXExtractor { Files = medium.Files };

                // Progress is null again. The file is expected under ContainerTempPath in the same
                // d1\d2 folders it has in the medium, read-only, and listed once in ExtractedFiles
                // with AutoDelete set.
                extractor.ExtractNodesTemporary(new[] { c }, null);
                string path = Path.Combine(extractor.ContainerTempPath, "d1", "d2", "c.txt");
                ExtractedFile extracted = Assert.Single(extractor.ExtractedFiles);

                Assert.Equal("gamma", File.ReadAllText(path));
                Assert.True((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0);
                Assert.Equal(c.NodeId, extracted.NodeId);
                Assert.True(extracted.AutoDelete);

                extractor.DeleteTemporaryFolder();

                Assert.False(Directory.Exists(extractor.ContainerTempPath));
                // The medium is read again after the temporary folder is gone, to show it still
                // gives its data.
                Assert.Equal("gamma", Read(medium, "c.txt"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EncryptedContainer_ReadsBackOnlyWithTheRightKey(bool serverKey)
        {
            using (Media media = new Media())
            {
                media.Write("a.txt", "secret text");
                SDXProject project = media.NewProject();
                // A fresh media id, AES-256 without compression as the default contents algorithm,
                // and a key are set; the same key is also passed to Burn.
                project.Container.SDXParameters.MediaId = Guid.NewGuid();
                project.Container.DefaultContentsAlgorithm = new AlgorithmId(HashAlgorithmId.Unknown, CompressionAlgorithmId.None, EncryptionAlgorithmId.Aes256);
                project.Container.KeyRetrieval = Key(serverKey, 1, 1);

                SDXProject medium = media.Burn(project, false, Key(serverKey, 1, 1));

                Assert.Equal("secret text", Read(medium, "a.txt"));

                string wrong = null;
                medium.Container.KeyRetrieval = Key(serverKey, 1, 2);
                // A wrong key may throw or yield garbage. Record.Exception catches a throw and
                // leaves wrong null, and either way the result must differ from the written text.
                Record.Exception(() => wrong = Read(medium, "a.txt"));

                Assert.NotEqual("secret text", wrong);

                // A server key's first byte is no part of the key
                if (serverKey)
                {
                    medium.Container.KeyRetrieval = Key(true, 9, 1);

                    Assert.Equal("secret text", Read(medium, "a.txt"));
                }
            }
        }

        private static IKeyRetrieval Key(bool serverKey, byte first, byte rest)
        {
            // The key has 33 bytes: byte 0 is first, and bytes 1 to 32 are rest. So Key(x, 1, 1)
            // and Key(x, 1, 2) differ only in the last 32 bytes, while Key(true, 9, 1) differs
            // from Key(true, 1, 1) only in byte 0.
            byte[] bytes = Enumerable.Repeat(rest, 33).ToArray();
            bytes[0] = first;
            Secret secret = Secret.FromByteArray(bytes, 0, bytes.Length, SecretProtection.None);

            return serverKey ? (IKeyRetrieval)new ServerKey(secret) : new StorageKey(secret);
        }

        private sealed class Progress : IExtractProgress
        {
            /// <summary>
            /// Every report, in the order received; the tests read operations, totals and BytesDone
            /// from it.
            /// </summary>
            public readonly List<ExtractProgressInfo> Infos = new List<ExtractProgressInfo>();

            public int CancelAtInProgress { get; set; }
            public FileConflictResult ExistsAnswer { get; set; }
            public Func<FileConflictResult> IOAnswer { get; set; }

            public void UpdateProgress(ExtractProgressInfo info)
            {
                Infos.Add(info);
                // The report is added before counting, so with CancelAtInProgress 2 the second
                // InProgress report itself is cancelled. A value of 0 never cancels, and every
                // other report gets Cancel set to false.
                info.Cancel = CancelAtInProgress > 0 && Infos.Count(i => i.Operation == ExtractOperation.InProgress) == CancelAtInProgress;
            }

            public FileConflictResult IOException(string fileName, Exception e)
            {
                // IOAnswer is set only in the retry test; if it is left null, an IO error ends
                // here in a NullReferenceException.
                return IOAnswer();
            }

            public FileConflictResult FileExists(IFileNode sourceNode, FileInfo destFileInfo)
            {
                return ExistsAnswer;
            }
        }
    }
}
