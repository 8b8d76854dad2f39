#region Using directives

using System;
using System.IO;
using Example;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project.Tests
{
    /// <summary>
    /// A temp folder of source files, and the steps a caller and the burner take around a project
    /// </summary>
    internal sealed class Media : IDisposable
    {
        public static readonly DateTime Written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Media()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "in"));
        }

        public string In
        {
            get { return Path.Combine(Folder, "in"); }
        }

        public string Out
        {
            get { return Path.Combine(Folder, "out"); }
        }

        /// <summary>Writes a source file under the input folder</summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(In, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, Written);

            return path;
        }

        /// <summary>A new project holding the input folder's files and subfolders</summary>
        public SDXProject NewProject()
        {
            SDXProject project = new SDXProject();
            Program.AddFolder(project.Container.Root, new DirectoryInfo(In));

            return project;
        }

        /// <summary>Writes the project's copy to a medium and reads that into a new project</summary>
        public SDXProject Burn(SDXProject project, bool expandZip, IKeyRetrieval key)
        {
            ContainerCopy copy = project.CopyContainer(expandZip, true);
            string mediaFile = Path.Combine(Folder, Path.GetRandomFileName());

            using (FileStream fs = File.Create(mediaFile))
            {
                copy.Container.Write(null, fs, ContainerWriteOptions.None);
            }

            SDXProject medium = new SDXProject();
            medium.Container.KeyRetrieval = key;
            medium.LoadFileInfo(File.ReadAllBytes(mediaFile));
            medium.ContainerPath = mediaFile;

            return medium;
        }

        public static INode Find(SDXProject project, string name)
        {
            foreach (INode node in project.Container.Root.EntriesRecursive)
            {
                if (node.Name == name)
                {
                    return node;
                }
            }

            return null;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
