/*
 * Declares the COM-visible calls a host makes into the sync component. The example host finds each
 * method here by name and fills the in-parameters from the |-separated fields of its input line.
 * It starts every ref parameter as an empty string and prints it by name after the call. The fixed
 * Guid is the interface's identity to COM, so changing it breaks clients registered against it.
 */
using System.Runtime.InteropServices;

namespace dao4syncgdoc
{
    /// <summary>
    /// The COM interface that the host program calls. Every result is returned as a small XML
    /// string, either as the return value or through a ref parameter.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C1A3E27-9B84-4D1F-A6C2-7E0B3F9D2A61")]
    public interface IMyDAOGogDataSync
    {
        /// <summary>
        /// COM lays out the vtable in declaration order, so inserting or reordering members shifts
        /// the slots that early-bound clients call.
        /// </summary>
        string GetLastChangeStamp();
        /// <summary>
        /// The example host passes true only when the argument text is true in any letter case; any
        /// other text or a missing field gives false.
        /// </summary>
        void CacheBehavior(bool enabled);
        void ClearCache();
        void Shutdown();
        void Login(string user, string password, string proxyserver, ref string status);
        void GetProfile(ref string quota, ref string rights);
        void GetRootFolder(ref string result);
        void GetFolder(string folderId, string folderPath, ref string result);
        void UpdateDocument(string localPath, string documentId, ref string result);
        void CopyDocumentToRemote(string localPath, string parentFolderId, ref string result);
        void TranslateDocument(string localPath, string entryId, string folderId, string language, ref string result);
        void TranslateDocumentV3(string localPath, string folderId, string language, ref string result);
        void ExtractTextFromDocument(string localPath, string folderId, ref string result);
        void ExtractVoiceFromDocument(string entryId, string folder, string language, ref string result);
        void CopyDocumentToLocal(string localPath, string id, ref string status);
        void CreateFolder(string folderName, string parentFolderId, ref string result);
        void CreateSubFolder(string folderName, string parentFolderId, ref string result);
        void CreateDocument(string fileName, string folderId, ref string result);
        void CreateFile(string fileName, string folderId, ref string result);
        void DeleteEntry(string id, ref string result);
        void RenameEntry(string newName, string entryId, string folderId, ref string result);
        void MoveEntry(string sourceId, string sourceFolderId, string destId, ref string result);
        void GetLastServerError(ref string message, ref string code);
        string GetMimeFromFile(string filename);
    }
}
