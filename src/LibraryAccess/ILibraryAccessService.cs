using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    /// <summary>
    /// Provides access to point-to-point server functionality, such as creating company files.
    /// </summary>
    [ServiceContract]
    public interface ILibraryAccessService
    {
        /// <summary>
        /// Method to create a new company file (part of data links process)
        /// </summary>
        [OperationContract(Name = "CreateNewCompanyFile(System.String, System.String)")]
        string CreateNewCompanyFile(string libraryRootAbsolutePath, string newCompanyFileSettings);

        /// <summary>
        /// Gets the guid associated with a company file
        /// </summary>
        /// <param name="fileAbsolutePath">full path to the file</param>
        /// <returns>the data file's guid</returns>
        [OperationContract(Name = "GetDataFileGuid(System.String, System.String)")]
        string GetDataFileGuid(string fileAbsolutePath);

        /// <summary>
        /// method <c>GetSyncFileDataFileGuid</c> will parse the XML in a sync access file to get the DataFileGuid.
        /// </summary>
        /// <param name="syncFolderAbsolutePath"><value>String</value> full path to the sync folder.</param>
        /// <param name="fileName"><value>String</value> sync access file name.</param>
        /// <returns><value>String</value> data file GUID.</returns>
        [OperationContract(Name = "GetSyncFileDataFileGuid(System.String, System.String)")]
        string GetSyncFileDataFileGuid(string syncFolderAbsolutePath, string fileName);

        /// <summary>
        /// Method to upgrade a company file.
        /// </summary>
        [OperationContract(Name = "UpgradeCompanyFile(System.String, System.String, System.String, System.String)")]
        void UpgradeCompanyFile(string libraryRootAbsolutePath, string companyFilePath, string userName, string password);
    }
}
