using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>
    /// Simple equatable wrapper for a file whose content can be extracted from a container file.
    /// </summary>
    public struct ExtractedFile : IEquatable<ExtractedFile>
    {
        #region Properties

        /// <summary>
        /// Identifier for the file to be extracted
        /// </summary>
        public uint NodeId { get; set; }

        /// <summary>
        /// Location where the file should be extracted to
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Indicates whether the extracted file should be deleted at the end of the P/E session
        /// </summary>
        public bool AutoDelete { get; internal set; }

        #endregion

        #region Overiden methods

        /// <summary>
        /// Compares two instances of this type for equality
        /// </summary>
        /// <param name="obj">The object to compare with this instance</param>
        /// <returns>True if <paramref name="obj"/> is the same type as this instance and has the same <see cref="NodeId"/> 
        /// value, otherwise false</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // A struct cannot be derived from, so this rejects only objects of other types,
            // including null-free boxed values of unrelated structs.
            if (GetType() != obj.GetType())
            {
                return false;
            }

            // The type check above guarantees obj is a boxed ExtractedFile, so the unbox cannot
            // throw; equality then ignores FilePath and AutoDelete.
            return Equals((ExtractedFile)obj);
        }

        /// <summary>
        /// Hash function derived from <see cref="NodeId"/>
        /// </summary>
        /// <returns>Hashcode for this object</returns>
        public override int GetHashCode()
        {
            // The unchecked cast keeps all 32 bits, so NodeId values above int.MaxValue map to
            // negative hash codes, e.g. 4294967295 gives -1. Equal NodeIds always give equal
            // hashes, matching Equals.
            return (int)NodeId;
        }

        /// <summary>
        /// Returns a string representation of the <see cref="NodeId"/> and <see cref="FilePath"/> 
        /// properties of this instance
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            // FilePath may be null, in which case the text after the colon is empty.
            return string.Format(CultureInfo.CurrentCulture, "{0}:{1}", NodeId, FilePath);
        }
        #endregion

        #region Operators
        [SuppressMessage("Microsoft.Design", "CA1046:DoNotOverloadOperatorEqualsOnReferenceTypes", Justification = "SDXPROJECT-730")]
        public static bool operator ==(ExtractedFile file1, ExtractedFile file2)
        {
            // Both operands are copies of value types, so neither side can be null here.
            return file1.Equals(file2);
        }

        [SuppressMessage("Microsoft.Design", "CA1046:DoNotOverloadOperatorEqualsOnReferenceTypes", Justification = "SDXPROJECT-730")]
        public static bool operator !=(ExtractedFile file1, ExtractedFile file2)
        {
            return !file1.Equals(file2);
        }
        #endregion

        #region IEquatable implementation

        /// <summary>
        /// Compares two instances of this type for equality
        /// </summary>
        /// <param name="other">The object to compare with this instance</param>
        /// <returns>True if <paramref name="other"/> has the same <see cref="NodeId"/> value as this instance, 
        /// otherwise false</returns>
        public bool Equals(ExtractedFile other)
        {
            // Only NodeId is compared, so two descriptions with different paths or AutoDelete
            // flags are equal, and a hash set keeps whichever was added first.
            return NodeId.Equals(other.NodeId);
        }
        #endregion
    }
}
