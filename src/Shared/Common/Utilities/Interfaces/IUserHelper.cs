/*
 * Strips the account name from text, such as installer errors, before reporting it.
 */
namespace Shared.Common.Utilities.Interfaces
{
    public interface IUserHelper
    {
        string RemoveUserName(string text);
    }
}
