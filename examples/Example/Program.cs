/*
 * Builds a project from a local folder, saves it to a project file and loads it back, writes the
 * loaded project's container copy as a medium file, then reads that medium into a fresh project
 * and extracts its whole tree. Files and folders go under the output folder, and each extracted
 * path is printed. The medium's ContainerPath is set before extraction so that its file streams
 * can be opened.
 */
#region Using directives

using System;
using System.IO;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Project;
using Obrabex.Sdx.Project.Container;

#endregion

namespace Example
{
    /// <summary>
    /// Puts a folder into a project, saves and loads it, writes its container as the burner would
    /// and extracts that medium again: Example.exe &lt;folder&gt; &lt;output folder&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count ends with exit code 2; a full run ends with 0.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe <folder> <output folder>");
                return 2;
            }

            // CreateDirectory also returns an existing folder, so a second run reuses it, and
            // FullName makes every path built below absolute.
            string output = Directory.CreateDirectory(args[1]).FullName;

            SDXProject project = new SDXProject();
            AddFolder(project.Container.Root, new DirectoryInfo(args[0]));

            string projectFile = Path.Combine(output, "example.sdxproj");
            project.Save(projectFile, ProjectType.Project);
            project = SDXProject.Load(projectFile, SDXSaveType.BinaryCompressed);

            // The burner's part: the copy's container written as the medium
            ContainerCopy copy = project.CopyContainer(true, true);
            string mediaFile = Path.Combine(output, "media.sdx");

            using (FileStream fs = File.Create(mediaFile))
            {
                // No transaction header is passed, and the options leave out SuppressProjectData.
                copy.Container.Write(null, fs, ContainerWriteOptions.None);
            }

            SDXProject medium = new SDXProject();
            // The medium's tree is read back from the bytes just written, not from the project
            // file.
            medium.LoadFileInfo(File.ReadAllBytes(mediaFile));
            medium.ContainerPath = mediaFile;

            Console.WriteLine("{0} files, {1} folders, {2}", medium.FileCount, medium.FolderCount, medium.FormattedSize);

            SDXExtractor extractor = new SDXExtractor();
            extractor.Files = medium.Files;
            extractor.ExtractNodes(new INode[] { medium.Container.Root }, Path.Combine(output, "extracted"), null);

            foreach (ExtractedFile file in extractor.ExtractedFiles)
            {
                Console.WriteLine(file.FilePath);
            }

            return 0;
        }

        /// <summary>Puts the folder's files and subfolders into the directory node</summary>
        public static void AddFolder(IDirectoryNode node, DirectoryInfo folder)
        {
            foreach (DirectoryInfo subfolder in folder.GetDirectories())
            {
                // Recursion is depth first: the subfolder node is created with the folder's full
                // path as its source hint, then filled before this folder's own files are added.
                AddFolder(node.CreateSubdirectory(subfolder.Name, subfolder.FullName), subfolder);
            }

            foreach (FileInfo file in folder.GetFiles())
            {
                IFileNode fileNode = node.CreateFile(file.Name);
                fileNode.LengthUncompressed = file.Length;
                fileNode.CreationTimeUtc = file.CreationTimeUtc;
                fileNode.LastAccessTimeUtc = file.LastAccessTimeUtc;
                fileNode.ModificationTimeUtc = file.LastWriteTimeUtc;
                fileNode.Attributes = file.Attributes;
                // Extra holds the serialized SourceFileInfo with the file's full path; validation
                // and network caching read this path back. When the input folder is a UNC path,
                // every file added here counts as a network file.
                fileNode.Extra = new SourceFileInfo { FileType = "FILE", SourceLocation = file.FullName }.ToArray();
            }
        }
    }
}
