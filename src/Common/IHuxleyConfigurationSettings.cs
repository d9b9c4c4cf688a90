/*
 * Server configuration exposing one flag: whether SQL Express is allowed.
 */
namespace VALNEVIK.Huxley.API.Core
{
    public interface IHuxleyConfigurationSettings
    {
        bool SqlExpressAllowed { get; }
    }
}
