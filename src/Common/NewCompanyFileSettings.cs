/*
 * Settings for creating a company file: database name, sync file path, library-relative path and
 * created path.
 */
namespace VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService
{
    public class NewCompanyFileSettings
    {
        public string DatabaseFileName { get; set; }

        public string SyncFileAbsolutePath { get; set; }

        public string LibraryRelativePath { get; set; }

        public string CreatedFilePath { get; set; }
    }
}
