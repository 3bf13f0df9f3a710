using System;
using System.Collections.Generic;
using System.ServiceModel;
using VideoClipBuilder.Common.UserInformation;

namespace VideoClipBuilder.Common
{
    /// <summary>
    /// The clip server's WCF contract. Per-camera arrays have GetMaximumSupportedCameras()
    /// elements; a set operation applies element n to camera n for each n it is given.
    /// No operation carries a BookmarkDetails: bookmarks cross as
    /// SafeGuard.Utilities.XML.Binary.Serialize bytes.
    /// </summary>
    [ServiceContract]
    public interface IClipStatus : SafeGuard.WCF.IServiceContractBase
    {
        #region Version and users

        /// <summary>The major version (2).</summary>
        [OperationContract]
        int GetServerVersion();

        /// <summary>The minor version (7); 2.7 or later tracks download chunks.</summary>
        [OperationContract]
        int GetServerVersionMinor();

        [OperationContract]
        List<UserInfo> UserManagementGetUsers();

        [OperationContract]
        bool UserManagementSetUsers(List<UserInfo> users);

        #endregion

        #region Clip builds and server bookmarks

        /// <summary>The progress of a bookmark's build or file, or null if unknown.</summary>
        [OperationContract]
        ProgressDetails GetStatus(string id);

        /// <summary>Queues a build; the bytes are a serialized BookmarkDetails.</summary>
        [OperationContract]
        bool SubmitBuild(byte[] bookmark);

        /// <summary>The serialized bytes of a List&lt;BookmarkDetails&gt;.</summary>
        [OperationContract]
        byte[] GetServerBookmarks();

        [OperationContract]
        bool DeleteServerBookmark(string id);

        #endregion

        #region Camera setup

        [OperationContract]
        int GetMaximumSupportedCameras();

        /// <summary>The output is "analog", "main" or "network".</summary>
        [OperationContract]
        bool[] GetCameraOutputStatus(string output);

        [OperationContract]
        bool SetCameraOutputStatus(bool[] status, string output);

        [OperationContract]
        bool[] GetVideoLossAlertStatus();

        [OperationContract]
        bool SetVideoLossAlertStatus(bool[] status);

        /// <summary>0 auto, 99 maximum.</summary>
        [OperationContract]
        int[] GetCameraFrameRate();

        [OperationContract]
        bool SetCameraFrameRate(int[] rates);

        /// <summary>0 low, 1 high.</summary>
        [OperationContract]
        int[] GetCameraResolution();

        [OperationContract]
        bool SetCameraResolution(int[] resolutions);

        [OperationContract]
        bool[] GetCameraEnabledStatus();

        [OperationContract]
        bool SetCameraEnabledStatus(bool[] status);

        [OperationContract]
        bool SetCameraName(int camera, string name);

        #endregion

        #region PTZ and DVR

        [OperationContract]
        string[] GetSupportedPTZCameraTypes();

        [OperationContract]
        bool GetPTZTypeInformation(int type, out PTZCameraTypeParameters parameters);

        [OperationContract]
        bool GetCameraPTZInformation(int camera, out PTZCameraTypeParameters parameters);

        /// <summary>Null parameters clear the camera's PTZ setup.</summary>
        [OperationContract]
        bool SetCameraPTZInformation(int camera, PTZCameraTypeParameters parameters);

        [OperationContract]
        bool RestartDVRMain();

        /// <summary>Year, month, day, hour, minute, second of the DVR clock.</summary>
        [OperationContract]
        int[] GetDVRTimeEx();

        [OperationContract]
        bool SetDVRTimeEx(int year, int month, int day, int hour, int minute, int second);

        [OperationContract]
        Dictionary<string, string> GetSystemInformation();

        #endregion

        #region Files

        /// <summary>The area is "files" or "logs".</summary>
        [OperationContract]
        List<ServerFileInfo> GetFileList(string area);

        [OperationContract]
        bool DeleteFile(string area, string name);

        [OperationContract]
        long GetFileSize(string path);

        [OperationContract]
        byte[] GetFileChunk(string path, long offset, int count);

        [OperationContract]
        bool PutFileChunk(string area, string name, long offset, byte[] data);

        #endregion
    }
}
