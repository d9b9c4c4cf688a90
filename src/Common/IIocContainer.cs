/*
 * Minimal container contract that resolves a reference type by its generic parameter.
 */
namespace VALNEVIK.Huxley.BusinessLayer
{
    public interface IIocContainer
    {
        T Resolve<T>() where T : class;
    }
}
