/*
 * Declares a single operation that minimizes the running app.
 */
namespace Sign.Services
{
    public interface IMinimizeAppService
    {
        void MinimizeApp();
    }
}
