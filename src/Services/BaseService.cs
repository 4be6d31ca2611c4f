namespace Migration.Core.Services
{
    /// <summary>
    /// The common base of the services.
    /// </summary>
    public class BaseService
    {
    }
}
