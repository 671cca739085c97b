// Stand-in for the Prism library, written from this project's callers.
namespace Prism.Navigation
{
    /// <summary>
    /// An object that releases its subscriptions and resources when its view is torn down.
    /// </summary>
    public interface IDestructible
    {
        void Destroy();
    }
}
