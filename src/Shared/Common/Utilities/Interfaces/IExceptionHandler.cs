/*
 * Interface with no members; an implementation provides nothing.
 */
namespace Shared.Common.Utilities.Interfaces
{
    public interface IExceptionHandler
    {
    }
}
