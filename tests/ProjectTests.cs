/*
 * xUnit tests that drive SDXProject through its change tracking, saving and loading to files and
 * streams, loading from a MediaInfo, moving a tree through XmlContents, size formatting, checking
 * entries against their source files, and caching network sources. Most tests build their files in
 * a Media temp folder, which is deleted when disposed, and fill a project from its input folder.
 * Two small private classes answer the project's callbacks. Resolver hands out queued answers to
 * missing-source questions, and CacheProgress keeps the last progress report for assertions.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;
using Xunit;

#endregion

namespace Obrabex.Sdx.Project.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void NewProject_RecordsChangedPropertiesUntilCleared()
        {
            // A fresh project has no id. IsValid is expected to turn true only after the changes
            // are cleared and Info.Id carries a media guid.
            SDXProject project = new SDXProject();
            project.ProjectLabel = "Label";
            project.Recipients = new MediaRecipients { "alice" };
            project.NotBeforeUtc = Media.Written;
            project.NotAfterUtc = Media.Written.AddDays(1);
            project.Description = "about";
            project.AuditorNote = "checked";
            project.TagList = new[] { "a", "b" };
            project.MediaStatus = MediaStatus.Approved;

            Assert.Equal("Label", project.ProjectLabel);
            Assert.Equal(new[] { "alice" }, project.Recipients);
            // The expected flags hold nothing for the label. Description and AuditorNote are both
            // expected to land in the single Other flag.
            Assert.Equal(PropertiesChanged.Recipients | PropertiesChanged.NotBefore | PropertiesChanged.NotAfter
                | PropertiesChanged.Other | PropertiesChanged.Tags | PropertiesChanged.Status, project.Changes);
            Assert.True(project.ChangedSinceSave);
            Assert.False(project.IsValid());

            project.ClearChanges();
            Guid id = Guid.NewGuid();
            project.Info.Id = new MediaId { MediaGuid = id };

            Assert.Equal(PropertiesChanged.None, project.Changes);
            Assert.False(project.ChangedSinceSave);
            Assert.True(project.IsValid());
            Assert.Equal(id, project.Id);
        }

        /// <summary>
        /// Setting a property to the value it already holds must record nothing.
        /// </summary>
        [Fact]
        public void SettingCurrentValues_RecordsNoChange_ButMediaLabelDirtiesContents()
        {
            SDXProject project = new SDXProject();
            project.Recipients = new MediaRecipients { "alice", "bob" };
            project.TagList = new[] { "a", "b" };
            project.NotBeforeUtc = Media.Written;
            project.Description = "about";
            project.ClearChanges();

            project.Recipients = new MediaRecipients { "alice", "bob" };
            // The tag list {"B","a"} counts as equal to {"a","b"}, so the comparison must ignore
            // both order and case.
            project.TagList = new[] { "B", "a" };
            project.NotBeforeUtc = Media.Written;
            // NotAfterUtc was never set, so assigning null here is also no change.
            project.NotAfterUtc = null;
            project.Description = "about";

            Assert.Equal(PropertiesChanged.None, project.Changes);
            Assert.False(project.ChangedSinceSave);

            // MediaLabel marks the project as changed since save without setting any flag in
            // Changes.
            project.MediaLabel = "label";

            Assert.Equal(PropertiesChanged.None, project.Changes);
            Assert.True(project.ChangedSinceSave);
        }

        [Fact]
        public void SaveAndLoad_KeepsPropertiesAndTree_AndReleasesTheLock()
        {
            using (Media media = new Media())
            {
                media.Write("a.txt", "alpha");
                SDXProject project = media.NewProject();
                project.ProjectLabel = "Saved";
                project.TagList = new[] { "t" };
                string file = Path.Combine(media.Folder, "p.sdxproj");

                // A project saved to a file is read back as BinaryCompressed, so Save with
                // ProjectType.Project must write that form.
                project.Save(file, ProjectType.Project);
                SDXProject loaded = SDXProject.Load(file, SDXSaveType.BinaryCompressed);

                Assert.Equal("Saved", loaded.ProjectLabel);
                Assert.Equal(new[] { "t" }, loaded.TagList);
                Assert.Equal("a.txt", Assert.Single(loaded.Container.Root.Entries).Name);
                Assert.Equal(file, loaded.FileLocation);
                Assert.False(loaded.ChangedSinceSave);
                Assert.True(File.Exists(file));
                Assert.False(File.Exists(file + ".lock"));
            }
        }

        [Fact]
        public void TemporaryProject_IsDeletedWhenLoaded()
        {
            using (Media media = new Media())
            {
                string file = Path.Combine(media.Folder, "p.sdxproj");
                SDXProject project = new SDXProject();
                project.ProjectLabel = "Temporary";

                // A ProjectTemporary file is removed by Load, and the loaded project gets an empty
                // FileLocation, so it no longer points at a file.
                project.Save(file, ProjectType.ProjectTemporary);
                SDXProject loaded = SDXProject.Load(file, SDXSaveType.BinaryCompressed);

                Assert.Equal("Temporary", loaded.ProjectLabel);
                Assert.False(File.Exists(file));
                Assert.Equal(string.Empty, loaded.FileLocation);
            }
        }

        [Fact]
        public void SaveToStream_Binary_LoadsBack()
        {
            SDXProject project = new SDXProject();
            project.Description = "in a stream";

            using (MemoryStream ms = new MemoryStream())
            {
                // On a stream the caller picks the form and must rewind before loading.
                project.Save(ms, SDXSaveType.Binary);
                ms.Position = 0;

                Assert.Equal("in a stream", SDXProject.Load(ms, SDXSaveType.Binary).Description);

                // A file that holds anything but a project's own types is refused as it is read
                ms.SetLength(0);
                // A Version is a framework type, not one of the project's own, so Load must throw
                // SerializationException rather than return anything.
                new BinaryFormatter().Serialize(ms, new Version(1, 0));
                ms.Position = 0;
                Assert.Throws<SerializationException>(() => SDXProject.Load(ms, SDXSaveType.Binary));
            }
        }

        [Fact]
        public void LoadMediaInfo_ReadsTreeCountsAndDem()
        {
            using (Media media = new Media())
            {
                media.Write("a.txt", "alpha");
                media.Write(Path.Combine("sub", "b.txt"), "beta!!");
                byte[] fileInfo;

                using (MemoryStream ms = new MemoryStream())
                {
                    // SuppressProjectData writes only the tree, which is the form
                    // MediaContents.FileInfo is expected to hold.
                    media.NewProject().Container.Write(null, ms, ContainerWriteOptions.SuppressProjectData);
                    fileInfo = ms.ToArray();
                }

                Guid demId = Guid.NewGuid();
                // The medium's label should come back as ProjectLabel, and the DEM type and id as
                // DemMechanism.
                MediaInfo info = new MediaInfo
                {
                    Properties = new MediaProperties(),
                    Contents = new MediaContents { MediaLabel = "Medium", FileInfo = fileInfo },
                    DEMType = "CD",
                    DEMId = demId
                };

                SDXProject project = new SDXProject();
                project.Load(info);

                Assert.Equal("Medium", project.ProjectLabel);
                Assert.Equal("CD", project.DemMechanism.Type);
                Assert.Equal(demId, project.DemMechanism.Id);
                Assert.True(project.HasContents);
                // Counts come from the tree in FileInfo. There are two files and one folder
                // ("sub"). WriteAllText stores this ASCII text at one byte per character, so the
                // size is 5 ("alpha") + 6 ("beta!!") = 11.
                Assert.Equal(2, project.FileCount);
                Assert.Equal(1, project.FolderCount);
                Assert.Equal(11, project.Size);
                Assert.Equal(2, project.Summary.FileCount);
                Assert.Equal(11, project.Summary.TotalSize);
            }
        }

        [Fact]
        public void LoadMediaInfo_WithoutFileInfo_TakesSummaryFromContents()
        {
            byte[] summary;

            using (MemoryStream ms = new MemoryStream())
            {
                // The summary is serialized with XmlSerializer because Load must read
                // MediaContents.Summary in that form.
                new XmlSerializer(typeof(SDXProjectSummary)).Serialize(ms, new SDXProjectSummary { FileCount = 3, FolderCount = 1, TotalSize = 42 });
                summary = ms.ToArray();
            }

            SDXProject project = new SDXProject();
            project.Load(new MediaInfo { Properties = new MediaProperties(), Contents = new MediaContents { Summary = summary } });

            // With no FileInfo the project has no tree, so FileCount is 0 while Summary still
            // reports the serialized 3 files and 42 bytes.
            Assert.False(project.HasContents);
            Assert.Equal(0, project.FileCount);
            Assert.Equal(3, project.Summary.FileCount);
            Assert.Equal(42, project.Summary.TotalSize);
        }

        [Fact]
        public void XmlContents_CarriesTheTreeToAnotherProject()
        {
            using (Media media = new Media())
            {
                media.Write(Path.Combine("sub", "b.txt"), "beta");
                SDXProject other = new SDXProject();

                other.XmlContents = media.NewProject().XmlContents;

                // The tree is the folder "sub" holding b.txt, with 4 bytes from "beta". The Parent
                // check proves the nesting survives the XML trip.
                Assert.Equal(1, other.FileCount);
                Assert.Equal(1, other.FolderCount);
                Assert.Equal(4, other.Size);
                Assert.Equal("sub", Media.Find(other, "b.txt").Parent.Name);
            }
        }

        [Fact]
        public void FormatSize_PicksTheUnit_AndSanitizeDropsParentSteps()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture pins the decimal point to "." in the expected strings; the
            // finally block restores the thread's own culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                Assert.Equal("512 bytes", SDXProject.FormatSize(512));
                // 1536 / 1024 = 1.5, so 1536 bytes is shown as 1.5KB. Sizes under 1024 stay in
                // bytes.
                Assert.Equal("1.5KB", SDXProject.FormatSize(1536));
                Assert.Equal("2.0MB", SDXProject.FormatSize(2 * 1024 * 1024));
                Assert.Equal("3.0GB", SDXProject.FormatSize(3L * 1024 * 1024 * 1024));
                // 1025 bytes is just over 1 KB, yet the expected text is 2.0 KB, so FormatSizeToKB
                // must round up.
                Assert.Equal("2.0 KB", SDXProject.FormatSizeToKB(1025));
                // In "..\x../y" the ".." steps go and each separator becomes "_", which gives
                // "_x_y".
                Assert.Equal(@"_x_y", SDXProject.Sanitize(@"..\x../y"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ValidateFiles_UpdatesChangedSources_AndRemovesMissingOnes()
        {
            using (Media media = new Media())
            {
                string a = media.Write("a.txt", "alpha");
                string b = media.Write("b.txt", "beta");
                SDXProject project = new SDXProject();
                // The project's entries come from a copy of the XmlContents, so the checks below
                // run on entries whose sources are the files written above.
                project.XmlContents = media.NewProject().XmlContents;
                project.ClearChanges();

                File.WriteAllText(a, "alpha, longer");
                File.Delete(b);
                // A single None answer keeps being returned. With it the deleted b.txt is dropped,
                // and a.txt takes the new length of "alpha, longer", which is 13 bytes.
                project.ValidateFiles(new Resolver(FileConflictResult.None));

                Assert.Null(Media.Find(project, "b.txt"));
                Assert.Equal(13, Media.Find(project, "a.txt").ToFile().LengthUncompressed);
                Assert.Equal(1, project.FileCount);
                Assert.Equal(13, project.Size);
                Assert.True(project.ChangedSinceSave);
            }
        }

        [Fact]
        public void ValidateFiles_MissingSource_FollowsTheAnswer()
        {
            using (Media media = new Media())
            {
                media.Write("a.txt", "alpha");
                media.Write("b.txt", "beta");
                SDXProject project = media.NewProject();
                // Deleting the whole input folder leaves both entries without a source.
                Directory.Delete(media.In, true);

                Resolver retried = new Resolver(FileConflictResult.Retry, FileConflictResult.Ignore, FileConflictResult.Ignore);
                project.ValidateFiles(retried);

                // Two missing files gave three questions from Retry, Ignore, Ignore, so a Retry
                // leads to another question. Ignore leaves the project unchanged.
                Assert.Equal(3, retried.Asked);
                Assert.False(project.ChangedSinceSave);

                Resolver cancelled = new Resolver(FileConflictResult.Cancel);
                project.ValidateFiles(cancelled);

                // Cancel ends validation after the first question.
                Assert.Equal(1, cancelled.Asked);
                Assert.Equal(3, project.Container.NodeCount);
            }
        }

        [Fact]
        public void NetworkCache_CopiesUncSourcesLocally_AndGivesThemBack()
        {
            // Under MONO_IOMAP=all the share \\localhost\<share> is the folder /localhost/<share>
            string share = Path.GetRandomFileName();
            // The share folder sits outside Media.Folder, so the finally block must remove it on
            // its own.
            string shareFolder = Path.Combine("/localhost", share);
            string unc = @"\\localhost\" + share + @"\n.txt";
            Directory.CreateDirectory(shareFolder);

            try
            {
                using (Media media = new Media())
                {
                    File.WriteAllText(Path.Combine(shareFolder, "n.txt"), "network");
                    media.Write("a.txt", "local");
                    SDXProject project = media.NewProject();
                    IFileNode node = project.Container.Root.CreateFile("n.txt");
                    // Only this entry's SourceLocation is a UNC path; a.txt is local. That is why
                    // the cache count expected below is 1.
                    node.Extra = new SourceFileInfo { FileType = "FILE", SourceLocation = unc }.ToArray();
                    CacheProgress progress = new CacheProgress();

                    Assert.Equal(1, project.GetNetworkCacheCount());

                    // The copy must go under the given folder, and the entry's SourceLocation is
                    // rewritten to point at the copy.
                    project.CacheNetworkFiles(media.Folder, progress);
                    string copy = SourceFileInfo.Load(node.Extra).SourceLocation;

                    Assert.Equal("n.txt 1/1", progress.Told);
                    Assert.StartsWith(media.Folder, copy);
                    Assert.Equal("network", File.ReadAllText(copy));

                    // DeleteNetworkCache removes the local copy and puts the UNC path back into
                    // the entry.
                    project.DeleteNetworkCache();

                    Assert.False(File.Exists(copy));
                    Assert.Equal(unc, SourceFileInfo.Load(node.Extra).SourceLocation);
                }
            }
            finally
            {
                Directory.Delete(shareFolder, true);
            }
        }

        /// <summary>
        /// Answers are handed out in order, and the last one repeats for every later question. Peek
        /// on an empty queue throws, so at least one answer must be given.
        /// </summary>
        private sealed class Resolver : IConflictResolver
        {
            private readonly Queue<FileConflictResult> _answers;

            public Resolver(params FileConflictResult[] answers)
            {
                _answers = new Queue<FileConflictResult>(answers);
            }

            /// <summary>
            /// Counts every SourceMissing call, repeats included, so tests can check how often the
            /// project asked.
            /// </summary>
            public int Asked { get; private set; }

            public FileConflictResult SourceMissing(IFileNode node, string sourceLocation)
            {
                Asked++;

                return _answers.Count > 1 ? _answers.Dequeue() : _answers.Peek();
            }
        }

        private sealed class CacheProgress : INetworkCacheProgress
        {
            public string Told { get; private set; }

            /// <summary>
            /// Only the latest report is kept, as "name done/total". For the single cached file
            /// that is "n.txt 1/1".
            /// </summary>
            public void FileCached(IFileNode node, int done, int total)
            {
                Told = string.Format("{0} {1}/{2}", node.Name, done, total);
            }
        }
    }
}
