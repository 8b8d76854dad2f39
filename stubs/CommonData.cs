// Stand-in for the maker's client-server data classes (Obrabex.Sdx.ClientServer.CommonData and
// CSLib.cp.v1), which cannot be had: the media data that a server hands to a project, with the
// members that the project's files call.

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

#endregion

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>A medium as the server knows it.</summary>
    [Serializable]
    public class MediaInfo
    {
        public MediaId Id { get; set; }
        public MediaProperties Properties { get; set; }
        public MediaContents Contents { get; set; }
        public MediaStatus Status { get; set; }
        public string DEMType { get; set; }
        public Guid DEMId { get; set; }
    }

    /// <summary>The identity of a medium.</summary>
    [Serializable]
    public class MediaId
    {
        public Guid MediaGuid { get; set; }
    }

    /// <summary>Recipients, dates, tags and notes of a medium.</summary>
    [Serializable]
    public class MediaProperties
    {
        public Restriction[] RestrictionList { get; set; }
        public string[] RecipientList { get; set; }
        public DateTime? BurningUtc { get; set; }
        public DateTime? NotBeforeUtc { get; set; }
        public DateTime? NotAfterUtc { get; set; }
        public string Description { get; set; }
        public string AuditorNote { get; set; }
        public string[] TagList { get; set; }
    }

    /// <summary>The label and the file tree of a medium.</summary>
    [Serializable]
    public class MediaContents
    {
        public string MediaLabel { get; set; }
        public byte[] FileInfo { get; set; }
        public byte[] Summary { get; set; }
    }

    /// <summary>A named restriction on a medium.</summary>
    [Serializable]
    public class Restriction
    {
        public Restriction()
        {
        }

        public Restriction(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The recipients of a medium; two lists are equal when they hold the same items in order.</summary>
    [Serializable]
    public class MediaRecipients : List<string>
    {
        public override bool Equals(object obj)
        {
            MediaRecipients other = obj as MediaRecipients;

            return other != null && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return Count;
        }
    }

    /// <summary>Where a medium stands in its life.</summary>
    public enum MediaStatus
    {
        New,
        Submitted,
        Approved,
        Rejected,
        Burned
    }

    /// <summary>Where a file of the tree comes from; kept in a node's Extra.</summary>
    [Serializable]
    public class SourceFileInfo
    {
        public string FileType { get; set; }
        public string SourceLocation { get; set; }

        public byte[] ToArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, this);

                return ms.ToArray();
            }
        }

        public static SourceFileInfo Load(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream(data))
            {
                return (SourceFileInfo)new BinaryFormatter { Binder = new SourceFileInfoBinder() }.Deserialize(ms);
            }
        }
    }

    /// <summary>Lets a node's Extra, which comes with a project file, hold a SourceFileInfo and nothing else.</summary>
    sealed class SourceFileInfoBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName != typeof(SourceFileInfo).FullName)
            {
                throw new SerializationException("A node's Extra may not hold the type " + typeName);
            }

            return typeof(SourceFileInfo);
        }
    }
}

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
    /// <summary>Marks a property that the server's search can match by the given field.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObrabexSearchFieldAttribute : Attribute
    {
        public ObrabexSearchFieldAttribute(string fieldName)
        {
        }
    }
}

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    #region Using directives

    using Obrabex.Sdx.Container;

    #endregion

    /// <summary>The data exchange mechanism (DEM) a medium is made for, and how it compresses files.</summary>
    [Serializable]
    public class DataExchangeMechanism
    {
        private static readonly string[] s_compressedExtensions =
        {
            ".zip", ".gz", ".7z", ".rar", ".jpg", ".jpeg", ".png", ".mp3", ".mp4", ".docx", ".xlsx", ".pptx"
        };

        public string Type { get; set; }
        public Guid Id { get; set; }

        public CompressionAlgorithmId GetCompressionAlgorithm(string sourceLocation, long length)
        {
            string extension = Path.GetExtension(sourceLocation);

            if (length == 0 || s_compressedExtensions.Contains(extension.ToLowerInvariant()))
            {
                return CompressionAlgorithmId.None;
            }

            return CompressionAlgorithmId.Deflate;
        }
    }
}

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>The kinds of medium a project can be mounted from.</summary>
    public enum MountMedium
    {
        CD,
        DVD,
        USB
    }
}
