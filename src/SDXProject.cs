/*
 * Wraps a MediaInfo record and its container as a project that can be saved to and loaded from a
 * file or stream with BinaryFormatter, optionally gzip-compressed, under a file lock. Property
 * setters write into MediaInfo and OR change flags into two sets: one travels with the serialized
 * project, the other lives only in memory. Loading clears both, so a fresh load reports no
 * changes. Contents arrive as a file info blob that is read into the container and counted into
 * folder, file and size totals. A project saved as temporary deletes its file when it is next
 * loaded from disk.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Schema;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using System.Security;
using System.Runtime.Serialization.Formatters;
using System.IO.Compression;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

#endregion

namespace Obrabex.Sdx.Project
{
    [Serializable]
    public class SDXProject : SDXProjectBase
    {
        string m_fileLocation = string.Empty;

        /// <summary>
        /// Not serialized, so a loaded project starts without a cache and DeleteNetworkCache does
        /// nothing until CacheNetworkFiles runs again.
        /// </summary>
        [NonSerialized]
        private CacheNetworkFiles _networkCache;

        PropertiesChanged _propertiesChanged;

        [NonSerialized]
        PropertiesChanged _changesSinceSave;

        bool _deleteOnLoad = false;

        /// <summary>
        /// Rounds up to whole kilobytes before formatting, e.g. 1500 bytes gives 1.46, which
        /// becomes "2.0 KB".
        /// </summary>
        public static string FormatSizeToKB(long bytes)
        {
            return string.Format("{0:N1} KB", Math.Ceiling((double)bytes / 1024));
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024, stopping at GB, e.g. 1536 gives
        /// "1.5KB". Only the bytes form has a space before its unit.
        /// </summary>
        public static string FormatSize(long fileSize)
        {
            if (fileSize < 1024)
            {
                return fileSize + " bytes";
            }

            double size = (double)fileSize / 1024;

            if (size < 1024)
            {
                return size.ToString("N1") + "KB";
            }

            size /= 1024;

            if (size < 1024)
            {
                return size.ToString("N1") + "MB";
            }

            size /= 1024;

            return size.ToString("N1") + "GB";
        }

        public static string Sanitize(string source)
        {
            // Replaces each "..\" and "../" with "_", so "a/../b" becomes "a/_b".
            return source.Replace("..\\", "_").Replace("../", "_");
        }

        public SDXProject()
        {
            // Properties and Contents are created up front because getters and setters reach into
            // them without null checks.
            _mediaInfo = new MediaInfo();
            _mediaInfo.Properties = new MediaProperties();
            _mediaInfo.Contents = new MediaContents();

            _projectType = ProjectType.Project;
        }

        /// <summary>
        /// The file is read under the lock, but a temporary project's file is deleted only after
        /// the lock is released. For a temporary project the location field keeps whatever value
        /// was deserialized.
        /// </summary>
        public static SDXProject Load(string fileName, SDXSaveType type)
        {
            SDXProject project;
            
            using (FileLock fl = new FileLock(fileName))
            {
                fl.GetLock();

                using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read))
                {
                    project = Load(fs, type);
                }
            }

            if (project.DeleteOnLoad)
            {
                File.Delete(fileName);
            }
            else
            {
                project.m_fileLocation = fileName;
            }

            return project;
        }

        /// <summary>
        /// ProjectBinder decides which types may be bound during deserialization. A save type
        /// outside the two cases returns null rather than throwing.
        /// </summary>
        public static SDXProject Load(Stream stream, SDXSaveType type)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            bf.Binder = new ProjectBinder();

            SDXProject project = null;

            switch (type)
            {
                case SDXSaveType.Binary:
                    project = (SDXProject)bf.Deserialize(stream);
                    break;

                case SDXSaveType.BinaryCompressed:
                    using (GZipStream gzipStream = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        project = (SDXProject)bf.Deserialize(gzipStream);

                        gzipStream.Flush();
                    }

                    break;
            }

            // Mark this as unchanged
            if (project != null)
            {
                // Change flags are serialized with the project, so they are reset here so that a
                // fresh load reports no changes.
                project.ClearChanges();
            }

            return project;
        }

        /// <summary>
        /// Replaces the media record, rebuilds the data exchange mechanism from its type and id,
        /// and reads the container only when file info bytes are present.
        /// </summary>
        public void Load(MediaInfo mediaInfo)
        {
            _mediaInfo = mediaInfo;

            DemMechanism = new DataExchangeMechanism();
            DemMechanism.Type = mediaInfo.DEMType;
            DemMechanism.Id = mediaInfo.DEMId;

            // Read the file info stream if one's present (i.e. we're not dealing with a start new project)
            if (_mediaInfo.Contents != null && _mediaInfo.Contents.FileInfo != null)
            {
                ReadFileInfo();
            }
        }
        
        public void Save(Stream sw, SDXSaveType type)
        {
            BinaryFormatter bf = new BinaryFormatter();
            
            switch (type)
            {
                case SDXSaveType.Binary:
                    bf.Serialize(sw, this);
                    break;

                case SDXSaveType.BinaryCompressed:
                    // GZipStream is created without leaveOpen, so disposing it also closes the
                    // caller's stream.
                    using (GZipStream gzipStream = new GZipStream(sw, CompressionMode.Compress))
                    {
                        bf.Serialize(gzipStream, this);
                        gzipStream.Flush();
                    }
                    break;

                default:
                    // Unlike Load(Stream), an unknown type is rejected here.
                    throw new InvalidOperationException("Unknown serialization type");
            }
        }

        public void ValidateFiles(IConflictResolver resolver)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Trace.WriteLine("[ValidatingFiles] Started");

            // Timing covers the whole recursive validation from the container root.
            ValidateChildNodes(this.Container.Root, resolver);
            
            Trace.WriteLine("[ValidatingFiles] complete took " + sw.Elapsed);
        }

        public void CacheNetworkFiles(string tempLocation, INetworkCacheProgress progress)
        {
            _networkCache = new CacheNetworkFiles(tempLocation);
            _networkCache.CacheFiles(this.Container.Root, true, progress);
        }

        public int GetNetworkCacheCount()
        {
            // A throwaway instance is used only to count; it caches nothing and isn't stored.
            CacheNetworkFiles cachedNetworkFiles = new CacheNetworkFiles();

            return cachedNetworkFiles.GetNetworkFileCount(this.Container.Root, true);
        }

        public void DeleteNetworkCache()
        {
            if (_networkCache != null)
            {
                _networkCache.Delete();
            }
        }

        #region Restriction helpers

        /// <summary>
        /// Grows the array by one copy per call and does not check for an existing id, so adding
        /// the same id twice leaves two entries.
        /// </summary>
        private void AddRestriction(string id, string value)
        {
            if (_mediaInfo.Properties.RestrictionList == null)
            {
                _mediaInfo.Properties.RestrictionList = new Restriction[0];
            }

            int count = _mediaInfo.Properties.RestrictionList.Length;

            Restriction[] newList = new Restriction[count + 1];
            _mediaInfo.Properties.RestrictionList.CopyTo(newList, 0);
            newList[count] = new Restriction(id, value);

            _mediaInfo.Properties.RestrictionList = newList;
        }

        /// <summary>
        /// Drops every entry whose id matches ignoring case; a null list stays null.
        /// </summary>
        private void RemoveRestriction(string id)
        {
            if (_mediaInfo.Properties.RestrictionList != null)
            {
                List<Restriction> newList = new List<Restriction>();

                foreach (var restriction in _mediaInfo.Properties.RestrictionList)
                {
                    if (!restriction.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    {
                        newList.Add(restriction);
                    }
                }

                _mediaInfo.Properties.RestrictionList = new Restriction[newList.Count];
                newList.CopyTo(_mediaInfo.Properties.RestrictionList, 0);
            }
        }

        /// <summary>
        /// Returns the first entry matching ignoring case, or null.
        /// </summary>
        private Restriction GetRestriction(string id)
        {
            if (_mediaInfo.Properties.RestrictionList != null)
            {
                foreach (var restriction in _mediaInfo.Properties.RestrictionList)
                {
                    if (restriction.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    {
                        return restriction;
                    }
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Both sets only accumulate; ClearChanges is the only place they are reset.
        /// </summary>
        public void UpdateChanges(PropertiesChanged change)
        {
            _propertiesChanged |= change;
            _changesSinceSave |= change;
        }

        /// <summary>
        /// The copier is returned instead of its container so callers can also use its
        /// source-to-copy node map.
        /// </summary>
        public ContainerCopy CopyContainer(bool expandZip, bool includeStreams)
        {
            var copier = new ContainerCopy();
            copier.AddStreams = includeStreams;
            copier.ExpandZips = expandZip;
            copier.DemMechanism = DemMechanism;
            copier.Copy(this.Container);

            return copier;
        }

        #region File info persistence

        private void ReadFileInfo()
        {
            LoadFileInfo(Info.Contents.FileInfo);
        }

        public void LoadFileInfo(byte[] fileInfo)
        {
            using (MemoryStream ms = new MemoryStream(fileInfo))
            {
                // The thread pool is attached only for the read and detached afterwards.
                this.Container.ThreadPool = s_threadPool;
                this.Container.Read(ms, ContainerReadOptions.None);
                this.Container.ThreadPool = null;
            }

            // Pull out some basic stats
            foreach (var node in this.Container.Root.EntriesRecursive)
            {
                // Counts are added to the existing totals and not reset first, so reading file
                // info twice doubles them.
                if (node is IDirectoryNode)
                {
                    _folderCount++;
                    continue;
                }

                  _fileCount++;
                 
                // Files whose length is unknown add to the file count but not to the package size.
                if (node.ToFile().LengthUncompressed != null)
                     _packageSize += node.ToFile().LengthUncompressed.Value;
            }
        }

        [XmlElement("contents")]
        public string XmlContents
        {
            get
            {
                //set the algorithms in case they weren't set when the header used to be created.
                AlgorithmId algorithmId = new AlgorithmId(HashAlgorithmId.Unknown, CompressionAlgorithmId.Unknown, EncryptionAlgorithmId.Unknown);
                // The getter overwrites both container algorithms with Unknown before writing, so
                // reading this property changes the container.
                this.Container.HeaderProtectionAlgorithm = algorithmId;
                this.Container.DefaultContentsAlgorithm = algorithmId;

                using (MemoryStream ms = new MemoryStream())
                {
                    this.Container.Write(null, ms, ContainerWriteOptions.SuppressProjectData);

                    ms.Flush();

                    return Convert.ToBase64String(ms.ToArray());
                }
            }

            set
            {
                // Base64 text back to bytes, then the same path as loading file info.
                byte[] data = Convert.FromBase64String(value);

                LoadFileInfo(data);
            }
        }

        #endregion
        #region Primary SDX project properties

        public string FileLocation
        {
            get
            {
                return m_fileLocation;
            }
        }

        [XmlElement("packageInfo")]
        public virtual MediaInfo Info
        {
            get
            {
                return _mediaInfo;
            }

            set
            {
                _mediaInfo = value;
            }
        }

        #endregion

        #region Detailed properties support

        /// <summary>The primary label associated with the content of the SDX file. This is known as the Media Label</summary>
        public override string ProjectLabel
        {
            get
            {
                return _mediaInfo.Contents.MediaLabel;
            }
            set
            {
                // Goes through a virtual hook and sets no change flag, unlike MediaLabel.
                SetProjectLabel(value);
            }
        }

        [XmlIgnore]
        public string MediaLabel
        {
            get
            {
                return _mediaInfo.Contents.MediaLabel;
            }
            set
            {
                _mediaInfo.Contents.MediaLabel = value;
                // Marks contents dirty instead of a change flag; ChangedSinceSave still reports
                // it.
                _contentsDirty = true;
            }
        }

        protected virtual void SetProjectLabel(string label)
        {
            _mediaInfo.Contents.MediaLabel = label;
        }

        [ObrabexSearchFieldAttribute("Recipient")]
        public MediaRecipients Recipients
        {
            get
            {
                // Builds a new collection on each read, so changing the returned object doesn't
                // touch the project; assign it back to store it.
                MediaRecipients recipients = new MediaRecipients();

                if (_mediaInfo.Properties.RecipientList != null)
                {
                    foreach (var item in _mediaInfo.Properties.RecipientList)
                    {
                        recipients.Add(item);
                    }
                }

                return recipients;
            }
            set
            {
                if (!Recipients.Equals(value))
                {
                    _mediaInfo.Properties.RecipientList = value.ToArray();
                    UpdateChanges(PropertiesChanged.Recipients);
                }
            }
        }

        [XmlIgnore]
        public DateTime? BurningUtc
        {
            get
            {
                return _mediaInfo.Properties.BurningUtc;
            }
            set // For serialization
            {
                _mediaInfo.Properties.BurningUtc = value;
            }
        }

        [XmlIgnore]
        public DateTime? NotBeforeUtc
        {
            get
            {
                return _mediaInfo.Properties.NotBeforeUtc;
            }
            set
            {
                 // Both null means nothing changed. Otherwise a null new value, or a differing
                 // one, is stored and flagged, e.g. null to a date sets NotBefore.
                 if( !value.HasValue && !_mediaInfo.Properties.NotBeforeUtc.HasValue)
                {
                    return;
                }

                // One is null and other isn't... or they are NOT the same
                if (!value.HasValue || value.Value != _mediaInfo.Properties.NotBeforeUtc)
                {
                     _mediaInfo.Properties.NotBeforeUtc = value;
                    UpdateChanges(PropertiesChanged.NotBefore);
                }
            }
        }

        [XmlIgnore]
        public string Description
        {
            get
            {
                return _mediaInfo.Properties.Description;
            }
            set
            {
                // A null or empty stored description becomes empty so Equals can run. Setting null
                // then compares unequal and stores null with the Other flag.
                if (string.IsNullOrEmpty(_mediaInfo.Properties.Description))
                {
                    _mediaInfo.Properties.Description = string.Empty;
                }
                if (!_mediaInfo.Properties.Description.Equals(value))
                {
                    _mediaInfo.Properties.Description = value;
                    UpdateChanges(PropertiesChanged.Other);
                }
            }
        }

        [XmlIgnore]
        public DateTime? NotAfterUtc
        {
            get
            {
                return _mediaInfo.Properties.NotAfterUtc;
            }
            set
            {
                if (!value.HasValue && !_mediaInfo.Properties.NotAfterUtc.HasValue)
                {
                    return;
                }

                // One is null and other isn't... or they are NOT the same
                if (!value.HasValue || value.Value != _mediaInfo.Properties.NotAfterUtc)
                {
                    _mediaInfo.Properties.NotAfterUtc = value;
                    UpdateChanges(PropertiesChanged.NotAfter);
                }
            }
        }

 
      
        [XmlIgnore]
        public string AuditorNote
        {
            get
            {
                return _mediaInfo.Properties.AuditorNote;
            }
            set
            {
                // Flags a change on every assignment, even when the value is the same.
                _mediaInfo.Properties.AuditorNote = value;
                UpdateChanges(PropertiesChanged.Other);
            }
        }

        [XmlIgnore]
        [ObrabexSearchFieldAttribute("Tag")]
        public string[] TagList
        {
            get
            {
                if (_mediaInfo.Properties.TagList != null)
                {
                    return _mediaInfo.Properties.TagList;
                }
                else
                {
                    return new string[0];
                }
            }
            set
            {
                // Null on either side counts as empty, so null to an empty array is not a change;
                // the value is stored as given, null included.
                if (!CompareStringArrays(_mediaInfo.Properties.TagList ?? new string[0], value ?? new string[0]))
                {
                    _mediaInfo.Properties.TagList = value;
                    UpdateChanges(PropertiesChanged.Tags);
                }
            }
        }

        /// <summary>
        /// Equal when lengths match and each element appears in the other ignoring case and order.
        /// Repeats aren't counted, so {a,a,b} equals {a,b,b}.
        /// </summary>
        private static bool CompareStringArrays(string[] s1, string[] s2)
        {
            if (s1.Length != s2.Length)
            {
                return false;
            }

            foreach (var s in s1)
            {
                if (!Array.Exists(s2, o => o.Equals(s, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            foreach (var s in s2)
            {
                if (!Array.Exists(s1, o => o.Equals(s, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            return true;
        }

        [XmlIgnore]
        [ObrabexSearchFieldAttribute("Status")]
        public MediaStatus MediaStatus
        {
            get
            {
                return _mediaInfo.Status;
            }
            set
            {
                // Flags a change on every assignment, even when the status is the same.
                _mediaInfo.Status = value;
                UpdateChanges(PropertiesChanged.Status);
            }
        }

        #endregion

        #region Runtime properties

        public Guid Id
        {
            get
            {
                if (_mediaInfo.Id != null)
                {
                    return _mediaInfo.Id.MediaGuid;
                }

                return Guid.Empty;
            }
        }

        public PropertiesChanged Changes
        {
            get
            {
                return _propertiesChanged;
            }
        }

        public string FormattedSize
        {
            get
            {
                return FormatSize(Size);
            }
        }

        public bool HasContents
        {
            get
            {
                // True only when the container holds more than one node.
                return (this.Container.NodeCount > 1);
            }
        }

        public bool HasPendingAccessRequests
        {
            get
            {
                return false;
            }
        }

        public bool DeleteOnLoad
        {
            get
            {
                return _deleteOnLoad;
            }
        }

        [XmlIgnore]
        public SDXProjectSummary Summary
        {
            get
            {
                SDXProjectSummary summary;
                // Live counts from loaded file info win; otherwise the stored summary bytes are
                // used, or an empty summary.
                if ((FolderCount > 0) || (FileCount > 0))
                {
                    summary = new SDXProjectSummary() { FileCount = FileCount, FolderCount = FolderCount, TotalSize = Size };
                }
                else
                {
                    summary = _mediaInfo.Contents.Summary != null ? SDXProjectSummary.Load(_mediaInfo.Contents.Summary) : new SDXProjectSummary();
                }

                return summary;
            }
        }
       
        public bool ChangedSinceSave
        {
            get
            {
                // Set by any flagged change since the last ClearChanges, or by dirty contents.
                return ((_changesSinceSave != PropertiesChanged.None) || _contentsDirty);
            }
        }

        #endregion

        public bool IsValid()
        {
            return ((_mediaInfo.Id != null) && (_mediaInfo.Id.MediaGuid != Guid.Empty));
        }

        public void ClearChanges()
        {
            _propertiesChanged = PropertiesChanged.None;
            _contentsDirty = false;
            _changesSinceSave = PropertiesChanged.None;
        }

        public void Save(string fileLocation, ProjectType type)
        {
            _projectType = type;

            // The flag is set only around serialization so it is written into the file and then
            // reset, leaving the in-memory project not marked for deletion.
            if (type == ProjectType.ProjectTemporary)
            {
                _deleteOnLoad = true;
            }
            else
            {
                _deleteOnLoad = false;
            }

            using (FileLock fl = new FileLock(fileLocation))
            {
                fl.GetLock();

                using (FileStream fs = File.Open(fileLocation, FileMode.Create, FileAccess.Write))
                {
                    Save(fs, SDXSaveType.BinaryCompressed);

                    // The location is recorded only once the stream has been written without an
                    // exception.
                    m_fileLocation = fileLocation;
                }
            }

            _deleteOnLoad = false;
        }

        public IFileAccess Files
        {
            get
            {
                return this;
            }
        }

        public MediaInfo MediaInfo
        {
            get
            {
                return _mediaInfo;
            }
        }
    }
}
