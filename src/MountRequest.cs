/*
 * Holds one mount request's media id, drive letter, label, medium, approved policies and optional
 * offline data, and can be serialized.
 */
#region Using Directives

using System;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

#endregion

namespace Obrabex.Sdx.Project
{
    [Serializable]
    public class MountRequest
    {
        #region Public properties
        public MediaId Id { get; set; }
        public string DriveLetter { get; set; }
        public string MediaLabel { get; set; }
        public MountMedium Medium { get; set; }
        public string[] approvedPolicies { get; set; }
        #endregion 

        public byte[] OfflineData { get; set; }
    }
}
