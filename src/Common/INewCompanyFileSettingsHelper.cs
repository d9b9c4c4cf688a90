/*
 * Converts NewCompanyFileSettings to and from a single string.
 */
namespace VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService
{
    public interface INewCompanyFileSettingsHelper
    {
        NewCompanyFileSettings DeserializeFromString(string settings);

        string SerializeToString(NewCompanyFileSettings settings);
    }
}
